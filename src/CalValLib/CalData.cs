using System;
using System.Buffers;
using System.Collections.Generic;

namespace CalValLib
{
/// <summary>
/// Represents all of the calzeroing data and scan data for each channel measured during a cal set in memory
/// </summary>
public class CalData
{
    private List<CalPoint> points;
    private int baseChannel;
    private int numChannels;

    /// <summary>
    /// Setters discard the value. NumPoints always reflects the list, and the channel range is
    /// fixed by the constructor.
    /// </summary>
    public int NumPoints { get => points.Count; set => _ = value; }

    public int BaseChannel { get => baseChannel; set => _ = value; }

    public int NumChannels { get => numChannels; set => _ = value; }

    public List<CalPoint> Points => points;

    /// <summary>
    /// Initializes a subset of calibration data starting at a given calibration channel and spanning a given number of channels
    /// </summary>
    public CalData( int baseChannel, int numChannels )
    {
        points = new List<CalPoint>();
        this.numChannels = numChannels;
        this.baseChannel = baseChannel;
    }

    /// <summary>
    /// Leaves BaseChannel and NumChannels at 0.
    /// </summary>
    public CalData()
    {
        points = new List<CalPoint>();
    }

    public void SetPoint( CalPoint point )
    {
         points.Add(point);
    }

    public void LogPoint( ScanFrame frame, double actual, double target, double temp, uint tempNdx )
    {
        // copy over only everything in this range
        double[] press = new double[ numChannels ];
        double[] temps = new double[ numChannels ];
        // baseChannel is 1-based. For example, baseChannel 17 with numChannels 16 copies frame
        // elements 16 to 31. Array.Copy throws if the frame is shorter than baseChannel - 1 +
        // numChannels.
        Array.Copy( frame.Press, baseChannel - 1, press, 0, numChannels );
        Array.Copy( frame.Temp, baseChannel - 1, temps, 0, numChannels );
        points.Add( new CalPoint( press, temps, actual, target, temp, tempNdx ) );
    }

    /// <summary>
    /// Records no temperature, so ActualTemp and TempNdx stay 0.
    /// </summary>
    internal void LogPoint( ScanFrame frame, double actual, double target )
    {
        double[] press = new double[ numChannels ];
        double[] temps = new double[ numChannels ];

        Array.Copy( frame.Press, baseChannel - 1, press, 0, numChannels );
        Array.Copy( frame.Temp, baseChannel - 1, temps, 0, numChannels );
        points.Add( new CalPoint( press, temps, actual, target ) );
    }
}
}
