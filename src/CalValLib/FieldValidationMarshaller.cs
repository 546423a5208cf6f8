/*
 * Runs a single-temperature field validation, built the same way as the field calibration. The
 * constructor assigns validation schedules to calibrators by matching port CalibratorId to
 * calibrator Name, then publishes a time estimate under "val". DoScheduleAsync steps each
 * schedule's pressures across the scanners whose validation range fits. ProcessData then has every
 * scanner process its validation data from one path. Validation data is processed synchronously
 * only; ProcessDataAsync throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalValLib;

public class FieldValidationMarshaller : Marshaller
{
    /// <summary>
    /// Copied from the constructor argument; MarshallerFactory uses the same flag to choose the
    /// name "Val" or "Ar".
    /// </summary>
    private bool zerocal = true;

    public FieldValidationMarshaller(TestConfig config, string name, bool zerocal, bool isManual) : base(config, name, isManual)
    {
        IScannerFactory factory = new ScannerFactory();
        this.zerocal = zerocal;

        // Create and add each scanner.
        foreach (ScannerConfig scannerConfig in config.Scanners)
        {
            Devices.Add(factory.CreateScanner(scannerConfig));

            // Add schedules for each calibrator/device combination.
            foreach (PortConfig portConfig in scannerConfig.PortRanges)
            {
                // A schedule conflict from ValScheduleSet is reported with the scanner and range,
                // then rethrown, so construction fails.
                try
                {
                    foreach (ICalibrator calibrator in Calibrators)
                    {
                        // Match if the calibrator also exists in this port config
                        if (portConfig.CalibratorId == calibrator.Name)
                        {
                            // A port range gets a validation schedule on each calibrator whose
                            // Name equals its CalibratorId, not just the first match.
                            calibrator.ValScheduleSet(portConfig);
                            Logger.LogLine(LogLevel.Info, "Val", "Set schedule for " + scannerConfig.Model + "_" + scannerConfig.SerialNumber + "/" + portConfig.Name);
                        }
                    }
                }
                catch (InvalidOperationException e)
                {
                    Error.Report(new CalValErrorEventArgs(this, "Pressure schedule conflict for target " + scannerConfig.Model + "_" + scannerConfig.SerialNumber + ", range " + portConfig.RangeId, e));
                    throw;
                }
            }
        }
        EstimateRemainingSeconds();

        Status.Update(this, new EtcUpdateEvent("val", RemainingSeconds));
    }


    //*********************************************************************************************************************************


    public override async Task DoScheduleAsync(PressureSchedule pressures, List<IScanner> Devices, CancellationToken ct)
    {
        PointsConfig points = pressures.Config;

        // filter list so we only ask for data that is actually going to take during this cal step
        List<IScanner> scheduledDevices = Devices.Where(dev => 
            dev.MatchesScheduleVal(pressures.Config.Min, pressures.Config.Max)
        ).ToList();

        // Only scanners whose validation range matches this schedule's Min and Max get their port
        // range enabled, and only they are read at each point.
        foreach (var dev in scheduledDevices) {
            Logger.LogLine(LogLevel.Info, "Val", "enable port range for " + dev.Model + "_" + dev.SerialNo);
            dev.PortRangeEnableVal(points);
        }

        // pressures handle their own states
        foreach (float pressure in pressures)
        {
            // Each point runs in a fixed order: update the point state, move the calibrator with a
            // 120 s timeout, take readings, then advance. CompletePoints closes the schedule once
            // all points are done.
            pressures.UpdatePoints();
            await ActiveCalibrator!.GotoPressureAsync(pressure, 120, ct);
            await DoPressureAsync(pressure, scheduledDevices, ct);
            pressures.NextPoint();
        }

        pressures.CompletePoints();
    }


    //*********************************************************************************************************************************


    public override Task ProcessDataAsync() => throw new NotSupportedException();

    public override void ProcessData(string path)
    {
        Logger.LogLine(LogLevel.Debug, "Val", "Enter ProcessData");
        // Every device processes data from the same path, not only those that took part in a given
        // schedule.
        foreach (IScanner device in Devices)
        {
            device.ProcessValData(path);
        }
    }


    //*********************************************************************************************************************************


    public override void InitializeDevices()
    {
        base.InitializeDevices();

        foreach (IScanner device in Devices)
        {
            try
            {
                Logger.LogLine(LogLevel.Debug, "Val", $"Configuring {device.Model}_{device.SerialNo} for validation");
                device.SetUpDevice();
                Logger.LogLine(LogLevel.Debug, "Val", device.Model + "_" + device.SerialNo + " configuration completed");
            }
            catch (Exception e)
            {
                // Any setup failure is reported with the scanner's address and port, then
                // rethrown, stopping at the first device that fails.
                Error.Report(new CalValErrorEventArgs(this, $"Scanner {device.Model}_{device.SerialNo} at {device.IpAddress}:{device.TcpPort} is unresponsive", e));
                throw;
            }
        }
    }


    //*********************************************************************************************************************************


    public override void EstimateRemainingSeconds()
    {
        // Each calibrator also adds NUMAVG per active schedule for the final zero scan. For
        // example, 12 points over 2 active schedules add 12 × STABLE_DWELL_SECONDS_DEFAULT + 12 ×
        // NUMAVG + 2 × NUMAVG seconds.
        int count = 0;
        foreach (ICalibrator calibrator in Calibrators)
        {
            // 120 seconds of settling for each scan
            count += (calibrator.NumSchedulePoints * STABLE_DWELL_SECONDS_DEFAULT);
            // 4 scans per second plus a bit fof buffer
            count += (calibrator.NumSchedulePoints * NUMAVG);
            // one final zero scan per pressure point per range
            count += (calibrator.NumActiveSchedules * NUMAVG);
        }
        RemainingSeconds = count;
    }
}
