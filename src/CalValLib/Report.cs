namespace CalValLib
{
    /// <summary>
    /// DumpLine stays null until a reporter hooks on, and until then dump lines are dropped.
    /// </summary>
    public static class Report
    {
        // Reporters hook on to this Action to write a line of a device's report (serial number, line).
        public static Action<string, string>? DumpLine;
    }
}
