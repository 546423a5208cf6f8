/*
 * Creates an AbsolutePressureScanner when the config reports an absolute model and a
 * PressureScanner otherwise, logging the concrete type. RTD scanners come only from
 * CreateRtdScanner.
 */
namespace CalValLib;

public class ScannerFactory : IScannerFactory
{
    public IScanner CreateScanner(ScannerConfig config)
    {
        IScanner device;
        if (config.IsAbsoluteModel())
            device = new AbsolutePressureScanner( config );
        else
            device = new PressureScanner( config );

        Logger.LogLine(LogLevel.Info, "ScannerFactory", $"Created {device.GetType()} {device.Model}_{device.SerialNo}");
        return device;
    }

    public IRtd CreateRtdScanner(ScannerConfig config)
    {
        IRtd device = new RtdScanner(config);
        Logger.LogLine(LogLevel.Info, "ScannerFactory", "Created " + device.GetType().ToString());
        return device;
    }
}
