using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace CalValLib {
/// <summary>
/// Built only through the constructors, which derive pressType, defaults and point sets from
/// NPRMin, NPRMax and Type.
/// </summary>
public class PortConfig : IConfig {
  public string Name { get; set; } = "unknown";
  public string CalibratorId { get; set; } = "unknown";
  public uint NumChannels { get; set; } = 16;
  public uint BaseChannel { get; set; } = 1;
  public int RangeId { get; set; } = 1;
  //one of the following strings from the Type enum: "Absolute", "Gauge", "Differential", "Undefined"
  public string Type { get; set; } = "undefined";

  //these shouldnt be in json, make sure they are set correctly by always calling the non json constructor
  private PressType pressType;

  //NPR Min and Max should be provided for all new config files
  public float NPRMin { get; set; }
  public float NPRMax { get; set; }

  //stability band % of range required for Calibration
  //legacy convention is to use negative when stable ABOVE and positive when below
  public float? Tolerance { get; set; }
  //"PointsConfig" GC field config parameter
  public PressPointsConfig CalPressures { get; set; }

  //"ValPointsConfig" GC field config parameter
  public PressPointsConfig ValPressures { get; set; }

  //list of a given field's ranges and tolerances. Loaded with new config files.
  private static readonly IList<RangeToleranceMap> toleranceMap =
            new ReadOnlyCollection<RangeToleranceMap>(
                new[]
                {
                    new RangeToleranceMap(0.144365f, 0.2f),
                    new RangeToleranceMap(0.360912f, 0.15f),
                    new RangeToleranceMap(1.0f,      0.1f),
                    new RangeToleranceMap(2.5f,      0.05f),
                    new RangeToleranceMap(5.0f,      0.04f),
                    new RangeToleranceMap(500.0f,      0.04f),
                    new RangeToleranceMap(1000.0f,      0.05f),
                });

  //deprecated.
  public PortConfig( float NPRMin, float NPRMax, string type )
      : this( NPRMin, NPRMax, null, null, type ) {
  }

  //NPR Min and Max should be provided for all new config files
  [JsonConstructor]
  public PortConfig( float NPRMin, float NPRMax, PressPointsConfig? CalPressures, PressPointsConfig? ValPressures, string Type ) {

    //ensure the range is positive
    if ( NPRMax < NPRMin ) {
      // Checked before the zero check. Equal min and max pass, so NPRMin 5 with NPRMax 3 reports
      // ordering, not sign.
      throw new ArgumentException( $"NPR max point must be greater than NPR minimum point but got {NPRMax}, {NPRMin}", "NPRMax" );
    }
    //ensure max is not 0
    if ( NPRMax <= 0 ) {
      // Ranges lying entirely at or below zero are rejected.
      throw new ArgumentOutOfRangeException( "NPRMax", $"NPR max point must be greater than 0PSI but was {NPRMax}" );
    }

    // Factors handed to SetMin/SetMax: calibration points use 1.1 and validation points use 1.
    float calOverdrive = 1.1f;
    float valOverdrive = 1;

    //Type setter
    switch ( ( Type ??= "undefined" ).ToLower() ) {
      // Matching is case-insensitive. Null, "undefined" and any unknown string all become
      // Differential.
      case "absolute":
        this.pressType = PressType.Absolute;
        break;
      case "gauge":
        this.pressType = PressType.Gauge;
        break;
      case "undefined":
      case "differential":
      default:
        this.pressType = PressType.Differential;
        break;
    }

    //NPRMin setter
    //differential,zero need negative to ensure dwell
    if ( PressType.Differential == this.pressType && NPRMin == 0 ) {//no range spec for uut
      // Mirrors NPRMax, capped at -15: NPRMax 5 gives -5 and NPRMax 50 gives -15. So the NPRMin ==
      // 0 branches in the Infer methods only see Absolute or Gauge.
      this.NPRMin = ( NPRMax < 15 ) ? ( NPRMax * -1.0f ) : -15.0f;
    }
    else {//some range specified for UUT, use that range and dont overdrive the UUT
      this.NPRMin = NPRMin;
    }
    this.NPRMax = NPRMax;

    // Keeps the caller's casing, with null replaced by "undefined". Only pressType is normalised.
    this.Type = Type;

    //Tolerance setter
    if ( !Tolerance.HasValue ) {
      // Tolerance has no initializer, so here it is always unset and takes the table value for
      // NPRMax.
      Tolerance = GetErrorTolerance( NPRMax );
    }

    //CalPressures setter
    if ( CalPressures != null ) {
      //use passed in config
      this.CalPressures = CalPressures;
      //inference if no min max provided for user defined cal config
      if ( this.CalPressures.Min == 0 && this.CalPressures.Max == 0 ) {
        this.CalPressures.SetMin( this.NPRMin, calOverdrive );
        this.CalPressures.SetMax( this.NPRMax, calOverdrive );
      }

      if ( this.CalPressures.Max > Constants.MAX_PSI_PRESSURE_STD ) {
        Logger.LogLine( LogLevel.Warning, "PortConfig", $"Cal pressure max {this.CalPressures.Max} exceeds allowed limit of {Constants.MAX_PSI_PRESSURE_STD}, setting to max" );
        this.CalPressures.Max = Constants.MAX_PSI_PRESSURE_STD;
      }
    }
    else {//load a default number of points
      // The default set has 9 points.
      this.CalPressures = new PressPointsConfig( 9 );
      //use min max from passed in NPR spec and infer standard # of points based on capability
      InferCalPressures();

      // A descriptive name is set only while Name is still "unknown".
      if(this.CalPressures.Name == "unknown") {
        //send a descriptive name
        this.CalPressures.SetName( NPRMax, calOverdrive );
      }
    }

    //ValPressures setter
    if ( ValPressures != null ) {
      //use passed in config
      this.ValPressures = ValPressures;
      //inference if no min max provided
      if ( this.ValPressures.Min == 0 && this.ValPressures.Max == 0 ) {
        this.ValPressures.SetMin( this.NPRMin, valOverdrive );
        this.ValPressures.SetMax( this.NPRMax, valOverdrive );
      }
      if ( this.ValPressures.Max > Constants.MAX_PSI_PRESSURE_STD ) {
        Logger.LogLine( LogLevel.Warning, "PortConfig", $"Val pressure max {this.ValPressures.Max} exceeds allowed limit of {Constants.MAX_PSI_PRESSURE_STD}, setting to max" );
        this.ValPressures.Max = Constants.MAX_PSI_PRESSURE_STD;
      }
    }
    else {//load a default number of points
      this.ValPressures = new PressPointsConfig( 9 );
      //use min max from passed in NPR spec and infer standard # of points based on capability
      InferValPressures();
      if(this.ValPressures.Name == "unknown") {
        //send a descriptive name
        this.ValPressures.SetName( this.NPRMax, valOverdrive );
      }
    }
  }//~ctor PortConfig

  string IConfig.List() {
    return JsonSerializer.Serialize( this );
  }

  int IConfig.Set<T>( string key, T val ) {
    return 0;
  }

  T IConfig.Get<T>( string key ) {
    throw new NotImplementedException();
  }

  void IConfig.Save() {
  }

  /// <summary>
  /// The default scale 0.1 gives an overdrive factor of 1.1.
  /// </summary>
  private void InferCalPressures( float scale = 0.1f ) {
    //NPRMax setter
    float over = scale + 1;
    //add point wide of range for percent stability tests
    if ( NPRMin == 0 ) {//absolute pressure port, set min based on atmosphere (assumed absolute range starts at atmosphere)
      if ( pressType == PressType.Absolute ) {
        CalPressures.SetMin( Constants.MIN_PSI_ABS_DFLT, 1f );
      }
      else {//differential/gauge, need negative to complete step point test
        CalPressures.SetMin( 0, 1 );
      }
    }
    //once for negative, once for positive ranges
    else {
      if ( NPRMin < 0 ) {
        // Gauge negatives floor at MIN_PSI_GAUGE once the overdriven min reaches it; NPRMin -10 is
        // compared as -11.
        if ( NPRMin * over <= Constants.MIN_PSI_GAUGE && pressType == PressType.Gauge ) {
          CalPressures.SetMin( Constants.MIN_PSI_GAUGE, 1f );
        }
        else {
          CalPressures.SetMin( NPRMin, over );
        }
      }
      else if ( NPRMin > 0 ) {
        //calibrator is more accurate and can resolve 1psi absolute ports from atmospheric pressure, so go ahead and start
        //from zero regardless of provided min
        float under = 1 - scale;
        // A positive min is scaled down, so 5 is passed with factor 0.9.
        CalPressures.SetMin( NPRMin, under );
      }
    }

    //Differential Max of 215 needs to be overdriven to 230 for HC test
    if ( NPRMax * over > Constants.MAX_PSI_PRESSURE_STD ) {
      // The comparison uses the overdriven max, so an NPRMax within 10% of the limit is set to the
      // limit.
      CalPressures.SetMax( Constants.MAX_PSI_PRESSURE_STD ); //overdrive
    }
    else {
      CalPressures.SetMax( NPRMax, over );
    }
  }

  private void InferValPressures( float scale = 0.1f ) {
    float over = scale + 1;
    //add point wide of range for percent stability tests
    if ( NPRMin == 0 ) {//absolute pressure port, set min based on atmosphere (assumed absolute range starts at atmosphere)
      if ( pressType == PressType.Absolute ) {
        // The absolute default min here uses the overdrive factor, while InferCalPressures passes
        // 1.
        ValPressures.SetMin( Constants.MIN_PSI_ABS_DFLT, over );
      }
      else {//differential/gauge, need negative to complete step point test
        ValPressures.SetMin( 0, 1 );
      }
    }
    else {
      ValPressures.SetMin( NPRMin, 1 );
    }

    //Differential Max of 215 needs to be overdriven to 230 for HC test
    if ( NPRMax > Constants.MAX_PSI_PRESSURE_STD ) {
      ValPressures.SetMax( Constants.MAX_PSI_PRESSURE_STD ); //overdrive
    }
    else {
      ValPressures.SetMax( NPRMax );
    }
  }

    /// <summary>
    /// The first entry whose range is at least the pressure wins, so the table must stay ascending.
    /// For example, 2.0 gives 0.05 and 0.3 gives 0.15; anything above 1000 falls back to 0.04.
    /// </summary>
    private static float? GetErrorTolerance(float nominalPressure) {
      float toleranceRetVal = 0.04f;
      foreach (var map in toleranceMap) {
          if (nominalPressure <= map.range) {
              toleranceRetVal = map.tolerance;
              break;
          }
      }

      return toleranceRetVal;
    }

    internal struct RangeToleranceMap {
        public float range;
        public float tolerance;
        public RangeToleranceMap(float range, float tol) {
            this.range = range;
            this.tolerance = tol;
        }
    }
}
}//~CalValLib
