using System.Threading;
using HWModules;

namespace SWModules
{
    /// <summary>
    /// Runs the board's hardware watchdog: once started, a timer resets its counter every half
    /// timeout, so the board restarts only when the firmware stops running.
    /// </summary>
    public static class WatchDog
    {
        /// <summary>
        /// The watchdog restarts the board when its counter is not reset within this time.
        /// </summary>
        private const int timeoutMilliseconds = 30000;

        private static Timer resetTimer;
        private static readonly object watchdogLock = new object();

        /// <summary>
        /// Enables the hardware watchdog and starts resetting it. Later calls do nothing.
        /// </summary>
        public static void startWatchdog()
        {
            lock (watchdogLock)
            {
                if (resetTimer != null)
                    return;

                GHI.Processor.Watchdog.Enable(timeoutMilliseconds);
                resetTimer = new Timer(resetCounter, null, timeoutMilliseconds / 2, timeoutMilliseconds / 2);
            }
            EngrLogger.writeToColumns("Watchdog started");
        }

        private static void resetCounter(object state)
        {
            GHI.Processor.Watchdog.ResetCounter();
        }
    }
}
