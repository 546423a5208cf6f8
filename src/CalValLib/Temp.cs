namespace CalValLib;

/// <summary>
/// Created to haven table to hold the channel, calTable of temperatures and average temperatures
/// </summary>
public class Temp
{
	/// <summary>
	/// Which channel is this temperature associated with
	/// </summary>
	public int Channel { get; set; }
	/// <summary>
	/// This temperature's place within the calibration
	/// </summary>
	public uint TempNdx { get; set; }
	/// <summary>
	/// The actual temperature
	/// </summary>
	public double ActualTemp { get; set; }
	/// <summary>
	/// What temperature would this rtd normally be at. Constant value
	/// </summary>
	public double RtdADC { get; set; }

	/// <summary>
	/// Testing constructor
	/// </summary>
	/// <param name="rtd"></param>
	/// <param name="channel"></param>
	/// <param name="actual"></param>
	/// <param name="tempNdx"></param>
	public Temp(double rtd, int channel, double actual, uint tempNdx)
	{
		Channel = channel;
		TempNdx = tempNdx;
		ActualTemp = actual;
		RtdADC = rtd;
	}

	/// <summary>
	/// Invariant culture keeps '.' as the decimal mark. ActualTemp is written with four decimals,
	/// and the int cast truncates RtdADC toward zero: 12.5 and 1023.9 give "12.5000 1023".
	/// </summary>
	public override string ToString() => FormattableString.Invariant($"TEMP {Channel} {TempNdx} {ActualTemp:0.0000} {(int)RtdADC}");
}
