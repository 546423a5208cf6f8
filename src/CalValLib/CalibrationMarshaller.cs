/*
 * Runs the calibration phase across oven temperatures. The constructor creates one scanner per
 * configured scanner and hands each port range's pressure schedule to the calibrator whose Name
 * matches its CalibratorId. It also schedules the oven's cal temperatures. For each pressure
 * schedule, the matching scanners are enabled for calibration, and the active calibrator applies
 * every set point before DoPressureAsync records it. Afterwards every scanner processes its data
 * for the number of cal temperatures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalValLib
{
/// <summary>
/// Represents a process of calibrating a device under test
/// </summary>
public class CalibrationMarshaller : MultiTempMarshaller
{
    /// <summary>
    /// Count of calibration temperatures, passed to each scanner's ProcessCalDataAsync.
    /// </summary>
    private int numtemps = 0;

    public CalibrationMarshaller( TestConfig config, string name ) : base(config, name, config.Temperatures.CalTemperatures.InitialDwellMinutes)
    {
        IScannerFactory factory = new ScannerFactory();
        numtemps = config.Temperatures.CalTemperatures.NumPoints;

        Oven.ScheduleSet(config.Temperatures.CalTemperatures);

        foreach (var scannerCfg in config.Scanners)
        {
            Devices.Add(factory.CreateScanner(scannerCfg));

            foreach (var portCfg in scannerCfg.PortRanges)
            {
                
                try
                {
                    foreach (ICalibrator cal in Calibrators)
                    {
                        if (portCfg.CalibratorId == cal.Name)
                        {
                            cal.CalScheduleSet( portCfg );
                            Logger.LogLine(LogLevel.Debug, "Cal", $"Set schedule for {scannerCfg.Model}_{scannerCfg.SerialNumber}/{portCfg.Name}");
                        }
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // A schedule conflict from CalScheduleSet is reported with the scanner and
                    // range, then rethrown, so construction fails.
                    Error.Report(new CalValErrorEventArgs(this, $"Pressure schedule conflict for target {scannerCfg.Model}_{scannerCfg.SerialNumber}, range {portCfg.RangeId}", ex));
                    throw;
                }
            }
        }

        updateCompletionTime();
    }

    
    protected override void updateCompletionTime()
    {
        base.EstimateRemainingSeconds();
        Status.Update(this, new EtcUpdateEvent("cal", RemainingSeconds));
    }

    /// <summary>
    /// Schedule method for executing full-channel scanner calibration using active calibrator
    /// </summary>
    public override async Task DoScheduleAsync(PressureSchedule pressures, List<IScanner> Devices, CancellationToken ct)
    {
        PointsConfig points = pressures.Config;

        if (!Oven.Connected)
            Oven.Connect();

        try
        {
            // Only scanners whose ranges match this schedule's min and max take part; the others
            // sit out every point of it.
            List<IScanner> scheduledDevices = Devices.Where(dev => dev.MatchesScheduleCal(pressures.Config.Min, pressures.Config.Max)).ToList();
            foreach ( var dev in scheduledDevices )
            {
                        dev.PortRangeEnableCal(points); // scheduled set point for current temperature only
            }

            foreach (float pressure in pressures)
            {
                // For each pressure, UpdatePoints, the calibrator move, the recording and
                // NextPoint run in this order; CompletePoints runs once all are done.
                pressures.UpdatePoints();

                // Each point waits for the calibrator before any scanner is read.
                await ActiveCalibrator.GotoPressureAsync(pressure, 120, ct);
                await DoPressureAsync(pressure, scheduledDevices, ct);

                pressures.NextPoint();
            }

            pressures.CompletePoints();
        }
        finally
        {
            // The oven is disconnected on success, failure and cancellation alike.
            Oven.Disconnect();
        }
    }

    public override async Task ProcessDataAsync()
    {
        int i = 0;

        // Process cal data and parse calregs + curcal for all connected scanners asynchronously
        Task[] processscannerdata = new Task[Devices.Count];
        foreach (IScanner dev in Devices)
        {
            // Runs concurrently for all devices; an exception from any of them is raised by
            // WhenAll after all finish.
            processscannerdata [ i++ ] = dev.ProcessCalDataAsync(numtemps);
        }
        await Task.WhenAll(processscannerdata); 

    }

    public override void ProcessData(string path) => throw new NotSupportedException();

    public override void InitializeDevices()
    {
        base.InitializeDevices();

        foreach (IScanner dev in Devices)
        {
            try
            {
                Logger.LogLine(LogLevel.Debug, "Cal", $"Configuring {dev.Model}_{dev.SerialNo} for calibration");
                // The first scanner that fails setup is reported with its address and rethrown, so
                // later scanners are not configured.
                dev.SetUpDevice();
                Logger.LogLine(LogLevel.Debug, "Cal", $"{dev.Model}_{dev.SerialNo} configuration completed");
            }
            catch (Exception ex)
            {
                Error.Report(new CalValErrorEventArgs(this, $"Scanner {dev.Model}_{dev.SerialNo} at {dev.IpAddress}:{dev.TcpPort} is unresponsive", ex));
                throw;
            }
        }
    }

}
}
