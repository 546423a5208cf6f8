namespace CalValLib;

public class Insert
{
    // used to discern temperatures
    public double RtdADC { get; set; }

    //used to get scanner and port
    public int Channel { get; set; }

    //pressure
    public double ActualPress { get; set; }

    //calibrator output
    public double PressADC { get; set; }

    public Insert(double rtd, int channel, double actual, double press)
    {
        RtdADC = rtd;
        Channel = channel;
        ActualPress = actual;
        PressADC = press;
    }

    public override string ToString()
    {
        // The int casts truncate toward zero, so RtdADC 1234.9 prints as 1234. ActualPress keeps
        // six decimals in invariant format.
        return FormattableString.Invariant($"INSERT {(int)RtdADC} {Channel} {ActualPress:0.000000} {(int)(PressADC)}");
    }
}
