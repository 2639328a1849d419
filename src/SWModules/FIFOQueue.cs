using System.Collections.Generic;
using System.Threading;

namespace SWModules
{
    /// <summary>
    /// A thread-safe first-in first-out queue of records. Senders reuse one QRecord for all their
    /// messages, so Enqueue stores a copy and the sender may refill its record at once.
    /// </summary>
    public class FIFOQueue
    {
        private readonly Queue<QRecord> records = new Queue<QRecord>();
        private readonly object queueLock = new object();

        /// <summary>
        /// Stores a copy of the record: its bytes, time stamp, state, error code and handler.
        /// </summary>
        public void Enqueue(QRecord record)
        {
            QRecord copy = new QRecord(0, record.processMessage);
            if (record.byteArray != null)
                copy.byteArray = (byte[])record.byteArray.Clone();
            else
                copy.byteArray = null;
            copy.timeStamp = record.timeStamp;
            copy.state = record.state;
            copy.errorCode = record.errorCode;

            lock (queueLock)
            {
                records.Enqueue(copy);
                Monitor.PulseAll(queueLock);
            }
        }

        /// <summary>
        /// Takes the oldest record; blocks until there is one.
        /// </summary>
        public QRecord Dequeue()
        {
            lock (queueLock)
            {
                while (records.Count == 0)
                    Monitor.Wait(queueLock);

                return records.Dequeue();
            }
        }
    }
}
