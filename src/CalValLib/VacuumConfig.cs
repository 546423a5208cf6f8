using System.Collections.Generic;
using System.Text.Json;

namespace CalValLib;


/// <summary>
/// Value type: assigning it copies both strings.
/// </summary>
public struct Commands
{
    public string? Start{get;set;}
    public string? Stop{get;set;}
}

public class VacuumConfig : IConfig
{
    public string Name{get;set;} = "unknown";
    public int DwellSeconds{get;set;} = 60;
    /// <summary>
    /// The lower-case name is also the JSON key.
    /// </summary>
    public bool isManual{get;set;}
    public ConnectionConfig Connection{get;set;} = new(){IpAddress="0.0.0.0", TcpPort=1025};
    
    /// <summary>
    /// Vacuum sends these strings verbatim, and a null string is sent as "".
    /// </summary>
    public Commands Commands{get; set;} = new(){Start="AUXE1,16", Stop="AUXE1,0"};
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
