using System;
using System.Text;
using System.Threading;
using HWModules;

namespace SWModules
{
    /// <summary>
    /// The one queue of received messages. The serial ports enqueue their framed messages, and a
    /// single consumer thread hands each record to its ProcessMessage handler, so the instrument
    /// handlers run one at a time, in arrival order.
    /// </summary>
    public sealed class MessageQueue : FIFOQueue
    {
        private static MessageQueue instance;
        private static readonly object instanceLock = new object();

        private Thread consumerThread;
        private readonly object startLock = new object();
        private readonly StringBuilder sbTemp = new StringBuilder(256);
        private const int maxLogLength = 1024;

        private MessageQueue()
        {
        }

        /// <summary>
        /// The queue, created on first use. Its consumer runs only after Start.
        /// </summary>
        public static MessageQueue Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new MessageQueue();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Starts the consumer thread. Later calls do nothing.
        /// </summary>
        public void Start()
        {
            lock (startLock)
            {
                if (consumerThread != null)
                    return;

                consumerThread = new Thread(processRecords);
                consumerThread.IsBackground = true;
                consumerThread.Name = "MessageQueue";
                consumerThread.Start();
            }
        }

        /// <summary>
        /// Dequeues records forever and calls each one's handler. An exception in a handler is
        /// logged and the next record is processed.
        /// </summary>
        private void processRecords()
        {
            while (true)
            {
                QRecord record = Dequeue();
                try
                {
                    if (record.processMessage != null)
                        record.processMessage(record);
                }
                catch (Exception ex)
                {
                    sbTemp.Clear();
                    sbTemp.Append("ERROR: MessageQueue handler exception: ");
                    sbTemp.Append(ex.ToString());
                    // A long stack trace is cut, so the .eng row stays short.
                    if (sbTemp.Length > maxLogLength)
                        sbTemp.Length = maxLogLength;
                    try
                    {
                        EngrLogger.writeToColumns(new object[] { sbTemp.ToString() });
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
