using System.Text.Json;
using System.Text.Json.Serialization;
using CalValLib;

namespace PrireVik
{
    /// <summary>
    /// Represents the test status changing to FINISHED.
    /// </summary>
    public class FinishedStatusEvent : IStatus
    {
        [JsonPropertyName("testStatus")]
        public string TestStatus { get; set; }

        public override string ToString()
        {
            return JsonSerializer.Serialize(this);
        }
		public string ToLogString()
        {
			return $"Test status changed to: {this.TestStatus}";
        }
    }
}
