using System;
using System.Globalization;

namespace GarlaTix.Logging
{
    /// <summary>
    /// Writes every entry to the console as one line: time, severity, category/subsection, message.
    /// </summary>
    public static class Logger
    {
        public static void LogMessage(LogDisplayEntry entry)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}/{3}: {4}",
                DateTime.Now, entry.LogSeverity, entry.LogCategory, entry.LogSubsection, entry.Message));
        }
    }
}
