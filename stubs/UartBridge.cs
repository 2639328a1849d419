// Stand-in for the I2C-to-UART bridge chips (Exar XR20M117x) behind COM7 to COM12, and the base of the
// instruments wired to their UART side. Registers are reached by sub-address (register << 3); LCR 0xBF opens
// the enhanced bank, LCR bit 7 the divisor latch. Register 7 reads the RX FIFO level once FCTR bit 6 is set,
// register 0 pops RX and sends TX. The chip pulls its nIRQ pin low while the RHR interrupt is enabled and
// RX data waits, and lets it go when the FIFO is drained. Bytes pass only while the line settings (baud
// from the crystal and divisor, 8N1) match the instrument's.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class UartBridge : I2CSlave
    {
        /// <summary>The bridge's crystal, Hz.</summary>
        public const double CrystalHz = 1843200;

        /// <summary>The level counter counts up to the FIFO size; later bytes wait on the wire.</summary>
        private const int fifoSize = 128;

        private const int RHR = 0, IER = 1, ISR = 2, LCR = 3, LSR = 5, FC = 7;
        private const int FCTR = 1;

        private readonly int irqPin;
        private readonly Queue<byte> rx = new Queue<byte>();
        private readonly byte[] general = new byte[8];
        private readonly byte[] enhanced = new byte[8];
        private readonly byte[] latch = new byte[3];
        private int pointer;
        private BridgedDevice device;

        public UartBridge(int slot, int irqPin)
        {
            Slot = slot;
            this.irqPin = irqPin;
        }

        /// <summary>The instrument on the UART side.</summary>
        public BridgedDevice Device
        {
            get { return device; }
        }

        public void Attach(BridgedDevice instrument)
        {
            device = instrument;
            instrument.Connect(this);
        }

        /// <summary>The baud rate the divisor latch gives (0 before it is set).</summary>
        public double Baud
        {
            get
            {
                lock (this)
                {
                    double divisor = latch[1] * 256 + latch[0] + (latch[2] & 0x0F) / 16.0;
                    int sampling = (latch[2] & 0x30) == 0x10 ? 8 : (latch[2] & 0x30) == 0x20 ? 4 : 16;
                    return divisor > 0 ? CrystalHz / (sampling * divisor) : 0;
                }
            }
        }

        /// <summary>True while the chip's line settings fit the instrument: baud within 5 %, 8N1.</summary>
        private bool LineMatches
        {
            get
            {
                return device != null && (general[LCR] & 0x3F) == 0x03 &&
                       Math.Abs(Baud - device.Baud) <= 0.05 * device.Baud;
            }
        }

        /// <summary>[sub] sets the register pointer; [sub, value] also writes the register.</summary>
        public override bool Write(byte[] data)
        {
            if (data.Length == 0)
                return true;
            pointer = (data[0] >> 3) & 0x0F;
            for (int i = 1; i < data.Length; i++)
                WriteRegister(pointer, data[i]);
            return true;
        }

        public override bool Read(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = ReadRegister(pointer);
            return true;
        }

        private void WriteRegister(int register, byte value)
        {
            if (register == LCR)
                general[LCR] = value;
            else if (general[LCR] == 0xBF)
                enhanced[register & 7] = value;
            else if ((general[LCR] & 0x80) != 0 && register <= 2)
                latch[register] = value;
            else if (register == RHR)
            {
                // THR: the byte goes out on the UART to the instrument.
                if (LineMatches)
                    device.FromHost(value);
            }
            else
            {
                general[register & 7] = value;
                if (register == IER)
                    UpdateIrq();
            }
        }

        private byte ReadRegister(int register)
        {
            if (register == LCR)
                return general[LCR];
            if (general[LCR] == 0xBF)
                return enhanced[register & 7];
            if ((general[LCR] & 0x80) != 0 && register <= 2)
                return latch[register];
            switch (register)
            {
                case RHR:
                    byte value = rx.Count > 0 ? rx.Dequeue() : (byte)0;
                    UpdateIrq();
                    return value;
                case ISR:
                    return (byte)(RxInterrupt ? 0xC4 : 0xC1);
                case LSR:
                    return (byte)(0x60 | (rx.Count > 0 ? 0x01 : 0x00));
                case FC:
                    if ((enhanced[FCTR] & 0x40) != 0)
                        return (byte)Math.Min(rx.Count, fifoSize);
                    return general[FC];
                default:
                    return general[register & 7];
            }
        }

        private bool RxInterrupt
        {
            get { return (general[IER] & 0x01) != 0 && rx.Count > 0; }
        }

        /// <summary>nIRQ is low while an RX interrupt is pending; the board raises the edge.</summary>
        private void UpdateIrq()
        {
            Board.SetInput(irqPin, !RxInterrupt);
        }

        /// <summary>Bytes the instrument sends arrive in the RX FIFO together.</summary>
        internal void FromDevice(byte[] bytes)
        {
            lock (this)
            {
                if (!LineMatches)
                    return;
                foreach (byte b in bytes)
                    rx.Enqueue(b);
                UpdateIrq();
            }
        }
    }

    /// <summary>An instrument on the UART side of a bridge chip: it hears the bytes the host sends while its
    /// channel is powered, and its replies go into the chip's RX FIFO, each in one burst, in order.</summary>
    public abstract class BridgedDevice
    {
        private readonly List<KeyValuePair<DateTime, string>> pending = new List<KeyValuePair<DateTime, string>>();
        private UartBridge bridge;
        private Thread sender;

        protected BridgedDevice(int powerChannel, int baud)
        {
            PowerChannel = powerChannel;
            Baud = baud;
        }

        public int PowerChannel { get; private set; }

        public int Baud { get; private set; }

        public bool Powered
        {
            get { return Board.ChannelPowered(PowerChannel); }
        }

        internal void Connect(UartBridge chip)
        {
            bridge = chip;
        }

        internal void FromHost(byte value)
        {
            if (Powered)
                Received(value);
        }

        /// <summary>One byte from the host.</summary>
        protected abstract void Received(byte value);

        /// <summary>Sends text after a delay; texts go out in the order of their times.</summary>
        protected void SendAfter(int milliseconds, string text)
        {
            lock (pending)
            {
                DateTime due = DateTime.Now.AddMilliseconds(milliseconds);
                int i = pending.Count;
                while (i > 0 && pending[i - 1].Key > due)
                    i--;
                pending.Insert(i, new KeyValuePair<DateTime, string>(due, text));
                if (sender == null)
                {
                    sender = new Thread(SendPending);
                    sender.IsBackground = true;
                    sender.Name = GetType().Name + " sender";
                    sender.Start();
                }
                Monitor.Pulse(pending);
            }
        }

        private void SendPending()
        {
            while (true)
            {
                string text;
                lock (pending)
                {
                    while (pending.Count == 0 || pending[0].Key > DateTime.Now)
                    {
                        if (pending.Count == 0)
                            Monitor.Wait(pending);
                        else
                            Monitor.Wait(pending, Math.Max(1, (int)(pending[0].Key - DateTime.Now).TotalMilliseconds));
                    }
                    text = pending[0].Value;
                    pending.RemoveAt(0);
                }
                if (Powered && bridge != null)
                    bridge.FromDevice(Encoding.ASCII.GetBytes(text));
            }
        }
    }
}
