namespace CalValLib;

/// <summary>
/// One scan of a scanner: a pressure and a temperature for each of its channels
/// </summary>
public class ScanFrame(double[] press, double[] temp)
{
    /// <summary>
    /// Both arrays are indexed by channel and have the same length.
    /// </summary>
    public double[] Press { get; } = press;
    public double[] Temp { get; } = temp;
}
