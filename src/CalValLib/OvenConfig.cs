using System.Text.Json;
namespace CalValLib {
    public struct OvenCommands {
        public string Start { get; set; }
        public string Stop { get; set; }
        public string SetPoint { get; set; }
        public string GetPoint { get; set; }
        public string ReadTemp { get; set; }
    }

    public class OvenConfig : IConfig {
        public string Name { get; set; } = "unknown";
        public ConnectionConfig Connection { get; set; } = new ConnectionConfig{
            IpAddress = "0.0.0.0",
            TcpPort = 1025,
        };
        public string ControllerType { get; set; }
        public OvenCommands Commands {get;set;} = new OvenCommands{
            Start = "RUNM",
            Stop = "STOP",
            SetPoint = "SETP1,",
            GetPoint = "SETP1?",
            ReadTemp = "PVAR1?",
        };
        public OvenConfig() {

        }
        public string List() {
          return JsonSerializer.Serialize( this );
        }

        /// <summary>
        /// Stores nothing and always returns 0.
        /// </summary>
        public int Set<T>( string key, T val ) {
          return 0;
        }

        /// <summary>
        /// Always throws; values can only be read through the properties.
        /// </summary>
        public T Get<T>( string key ) {
          throw new NotImplementedException();
        }

        /// <summary>
        /// Does nothing; nothing is persisted.
        /// </summary>
        public void Save() {
        }

    }
}
