/*
 * Log file naming schemes, either daily or hourly, each with or without rotation.
 */
namespace GarlaTix.Logging
{
    public enum LogFileNameFormat
    {
        None,
        Daily_MonthlyRotation,
        Daily_NoRotation,
        Hourly_DailyRotation,
        Hourly_NoRotation
    }
}
