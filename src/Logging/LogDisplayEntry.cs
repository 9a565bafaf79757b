namespace GarlaTix.Logging
{
    /// <summary>
    /// One log line: the message with its severity, level and where it came from.
    /// </summary>
    public class LogDisplayEntry
    {
        public string Message { get; set; }
        public LogDisplayEntrySeverity LogSeverity { get; set; }
        public int LogLevel { get; set; }
        public string LogCategory { get; set; }
        public string LogSubsection { get; set; }
    }
}
