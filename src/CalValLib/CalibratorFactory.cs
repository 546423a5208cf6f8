namespace CalValLib;

public class CalibratorFactory : ICalibratorFactory
{
    /// <summary>
    /// When isManual is true, config and calIndex are ignored and a ManualCalibrator is built from
    /// a fresh default CalibratorConfig.
    /// </summary>
    public ICalibrator CreateCalibrator(TestConfig config, int calIndex, bool isManual = false)
    {
        if (!isManual)
        {
            // if there are absolute pressures then we need a hybrid calibrator which includes a hybrid vac
            if (config.HasAbsoluteTargets())
            {
                // A missing vacuum is replaced with a manual one and written back into the shared
                // config, so later readers see it. Without this, new Vacuum(config.Vacuum) and the
                // log line below would dereference null.
                if (config.Vacuum == null)
                {
                    Logger.LogLine(LogLevel.Info, GetType().ToString(), "No vacuum was included in the configuration");
                    VacuumConfig vac = new VacuumConfig();
                    vac.isManual = true;
                    config.Vacuum = vac;
                }

                // if there were differentials and absolutes, we need a hybrid
                if (config.HasDifferentialTargets())
                {
                    Logger.LogLine(LogLevel.Info, GetType().ToString(), "Creating Hybrid Calibrator with " + (config.Vacuum.isManual ? "a manual" : "an automatic") + " vacuum");
                    // calIndex must be a valid index into config.Calibrators, or this throws.
                    return new HybridCalibrator(config.Calibrators[calIndex], new Vacuum(config.Vacuum));
                }

                // otherwise, an absolute calibrator
                Logger.LogLine(LogLevel.Info, GetType().ToString(), "Creating Absolute Calibrator with " + (config.Vacuum.isManual ? "a manual" : "an automatic") + " vacuum");
                return new AbsoluteCalibrator(config.Calibrators[calIndex], new Vacuum(config.Vacuum));
            }
            else
            {
                // otherwise, a standard gauge calibrator
                return new Calibrator(config.Calibrators[calIndex]);
            }
        }
        else  // isManual is only true in App-mediated cal/val
        {
            return new ManualCalibrator(new CalibratorConfig());
        }
    }
}
