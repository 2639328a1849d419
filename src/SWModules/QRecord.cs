using System;

namespace SWModules
{
    /// <summary>
    /// One queued message: its bytes, when it arrived, the mission state at that time, an error
    /// code (0 ok, -1 buffer overrun) and the handler that is to process it.
    /// </summary>
    public class QRecord
    {
        /// <summary>
        /// The message bytes; the bytes after the message are zero.
        /// </summary>
        public byte[] byteArray;
        public DateTime timeStamp;

        /// <summary>
        /// The CPFStates value at the time of Update.
        /// </summary>
        public object state;
        public int errorCode;

        /// <summary>
        /// The handler given at construction; the message queue calls it for this record.
        /// </summary>
        public readonly ProcessMessage processMessage;

        public QRecord(int size, ProcessMessage processMessage)
        {
            this.byteArray = new byte[size];
            this.processMessage = processMessage;
            this.timeStamp = DateTime.Now;
            this.state = SV.CurrentState;
            this.errorCode = 0;
        }

        /// <summary>
        /// Stamps the record with the time now and the current mission state.
        /// </summary>
        public void Update()
        {
            timeStamp = DateTime.Now;
            state = SV.CurrentState;
        }
    }
}
