/*
 * Reads a channel's range limits from semicolon-separated text. The fourth comma field of the
 * second segment gives the first maximum, and a third segment adds a second maximum. A first
 * segment containing CHBARO marks the barometer channel.
 */
using System.Globalization;

namespace CalValLib{
    public class MensorCpcChannelAttrs {
        public bool isBaro;
        public List<float> RangeMax = new List<float>();
        public MensorCpcChannelAttrs(string config) {
            string[] segments = config.Split(';', StringSplitOptions.RemoveEmptyEntries);
            // Text with fewer than two segments, or fewer than four comma fields here, throws.
            RangeMax.Add(Convert.ToSingle(segments[1].Split(',', StringSplitOptions.None)[3], CultureInfo.InvariantCulture));
            if (segments.Count() == 3)
                RangeMax.Add(Convert.ToSingle(segments[2].Split(',', StringSplitOptions.None)[3], CultureInfo.InvariantCulture));
            if (segments[0].Contains("CHBARO"))
                this.isBaro = true;
        }
    }
}
