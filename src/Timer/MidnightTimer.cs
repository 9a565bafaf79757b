/*
 * Raises TimeReached at each boundary of the day, hour or minute, in local or UTC time as chosen
 * at construction, shifted by Offset milliseconds. Start computes the delay to the next boundary
 * and arms a one-shot timer; the elapsed handler calls Start again before raising the event, so
 * Start must be called once to begin the cycle. A system clock change stops the timer and
 * recomputes the delay. Dispose releases the timer and detaches the static SystemEvents handler.
 */
using GarlaTix.Logging;
using Microsoft.Win32;
using System;
using System.Timers;

namespace GarlaTix.Timer
{
    class MidnightTimer : IDisposable
    {
        public event EventHandler TimeReached;
        bool disposed;
        private LogDisplayEntryFactory logMsgGen = new LogDisplayEntryFactory() { LogCategory = "Info" };
        bool useUtc;

        public string Name
        {
            get;
        }
        public int Offset
        {
            set; get;
        }
        void OnTimeReached()
        {
            TimeReached?.Invoke(this, EventArgs.Empty);
        }
        private System.Timers.Timer theTimer;
        private MidnightTimerInterval interval;
        public MidnightTimer(string name, MidnightTimerInterval Interval, bool utcMode = false)
        {
            Name = name;
            interval = Interval;
            useUtc = utcMode;
            logMsgGen.LogSubsection = name;
            // SystemEvents is static and keeps this instance reachable until Dispose removes the
            // handler.
            SystemEvents.TimeChanged += SystemEvents_TimeChanged;

            theTimer = new System.Timers.Timer();
            theTimer.Elapsed += theTimer_Elapsed;
            // Firing once per Start means each period is measured afresh from the clock instead of
            // repeating a fixed length.
            theTimer.AutoReset = false;
        }
        private void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            Logger.LogMessage(logMsgGen.GiveMe("Clock change detected, recalculating interval.", 5));
            // Stopping first discards the delay computed against the old clock before Start
            // rearms.
            theTimer.Stop();
            Start();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    theTimer?.Dispose();
                    SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
                }
            }
            this.disposed = true;
        }
        public void Start()
        {
            double ms = -1;
            DateTime now = useUtc ? DateTime.UtcNow : DateTime.Now;

            switch (interval)
            {
                case MidnightTimerInterval.Midnightly:
                    // At 23:59:30, 86,400,000 - 86,370,000 gives 30,000 ms until midnight.
                    ms = (24 * 3600 * 1000) - now.TimeOfDay.TotalMilliseconds;
                    break;

                case MidnightTimerInterval.Hourly:
                    // The time already spent in the current hour is taken from one hour; at
                    // 10:15:00 that leaves 2,700,000 ms.
                    ms = (60 * 60 * 1000) - now.TimeOfDay.Subtract(new TimeSpan(now.TimeOfDay.Hours, 0, 0)).TotalMilliseconds;
                    break;
                case MidnightTimerInterval.Minutely:
                    ms = (60 * 1000) - now.TimeOfDay.Subtract(new TimeSpan(now.TimeOfDay.Hours, now.TimeOfDay.Minutes, 0)).TotalMilliseconds;
                    break;

                default:
                    throw new InvalidOperationException("Unsupported MidnightTimerInterval");
            }
            // The extra 550 ms puts the firing just after the boundary, so the rearm in the
            // elapsed handler measures to the following boundary rather than a near-zero delay.
            ms += Offset + 550;

            theTimer.Interval = ms;
            theTimer.Start();
            Logger.LogMessage(logMsgGen.GiveMe($"{interval.ToString()} timer started with {ms} ms before next event", 5));
        }



        private void theTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Rearming before raising the event keeps the cycle going even if a subscriber throws.
            Start();
            OnTimeReached();
        }
    }
}
