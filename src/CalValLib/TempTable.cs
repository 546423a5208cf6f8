using System.Collections;
using System.Diagnostics.Metrics;

namespace CalValLib;

/// <summary>
/// Temp table
/// </summary>
public class TempTable : ITable, IEnumerable<Temp>
{

    /// <summary>
    /// Collection of saved Temps
    /// </summary>
    public List<Temp> temps;
    /// <summary>
    /// Count of how many Temps are in this TempTable
    /// </summary>
    public int NumRows { get { return temps.Count; } }

    /// <summary>
    /// Constructor 
    /// </summary>
    /// <param name="data"> POCO that contains everything needed to perform a calibration</param>
    public TempTable(CalData data)
    {
        temps = new List<Temp>();
        int numChans = data.NumChannels;
        for (int i = 0; i < numChans; i++)
        {
            // The index is a uint, so the scan also stops if ++tNdx wraps round to 0.
            uint tNdx = 0;
            // Iterate over calTable and average rtd values for each point
            do
            {
                try
                {
                    var wanted = new List<CalPoint>(data.Points.Where(p => p.MatchesTempNdx(tNdx)));
                    // MeasuredTemp is indexed by channel position (0-based), not by absolute
                    // channel number.
                    var measureds = wanted.Select(p => p.MeasuredTemp[i]).ToList();
                    // The first temperature index with no points ends the scan for this channel,
                    // so the indices must run on from 0 without gaps.
                    if (measureds.Count == 0) break;
                    var actuals = wanted.Select(p => p.ActualTemp).ToList();
                    // The reported channel number is offset by BaseChannel.
                    AddTemp(measureds.Average(), data.BaseChannel + i, actuals.Average(), tNdx);

                }
                catch (Exception ex)
                {
                    // The error is reported and this channel stops, but the remaining channels are
                    // still processed.
                    Error.Report(new CalValErrorEventArgs(this, ex.Message, ex));
                    break;
                }
            } while (++tNdx != 0);

        }
    }

    public void AddTemp(double rtd, int channel, double actual, uint ndx)
    {
        {
            Temp t = new Temp(rtd, channel, actual, ndx);
            temps.Add(t);
            Logger.LogLine(LogLevel.Info, "Temp", t.ToString());
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public IEnumerator<Temp> GetEnumerator()
    {
        return temps.GetEnumerator();
    }
}
