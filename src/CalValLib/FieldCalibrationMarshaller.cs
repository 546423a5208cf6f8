/*
 * Runs a single-temperature field calibration. The constructor creates a scanner for each
 * configured scanner. Each port range becomes a calibration schedule on every calibrator whose
 * Name equals that range's CalibratorId, and the constructor then publishes a time estimate under
 * "cal". DoScheduleAsync steps the active calibrator through one schedule's pressures and takes
 * readings from the scanners whose range fits. ProcessDataAsync later runs every scanner's
 * field-cal processing concurrently and waits for all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalValLib;

public class FieldCalibrationMarshaller : Marshaller
{
    public FieldCalibrationMarshaller(TestConfig config, string name, bool isManual) : base(config, name, isManual)
    {
        IScannerFactory factory = new ScannerFactory();

        // Create and add each scanner.
        foreach (ScannerConfig scannerConfig in config.Scanners)
        {
            Devices.Add(factory.CreateScanner(scannerConfig));

            // Add schedules for each calibrator/device combination.
            foreach (PortConfig portConfig in scannerConfig.PortRanges)
            {
                // A schedule conflict from CalScheduleSet is reported with the scanner and range,
                // then rethrown, so construction fails.
                try
                {
                    foreach (ICalibrator calibrator in Calibrators)
                    {
                        // Match if the calibrator also exists in this port config
                        if (portConfig.CalibratorId == calibrator.Name)
                        {
                            calibrator.CalScheduleSet(portConfig);
                            Logger.LogLine(LogLevel.Debug, "Cal", "Set schedule for " + scannerConfig.Model + "_" + scannerConfig.SerialNumber + "/" + portConfig.Name);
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

        Status.Update(this, new EtcUpdateEvent("cal", RemainingSeconds));
    }

    public override async Task DoScheduleAsync(PressureSchedule pressures, List<IScanner> Devices, CancellationToken ct)
    {
        PointsConfig points = pressures.Config;

        // filter list so we only ask for data that is actually going to take during this cal step
        List<IScanner> scheduledDevices = Devices.Where(dev => dev.MatchesScheduleCal(pressures.Config.Min, pressures.Config.Max)).ToList();

        // Only scanners whose calibration range matches this schedule's Min and Max are enabled
        // here and read at each point; the rest sit out the whole schedule.
        foreach (var dev in scheduledDevices)
            dev.PortRangeEnableCal(points);

        // pressures handle their own states
        foreach (float pressure in pressures)
        {
            // At each point the point state is updated first, the calibrator moves with a 120 s
            // stability timeout, readings are taken, and then the schedule advances.
            // CompletePoints runs once after the last point. ActiveCalibrator is assumed non-null
            // here.
            pressures.UpdatePoints();
            await ActiveCalibrator!.GotoPressureAsync(pressure, 120, ct);
            await DoPressureAsync(pressure, scheduledDevices, ct);
            pressures.NextPoint();
        }

        pressures.CompletePoints();
    }

    public override async Task ProcessDataAsync()
    {
        int count = 0;
        var tasks = new Task[Devices.Count];
        // The foreach casts each device to PressureScanner, and a device that is not one throws
        // InvalidCastException.
        foreach(PressureScanner pScanner in Devices)
        {
            tasks[count++] = pScanner.ProcessFieldCalDataAsync();
        }

        await Task.WhenAll(tasks);
    }

    public override void ProcessData(string path) => throw new NotSupportedException();

    public override void InitializeDevices()
    {
        base.InitializeDevices();

        foreach (IScanner device in Devices)
        {
            try
            {
                Logger.LogLine(LogLevel.Debug, "Cal", $"Configuring {device.Model}_{device.SerialNo} for calibration");
                device.SetUpDevice();
                Logger.LogLine(LogLevel.Debug, "Cal", device.Model + "_" + device.SerialNo + " configuration completed");
            }
            catch (Exception e)
            {
                // Any setup failure is reported with the scanner's address and port, then
                // rethrown, so initialization stops at that device.
                Error.Report(new CalValErrorEventArgs(this, $"Scanner {device.Model}_{device.SerialNo} at {device.IpAddress}:{device.TcpPort} is unresponsive", e));
                throw;
            }
        }
    }

    public override void EstimateRemainingSeconds()
    {
        // Each calibrator adds NumSchedulePoints × (STABLE_DWELL_SECONDS_DEFAULT + NUMAVG). For
        // example, calibrators with 5 and 3 points together add 8 × (STABLE_DWELL_SECONDS_DEFAULT
        // + NUMAVG) seconds.
        int count = 0;
        foreach(ICalibrator calibrator in Calibrators)
        {
            // 120 seconds of settling for each scan
            count += (calibrator.NumSchedulePoints * STABLE_DWELL_SECONDS_DEFAULT);
            // 4 scans per second plus a bit fof buffer
            count += (calibrator.NumSchedulePoints * NUMAVG);
        }
        RemainingSeconds = count;
    }
}
