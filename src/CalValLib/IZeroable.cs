/*
 * Contract for a zeroing step run with one calibrator and a list of scanners, cancellable.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalValLib;

public interface IZeroable
{
    Task Do(ICalibrator calibrator, List<IScanner> devices, CancellationToken ct);
}
