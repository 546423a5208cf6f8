/*
 * Zeros the calibrator's active range, then starts an absolute zero calibration on every scanner
 * concurrently. Each scanner gets a barometric pressure from the calibrator or, for a manual
 * calibrator, from the operator.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Sockets;

namespace CalValLib
{
public class AbsoluteZeroer : DefaultZeroer
{
    public override async Task Do(ICalibrator calibrator, List<IScanner> devices, CancellationToken ct)
    {
        List<Task> calzTasks = new();
        ProgressEvent calzProgress = new(this, "Performing baro offset calibration");

            await calibrator.GotoZeroAsync( 120, ct );
            Logger.LogLine(LogLevel.Info, "Val", $"Performing absolute zero calibration for range {calibrator.ActiveRangeId}");

        foreach (var device in devices)
        {

            double baro;
            // The check compares the runtime type name, so only that exact class prompts, and the
            // operator is asked once per device.
            if (calibrator.GetType().ToString() == "CalValLib.ManualCalibrator")
            {
                Logger.LogLine(LogLevel.Info, this.GetType().ToString(), "Getting BarometricPressure Manually");
                Manual.Update(this, new ManualEvent("Please enter the barometric pressure?", true, true, 0));
                try
                {
                    // Parsed with the current culture; an unparseable entry is logged and
                    // rethrown.
                    baro = Convert.ToDouble(await Manual.WaitForTestResponseAsync(ct));
                }
                catch (Exception ex)
                {
                    Logger.LogLine(LogLevel.Error, "ManualZeroer", ex.ToString());
                    throw;
                }
            }
            else
            {
                baro = calibrator.BarometricPressure;
            }

            calzTasks.Add(device.CalzAsync(ct,baro));
        }

        // The progress report runs alongside the calibrations, and WhenAll waits for both.
        calzTasks.Add(calzProgress.ReportProgressAsync(8));
        await Task.WhenAll(calzTasks);
    }
}
}
