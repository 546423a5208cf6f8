namespace CalValLib
{
    public struct ConnectionConfig
    {
        public string IpAddress { get; set; }
        public ushort TcpPort { get; set; }

        /// <summary>
        /// default(ConnectionConfig) skips this constructor, leaving IpAddress null and port 0.
        /// </summary>
        public ConnectionConfig() {
            IpAddress = "0.0.0.0";
            TcpPort = 23;
        }
    }
}
