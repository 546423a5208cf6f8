/*
 * Stands in for an automated pressure standard by prompting an operator and taking typed readings.
 * GotoPressureAsync asks the operator to apply a pressure and stores the entered reading.
 * GetAveragedPressureAsync then hands that stored reading back. A vented flag lets GotoZeroAsync
 * skip its prompt until a new pressure has been requested. Enable, Vent and Disable all funnel
 * through GotoZeroAsync, so each of them ends in at most one "zero or vent" prompt.
 */
using ElectronCgi.DotNet;

namespace CalValLib {

  public class ManualCalibrator : Calibrator, ICalibrator {
    public ManualCalibrator( CalibratorConfig config ) : base( config ) {
      // Four ranges are created, with indices 0 through 3.
      for ( int i = 0; i < 4; i++ ) {
        ranges[ i ] = new CalRange( i );
      }
    }

    /// <summary>
    /// Always true: no readings are polled to judge stability, and the operator's ENTER is the only
    /// wait.
    /// </summary>
    public bool IsStable { get { return true; } }

    public async override Task Enable( CancellationToken ct ) {
      if ( ct.IsCancellationRequested ) ct.ThrowIfCancellationRequested();

      Status.Update( this, new CalibratorStatusEvent( "Manual", "Active" ) );
      await GotoZeroAsync( 120, ct );
    }

    /// <summary>
    /// Last operator-entered reading, set by GotoPressureAsync and returned as is by
    /// GetAveragedPressureAsync.
    /// </summary>
    private double recievedPressure;
    /// <summary>
    /// True once the operator has confirmed zero. Each GotoPressureAsync clears it, so the next
    /// GotoZeroAsync prompts again.
    /// </summary>
    private bool vented = false;
    public async override Task GotoPressureAsync( double thisPressure, int timeout, CancellationToken ct ) {
      if ( ct.IsCancellationRequested ) ct.ThrowIfCancellationRequested();

      Manual.Update( this, new ManualEvent( $"Apply {Math.Round( thisPressure, 4 )} PSI to the {ActiveRange.PressureSchedules[ActiveRange.ScheduleNdx].NominalPressure} PSI module(s).  Input actual pressure standard reading in PSI and press ENTER to continue:", true, true, Math.Round( thisPressure, 4 ) ) );
      try {
        // Any failure here, including non-numeric text or a failed wait, is logged and replaced by
        // 9999.0 instead of being rethrown.
        this.recievedPressure = Convert.ToDouble( await Manual.WaitForTestResponseAsync( ct ) );
      } catch ( Exception ex ) {
        Logger.LogLine( LogLevel.Error, "ManCal", ex.ToString() );
        this.recievedPressure = 9999.0;
      }
      vented = false;
    }

    public override Task<double> GetAveragedPressureAsync( int numaverages, CancellationToken ct ) {
      if ( ct.IsCancellationRequested ) ct.ThrowIfCancellationRequested();

      Manual.Update( this, new ManualEvent( "Actual pressure standard reading was " + recievedPressure.ToString() + " PSI. Performing SCAN, please wait:", false ) );
      // numaverages is ignored; the single stored reading is returned as an already completed
      // task.
      return Task.FromResult( recievedPressure );
    }

    /// <summary>
    /// timeout is not used. The prompt waits only on the operator's response or on the wait
    /// failing.
    /// </summary>
    public async override Task GotoZeroAsync( int timeout = 30, CancellationToken ct = default( CancellationToken ) ) {
      //if the pressures we most recently sent to pressure modules is not zero, 
      //then vent the calibrator and record the zero explicitly
      if ( !vented ) {
        Manual.Update( this, new ManualEvent( "Zero or vent the pressure standard and press ENTER when stable" ) );
        try {
          // A failed wait is logged and still counts as vented, so the prompt is not repeated.
          await Manual.WaitForTestResponseAsync( ct );
        } catch ( Exception ex) {
          Logger.LogLine( LogLevel.Error, "ManCal", ex.ToString() );
        }
        vented = true;
      }
    }

    public override async Task Vent( CancellationToken ct = default( CancellationToken ) ) {
      await GotoZeroAsync(0,ct);//user vents
    }
    public async override Task Disable( CancellationToken ct ) {
      await GotoZeroAsync(0,ct);//user vents
    }
    public override void Check () {
      Logger.LogLine(LogLevel.Info, "TEST", "In the check function");
    }
  }
}
