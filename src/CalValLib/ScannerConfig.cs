/*
 * Configuration of one scanner: model, serial number, network address and port ranges, which it
 * can list as JSON.
 */
using System.Text.Json;

namespace CalValLib;

public class ScannerConfig : IConfig
{
    public string Model { get; set; } = "unknown";
    public uint SerialNumber { get; set; }
    public ConnectionConfig Connection { get; set; } = new() { IpAddress = "0.0.0.0", TcpPort = 23 };
    public List<PortConfig> PortRanges { get; set; } = new();

    // an absolute scanner is one whose port ranges are absolute
    public bool IsAbsoluteModel()
    {
        // A single absolute range makes the whole scanner count as absolute; Type is matched to
        // the enum name without regard to case.
        return PortRanges.Any(p => p.Type.Equals(nameof(PressType.Absolute), StringComparison.OrdinalIgnoreCase));
    }

    public string List() => JsonSerializer.Serialize(this);

    public int Set<T>(string key, T val)
    {
        return 0;
    }

    public T Get<T>(string key)
    {
        throw new NotImplementedException();
    }

    public void Save()
    {
    }
}
