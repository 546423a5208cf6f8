/*
 * Drives the active range of a HybridCalibrator when that range is gauge. A nonzero setpoint is
 * sent as a positive or negative command and then awaited until stable. Zero is handled by
 * venting, then sending MEASURE and waiting a second time. A stability timeout only logs a
 * warning.
 */
using System;
using System.Threading.Tasks;
using System.Globalization;

namespace CalValLib;

public class GaugePressModeState : IPressModeState
{
    public async Task GotoPressureAsync(HybridCalibrator calibrator, double thisPressure, int timeout, CancellationToken ct)
    {
        // A target of exactly zero takes the full vent-and-measure sequence instead of sending a
        // zero setpoint.
        if (thisPressure == 0)
        {
            await GotoZeroAsync(calibrator, timeout, ct);
            return;
        }

        ProgressEvent progress = new(this, "Applying " + Math.Round(thisPressure, 4) + " PSI to range " + calibrator.ActiveRangeId + ", waiting for stable");
        // The sign picks the command and the magnitude is the argument: -2.5 sends "<range>GN
        // 2.5", while 2.5 sends "<range>GP 2.5".
        string gpString = thisPressure < 0 ? "GN" : "GP";
        calibrator.Send(calibrator.ActiveRangeId + gpString + " " + Math.Abs(thisPressure).ToString(CultureInfo.InvariantCulture));
        calibrator.Receive();
        Logger.LogLine(LogLevel.Info, "Calibrator", "Sending calibrator to " + thisPressure.ToString("0.0000") + " PSI");

        try
        {
            await calibrator.WaitForStable(timeout, progress, ct);
        }
        catch (TimeoutException)
        {
            Logger.LogLine(LogLevel.Warning, "Calibrator", "Timed out waiting for stable");
        }
    }

    public async Task GotoZeroAsync(HybridCalibrator calibrator, int timeout, CancellationToken ct)
    {
        // Go to the zero.
        calibrator.Send(calibrator.ActiveRangeId + "ZO");
        calibrator.Receive();

        ProgressEvent progress = new(this, "Venting range " + calibrator.ActiveRangeId + ", waiting for stable");

        try
        {
            await calibrator.WaitForStable(timeout, progress, ct);
        }
        catch (TimeoutException)
        {
            Logger.LogLine(LogLevel.Warning, "Calibrator", "Timed out waiting for stable");
        }

        // Measure the zero point for later.
        calibrator.Send("MEASURE");
        // No reply is read after MEASURE. The code pauses 2 s without the token, changes the
        // progress text to trapping, then waits for stability again.
        await calibrator.Delayer.Delay(TimeSpan.FromSeconds(2));
        progress.Msg = "Trapping range " + calibrator.ActiveRangeId + ", waiting for stable";

        try
        {
            await calibrator.WaitForStable(timeout, progress, ct);
        }
        catch (TimeoutException)
        {
            Logger.LogLine(LogLevel.Warning, "Calibrator", "Timed out waiting for stable");
        }
    }
}
