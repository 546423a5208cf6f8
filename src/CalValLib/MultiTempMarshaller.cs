/*
 * Runs a data collection across a list of oven temperatures. It moves the oven to each temperature
 * with a dwell, runs the per-temperature work, then advances the index. At each pressure point,
 * DoPressureAsync starts scanning on every device while reading the calibrator and the oven at the
 * same time, and logs one point per device. Any failure during a temperature shuts down the
 * calibrator, oven and devices and rethrows. Subclasses supply updateCompletionTime, which is
 * called at the start of each temperature.
 */
namespace CalValLib {
  public abstract class MultiTempMarshaller : Marshaller {
    public IOven Oven { get; set; }
    /// <summary>
    /// Temperatures not yet finished, counting the current one. Example: 5 temperatures at index 2
    /// gives 3.
    /// </summary>
    public int RemainingTemps {
      get{return this.Oven.Temperatures.Length-this.Oven.Temperatures.CurrentNdx; }
    }
    private uint initialDwellMinutes;
    private uint tempDwellMinutes;
    public MultiTempMarshaller( TestConfig config, string name, uint initialDwell ) : base( config, name ) {
      IOvenFactory ovenFactory = new OvenFactory();
      this.Oven = ovenFactory.CreateOven(config);
      Logger.LogLine( LogLevel.Info, name, $"Created {this.Oven.GetType().ToString()}" );
      this.initialDwellMinutes = initialDwell;
      this.tempDwellMinutes = config.Temperatures.TempDwellMinutes;
    }
    public async override Task DoPressureAsync( double targetPress, List<IScanner> Devices, CancellationToken ct ) {
      //dispatch tasks
      List<Task> tasks = new List<Task>();
      // Progress reporting runs alongside the scans as one more awaited task.
      ProgressEvent progressEvent = new ProgressEvent( this, $"Scanning {NUMAVG} frames..." );
      foreach ( IScanner dev in Devices )
        tasks.Add( dev.ScanAsync( ct ) );

      Task<double> calReadTask = ActiveCalibrator.GetAveragedPressureAsync( NUMAVG, ct );
      tasks.Add( calReadTask );

      Task<double> ovenReadTask = Oven.GetAveragedTempAsync( NUMAVG, ct );
      tasks.Add( ovenReadTask );
      
      tasks.Add(progressEvent.ReportProgressAsync(NUMAVG));
      //results
      await Task.WhenAll( tasks );
      Logger.LogLine( LogLevel.Info, Name, "all tasks finished" );

      // Results are read only after WhenAll, so Result does not block here.
      double reference = calReadTask.Result;
      double temp = ovenReadTask.Result;
      // For a negative target, the reference is forced negative. Example: a reading of 4.9 against
      // a target of -5 is logged as -4.9.
      if ( targetPress < 0 ) {
        reference = Math.Abs( reference ) * -1;
      }
      foreach(IScanner dev in Devices) {
        // Every device must be a PressureScanner, or this cast throws.
        PressureScanner dev1 = (PressureScanner)dev;
        dev1.LogPoint( reference, targetPress, temp, (uint)(Oven.Temperatures.CurrentNdx) );
      }
    }

    public async override Task CollectDataAsync( CancellationToken ct ) {
      if ( ct.IsCancellationRequested ) ct.ThrowIfCancellationRequested();
      Logger.LogLine( LogLevel.Info, Name, $"Starting {Name}" );

      // The first temperature waits the initial dwell, and later ones wait tempDwellMinutes (set
      // at the end of each pass).
      int dwell = (int)initialDwellMinutes;

      Oven.Enable();

      // Do the first temperature layer (if there is one)
      foreach ( float nextTemp in Oven.Temperatures ) {
        try {
          updateCompletionTime();
          Oven.Temperatures.UpdatePoints();
          await Oven.GotoTempAsync( nextTemp, dwell, ct );
          await DoTempAsync( ct );
          try {
            // Stepping past the last temperature throws IndexOutOfRangeException, which is caught
            // here as normal completion. Other exceptions reach the outer handler.
            Oven.Temperatures.NextPoint();
            Logger.LogLine( LogLevel.Debug, Name, "going to next temp" );
          } catch ( IndexOutOfRangeException  ) {
            Logger.LogLine(LogLevel.Info, Name, "no more temperatures");
          }
        } catch ( Exception ex ) {
          // The error is reported, every device is shut down, and the exception is rethrown to the
          // caller.
          Error.Report( new CalValErrorEventArgs(this, ex.Message ?? "", ex) );
          await ActiveCalibrator.Disable( ct );
          Oven.Disable();
          foreach ( IScanner dev in Devices ) {
            dev.Disable();
          }
          throw;
        }
        dwell = (int)tempDwellMinutes;
      }
      Oven.Temperatures.CompletePoints();
      Oven.Disable();
      Logger.LogLine( LogLevel.Debug, Name, "exiting CollectDataAsync" );
    }

    public override void InitializeDevices() {
      base.InitializeDevices();
      try {
        // The base devices are initialized first. An oven that fails Check is reported with its
        // address and the exception rethrown.
        Oven.Check();
      } catch ( Exception ex ) {
        Error.Report( new CalValErrorEventArgs( this, $"Oven {Oven.Name} at {Oven.IpAddress}:{Oven.TcpPort} is unresponsive", ex ) );
        throw;
      }
    }

    public override void EstimateRemainingSeconds() {
      int subtotal;
      // Before any temperature is done, the first temperature uses the initial dwell. Example: 3
      // temperatures, 60 and 30 minutes give 3600 + 2*1800 = 7200 s. Otherwise the current
      // temperature counts a full dwell. Each calibrator adds its schedule points times (stable
      // dwell + NUMAVG) per remaining temperature.
      if(RemainingTemps == Oven.Temperatures.Length) {
        subtotal = (int)initialDwellMinutes*60;
        subtotal += (RemainingTemps-1)*(int)tempDwellMinutes*60;
      }
      else {
        subtotal = RemainingTemps * (int)tempDwellMinutes * 60;
      }
      foreach(ICalibrator cal in Calibrators) {
        subtotal += cal.NumSchedulePoints*STABLE_DWELL_SECONDS_DEFAULT*RemainingTemps;
        subtotal += cal.NumSchedulePoints*NUMAVG*RemainingTemps;
      }
      RemainingSeconds = subtotal;
    }

    
    /// <summary>
    /// Called before the points are updated and before the oven moves, once per temperature.
    /// </summary>
    protected abstract void updateCompletionTime();
  }
}
