/*
 * Condenses validation results into JSON text and broadcasts it through a static event.
 * ValidationSummary copies one scanner's pass flag, failure count, worst point and first/last
 * range settings. ValidationGroupSummary wraps several of them under "modules". Summary.Report
 * serializes either one and raises Received.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalValLib
{
    public static class Summary
    {
        public static event EventHandler<StatusEventArgs> Received;

        /// <summary>
        /// The null-conditional call makes reporting a no-op when nothing subscribes; the group
        /// overload passes a null sender.
        /// </summary>
        public static void Report(object o, ValidationSummary s) => Received?.Invoke(o, new StatusEventArgs( s.ToString()));

        public static void Report(ValidationGroupSummary s) => Received?.Invoke(null, new StatusEventArgs(s.ToString()));
    }

    public class ValidationSummary
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("nominal_pressure")]
        public float[] NominalPressure { get; set; }

        [JsonPropertyName("error_tolerance")]
        public float[] ErrorTolerance { get; set; }

        [JsonPropertyName("passed")]
        public bool Passed { get; set; }

        [JsonPropertyName("number_failed_points")]
        public int NumFailedPoints { get; set; }

        [JsonPropertyName("worst_point")]
        public ValidationPoint WorstPoint { get; set; }

        /// <summary>
        /// The ValidationData getters recompute on each access, and WorstPoint throws when there
        /// are no ranges. Only slots 0 and 1 are filled, with the first range in slot 0 and the
        /// last in slot 1. Three ranges therefore leave slot 2 at 0, and one range gives arrays of
        /// length one.
        /// </summary>
        public ValidationSummary(ValidationData data)
        {
            Name = data.Model + "_" + data.SerialNo;
            Passed = data.Passed;
            NumFailedPoints = data.NumFailedPoints;
            WorstPoint = data.WorstPoint;
            NominalPressure = new float[data.Ranges.Count];
            ErrorTolerance = new float[data.Ranges.Count];
            NominalPressure[0] = data.Ranges.First().Npr;
            ErrorTolerance[0] = data.Ranges.First().Tolerance;
            if (data.Ranges.Count > 1)
            {
                NominalPressure[1] = data.Ranges.Last().Npr;
                ErrorTolerance[1] = data.Ranges.Last().Tolerance;
            }
        }

        /// <summary>
        /// Emits the JsonPropertyName names. WorstPoint's fields keep their C# property names,
        /// because ValidationPoint declares no JSON names.
        /// </summary>
        public override string ToString()
        {
            return JsonSerializer.Serialize(this);
        }
    }

    public class ValidationGroupSummary
    {
        [JsonPropertyName("modules")]
        public List<ValidationSummary> Modules { get; set; } = new();

        public override string ToString()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}
