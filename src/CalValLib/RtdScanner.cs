namespace CalValLib;

/// <summary>
/// Reads the RTD counts of a pressure scanner's channels
/// </summary>
public class RtdScanner(ScannerConfig config) : PressureScanner(config), IRtd
{
    public async Task<double[]> GetAveragedRtdCountsAsync(CancellationToken ct)
    {
        // raw counts, not engineering units
        SetVariable("EU", "0");
        await ScanAsync(ct);
        // EU is left at 0 after this scan, so Temp holds raw counts.
        return frame!.Temp;
    }
}
