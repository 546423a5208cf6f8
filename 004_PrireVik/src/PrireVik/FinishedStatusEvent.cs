using CalValLib;
using System;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PrireVik
{
    public class FinishedStatusEvent : IStatus
    {
        [JsonPropertyName("testStatus")]
        public string? TestStatus { get; set; }
        public override string ToString()
        {
            string responseString = $"System response: testStatus: {TestStatus}";
            return ToLogString() + responseString;
        }
        public string ToLogString()
        {
            return $"Processor: {AppDomain.CurrentDomain.FriendlyName}\n";
        }
    }
}
