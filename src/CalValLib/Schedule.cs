using System.Collections;

namespace CalValLib;

/// <summary>
/// The NumPoints values from Min to Max of a points config, walked one point at a time
/// </summary>
public abstract class Schedule : IEnumerable<float>
{
    private readonly float[] points;

    public PointsConfig Config { get; }
    public int Length => points.Length;
    public int CurrentNdx { get; private set; }
    /// <summary>
    /// Throws IndexOutOfRangeException past the last point or on an empty schedule. Enumerating
    /// does not advance CurrentNdx; NextPoint does.
    /// </summary>
    public float CurrentValue => points[CurrentNdx];

    protected Schedule(PointsConfig config, int precision)
    {
        Config = config;
        points = new float[config.NumPoints];
        // Points are evenly spaced and include both ends: Min 0, Max 10 and 5 points give a step
        // of 2.5 and 0, 2.5, 5, 7.5, 10. One point gives only Min.
        float step = config.NumPoints > 1 ? (config.Max - config.Min) / (config.NumPoints - 1) : 0;
        for (int i = 0; i < points.Length; i++)
        {
            points[i] = (float)Math.Round(config.Min + i * step, precision);
        }
    }

    public void NextPoint()
    {
        CurrentNdx++;
    }

    public abstract void UpdatePoints();

    // each walk through the schedule starts at its first point
    public IEnumerator<float> GetEnumerator()
    {
        CurrentNdx = 0;
        return ((IEnumerable<float>)points).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
