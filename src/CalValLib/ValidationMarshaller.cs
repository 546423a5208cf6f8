/*
 * Runs the validation pass for a set of scanners. Construction loads the validation temperatures
 * into the oven, creates each configured scanner, hands every port range to the calibrators it
 * names, then publishes a completion estimate. DoScheduleAsync steps one pressure schedule through
 * its points on the active calibrator and measures only the scanners whose validation range fits
 * that schedule. ProcessData then has every scanner write its results under a path. Point
 * measurement (DoPressureAsync) and the base time estimate come from MultiTempMarshaller.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalValLib
{
    public class ValidationMarshaller : MultiTempMarshaller
    {
        /// <summary>
        /// The constructor always overwrites this default with its argument.
        /// </summary>
        private bool zerocal = true;

        /// <summary>
        /// The base receives the validation initial dwell. An InvalidOperationException while
        /// assigning a schedule is reported as a conflict naming the scanner, range name and range
        /// id, then rethrown, so construction fails.
        /// </summary>
        public ValidationMarshaller(TestConfig config, string name, bool zerocal) :
            base(config, name, config.Temperatures.ValTemperatures.InitialDwellMinutes)
        {
            IScannerFactory factory = new ScannerFactory();
            this.zerocal = zerocal;

            Oven.ScheduleSet(config.Temperatures.ValTemperatures);

            foreach (var scannerconfig in config.Scanners)
            {
                Devices.Add(factory.CreateScanner(scannerconfig));
                foreach (var rangeconfig in scannerconfig.PortRanges)
                {
                    try
                    {
                        // Every calibrator whose Name equals the range's CalibratorId receives the
                        // range; a range naming no calibrator is skipped without notice.
                        foreach (var calibrator in this.Calibrators)
                        {
                            if (rangeconfig.CalibratorId == calibrator.Name)
                            {
                                calibrator.ValScheduleSet(rangeconfig);
                                Logger.LogLine(LogLevel.Debug, "Val", $"Set schedule for {scannerconfig.Model}_{scannerconfig.SerialNumber}/{rangeconfig.Name}");
                            }
                        }
                    }
                    catch (System.InvalidOperationException ex)
                    {
                        Error.Report(
                            new CalValErrorEventArgs(
                                this,
                                $"Pressure schedule conflict for target {scannerconfig.Model}_{scannerconfig.SerialNumber}/{rangeconfig.Name}, range {rangeconfig.RangeId}",
                                ex));
                        throw;
                    }
                }
            }

            // Runs after all schedules are assigned because EstimateRemainingSeconds reads each
            // calibrator's NumActiveSchedules.
            this.updateCompletionTime();
        }

        /// <summary>
        /// Recomputes RemainingSeconds, then publishes it as an ETC update tagged "val".
        /// </summary>
        protected override void updateCompletionTime()
        {
            this.EstimateRemainingSeconds();
            Status.Update(this, new EtcUpdateEvent("val", this.RemainingSeconds));
        }

        /// <summary>
        /// The Devices parameter shadows the inherited property, so only the caller's list is
        /// filtered. The oven is connected up front and disconnected in finally, even on error or
        /// cancellation; CompletePoints runs only if every point finished.
        /// </summary>
        public override async Task DoScheduleAsync(PressureSchedule pressures, List<IScanner> Devices, CancellationToken ct)
        {
            PointsConfig pxConfig = pressures.Config;

            if (!this.Oven.Connected)
                this.Oven.Connect();

            try
            {
                var scheduledDevices = Devices.
                    Where(dev => dev.MatchesScheduleVal(pressures.Config.Min, pressures.Config.Max)).ToList();

                // Only the matching scanners get this schedule's range enabled, and only they are
                // measured below.
                foreach (var dev in scheduledDevices)
                {
                    dev.PortRangeEnableVal(pxConfig);
                }

                // For each point, UpdatePoints runs before the move and NextPoint after the
                // measurement; the move uses a timeout of 120 on the active calibrator.
                foreach (var p in pressures)
                {
                    pressures.UpdatePoints();
                    await this.ActiveCalibrator.GotoPressureAsync(p, 120, ct);

                    await this.DoPressureAsync(p, scheduledDevices, ct);

                    pressures.NextPoint();
                }
                pressures.CompletePoints();
            }
            finally
            {
                this.Oven.Disconnect();
            }
        }

        /// <summary>
        /// Validation has no async processing; callers must use ProcessData(path).
        /// </summary>
        public override Task ProcessDataAsync() => throw new NotSupportedException();

        /// <summary>
        /// Scanners are processed in list order; an exception from one ends the loop, leaving later
        /// scanners unprocessed.
        /// </summary>
        public override void ProcessData(string path)
        {
            Logger.LogLine(LogLevel.Debug, "Val", "Enter ProcessData");
            foreach (var device in this.Devices)
            {
                Logger.LogLine(LogLevel.Debug, "Val", "Processing validation data for " + device.Model + "_" + device.SerialNo);

                device.ProcessValData(path);
            }
        }

        /// <summary>
        /// Base initialization runs first, then each scanner is set up in order. The first failure
        /// is reported as unresponsive, with the scanner's address and port, and rethrown, so later
        /// scanners stay unconfigured.
        /// </summary>
        public override void InitializeDevices()
        {
            base.InitializeDevices();

            foreach (var device in this.Devices)
            {
                try
                {
                    Logger.LogLine(LogLevel.Debug, "Val", $"Configuring {device.Model}_{device.SerialNo} for validation");

                    device.SetUpDevice();

                    Logger.LogLine(LogLevel.Debug, "Val", device.Model + "_" + device.SerialNo + " configuration completed");
                }
                catch (Exception ex)
                {
                    Error.Report(new CalValErrorEventArgs(
                        this,
                        $"Scanner {device.Model}_{device.SerialNo} at {device.IpAddress}:{device.TcpPort} is unresponsive", 
                        ex));

                    throw;
                }
            }
        }

        /// <summary>
        /// Adds NumActiveSchedules × NUMAVG × RemainingTemps for each calibrator to the base
        /// estimate. E.g. calibrators with 3 and 2 active schedules and 2 remaining temperatures
        /// add (3 + 2) × 2 = 10 times NUMAVG.
        /// </summary>
        public override void EstimateRemainingSeconds()
        {
            base.EstimateRemainingSeconds();

            foreach (var calibrator in this.Calibrators)
            {
                this.RemainingSeconds += (calibrator.NumActiveSchedules * NUMAVG * this.RemainingTemps);
            }
        }
    }
}
