using System;

namespace CalValLib
{
/// <summary>
/// Represents a straightforward pressure calibration point with recorded zero and span at a target pressure.
/// </summary>
public class CalPoint
{
    public double[] MeasuredPress { get; set; }
    public double[] MeasuredTemp { get; set; }
    public double ActualPress { get; set; }
    public double Target { get; set; }
    public double ActualTemp { get; set; }
    public uint TempNdx { get; set; }

    /// <summary>
    /// Holds one data point that was recorded for a calibration step.
    /// </summary>
    /// <param name="x">Array of the pressures measured by the scanner</param>
    /// <param name="y">Array of the temperatures measured by the scanner</param>
    /// <param name="z">Pressure read by the test controller's secondary reference</param>
    public CalPoint( double[] x, double[] y, double z, double target)
    {
        // Copies element by element, so later changes to the caller's arrays do not alter this
        // point. A null x or y throws.
        MeasuredPress = new double[ x.Length ];
        MeasuredTemp = new double[ y.Length ];
        for(int i = 0; i < x.Length; i++)
            MeasuredPress[ i ] = x[ i ];
        for(int i = 0; i < y.Length; i++)
            MeasuredTemp[ i ] = y[ i ];
        ActualPress = z;
        Target = target;
        ActualTemp = 0;
    }

    /// <summary>
    /// TempNdx is left at 0.
    /// </summary>
    public CalPoint( double[] x, double[] y, double z, double target, double temp )
    {
        MeasuredPress = new double[ x.Length ];
        MeasuredTemp = new double[y.Length];
        for (int i = 0; i < x.Length; i++)
            MeasuredPress[i] = x[i];
        for (int i = 0; i < y.Length; i++)
            MeasuredTemp[i] = y[i];
        ActualPress = z;
        Target = target;
        ActualTemp = temp;
    }

    public CalPoint( double[] x, double[] y, double z, double target, double temp, uint tempNdx)
    {
        MeasuredPress = new double[x.Length];
        MeasuredTemp = new double[y.Length];
        for (int i = 0; i < x.Length; i++)
            MeasuredPress[i] = x[i];
        for (int i = 0; i < y.Length; i++)
            MeasuredTemp[i] = y[i];
        ActualPress = z;
        Target = target;
        ActualTemp = temp;
        TempNdx = tempNdx;
    }

    public CalPoint()
    {
        // Always 16 zeroed channels, regardless of any CalData channel count.
        MeasuredPress = new double[ 16 ];
        MeasuredTemp = new double[ 16 ];
    }

    /// <summary>
    /// Points built without a tempNdx carry 0, so they match only tempNdx 0.
    /// </summary>
    public bool MatchesTempNdx( uint tempNdx )
    {
        return TempNdx == tempNdx;
    }
}
}
