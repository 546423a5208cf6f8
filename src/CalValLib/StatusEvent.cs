/*
 * Publishes device, process, time-estimate and point-progress updates through two static events.
 * Status.Update sends each IStatus twice: as JSON from ToString to UpdateReceived, and as a
 * readable sentence from ToLogString to UpdateReceivedForLog. Each status class wraps its payload
 * under one lowercase JSON key such as "oven", "pressure" or "etc", so a consumer can tell the
 * kind of update from the top-level key. PointStatusEvent holds a point index, total and value,
 * and PressurePointStatusEvent adds a range id.
 */
namespace CalValLib;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Communicate UI status events back to the higher UI layers.
/// </summary>
public static class Status
{
    /// <summary>
    /// UI status updates event handler
    /// </summary>
    public static event EventHandler<StatusEventArgs>? UpdateReceived;
    /// <summary>
    /// Listeners here receive the plain-text ToLogString form instead of JSON.
    /// </summary>
    public static event EventHandler<StatusEventArgs>? UpdateReceivedForLog;

    /// <summary>
    /// The master method for updating the frontend status messages
    /// </summary>
    public static void Update(object? o, IStatus status)
    {
        // Both events are optional; the JSON form is raised first, and an event with no
        // subscribers is skipped.
        UpdateReceived?.Invoke(o, new StatusEventArgs(status.ToString()));
        UpdateReceivedForLog?.Invoke(o, new StatusEventArgs(status.ToLogString()));
    }

}
/// <summary>
/// StatusEventArgs Class
/// </summary>
public class StatusEventArgs(string msg) : EventArgs
{
    /// <summary>
    /// Messages
    /// </summary>
    public string? Msg { get; set; } = msg;
}
/// <summary>
/// Holds the name/status pair that the oven, calibrator and scanner events each nest under their
/// own key.
/// </summary>
public class DeviceStatusEvent(string name, string status)
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = name;
    [JsonPropertyName("status")]
    public string Status { get; set; } = status;
    /// <summary>
    /// Uses the JsonPropertyName keys, e.g. name "A" and status "Idle" serialize as
    /// {"name":"A","status":"Idle"}.
    /// </summary>
    public override string ToString() => JsonSerializer.Serialize<DeviceStatusEvent>(this);
}

/// <summary>
/// Has no ToString override of its own; it appears as the nested "etc" object of EtcUpdateEvent, as
/// {"process":...,"etc":seconds}.
/// </summary>
public class EtcStatusEvent(string process, int etc)
{
    [JsonPropertyName("process")]
    public string Process { get; set; } = process;
    [JsonPropertyName("etc")]
    public int Etc { get; set; } = etc;
}

/// <summary>
/// With name "A" and status "Idle", ToString gives {"oven":{"name":"A","status":"Idle"}}.
/// </summary>
public class OvenStatusEvent(string name, string status) : IStatus
{
    [JsonPropertyName("oven")]
    public DeviceStatusEvent Oven { get; set; } = new DeviceStatusEvent(name, status);
    public string ToLogString() => $"Oven {this.Oven.Name} status is {this.Oven.Status}";
    public override string ToString() => JsonSerializer.Serialize<OvenStatusEvent>(this);
}

public class CalibratorStatusEvent : IStatus
{
    [JsonPropertyName("calibrator")]
    public DeviceStatusEvent Calibrator { get; set; } 
    public CalibratorStatusEvent(string name, string status)
    {
        Calibrator = new DeviceStatusEvent(name, status);
    }
    
    public string ToLogString() => $"Calibrator {this.Calibrator.Name} status is {this.Calibrator.Status}";
    public override string ToString() => JsonSerializer.Serialize<CalibratorStatusEvent>(this);
}

public class ScannerStatusEvent : IStatus
{
    [JsonPropertyName("scanner")]
    public DeviceStatusEvent Scanner {get;set;}
    public ScannerStatusEvent(string name, string status)
    {
        Scanner = new DeviceStatusEvent(name, status);
    }
    /// <summary>
    /// Unlike the oven and calibrator texts, this sentence starts with the scanner name alone and
    /// has no device-type word.
    /// </summary>
    public string ToLogString() => $"{this.Scanner.Name} status is {this.Scanner.Status}";
    public override string ToString() => JsonSerializer.Serialize<ScannerStatusEvent>(this);
}

public class ProcessEvent :IStatus
{
    [JsonPropertyName("process")]
    public string Process {get;set;}
    public ProcessEvent(string process)
    {
        Process = process;
    }
    public string ToLogString() => $"Process is {this.Process}";
    public override string ToString() => JsonSerializer.Serialize<ProcessEvent>(this);
}

public class EtcUpdateEvent :IStatus
{
    [JsonPropertyName("etc")]
    public EtcStatusEvent Etc { get; set; }

    public EtcUpdateEvent(string process, int etc) 
    {
        Etc = new EtcStatusEvent(process, etc);
    }
    /// <summary>
    /// The etc value is read as a number of seconds.
    /// </summary>
    public string ToLogString() => $"Estimated seconds for {this.Etc.Process} to finish: {this.Etc.Etc}";
    
    public override string ToString() => JsonSerializer.Serialize<EtcUpdateEvent>(this);
}

public class TemperatureStatusEvent : IStatus
{
    [JsonPropertyName("temperature")]
    public PointStatusEvent? Temperature { get; set; }

    /// <summary>
    /// Temperature is built here, so the null-forgiving reads in ToLogString hold unless a caller
    /// later sets it to null.
    /// </summary>
    public TemperatureStatusEvent(int max)
    {
        Temperature = new PointStatusEvent(max);
    }
    
    /// <summary>
    /// Temperature value is logged in degrees C as point/total.
    /// </summary>
    public string ToLogString() => $"Current temperature point {Temperature!.Value}C ({Temperature!.Point}/{Temperature!.MaxPoint})";
    
    public override string ToString() => JsonSerializer.Serialize<TemperatureStatusEvent>(this);
}
public class PressureStatusEvent : IStatus
{
    [JsonPropertyName("pressure")]
    public PressurePointStatusEvent Pressure {get;set;}
    public PressureStatusEvent(int id, int max)
    {
        Pressure = new PressurePointStatusEvent(id, max);
    }
        
    /// <summary>
    /// Pressure value is logged in PSI as point/total; the range id appears only in the JSON.
    /// </summary>
    public string ToLogString() => $"Current pressure point {Pressure.Value} PSI ({Pressure.Point}/{Pressure.MaxPoint})";
    public override string ToString() => JsonSerializer.Serialize<PressureStatusEvent>(this);
}

public class PointStatusEvent : IStatus
{
    [JsonPropertyName("point")]
    public int Point { get; set; }
    [JsonPropertyName("maxpoint")]
    public int MaxPoint { get; set; }
    [JsonPropertyName("value")]
    public float Value { get; set; }
    /// <summary>
    /// A new point status starts at point 1 of max with value 0; schedules then update Point and
    /// Value in place.
    /// </summary>
    public PointStatusEvent(int max)
    {
        Point = 1;
        MaxPoint = max;
        Value = 0;
    }
    public string ToLogString() => $"Point {Point}/{MaxPoint}: {Value}";
    public override string ToString() => JsonSerializer.Serialize<PointStatusEvent>(this);
}
/// <summary>
/// The JSON adds "range" to the inherited point, maxpoint and value keys, e.g.
/// PressureStatusEvent(2, 5) holds range 2, point 1, maxpoint 5, value 0.
/// </summary>
public class PressurePointStatusEvent : PointStatusEvent
{
    [JsonPropertyName("range")]
    public int Range { get; set; }
    public PressurePointStatusEvent(int id, int max) : base(max)
    {
        Range = id;
    }
}
