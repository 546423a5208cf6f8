/*
 * Describes a prompt for a manual step. ToString serializes it to JSON with the keys msg,
 * needFeedback, needValue and value, and Manual.Update sends that text to the app.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalValLib;

public class ManualEvent
{
    [JsonPropertyName("msg")]
    public string Msg { get; set; }
    [JsonPropertyName("needFeedback")]
    public bool NeedFeedback { get; set; }
    [JsonPropertyName("needValue")]
    public bool NeedValue { get; set; }
    [JsonPropertyName("value")]
    public double Value { get; set; }

    /// <summary>
    /// With the defaults, the event is a plain notice that needs no feedback and no value.
    /// </summary>
    public ManualEvent(string msg, bool needFeedback=false, bool needValue=false, double value=0.0)
    {
        Msg = msg;
        NeedFeedback = needFeedback;
        NeedValue = needValue;
        Value = value;
    }


    public string ToLogString()
    {
        return "Log Message: " + this.Msg;
    }

    public override string ToString()
    {
        return JsonSerializer.Serialize(this);
    }
}
