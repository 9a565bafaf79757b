namespace GarlaTix.Logging
{
    /// <summary>
    /// Backed by short; values ascend from 0 to 5 by increasing severity.
    /// The aliases below share the value of the level they stand for.
    /// </summary>
    public enum LogDisplayEntrySeverity : short
    {
        MUNDANE = 0,
        INFORMATION = 1,
        OK = 2,
        WARNING = 3,
        ERROR = 4,
        CRITICAL = 5,
        IMPORTANT = INFORMATION,
        SIGNIFICANT = INFORMATION,
        SUCCESS = OK,
        URGENT = ERROR,
        FATAL = CRITICAL
    }
}
