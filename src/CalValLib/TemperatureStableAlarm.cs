using System.Collections;
namespace CalValLib;

/// <summary>
/// Class to check the difference between the largest and smallest difference
/// </summary>
public class TemperatureStableAlarm
{
    private float _stableThreshold;
    private float _tempThreshold;
    /// <summary>
    /// There is always one queue for each of 16 RTDs.
    /// </summary>
    private Queue[] q; //Q for each rtd in system. Size is equal to _depth
    private int _depth;
    private float? diff; // gets set after CalculateDiff() is ran
    /// <summary>
    /// The event received when the alarm state changes
    /// </summary>
    /// 		
    public event EventHandler<StableEventArgs>? RaiseStableEvent;
    /// <summary>
    /// The difference between the min and max measured values of temperature
    /// </summary>
    public float Diff
    {
        get
        {
            if (diff.HasValue)
            {
                return diff.Value;
            }
            else
            {
                // Diff is only available after the first full window and becomes unavailable again
                // after HandleAlarm.
                throw new InvalidOperationException("Not enough records to calculate Diff");
            }
        }
    }
    /// <summary>
    /// The count of elements in the queue
    /// </summary>
    public int Length { get { return q[0].Count; } }

    /// <summary>
    /// Queue for each RTD and remove old logs after count == depth
    /// </summary>
    /// <param name="depth">how long till old items are removed from Queue</param>
    public TemperatureStableAlarm(int depth)
    {
        _depth = depth;
        // 6500 is the default stability threshold. The 0.125 temperature threshold is fixed in
        // both constructors.
        _stableThreshold = 6500.0F;
        _tempThreshold = 0.125F; // 0.125C
        q = new Queue[16];
        for (int i = 0; i < 16; i++)
        {
            q[i] = new Queue(_depth);
        }
    }

    /// <summary>
    /// Queue for each RTD and remove old logs after count == depth. Overwrite threshold length
    /// </summary>
    /// <param name="depth">how long till old items are removed from Queue</param>
    /// <param name="threshold">the standard deviation in temperature</param>
    public TemperatureStableAlarm(int depth, float threshold)
    {
        _depth = depth;
        _stableThreshold = threshold;
        _tempThreshold = 0.125F;
        q = new Queue[16];
        for (int i = 0; i < 16; i++)
        {
            q[i] = new Queue(_depth);
        }
    }

    /// <summary>
    /// Store values in queue. If queue resides above its bounds, remove oldest item
    /// </summary>
    public void LogTemp(double rtdTemp)
    {
        Logger.LogLine(LogLevel.Debug, this.GetType().ToString(), $"current rtd reading: {rtdTemp}");
        // This overload fills only q[0]. Empty queues give 0 - 8388607 as their difference, which
        // is never larger, so Diff then reflects q[0] alone.
        if (q[0].Count == _depth) q[0].Dequeue();
        q[0].Enqueue(rtdTemp);
        CalculateDiff();
    }

    public void LogTemp(double[] temp)
    {
        // temp must hold at least 16 values, or an IndexOutOfRangeException is thrown.
        for (int i = 0; i < 16; i++)
        {
            if (q[i].Count == _depth) q[i].Dequeue();
            q[i].Enqueue(temp[i]);
        }
        CalculateDiff();
    }

    /// <summary>
    /// Fires Raiseevent to notify subscribers
    /// </summary>
    /// <param name="e"> A StableEventArgs with either a true/false</param>
    protected virtual void StableAlarm(StableEventArgs e)
    {
        // The handler is copied to a local so that an unsubscribe between the null check and the
        // call cannot leave it null.
        EventHandler<StableEventArgs>? handler = RaiseStableEvent;
        if (handler != null)
        {
            handler(this, e);
        }
    }

    /// <summary>
    /// Takes the rtd value and subtracts it from running lowest read
    /// </summary>F
    private void CalculateDiff()
    {
        // Diff is only computed once q[0] holds a full window of depth readings.
        if (q[0].Count == _depth)
        {
            // Because largest starts at 0, diff is never negative.
            float largest = 0;
            Logger.LogLine(LogLevel.Info, this.GetType().ToString(), "channel,max,min,localDiff,currentLargestDiff");
            for (int i = 0; i < 16; i++)
            {
                float localMax = 0;
                // The sentinel is 2^23 - 1 = 8388607.
                float localMin = (float)Math.Pow(2, 23) - 1;
                foreach (double val in q[i])
                {
                    if (val > localMax)
                    {
                        localMax = (float)val;
                    }

                    if (val < localMin)
                    {
                        localMin = (float)val;
                    }
                }
                float localDiff = localMax - localMin;
                if (localDiff > largest)
                {
                    largest = localDiff;
                }
                Logger.LogLine(LogLevel.Info, this.GetType().ToString(), $"{i + 1},{localMax},{localMin},{localDiff},{largest}");

            }
            diff = largest;
        }
        else
        {
            Logger.LogLine(LogLevel.Info, this.GetType().ToString(), $"q[0].Count: {q[0].Count}");
        }
    }

    /// <summary>
    /// Checks to see if the Diff is under threshold, and returns a true/false
    /// </summary>
    /// <returns> True if below threhold; else false</returns>
    public bool CheckStable()
    {
        // A null diff, meaning no full window yet or just after HandleAlarm, counts as not stable.
        if (diff.HasValue && diff < _stableThreshold) return true;
        return false;
    }

    /// <summary>
    /// Checks current oven temperature against expected temperature and returns
    /// true if they are within threshold 
    /// </summary>
    /// <param name="expectedTemp"> The temperature we expect the oven to be at</param>
    /// <param name="ovenTemp"> The current measured oven temperature</param>
    /// <returns></returns>
    public bool CheckTemp(double expectedTemp, double ovenTemp)
    {
        // The comparison is strict, so a difference of exactly 0.125 fails.
        if (Math.Abs(expectedTemp - ovenTemp) < _tempThreshold) return true;
        return false;
    }

    /// <summary>
    /// Raises the event, then clears every queue and diff, so stability must be shown again from a
    /// new full window.
    /// </summary>
    public void HandleAlarm()
    {
        StableAlarm(new StableEventArgs("Temps are stable!"));
        ClearAll();
        diff = null;
    }

    private void ClearAll()
    {
        for (int i = 0; i < 16; i++)
        {
            q[i].Clear();
        }
    }
}
