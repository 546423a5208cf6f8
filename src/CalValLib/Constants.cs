/*
 * Pressure limits in PSI used to bound and seed pressure point ranges.
 */
namespace CalValLib {
    class Constants {
        internal static readonly Single MAX_PSI_PRESSURE_STD = 1500f;
        internal static readonly Single MIN_PSI_GAUGE = -14.7f;
        internal static readonly Single MIN_PSI_ABS_DFLT = 2;
    }
}
