using System.Collections.Generic;
using System.Collections;

namespace CalValLib;

/// <summary>
/// There is one Insert per point per channel, in point-major order. With BaseChannel 3 and 2
/// channels, each point adds channels 3 and 4. NumRows is points × channels.
/// </summary>
public class InsertTable : ITable, IEnumerable<Insert>
{
    // placeholder list to keep data in
    public List<Insert> inserts;
    public int NumRows { get { return inserts.Count; } }

    public InsertTable(CalData data)
    {
        int numChannels = data.NumChannels;
        inserts = new List<Insert>();
        foreach (var pt in data.Points)
        {
            for (int c = 0; c < numChannels; c++)
            {
                // this only works if the channels are sequential. There isn't input validation in the gui for this
                // at the moment, so be careful!
                AddInsert(pt.MeasuredTemp[c], data.BaseChannel + c, pt.ActualPress, pt.MeasuredPress[c]);
            }
        }
    }

    // inputs a new insert into list
    public void AddInsert(double rtd, int channel, double actual, double press)
    {
        inserts.Add(new Insert(rtd, channel, actual, press));
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public IEnumerator<Insert> GetEnumerator()
    {
        return inserts.GetEnumerator();
    }
}
