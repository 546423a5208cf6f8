/*
 * Points config whose bounds are set as a value times a scale, rounded to four decimals. Its name
 * records the nominal pressure, scale and point count.
 */
namespace CalValLib {
  public class PressPointsConfig : PointsConfig {
    public PressPointsConfig( int NumPoints=9 ) {
      this.NumPoints = NumPoints;
    }

    public void SetMin( float min, float scale=1 ) {
      // Example: SetMax(215, 1.1f) gives 236.5 after rounding.
      this.Min = (float)Math.Round( min * scale, 4 );
    }
    public void SetMax( float max, float scale=1 ) {
      this.Max = (float)Math.Round( max * scale, 4 );
    }

    public void SetName( float npr, float scale ) {
      // Example: SetName(100, 1.1f) with 9 points gives "100psi x1.1 9pts std".
      Name = $"{npr}psi x{scale} {NumPoints}pts std";
    }
  }
}
