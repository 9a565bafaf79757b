/*
 * Internal enum of timer intervals, numbered explicitly from 0 (None) through 3 (Minutely).
 */
namespace GarlaTix.Timer
{
    enum MidnightTimerInterval
    {
        None = 0,
        Midnightly = 1,
        Hourly = 2,
        Minutely = 3
    }
}
