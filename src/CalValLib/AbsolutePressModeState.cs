/*
 * Drives the active range of a HybridCalibrator when that range is absolute. GotoPressureAsync
 * sends a positive setpoint and waits for the reading to settle. GotoZeroAsync vents the range,
 * waits, then reads back the vented pressure and stores it on the calibrator as
 * BarometricPressure. A stability timeout only logs a warning; it never aborts the step.
 */
using System;
using System.Threading.Tasks;
using System.Globalization;

namespace CalValLib;

public class AbsolutePressModeState : IPressModeState
{
    public async Task GotoPressureAsync(HybridCalibrator calibrator, double thisPressure, int timeout, CancellationToken ct)
    {
        // A zero or negative target throws, so no negative-pressure (GN) command is ever built in
        // absolute mode.
        if (thisPressure <= 0)
            throw new ArgumentException();

        calibrator.Send(calibrator.ActiveRangeId + "GP " + Math.Abs(thisPressure).ToString(CultureInfo.InvariantCulture));
        calibrator.Receive();
        ProgressEvent progress = new(this, "Applying " + Math.Round(thisPressure, 4) + " PSI to range " + calibrator.ActiveRangeId + ", waiting for stable");
        
        try
        {
            // A timeout is logged and swallowed, so the caller goes on to take data even if the
            // range never settled.
            await calibrator.WaitForStable(timeout, progress, ct);
        }
        catch (TimeoutException)
        {
            Logger.LogLine(LogLevel.Warning, "Calibrator", "Timed out waiting for stable");
        }
    }

    public async Task GotoZeroAsync(HybridCalibrator calibrator, int timeout, CancellationToken ct)
    {
        //measure barometric pressure and save it for an insert later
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

        calibrator.Send(calibrator.ActiveRangeId + "RP");
        var response = await calibrator.ReceiveAsync();
        var tokens = response.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The first space-separated token of the RP reply is read as the barometric value. An
        // empty reply or a non-numeric token makes this throw.
        double baro = double.Parse(tokens[0], CultureInfo.InvariantCulture);
        calibrator.BarometricPressure = baro;
        Logger.LogLine(LogLevel.Info, "Calibrator", "Baro is " + baro.ToString());

        //no trap needed since there is a defined absolute
    }
}
