namespace GarlaTix.Logging
{
    /// <summary>
    /// Backed by short; values ascend from 0 to 5 by increasing severity.
    /// </summary>
    public enum LogDisplayEntrySeverity : short
    {
        MUNDANE = 0,
        INFORMATION = 1,
        OK = 2,
        WARNING = 3,
        ERROR = 4,
        CRITICAL = 5
    }
}
