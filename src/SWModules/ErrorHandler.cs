using System;
using System.Text;
using HWModules;

namespace SWModules
{
    /// <summary>
    /// Logs a recurring error a limited number of times. At most count occurrences are handled
    /// within window, which starts at the first handled occurrence; once it has passed, the count
    /// starts again. A warning only logs its label; a critical error also calls its handler.
    /// </summary>
    public class ErrorHandler
    {
        public enum ErrorType
        {
            WarningLimitedCountAndTime,
            Critical
        }

        public delegate void CriticalErrorHandler();

        private readonly int maxCount;
        private readonly TimeSpan window;
        private readonly StringBuilder label;
        private readonly ErrorType type;
        private readonly CriticalErrorHandler handler;

        private int count = 0;
        private DateTime windowStart;
        private readonly object errorLock = new object();

        private static StringBuilder sbTemp = new StringBuilder(128);

        public ErrorHandler(int maxCount, TimeSpan window, StringBuilder label, ErrorType type, CriticalErrorHandler handler)
        {
            this.maxCount = maxCount;
            this.window = window;
            this.label = label;
            this.type = type;
            this.handler = handler;
        }

        /// <summary>
        /// Puts the float in recovery mode.
        /// </summary>
        public static void setRecoveryMode()
        {
            SV.RecoveryMode = true;
            EngrLogger.writeToColumns("Recovery mode set by error handler");
        }

        /// <summary>
        /// Records one occurrence of the error: logs the label (and, for a critical error, calls
        /// the handler) unless count occurrences were already handled in the current window.
        /// </summary>
        public void logError()
        {
            bool handle = false;
            DateTime now = DateTime.Now;

            lock (errorLock)
            {
                if (count == 0 || (now - windowStart) > window)
                {
                    count = 0;
                    windowStart = now;
                }

                if (count < maxCount)
                {
                    count++;
                    handle = true;
                }
            }

            if (!handle)
                return;

            lock (sbTemp)
            {
                sbTemp.Clear();
                if (type == ErrorType.Critical)
                    sbTemp.Append("CRITICAL ERROR: ");
                else
                    sbTemp.Append("WARNING: ");
                sbTemp.Append(label);
                EngrLogger.writeToColumns(new object[] { sbTemp.ToString() });
            }

            if (type == ErrorType.Critical && handler != null)
                handler();
        }
    }
}
