namespace CalValLib
{
    public class Directories
    {
        /// <summary>
        /// Log file output path
        /// </summary>
        public string Logpath { get; set; } = "";
        /// <summary>
        /// Paths default to empty strings, never null.
        /// </summary>
        public string Basepath { get; set; } = "";
        public string AsReceivedPath { get; set; } = "";
    }
}
