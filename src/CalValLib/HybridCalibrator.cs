/*
 * A calibrator that switches between gauge and absolute behaviour per range and controls a vacuum.
 * FirstRange and NextRange pick one of two shared state objects from the active range's PressType.
 * GotoPressureAsync and GotoZeroAsync forward to that state, which sends its commands back through
 * this calibrator. Enable starts the vacuum and waits its dwell time before connecting and
 * selecting the first range. Disable vents only if the calibrator is controlling, then disconnects
 * and stops the vacuum.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalValLib;

public class HybridCalibrator : Calibrator, ICalibrator
{
    // Shared states for gauge and absolute pressure ranges.
    private static IPressModeState gaugePressModeState = new GaugePressModeState();
    /// <summary>
    /// Neither state class has fields, so every HybridCalibrator shares these same two instances.
    /// </summary>
    private static IPressModeState absPressModeState = new AbsolutePressModeState();

    private IPressModeState pressModeState;
    private IVacuum vacuum;

    /// <summary>
    /// Set by the absolute-mode zero step from the RP reply.
    /// </summary>
    public double BarometricPressure { get; set; }

    public HybridCalibrator(CalibratorConfig config, ITcpClient clientStub, IVacuum vac) : base(config, clientStub)
    {
        // Gauge mode applies until FirstRange reads the first range's type.
        pressModeState = gaugePressModeState;
        vacuum = vac;
    }

    public HybridCalibrator(CalibratorConfig config, IVacuum vac) : base(config)
    {
        pressModeState = gaugePressModeState;
        vacuum = vac;
    }

    public HybridCalibrator(CalibratorConfig config, IAsyncDelayer mockDelayer, ITcpClient mockClient, IVacuum vac) : base(config, mockDelayer, mockClient)
    {
        pressModeState = gaugePressModeState;
        vacuum = vac;
    }

    public override void FirstRange()
    {
        base.FirstRange();
        pressModeState = ActiveRange.PressType == PressType.Absolute ? absPressModeState : gaugePressModeState;
    }

    public override void NextRange()
    {
        base.NextRange();
        pressModeState = ActiveRange.PressType == PressType.Absolute ? absPressModeState : gaugePressModeState;
    }

    public override async Task Enable(CancellationToken ct)
    {
        Status.Update(this, new CalibratorStatusEvent(Name, "active"));
        try
        {
            Logger.LogLine(LogLevel.Info, Name, "Turning on vacuum");
            vacuum.Start();
            // A vacuum failure or a cancelled dwell is only logged, and Enable still connects and
            // selects the first range.
            await Delayer.Delay(TimeSpan.FromSeconds(vacuum.DwellSeconds), ct);
        }
        catch
        {
            Logger.LogLine(LogLevel.Warning, Name, "Failed to start vacuum");
        }
        Connect();
        FirstRange();
    }

    public override async Task Disable(CancellationToken ct)
    {
        if (IsControlling())
        {
            // Vent gets a default token, so cancelling ct cannot interrupt venting during
            // shutdown.
            await Vent(default);
        }
        Disconnect();
        try
        {
            Logger.LogLine(LogLevel.Info, Name, "Turning off vacuum");
            vacuum.Stop();
        }
        catch
        {
            Logger.LogLine(LogLevel.Warning, Name, "Failed to stop vacuum");
        }
        Status.Update(this, new CalibratorStatusEvent(Name, "inactive"));
    }

    public override async Task GotoPressureAsync(double thisPressure, int timeout, CancellationToken ct)
    {
        await pressModeState.GotoPressureAsync(this, thisPressure, timeout, ct);
    }

    public override async Task GotoZeroAsync(int timeout, CancellationToken ct)
    {
        await pressModeState.GotoZeroAsync(this, timeout, ct);
    }
}
