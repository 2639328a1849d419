using System;
using System.IO.Ports;
using Microsoft.SPOT;
using HWModules;
using System.Text;
using SWModules;
using EventArgs = Microsoft.SPOT.EventArgs;

namespace HWModules
{
    /// <summary>
    /// Splits the incoming byte stream into messages. Messages end with a newline or carriage
    /// return, or, in STX mode, start with the STX byte and end with a newline. Each message is
    /// posted to the shared message queue.
    /// </summary>
    public class ExarUart : I2CSerialPort
    {
        /// <summary>
        /// Messages longer than bufferLength - 2 are treated as an overrun and discarded.
        /// </summary>
        private const int bufferLength = 2056;

        private const byte ETX1 = (byte)'\n';
        private const byte ETX2 = (byte)'\r';
        private StringBuilder portNameSB = new StringBuilder(5);

        private MessageQueue messageQ;
        private QRecord msgQEntry;
        private bool _handlerAttached;
        private byte STX;
		
        private string qID;

        private byte[] bytesRead = new byte[bufferLength];
        private bool _useSTX;
        /// <summary>
        /// Holds the message currently being assembled. messageIndex counts the bytes collected so
        /// far and persists across events.
        /// </summary>
        private byte[] messageBytes = new byte[bufferLength];
        private int messageIndex = 0;
        private int bytesToRead;
        private StringBuilder sbTemp = new StringBuilder(64);

        private int _storedTimeout; 

        private static readonly string bufferOverrunMsg = "BUFFER OVERRUN ERROR: ";
        
        public ExarUart(string id, ProcessMessage processMessage, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte inSTX)
            : base (portName, baudRate, dataBits, parity, stopBits)
        {
            _storedTimeout = readTimeout;
            this.STX = inSTX;
            this.qID = id;
			_useSTX = useSTX;
            this.portNameSB.Append(portName);
            // This single QRecord is reused for every message, so each Enqueue call hands over the
            // same instance.
            this.msgQEntry = new QRecord((int)ArraySize.SMALL, processMessage);

            // Exactly one framing handler is attached, chosen by useSTX. _handlerAttached prevents
            // it from being subscribed twice.
            AttachDefaultDataHandler();

            this.ErrorReceived += errorReceived;
            this.messageQ = MessageQueue.Instance;

        }

        public void AttachDefaultDataHandler()
        {
            if (!_handlerAttached)
            {
                if (_useSTX)
                    DataReceived += dataReceivedSTX;
                else
                    DataReceived += dataReceivedNoSTX;

                _handlerAttached = true;
            }
        }

        public void ReleaseDefaultDataHandler()
        {
            if (_handlerAttached) 
            {
                if (_useSTX)
                    DataReceived -= dataReceivedSTX;
                else
                    DataReceived -= dataReceivedNoSTX;

                _handlerAttached = false;
            }
        }


        /// <summary>
        /// Data received handler.  This strategy is designed around the fact that we're looking
        /// at a binary serial port, which writes variable length ASCII messages to the port at
        /// any time.
        /// </summary>
        /// <param name="sender">The object event was generated from</param>
        /// <param name="e">An event containing arguments on the event.</param>
        public void dataReceivedNoSTX(object sender, EventArgs e)
        {
            this.ReadPort();

            for (int i = 0; i < this.bytesToRead; i++)
            {
                // store the byte
                // Clear() should have happened on previous ETX
                messageBytes[messageIndex] = bytesRead[i];

                // Terminator bytes are not counted in messageIndex. A bare CR or LF, or the LF of
                // a CRLF pair, therefore produces no message.
                if (messageBytes[messageIndex] == ETX1 ||
                    messageBytes[messageIndex] == ETX2)
                {           
                    // if messageIndex != 0, we have a message of non-zero length  
                    if (messageIndex != 0)
                    {
                        this.sbTemp.Clear();
                        // The whole buffer is decoded, and the bytes after the message are zero
                        // because it was cleared after the previous message.
                        this.sbTemp.Append(SafeEncoding.GetChars(messageBytes));

                        EnqueueMessage();
                    }
                }
                else
                {
                    messageIndex++;
                }

                // An overrun drops the partial message; parsing goes on with the next byte.
                this.CheckForOverrun();
            }

            // if more bytes arrived meanwhile
            // call data-received handler again since we're probably
            // not getting a data receieved interrupt
            if (BytesToRead != 0)
                dataReceivedNoSTX(this, EventArgs.Empty);
        }

        public void dataReceivedSTX(object sender, EventArgs e)
        {
            this.ReadPort();

            for (int i = 0; i < this.bytesToRead; i++)
            {
                // store the byte
                // Clear() should have happened on previous STX
                messageBytes[messageIndex] = bytesRead[i];

                if (messageIndex == 0)
                {
                    // Bytes before STX are discarded. Only STX can start a message.
                    if (messageBytes[0] == STX)
                        messageIndex++;
                }
                else
                {
                    messageIndex++;
                    // The frame is closed by LF only. The STX byte and the LF are kept in the
                    // enqueued bytes.
                    if (messageBytes[messageIndex - 1] == ETX1)
                    {
                        // handle termination and Enqueue.  ETX2 is not normally here
                        // in this application since tuft appends ETX1 to the Argos frames
                        EnqueueMessage();
                    }
                }

                // An overrun drops the partial message; parsing goes on with the next byte.
                this.CheckForOverrun();
            }

            // if more bytes arrived meanwhile
            // call data-received handler again since we're probably
            // not getting a data receieved interrupt
            if (BytesToRead != 0)
                dataReceivedSTX(this, EventArgs.Empty);
        }

        public override bool Open()
        {
            bool retVal = base.Open();
            // The stored timeout is applied after base.Open, because the bridge exists only once
            // the port is open.
            if (retVal) TimeOut = _storedTimeout;

            return retVal;
        }

        /// <summary>
        /// Check for buffer overrun.  If it happens, log it and reset the message index
        /// so that next message can be parsed.
        /// </summary>
        private bool CheckForOverrun()
        {
            if (messageIndex >= (bufferLength - 2))
            {
                LogBufferOverrun();

                return true;
            }

            return false;
        }

        private void ReadPort()
        {
            // WATCH: possibility of overrun!
            this.bytesToRead = BytesToRead;
            try
            {
                this.Read(bytesRead, 0, this.bytesToRead);
            }
            catch
            {
                LogReadError();
                this.bytesToRead = 0;
            }
        }

        /// <summary>
        /// Copies the collected message into the queue entry and enqueues it,
        /// then resets the message buffer.
        /// </summary>
        private void EnqueueMessage()
        {
            this.msgQEntry.Update();
            this.msgQEntry.errorCode = 0;
            Array.Clear(this.msgQEntry.byteArray, 0, this.msgQEntry.byteArray.Length);

            // The copy includes one byte past messageIndex, which is the terminator or a cleared
            // zero. It is capped at the capacity of the queue entry, which is 512 bytes.
            int copyLength = messageIndex + 1;
            if (copyLength > this.msgQEntry.byteArray.Length)
                copyLength = this.msgQEntry.byteArray.Length;

            Array.Copy(messageBytes, this.msgQEntry.byteArray, copyLength);
            this.messageQ.Enqueue(this.msgQEntry);
            
            this.messageIndex = 0;
            Array.Clear(messageBytes, 0, messageBytes.Length);
        }

        private void LogReadError()
        {
            sbTemp.Clear();
            sbTemp.Append("ERROR: Read Error at port: ");
            sbTemp.Append(portNameSB);
            sbTemp.Append(" " + qID);
            EngrLogger.writeToColumns(new object[] { sbTemp.ToString() });
        }

        private void LogBufferOverrun()
        {
            this.msgQEntry.Update();
            this.msgQEntry.errorCode = -1;

            sbTemp.Clear();
            sbTemp.Append(bufferOverrunMsg);
            sbTemp.Append(" ");
            sbTemp.Append(portNameSB);
            sbTemp.Append(" ");
            sbTemp.Append(qID);
            sbTemp.Append(" ");
            sbTemp.Append(Encoding.UTF8.GetChars(messageBytes));
            EngrLogger.writeToColumns(new object[] { sbTemp });

            // The partial message is discarded after logging, so parsing restarts with the next
            // byte.
            this.messageIndex = 0;
            Array.Clear(messageBytes, 0, messageBytes.Length);
        }
		
        public void errorReceived(object sender, EventArgs e)
        {
            sbTemp.Clear();
            sbTemp.Append("Native UART Error Received, at port: ");
            sbTemp.Append(portNameSB);
            EngrLogger.writeToColumns(new object[] { sbTemp });
        }
    }
}
