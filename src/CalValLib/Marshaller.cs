namespace CalValLib {
    /// <summary>
    /// Runs each calibrator, then each of its ranges, then each pressure schedule. Subclasses
    /// supply schedule handling, data processing and the time estimate.
    /// </summary>
    public abstract class Marshaller : ICalValMarshaller {
        public const int STABLE_DWELL_SECONDS_DEFAULT = 120;
        public const int NUMAVG = 16;
        public string Name { get; set; }
        public List<ICalibrator> Calibrators = new List<ICalibrator>();
        public ICalibrator? ActiveCalibrator;
        public List<IScanner> Devices {get; set;}
        public int RemainingSeconds { get; set; }
        public DateTime EstimatedCompletionTime { get{return DateTime.Now.AddSeconds(RemainingSeconds);} }

        public abstract Task DoScheduleAsync( PressureSchedule pressures, List<IScanner> Devices, CancellationToken ct );
        public abstract Task ProcessDataAsync();
        public abstract void ProcessData( string path );
        public abstract void EstimateRemainingSeconds();

        /// <summary>
        /// One calibrator is created per config entry, chosen by index. If there are none, a single
        /// calibrator for index 0 is created, so ActiveCalibrator is always set after construction.
        /// </summary>
        public Marshaller( TestConfig config, string name, bool isManual = false ) {
            ICalibratorFactory calibratorFactory = new CalibratorFactory();
            Name = name;
            int ndx = 0;
            if (config.Calibrators != null) {
                foreach (CalibratorConfig calConfig in config.Calibrators) {
                    Calibrators.Add( calibratorFactory.CreateCalibrator( config, ndx, isManual ) );
                    Logger.LogLine( LogLevel.Info, name, $"Created {Calibrators[ndx].GetType().ToString()}" );
                    ndx++;
                }
            }

            if ( Calibrators.Count == 0 ) {
                Calibrators.Add( calibratorFactory.CreateCalibrator( config, 0, isManual ) );
            }

            ActiveCalibrator = Calibrators[ 0 ];
            Devices = new List<IScanner>();
        }

        public virtual async Task DoPressureAsync(double targetPress, List<IScanner> Devices, CancellationToken ct) {

            //dispatch tasks
            List<Task> tasks = new List<Task>();
            ProgressEvent progressEvent = new ProgressEvent(this, $"Scanning {NUMAVG} frames...");

            foreach (IScanner dev in Devices)
                tasks.Add(dev.ScanAsync(ct));

            // Scanner scans, the averaged calibrator reading and the progress report run
            // concurrently. WhenAll waits for all of them and rethrows a failure.
            Task<double> calReadTask = ActiveCalibrator.GetAveragedPressureAsync(NUMAVG, ct);
            tasks.Add(calReadTask);
            tasks.Add(progressEvent.ReportProgressAsync(NUMAVG));

            //results
            await Task.WhenAll(tasks);

            // Log
            double reference = calReadTask.Result;
            // Forces the reference negative for negative targets. For example, a reading of 2.5
            // for target -2.5 is logged as -2.5, and a reading that is already negative stays
            // negative.
            if(targetPress <0)
            {
               reference = Math.Abs(reference)*-1;
            }
            foreach (IScanner dev in Devices) {
                Logger.LogLine(
                    LogLevel.Info,
                    "VAL",
                    $"logging {targetPress} PSI point for {dev.Model}_{dev.SerialNo}"
                );
                dev.LogPoint(reference, targetPress);
            }

            // Checked after logging, so the points from this step are recorded before cancellation
            // surfaces.
            if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
        }

        //to be called from CollectData
        public async Task DoRangeAsync( CancellationToken ct ) {
            if ( ct.IsCancellationRequested ) ct.ThrowIfCancellationRequested();

            // Venting comes before the autozero, so the zero is taken at vent.
            await ActiveCalibrator.Vent( ct );
            await ActiveCalibrator.AutozeroAsync( 60, ct );
            int thisRange = ActiveCalibrator.ActiveRangeId;
            // Only devices matching the calibrator's current range are enabled and scanned for it.
            List<IScanner> activeDevices = Devices.Where( dev => dev.Matches( thisRange ) ).ToList();

            activeDevices.ForEach( dev => dev.Enable() );
            // Exact type comparison, so subclasses of these two types do not run the zero routine.
            // A zero timeout is reported and the schedules still run.
            if (GetType().Equals(typeof(ValidationMarshaller)) || GetType().Equals(typeof(FieldValidationMarshaller))) {
              try {
                await ActiveCalibrator.ActiveRange.zeroer.Do( ActiveCalibrator, activeDevices, ct );
              } catch ( TimeoutException ex ) {
                Error.Report( new CalValErrorEventArgs( this, "Zero routine timed out", ex ) );
              }
          } else {
            Logger.LogLine( LogLevel.Info, Name, $"Zero routine not supported for {GetType()}" );
          }
            // ScheduleNdx must track the schedule being run, because ManualCalibrator reads it for
            // its prompt text.
            ActiveCalibrator.ActiveRange.ScheduleNdx = 0;
            foreach ( PressureSchedule pressures in ActiveCalibrator.ActiveRange.PressureSchedules ) {
                await DoScheduleAsync( pressures, activeDevices, ct );
                ActiveCalibrator.ActiveRange.ScheduleNdx++;
            }

            // Reached only on success; on an exception the devices stay enabled here.
            await ActiveCalibrator.Vent( ct );
            activeDevices.ForEach( dev => dev.Disable() );
        }

        /// <summary>
        /// Ranges advance until an IndexOutOfRangeException, which is the only way out of the inner
        /// loop. One thrown inside DoRangeAsync also ends it.
        /// </summary>
        public async Task DoTempAsync( CancellationToken ct ) {
            foreach ( ICalibrator cal in Calibrators ) {
                bool moreRanges = true;
                ActiveCalibrator = cal;
                await ActiveCalibrator.Enable( ct );
                while ( moreRanges ) {
                    try {
                        await DoRangeAsync( ct );
                        ActiveCalibrator.NextRange();
                    } catch ( IndexOutOfRangeException ) {
                        if ( ct.IsCancellationRequested ) ct.ThrowIfCancellationRequested();
                        Logger.LogLine( LogLevel.Info, Name, $"No more ranges for this temp in calibrator {ActiveCalibrator.Name}" );
                        moreRanges = false;
                    }
                }
                // Each calibrator is disabled before the next one is enabled.
                await ActiveCalibrator.Disable( ct );
                Logger.LogLine( LogLevel.Debug, Name, $"Calibrator-{ActiveCalibrator.Name} disconnected for next temp dwell" );
            }
        }

        public async virtual Task CollectDataAsync( CancellationToken ct ) {
            if ( ct.IsCancellationRequested ) ct.ThrowIfCancellationRequested();
            Logger.LogLine( LogLevel.Info, Name, $"Starting {Name}" );
            try {
                await DoTempAsync( ct );
            } catch ( Exception ex ) {
                // The original exception reaches only the error report. Callers get a bare
                // InvalidOperationException after the active calibrator and all devices are
                // disabled.
                Error.Report( new CalValErrorEventArgs( this, ex.Message ?? "", ex ) );
                await ActiveCalibrator.Disable( ct );
                Logger.LogLine( LogLevel.Info, Name, $"Disabling Devices" );
                foreach ( IScanner dev in Devices ) {
                    dev.Disable();
                }
                throw new InvalidOperationException();
            }
            Logger.LogLine( LogLevel.Debug, Name, "exiting CollectDataAsync" );
        }

        public virtual void InitializeDevices() {
            try {
                foreach(ICalibrator cal in Calibrators) {
                    // Set before each Check so the error message names the calibrator that failed.
                    // On success it is left at the last calibrator.
                    ActiveCalibrator = cal;
                    cal.Check();
                }
            } catch(InvalidConfigurationException ex) {
                Error.Report( new CalValErrorEventArgs( this, $"Calibrator {ActiveCalibrator.Name}: {ex.Message}", ex ) );
                throw;
            } catch (Exception ex) {
                Error.Report( new CalValErrorEventArgs( this, $"Calibrator {ActiveCalibrator.Name} at {ActiveCalibrator.IpAddress}:{ActiveCalibrator.TcpPort} is unresponsive", ex ) );
                throw;
            }
        }
    }
}
