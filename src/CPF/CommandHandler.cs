/*
 * Sends byte commands over a serial port and tracks at most one pending command with its expected
 * reply, resending it on a timer. The pending state lives in static fields, so every derived
 * handler shares it. Callers poll sendCommand with the same CommandResponse. The first call writes
 * the command. Later calls return 1 once the expected bytes appear in parsedResponse, 0 while
 * still waiting, and -1 when retries run out or a different command is requested meanwhile.
 */
using System;
using System.Text;
using GHI.Utilities;
using HWModules;

namespace CPF
{
    public abstract class CommandHandler
    {
        /// <summary>
        /// Static, so each constructor call replaces the port used by every instance.
        /// </summary>
        protected static NativeUART baseIOPort;

        protected static int numTrys = 0;
        protected static bool waitingForResponse = false;
        protected static DateTime CRStartTime = default(DateTime);
        protected static CommandResponse currentCR = default(CommandResponse);
        private static StringBuilder sbTemp = new StringBuilder(64);
        protected static byte[] parsedResponse = new byte[512];

        public struct CommandResponse
        {
            public byte[] command;
            public byte[] response;
            public int maxRetries;
            public TimeSpan retryPeriod;
            public delegate void commandProcessor();
        }

        public CommandHandler(NativeUART inPort)
        {
            baseIOPort = inPort;
        }

        protected abstract void defineCommandResponses();

        public int sendCommand(CommandResponse cr, bool wait)
        {
            if (!waitingForResponse)
            {
                //no command pending, send the new one
                currentCR = cr;
                sbTemp.Clear();
                sbTemp.Append("Writing command: ");
                sbTemp.Append(Encoding.UTF8.GetChars(cr.command));
                EngrLogger.writeToColumns(sbTemp);
                baseIOPort.Write(cr.command, 0, cr.command.Length);
                // Without wait the command is only written and no state is kept, so the next call
                // writes it again.
                if (wait)
                {
                    waitingForResponse = true;
                    CRStartTime = DateTime.Now;
                    numTrys = 0;
                }
                return 0;
            }

            // Array inequality compares references, so the caller must pass the same command array
            // it started with, not an equal copy.
            if (cr.command != currentCR.command)
            {
                sbTemp.Clear();
                sbTemp.Append("Requesting new command: ");
                sbTemp.Append(Encoding.UTF8.GetChars(cr.command));
                sbTemp.Append("before previous command: ");
                sbTemp.Append(Encoding.UTF8.GetChars(currentCR.command));
                sbTemp.Append("completed ");
                EngrLogger.writeToColumns(sbTemp);
                return -1;
            }

            //check whether the expected response has arrived
            if (parsedResponse.Length >= currentCR.response.Length &&
                Arrays.Contains(parsedResponse, 0, currentCR.response, 0, currentCR.response.Length) >= 0)
            {
                sbTemp.Clear();
                sbTemp.Append("Got correct response: ");
                sbTemp.Append(Encoding.UTF8.GetChars(parsedResponse));
                EngrLogger.writeToColumns(sbTemp);
                waitingForResponse = false;
                // Clearing the buffer keeps this reply from matching the check for the next
                // command.
                Array.Clear(parsedResponse, 0, parsedResponse.Length);
                return 1;
            }

            // One try is counted, and the command resent, each time the retry period has elapsed
            // since the last send.
            if (DateTime.Now - CRStartTime > currentCR.retryPeriod)
            {
                numTrys++;
                sbTemp.Clear();
                sbTemp.Append(Encoding.UTF8.GetChars(currentCR.command));
                sbTemp.Append(" Retry num: ");
                sbTemp.Append(numTrys.ToString());
                EngrLogger.writeToColumns(sbTemp);

                // With maxRetries 3, the command is resent when numTrys reaches 1, 2 and 3. The
                // fourth elapsed period makes numTrys 4 and ends the wait, so there is one send
                // and three resends.
                if (numTrys > currentCR.maxRetries)
                {
                    sbTemp.Clear();
                    sbTemp.Append(Encoding.UTF8.GetChars(currentCR.command));
                    sbTemp.Append(" Exceeded max number of retries");
                    EngrLogger.writeToColumns(sbTemp);
                    waitingForResponse = false;
                    Array.Clear(parsedResponse, 0, parsedResponse.Length);
                    return -1;
                }
                baseIOPort.Write(currentCR.command, 0, currentCR.command.Length);
                CRStartTime = DateTime.Now;
            }
            return 0;
        }
    }
}
