/*
 * Holds one scanner's validation results as ranges of per-channel points, each scored as a
 * percent-of-full-scale error against its range's nominal pressure and tolerance. These roll up
 * into a worst point, a failure count and a pass flag. ValidationRange computes each point's error
 * and pass status once, when the point is added, and ValidationData only reads them back.
 * ValidationDataReader loads one of these from an XML file.
 */
using System.Xml.Serialization;

namespace CalValLib;

[Serializable]
public class ValidationData
{
    /// <summary>
    /// The list passed to the constructor is stored by reference, so later changes the caller makes
    /// to it show up here.
    /// </summary>
    private List<ValidationRange> ranges;

    public string Model { get; set; }
    public string SerialNo { get; set; }
    /// <summary>
    /// The setter discards its value, so Ranges always returns the list a constructor set.
    /// </summary>
    public List<ValidationRange> Ranges { get => ranges; set { } }
    /// <summary>
    /// Takes the point with the largest absolute PercentFsError in each range, then the largest of
    /// those candidates; ties keep the earlier point because OrderByDescending is stable. E.g.
    /// ranges with errors {-0.3, 0.1} and {0.2} give candidates -0.3 and 0.2, so -0.3 wins. First()
    /// throws InvalidOperationException when Ranges, or any range's Points, is empty.
    /// </summary>
    public ValidationPoint WorstPoint 
    {
        get
        {
            var l = new List<ValidationPoint>();
            foreach (var range in Ranges)
                l.Add(range.Points.OrderByDescending(x => Math.Abs(x.PercentFsError)).First());

            return l.OrderByDescending(x => Math.Abs(x.PercentFsError)).First();
        }
    }
    public int NumFailedPoints 
    {
        get
        {
            var n = 0;
            foreach (var range in Ranges)
                n += range.Points.Where(x => !x.InSpec).Count();

            return n;
        }
    }
    /// <summary>
    /// True whenever no point has InSpec false, including when there are no ranges or points.
    /// </summary>
    public bool Passed => (this.NumFailedPoints ==  0);

    public ValidationData(string model, string serialNo, List<ValidationRange> ranges)
    {
        this.ranges = ranges;
        Model = model;
        SerialNo = serialNo;
    }

    /// <summary>
    /// XmlSerializer needs a public parameterless constructor; this one starts with an empty list.
    /// </summary>
    public ValidationData()
    {
        ranges = new List<ValidationRange>();
    }
}


[Serializable]
public class ValidationRange
{
    private List<ValidationPoint> points;

    public float Npr { get; set; }
    public float Tolerance { get; set; }
    /// <summary>
    /// Always the current point count; assignments are ignored.
    /// </summary>
    public int NumRows { get => points.Count; set { } }
    public List<ValidationPoint> Points { get => points; set { } }

    /// <summary>
    /// Emits one point per calibration point per channel, in point-major order, numbering channels
    /// from data.BaseChannel. E.g. 2 points on 3 channels starting at 8 give channels 8, 9, 10, 8,
    /// 9, 10. Npr and Tolerance are assigned before the loop because AddPoint reads them.
    /// </summary>
    public ValidationRange(CalData data, float npr, float tolerance)
    {      
        int channelCount = data.NumChannels;
        points = new List<ValidationPoint>();
        Npr = npr;
        Tolerance = tolerance;

        foreach (var point in data.Points)
        {
            for (int i = 0; i < channelCount; i++)
            {
                AddPoint(
                    data.BaseChannel + i,
                    point.MeasuredTemp[i],
                    point.Target,
                    point.ActualPress,
                    point.MeasuredPress[i]);
            }
        }
    }

    public ValidationRange()
    {
        points = new List<ValidationPoint>();
    }

    /// <summary>
    /// delta = measured - actual, error = delta × 100 / Npr, and the point is in spec when |error|
    /// &lt;= Tolerance. E.g. Npr 10, actual 5.00 and measured 5.02 give delta 0.02 and 0.2 %, which
    /// passes a tolerance of 0.25. With Npr 0 the error becomes infinite or NaN, and both fail the
    /// check.
    /// </summary>
    public void AddPoint(int channel, double temp, double target, double actual, double measured)
    {
        var delta = (measured - actual);
        var pfse = (delta * 100.0) / Npr;

        bool inSpec = Math.Abs(pfse) <= Tolerance;

        points.Add(
            new ValidationPoint(
                channel,
                temp,
                target,
                actual,
                measured,
                delta,
                pfse,
                inSpec));
    }
}


[Serializable]
public class ValidationPoint
{
    public int Channel { get; set; }
    public double Temperature { get; set; }
    public double Target { get; set; }
    /// <summary>
    /// Holds the reference ("actual") pressure that Measured is compared against.
    /// </summary>
    public double Source { get; set; }
    public double Measured { get; set; }
    public double Delta { get; set; }
    public double PercentFsError { get; set; }
    public bool InSpec { get; set; }

    public ValidationPoint(int channel, double temperature, double target, double actual, double measured, double delta, double pfse, bool inSpec)
    {
        Channel = channel;
        Temperature = temperature;
        Target = target;
        Source = actual;
        Measured = measured;
        Delta = delta;
        PercentFsError = pfse;
        InSpec = inSpec;
    }

    public ValidationPoint()
    {
    }

    /// <summary>
    /// Comma-separated fields: channel, temperature, target, source, measured, delta, percent
    /// error, PASS/FAIL. Temperature, target and percent error use four decimals; the rest use
    /// default formatting.
    /// </summary>
    public override string ToString()
    {
        var status = this.InSpec ? "PASS" : "FAIL";
        return $"{this.Channel},{this.Temperature:0.0000},{this.Target:0.0000},{this.Source},{this.Measured},{this.Delta},{this.PercentFsError:0.0000},{status}";
    }
}


public class ValidationDataReader
{
    /// <summary>
    /// Built once per reader and reused for every Deserialize call.
    /// </summary>
    private XmlSerializer serializer;

    public ValidationDataReader()
    {
        serializer = new XmlSerializer(typeof(ValidationData));
    }

    /// <summary>
    /// FileMode.Open requires the file to exist; the stream is disposed when the method returns.
    /// </summary>
    public ValidationData Deserialize(string xmlpath)
    {
        using var reader = new FileStream(xmlpath, FileMode.Open);

        return (ValidationData)serializer.Deserialize(reader);
    }
}
