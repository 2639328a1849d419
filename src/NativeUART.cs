using System;
using System.IO.Ports;
using System.Text;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// A native UART of the board (COM1..COM6), the twin of ExarUart for the bridged ports. It
    /// splits the incoming byte stream into messages and posts each message to the shared message
    /// queue, whose consumer hands it to the ProcessMessage given at construction.
    /// In STX mode bytes before the STX byte are dropped, and a message runs from STX through the
    /// ETX byte. Without STX a message ends at the ETX byte; when the ETX byte is CR or LF (and
    /// always with the ArraySize constructor) both CR and LF end a message, as in ExarUart. The
    /// end byte is kept in the message, and a bare end byte makes no message. A message whose end
    /// byte has not arrived yet is kept until it does.
    /// </summary>
    public class NativeUART
    {
        /// <summary>
        /// Bytes taken from the port per read.
        /// </summary>
        private const int readLength = 2056;

        private readonly SerialPort port;
        private StringBuilder portNameSB = new StringBuilder(5);

        private MessageQueue messageQ;
        private QRecord msgQEntry;
        private bool _handlerAttached;
        private byte STX;
        private byte ETX;

        /// <summary>
        /// True when CR and LF both end a message (no-STX mode only).
        /// </summary>
        private bool _lineMode;

        private string qID;

        private byte[] bytesRead = new byte[readLength];
        private bool _useSTX;

        /// <summary>
        /// Holds the message being assembled; messageIndex counts its bytes and persists across
        /// receive events. Its length is the record size, and a message must leave at least one
        /// zero byte after it, so every record is longer than its text.
        /// </summary>
        private byte[] messageBytes;
        private int bufferLength;
        private int messageIndex = 0;
        /// <summary>
        /// Log line builder; locked, since the receive thread and the callers both log.
        /// </summary>
        private readonly StringBuilder sbTemp = new StringBuilder(64);

        /// <summary>
        /// Guards the framing state: DataReceived runs on a pool thread, and the data handler is
        /// attached and released from other threads.
        /// </summary>
        private readonly object framingLock = new object();
        private readonly object writeLock = new object();
        private readonly byte[] oneByte = new byte[1];

        private static readonly string bufferOverrunMsg = "BUFFER OVERRUN ERROR: ";

        /// <summary>
        /// A port whose messages end at the ETX byte (with STX: start at STX and end at ETX).
        /// Each message is posted in a 512-byte record.
        /// </summary>
        public NativeUART(string id, ProcessMessage processMessage, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX, byte ETX)
            : this(id, processMessage, portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, useSTX, STX, ETX,
                   (ETX == ASCII.LF || ETX == ASCII.CR), (int)ArraySize.SMALL)
        {
        }

        /// <summary>
        /// A port whose messages end at CR or LF (with STX: start at STX and end at LF). size
        /// gives the record length.
        /// </summary>
        public NativeUART(string id, ProcessMessage processMessage, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX, ArraySize size)
            : this(id, processMessage, portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, useSTX, STX, ASCII.LF,
                   true, (int)size)
        {
        }

        private NativeUART(string id, ProcessMessage processMessage, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte inSTX, byte inETX, bool lineMode, int recordSize)
        {
            this.qID = id;
            this.STX = inSTX;
            this.ETX = inETX;
            this._useSTX = useSTX;
            this._lineMode = lineMode;
            this.portNameSB.Append(portName);

            this.port = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            this.port.ReadTimeout = readTimeout;
            this.port.WriteTimeout = writeTimeout;
            this.port.Handshake = Handshake.None;

            this.bufferLength = recordSize;
            this.messageBytes = new byte[recordSize];
            // This single QRecord is reused for every message; the queue stores a copy.
            this.msgQEntry = new QRecord(recordSize, processMessage);
            this.messageQ = MessageQueue.Instance;

            // Exactly one framing handler is attached, chosen by useSTX. _handlerAttached prevents
            // it from being subscribed twice.
            AttachDefaultDataHandler();

            this.port.ErrorReceived += errorReceived;
        }

        public bool IsOpen
        {
            get { return port.IsOpen; }
        }

        /// <summary>
        /// Bytes waiting to be read; 0 while the port is closed.
        /// </summary>
        public int BytesToRead
        {
            get
            {
                if (!port.IsOpen)
                    return 0;
                return port.BytesToRead;
            }
        }

        /// <summary>
        /// Opens the port with the settings given at construction. A failure is logged.
        /// </summary>
        /// <returns>True when the port is open.</returns>
        public bool Open()
        {
            try
            {
                if (!port.IsOpen)
                    port.Open();
                return true;
            }
            catch (Exception ex)
            {
                lock (sbTemp)
                {
                    sbTemp.Clear();
                    sbTemp.Append("ERROR: Open failed at port: ");
                    sbTemp.Append(portNameSB);
                    sbTemp.Append(" " + qID + " ");
                    sbTemp.Append(ex.Message);
                    EngrLogger.writeToColumns(new object[] { sbTemp.ToString() });
                }
                return false;
            }
        }

        public void Close()
        {
            if (port.IsOpen)
                port.Close();
        }

        /// <summary>
        /// Drops the bytes the port holds and the message being assembled.
        /// </summary>
        public void DiscardInBuffer()
        {
            lock (framingLock)
            {
                if (port.IsOpen)
                    port.DiscardInBuffer();
                ClearMessage();
            }
        }

        public void DiscardOutBuffer()
        {
            if (port.IsOpen)
                port.DiscardOutBuffer();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            lock (writeLock)
            {
                port.Write(buffer, offset, count);
            }
        }

        public void WriteByte(byte value)
        {
            lock (writeLock)
            {
                oneByte[0] = value;
                port.Write(oneByte, 0, 1);
            }
        }

        /// <summary>
        /// Reads raw bytes, for a session that has released the default data handler.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            return port.Read(buffer, offset, count);
        }

        /// <summary>
        /// Subscribes the framing handler; a partial message left from before is dropped.
        /// </summary>
        public void AttachDefaultDataHandler()
        {
            lock (framingLock)
            {
                if (!_handlerAttached)
                {
                    ClearMessage();
                    if (_useSTX)
                        port.DataReceived += dataReceivedSTX;
                    else
                        port.DataReceived += dataReceivedNoSTX;

                    _handlerAttached = true;
                }
            }
        }

        /// <summary>
        /// Unsubscribes the framing handler, so the received bytes stay in the port for Read.
        /// </summary>
        public void ReleaseDefaultDataHandler()
        {
            lock (framingLock)
            {
                if (_handlerAttached)
                {
                    if (_useSTX)
                        port.DataReceived -= dataReceivedSTX;
                    else
                        port.DataReceived -= dataReceivedNoSTX;

                    _handlerAttached = false;
                }
            }
        }

        /// <summary>
        /// Data received handler without STX: a message ends at its end byte (CR or LF in line
        /// mode, else ETX), which is kept. End bytes with no message before them are dropped.
        /// </summary>
        private void dataReceivedNoSTX(object sender, SerialDataReceivedEventArgs e)
        {
            lock (framingLock)
            {
                // Released while this event waited for the lock: the bytes belong to the
                // session now.
                if (!_handlerAttached)
                    return;

                int count;
                while ((count = ReadPort()) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        byte b = bytesRead[i];
                        if (isEndByte(b))
                        {
                            if (messageIndex != 0)
                            {
                                messageBytes[messageIndex] = b;
                                messageIndex++;
                                EnqueueMessage();
                            }
                        }
                        else
                        {
                            messageBytes[messageIndex] = b;
                            messageIndex++;
                        }

                        CheckForOverrun();
                    }
                }
            }
        }

        /// <summary>
        /// Data received handler with STX: bytes before STX are dropped; the message runs from
        /// STX through ETX, both kept.
        /// </summary>
        private void dataReceivedSTX(object sender, SerialDataReceivedEventArgs e)
        {
            lock (framingLock)
            {
                if (!_handlerAttached)
                    return;

                int count;
                while ((count = ReadPort()) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        byte b = bytesRead[i];
                        if (messageIndex == 0)
                        {
                            // Only STX can start a message.
                            if (b == STX)
                            {
                                messageBytes[0] = b;
                                messageIndex = 1;
                            }
                        }
                        else
                        {
                            messageBytes[messageIndex] = b;
                            messageIndex++;
                            if (b == ETX)
                                EnqueueMessage();
                        }

                        CheckForOverrun();
                    }
                }
            }
        }

        private bool isEndByte(byte b)
        {
            if (_lineMode)
                return (b == ASCII.LF) || (b == ASCII.CR);
            return b == ETX;
        }

        /// <summary>
        /// Check for buffer overrun. If it happens, log it and drop the message so that the next
        /// one can be parsed.
        /// </summary>
        private void CheckForOverrun()
        {
            if (messageIndex >= (bufferLength - 1))
            {
                LogBufferOverrun();
            }
        }

        /// <summary>
        /// Reads what the port holds, up to bytesRead.Length bytes; 0 when nothing is there.
        /// </summary>
        private int ReadPort()
        {
            try
            {
                if (!port.IsOpen)
                    return 0;

                int bytesToRead = port.BytesToRead;
                if (bytesToRead <= 0)
                    return 0;
                if (bytesToRead > bytesRead.Length)
                    bytesToRead = bytesRead.Length;

                return port.Read(bytesRead, 0, bytesToRead);
            }
            catch
            {
                LogReadError();
                return 0;
            }
        }

        /// <summary>
        /// Copies the collected message into the queue entry and enqueues it, then resets the
        /// message buffer. The bytes after the message in the entry are zero.
        /// </summary>
        private void EnqueueMessage()
        {
            this.msgQEntry.Update();
            this.msgQEntry.errorCode = 0;
            Array.Clear(this.msgQEntry.byteArray, 0, this.msgQEntry.byteArray.Length);
            Array.Copy(messageBytes, this.msgQEntry.byteArray, messageIndex);
            this.messageQ.Enqueue(this.msgQEntry);

            ClearMessage();
        }

        private void ClearMessage()
        {
            this.messageIndex = 0;
            Array.Clear(messageBytes, 0, messageBytes.Length);
        }

        private void LogReadError()
        {
            lock (sbTemp)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: Read Error at port: ");
                sbTemp.Append(portNameSB);
                sbTemp.Append(" " + qID);
                EngrLogger.writeToColumns(new object[] { sbTemp.ToString() });
            }
        }

        private void LogBufferOverrun()
        {
            lock (sbTemp)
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
                sbTemp.Append(SafeEncoding.GetChars(messageBytes));
                EngrLogger.writeToColumns(new object[] { sbTemp.ToString() });

                // The partial message is discarded after logging, so parsing restarts with the next
                // byte.
                ClearMessage();
            }
        }

        private void errorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            lock (sbTemp)
            {
                sbTemp.Clear();
                sbTemp.Append("Native UART Error Received, at port: ");
                sbTemp.Append(portNameSB);
                sbTemp.Append(" ");
                sbTemp.Append(e.EventType.ToString());
                EngrLogger.writeToColumns(new object[] { sbTemp.ToString() });
            }
        }
    }
}
