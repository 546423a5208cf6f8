/*
 * Describes a set of points by count, minimum, maximum and whether a zero point is included.
 * Equality compares those four values and ignores Name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace CalValLib {
  public class PointsConfig : IConfig, IEquatable<PointsConfig> {
    public string Name { get;set; } = "unknown";
    public int NumPoints { get;set; }
    public float Min { get;set; }
    public float Max { get;set; }
    public bool ZeroPoint { get;set; } = true;

    public string List() {
      return JsonSerializer.Serialize( this );
    }

    /// <summary>
    /// Stores nothing and returns 0. Get below always throws.
    /// </summary>
    public int Set<T>( string key, T val ) {
      return 0;
    }

    public T Get<T>( string key ) {
      throw new NotImplementedException();
    }

    public void Save() {
    }

    /// <summary>
    /// A null other gives false. Comparisons use float.Equals, so two NaN bounds count as equal.
    /// </summary>
    public bool Equals( PointsConfig? other ) {
      if ( other != null ) {
        if ( other.NumPoints.Equals( this.NumPoints ) ) {
          if ( other.Min.Equals( this.Min ) ) {
            if ( other.Max.Equals( this.Max ) ) {
              if ( other.ZeroPoint.Equals( this.ZeroPoint ) ) {
                return true;
              }
            }
          }
        }
      }
      return false;
    }
  }
}
