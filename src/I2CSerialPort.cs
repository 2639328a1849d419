/*
 * Presents a serial port whose data goes through an I2C UART bridge on a motherboard slot. The
 * port name picks the bridge's I2C address, slot number and interrupt line. Open builds the bridge
 * and registers ProcessHardwareIrq, so Open must succeed before TimeOut or Write are used. On each
 * interrupt, ProcessHardwareIrq drains the bridge FIFO into _inBuff and raises DataReceived. Read
 * and ReadByte then take bytes from the front of that buffer, with _rwLock guarding _inBuff and
 * BytesToRead between the interrupt path and readers.
 */
using System;
using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using EventArgs = Microsoft.SPOT.EventArgs;

namespace HWModules
{
    public class I2CSerialPort : IUart
    {
        /// <summary>
        /// Size of _inBuff, _outBuff and _fifoBytes, and so the most bytes that can wait unread
        /// before incoming data is dropped.
        /// </summary>
        private const int BUFFSIZE = 1024;

        private I2CUartBridge _bridge;
        private MotherBoard _motherBoard;
        private byte[] _inBuff;
        private byte[] _fifoBytes = new byte[BUFFSIZE];
        private byte[] _outBuff;
        /// <summary>
        /// Guards _inBuff, BytesToRead and bridge writes. WriteByte takes it and then calls Write,
        /// which takes it again on the same thread; C# locks allow this re-entry.
        /// </summary>
        private object _rwLock;
        private string _portName;

        public event UartDataReceivedEventHandler DataReceived;
        public event UartDataReceivedEventHandler ErrorReceived;

        public int BaudRate
        {
            get;
            private set;
        }

        public int DataBits
        {
            get;
            private set;
        }

        public Parity Parity
        {
            get;
            private set;
        }

        public StopBits StopBits
        {
            get;
            private set;
        }

        public bool IsOpen
        {
            get;
            protected set;
        }

        /// <summary>
        /// Write-only and forwarded to the bridge, so it throws a NullReferenceException until Open
        /// has created _bridge.
        /// </summary>
        public int TimeOut
        {
            set
            {
                _bridge.TimeOut = value;                
            }
        }

        public string PortName
        {
            get
            {
                return _portName;
            }
            // All three lookups must succeed before anything is stored; an unknown name returns
            // early and leaves the name, config, slot and IRQ line at their previous values. For
            // example, "COM8" gives I2C address 49, slot 3 and CH08IRQ.
            private set
            {
                // translate to configuration
                var config = PortNameToConfig(value);
                var slot = PortNameToSlotNumber(value);
                if (config == null || slot < 0)
                {
                    return;
                }

                try
                {
                    MbInterrupt = PortNameToIrqLine(value);
                }
                catch (ArgumentOutOfRangeException)
                {
                    return;
                }

                _portName = value;
                I2CConfig = config;
                SlotNumber = slot;
            }
        }

        public MbInterrupt MbInterrupt
        {
            get;
            private set;
        }

        public I2CDevice.Configuration I2CConfig
        {
            get;
            private set;
        }

        public int SlotNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates an instance of a serial port bridged over I2C.
        /// </summary>
        public I2CSerialPort(string commName, int baud=9600, int dataBits=8, Parity parity=Parity.None, StopBits stopBits=StopBits.One)
        {
            PortName = commName;
            BaudRate = baud;
            DataBits = dataBits;
            Parity = parity;
            StopBits = stopBits;

            _motherBoard = MotherBoard.Instance;

            _inBuff = new byte[BUFFSIZE];
            _outBuff = new byte[BUFFSIZE];
            
            _rwLock = new object();
        }

        /// <summary>
        /// Unknown names leave the address at 0, which is returned as null. The second
        /// Configuration argument is the bus clock rate in kHz.
        /// </summary>
        private static I2CDevice.Configuration PortNameToConfig(string portName)
        {
            ushort i2cAddress = 0;

            // slot #3
            if (string.Equals(portName, "COM7"))
                i2cAddress = 48;
            if (string.Equals(portName, "COM8"))
                i2cAddress = 49;
            if (string.Equals(portName, "COM9"))
                i2cAddress = 52;

            // slot 4
            if (string.Equals(portName, "COM10"))
                i2cAddress = 53;
            if (string.Equals(portName, "COM11"))
                i2cAddress = 54;
            if (string.Equals(portName, "COM12"))
                i2cAddress = 55;

            return (i2cAddress == 0) ?
                null :
                new I2CDevice.Configuration(i2cAddress, 400);
        }

        /// <summary>
        /// Returns -1 for names outside the two slot groups, which the PortName setter treats as a
        /// failed lookup.
        /// </summary>
        private static int PortNameToSlotNumber(string value)
        {
            if (string.Equals(value, "COM7") ||
                string.Equals(value, "COM8") ||
                string.Equals(value, "COM9"))
            {
                return 3;
            }
            if (string.Equals(value, "COM10") ||
                string.Equals(value, "COM11") ||
                string.Equals(value, "COM12"))
            {
                return 4;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// The exception for unknown names is caught by the PortName setter, which then keeps its
        /// old values.
        /// </summary>
        private static MbInterrupt PortNameToIrqLine(string portName)
        {
            if (string.Equals(portName, "COM7"))
                return MbInterrupt.CH07IRQ;
            if (string.Equals(portName, "COM8"))
                return MbInterrupt.CH08IRQ;
            if (string.Equals(portName, "COM9"))
                return MbInterrupt.CH09IRQ;
            if (string.Equals(portName, "COM10"))
                return MbInterrupt.CH10IRQ;
            if (string.Equals(portName, "COM11"))
                return MbInterrupt.CH11IRQ;
            if (string.Equals(portName, "COM12"))
                return MbInterrupt.CH12IRQ;

            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// If the bridge fails, this returns false before registering the interrupt handler, so no
        /// interrupts are served for this port. On success it clears the line after registering.
        /// </summary>
        public virtual bool Open()
        {
            if (!InitI2CBridge())
            {
                Debug.Print("Failed to open the i2c bridge");
                return false;
            }

            _motherBoard.RegisterInterruptHandler(MbInterrupt, ProcessHardwareIrq);
            _motherBoard.ClearInterrupt(MbInterrupt);
            IsOpen = true;
            return true;
        }

        /// <summary>
        /// An existing bridge is disposed first, so calling Open again replaces it rather than
        /// leaving two bridges on one address. Any exception during construction leaves _bridge
        /// null and returns false.
        /// </summary>
        private bool InitI2CBridge()
        {
            try
            {
                if (_bridge != null)
                {
                    _bridge.Dispose();
                    _bridge = null;
                }

                _bridge = new I2CUartBridge(I2CConfig, SlotNumber, BaudRate, Parity, DataBits, StopBits);
                return (_bridge != null); // true if succeeded, false if didn't
            }
            catch (Exception)
            {
                if (_bridge != null)
                    _bridge.Dispose();
                _bridge = null;
                return false;
            }
        }

        public void Close()
        {
            if (!IsOpen)
                return;

            _bridge.Dispose();
            _bridge = null;
            IsOpen = false;
        }

        public int BytesToRead
        {
            get;
            private set;
        }

        /// <summary>
        /// Example: with BytesToRead 10 and count 4, bytes 0 to 3 go to buffer[offset..],
        /// BytesToRead becomes 6, and bytes 4 to 9 move down to 0 to 5.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count <= 0 || offset > BytesToRead)
                return 0;

            if (count > BUFFSIZE)
                count = BUFFSIZE - offset;

            lock (_rwLock)
            {
                // At most the buffered bytes are taken, always from the front of _inBuff. The
                // remaining bytes are then shifted down so that unread data starts at index 0 again.
                if (count > BytesToRead)
                    count = BytesToRead;
                Array.Copy(_inBuff, 0, buffer, offset, count);
                BytesToRead -= count;

                if (BytesToRead != 0)
                {
                    Array.Copy(_inBuff, count, _inBuff, 0, BytesToRead);
                }
            }

            return count;
        }

        /// <summary>
        /// Takes byte 0 and shifts the rest down by one. It does not check BytesToRead first.
        /// </summary>
        public byte ReadByte()
        {
            byte retVal;
            lock (_rwLock)
            {
                retVal = _inBuff[0];

                // shift the array
                BytesToRead -= 1;
                Array.Copy(_inBuff, 1, _inBuff, 0, BytesToRead);
            }

            return retVal;
        }

        public int BytesToWrite { get; private set; }

        /// <summary>
        /// The bridge call is made under _rwLock so that writes from different threads don't
        /// interleave on the I2C bus.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            lock (_rwLock)
            {
                _bridge.i2cprint(buffer, count, offset);
            }
        }

        public void WriteByte(byte value)
        {
            // The shared one-byte _outBuff is filled and sent under the lock.
            lock (_rwLock)
            {
                _outBuff[0] = value;
                Write(_outBuff, 0, 1);
            }
        }

        /// <summary>
        /// Throws NotSupportedException on every call.
        /// </summary>
        public void Flush()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Retrieves the data from the fifo of the bridge and saves it in
        /// _inBuff, then raises DataReceived.
        /// </summary>
        /// <param name="port">The port identifier.</param>
        /// <param name="state">The interrupt state.</param>
        /// <param name="time">The time of the interrupt.</param>
        public void ProcessHardwareIrq(uint port, uint state, DateTime time)
        {
            // Runs on the motherboard interrupt registered in Open. It keeps reading the FIFO
            // until FifoRead returns zero or less.
            int bytesRead;

            lock (_rwLock)
            {
                try
                {
                    // _fifoBytes is cleared before each drain so no bytes from an earlier
                    // interrupt are left in it.
                    Array.Clear(_fifoBytes, 0, _fifoBytes.Length);
                    bytesRead = 0;

                    do
                    {
                        bytesRead = _bridge.FifoRead(_fifoBytes);

                        // In a do-while, continue jumps to the loop condition, so a non-positive
                        // count ends the loop.
                        if (bytesRead <= 0)
                            continue;

                        // Excess bytes are dropped. Example: with BytesToRead 1000 and 64 bytes
                        // read, only 24 are kept. Once _inBuff is full, the clamp gives 0 and the
                        // loop stops.
                        if (bytesRead + BytesToRead > _inBuff.Length)
                        {
                            Debug.Print("Buffer Overrun on I2CSerialPort");
                            bytesRead = _inBuff.Length - BytesToRead;
                        }

                        Array.Copy(_fifoBytes, 0, _inBuff, BytesToRead, bytesRead);
                        BytesToRead += bytesRead;
                    }
                    while (bytesRead > 0);
                }
                finally
                {
                    // Clears the interrupt even if FifoRead throws, so the line is re-armed for
                    // the next interrupt.
                    _motherBoard.ClearInterrupt(MbInterrupt);
                }
            }

            // Raised after the lock is released, so other threads are not blocked on _rwLock while
            // subscribers call Read.
            if (DataReceived != null)
            {
                DataReceived(this, new EventArgs());
            }
        }
    }
}
