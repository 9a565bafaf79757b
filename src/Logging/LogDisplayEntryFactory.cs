namespace GarlaTix.Logging
{
    /// <summary>
    /// Makes log entries that carry this factory's category and subsection.
    /// </summary>
    public class LogDisplayEntryFactory
    {
        public string LogCategory { get; set; }
        public string LogSubsection { get; set; }

        /// <summary>
        /// A category given here replaces the factory's own for this entry only.
        /// </summary>
        public LogDisplayEntry GiveMe(string message, int level, LogDisplayEntrySeverity severity = LogDisplayEntrySeverity.MUNDANE, string category = null)
        {
            return new LogDisplayEntry
            {
                Message = message,
                LogLevel = level,
                LogSeverity = severity,
                LogCategory = category ?? LogCategory,
                LogSubsection = LogSubsection
            };
        }
    }
}
