/*
 * Drives an absolute-pressure calibrator that needs a vacuum pump. Enable starts the pump and
 * waits out its dwell before it connects and selects the first range. Disable vents if the
 * calibrator is controlling, disconnects, then stops the pump. Pressure and zero commands go to
 * the active range, then the code waits for stable readings; a timeout there is logged, not
 * thrown. Going to zero also reads the barometric pressure and stores it in BarometricPressure,
 * which zeroing code reads afterwards.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Globalization;

namespace CalValLib
{
public class AbsoluteCalibrator : Calibrator, ICalibrator
{
    /// <summary>
    /// Pump used by Enable and Disable; every constructor sets it.
    /// </summary>
    private IVacuum vacuum;
    public double BarometricPressure { get; set; }

    public AbsoluteCalibrator( CalibratorConfig config, ITcpClient clientStub, IVacuum vac) : base(config, clientStub) 
    {
        vacuum = vac;
    }

    public AbsoluteCalibrator( CalibratorConfig config, IVacuum vac ) : base(config)
    {
        vacuum = vac;
    }

    public AbsoluteCalibrator( CalibratorConfig config, IAsyncDelayer mockDelayer, ITcpClient mockClient, IVacuum vac ) : base(config, mockDelayer, mockClient)
    {
        vacuum = vac;
    }

    public override async Task Enable( CancellationToken ct )
    {
        Status.Update(this, new CalibratorStatusEvent(this.Name, "active"));
        // Vacuum failures are only logged, so connection and range setup still go ahead without
        // vacuum.
        await DrawVacuum(ct); // try to draw vacuum first, then connect and set ranges
        Connect( );  // Connects to IP address through TcpClient
        FirstRange( );   // Sets up calibrator ranges

    }

    public override async Task Disable(CancellationToken ct)
    {
        if(IsControlling())
        {
            // Passes default, so venting cannot be cancelled during shutdown.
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

    private async Task DrawVacuum(CancellationToken ct)
    {
        try
        {
            Logger.LogLine(LogLevel.Info, Name, "Turning on vacuum");
            vacuum.Start();
            await Delayer.Delay(TimeSpan.FromSeconds(vacuum.DwellSeconds), ct);
        }
        catch
        {
            Logger.LogLine(LogLevel.Warning, Name, "Failed to start vacuum");
            return;
        }
    }

    public override async Task GotoPressureAsync(double thisPressure, int timeout, CancellationToken ct)
    {
        // Only positive targets are sent; zero or negative pressure throws ArgumentException
        // before anything reaches the instrument.
        if (thisPressure > 0)
        {
            // Invariant formatting keeps a period as the decimal separator, e.g. range id 1 at
            // 14.7 sends "1GP 14.7".
            Send(FormattableString.Invariant($"{ActiveRangeId}GP {Math.Abs(thisPressure)}"));
            Receive();

            ProgressEvent e = new(this, $"Applying {Math.Round(thisPressure, 4)} PSI to range {ActiveRangeId}, waiting for stable");
            try
            {
                await WaitForStable(timeout, e, ct);
            }
            catch (TimeoutException)
            {
                Logger.LogLine(LogLevel.Warning, "Calibrator", "Timed out waiting for stable");
            }
        }
        else
        {
            throw new ArgumentException();
        }
    }


    public override async Task GotoZeroAsync( int timeout, CancellationToken ct )
    {
        Send($"{ActiveRangeId}ZO");
        Receive();
         ProgressEvent waitMessage = new ProgressEvent (this, $"Venting range {ActiveRangeId}, waiting for stable");
            try
            {
                await WaitForStable(timeout, waitMessage, ct);
            }
            catch (TimeoutException)
            {
                Logger.LogLine(LogLevel.Warning, "Calibrator", "Timed out waiting for stable");
            }

        Send($"{ActiveRangeId}RP");
        string tmp = await ReceiveAsync( );
        // The first whitespace-separated token of the RP reply is parsed as the barometric
        // pressure; a non-numeric token throws FormatException.
        double baro = Convert.ToDouble( tmp.Split( ' ', StringSplitOptions.RemoveEmptyEntries)[ 0 ], CultureInfo.InvariantCulture );
        
        BarometricPressure = baro;
        Logger.LogLine(LogLevel.Info, "Calibrator", "Baro is " + baro.ToString());
    }
}
}
