/*
 * Contract for running a calibration or validation pass over a list of scanners: initialize the
 * devices, collect data with cancellation, then process the results, with an estimated finish
 * time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalValLib;

public interface ICalValMarshaller
{
    List<IScanner> Devices { get; set; }

    DateTime EstimatedCompletionTime { get; }

    Task CollectDataAsync(CancellationToken ct);

    Task ProcessDataAsync();
    void ProcessData(string path);
    void InitializeDevices();
}
