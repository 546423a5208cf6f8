/*
 * Holds the temperature settings: whether the dwell is dynamic, a fixed dwell length that defaults
 * to 150 minutes, and separate calibration and validation point lists, each with its own initial
 * dwell. List returns the whole object as compact JSON.
 */
namespace CalValLib;
using System.Collections.Generic;
using System.Text.Json;

public class TemperatureConfig : IConfig
{
    public string Name{get;set;} = "unknown";

    public class TempPointsConfig : PointsConfig
    {
        public uint InitialDwellMinutes { get; set; }
    }

    public bool DynamicTempDwell { get; set; } = false;
    public uint TempDwellMinutes { get; set; } = 150;
    
    public TempPointsConfig CalTemperatures { get; set; } = new();

    public TempPointsConfig ValTemperatures { get; set; } = new();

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
