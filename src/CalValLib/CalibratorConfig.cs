/*
 * Settings for one Calibrator: a display name and its connection. The connection's default port
 * 1025 replaces the struct's own default of 23. List returns the object serialized as JSON.
 */
using System;
using System.Text.Json;

namespace CalValLib
{
    public class CalibratorConfig : IConfig
    {
        public string Name { get; set; } = "unknown";

        public ConnectionConfig Connection { get; set; } = new ConnectionConfig { IpAddress = "0.0.0.0", TcpPort = 1025 };

        public string List()
        {
            return JsonSerializer.Serialize(this);
        }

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

        public void Load(string path)
        {

        }
    }
}
