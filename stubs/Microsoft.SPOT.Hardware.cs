// Stand-in for NETMF's Microsoft.SPOT.Hardware: pins (Cpu.Pin, Port, OutputPort, InputPort, InterruptPort),
// the I2C bus (I2CDevice) and Utility. Pin levels live on the board stand-in (Stubs.Board), which also
// raises interrupts and routes each I2C transaction to the device stand-in at the configured address.
using System;
using System.Diagnostics;

namespace Microsoft.SPOT.Hardware
{
    public delegate void NativeEventHandler(uint data1, uint data2, DateTime time);

    public static class Cpu
    {
        /// <summary>A processor pin number; the firmware casts plain numbers to it.</summary>
        public enum Pin
        {
            GPIO_NONE = -1
        }
    }

    public class Port : IDisposable
    {
        public enum ResistorMode
        {
            Disabled = 0,
            PullDown = 1,
            PullUp = 2
        }

        public enum InterruptMode
        {
            InterruptNone = 0,
            InterruptEdgeLow = 1,
            InterruptEdgeHigh = 2,
            InterruptEdgeBoth = 3,
            InterruptEdgeLevelHigh = 4,
            InterruptEdgeLevelLow = 5
        }

        protected readonly int pin;

        protected Port(Cpu.Pin portId)
        {
            pin = (int)portId;
        }

        public Cpu.Pin Id
        {
            get { return (Cpu.Pin)pin; }
        }

        public bool Read()
        {
            return Stubs.Board.Level(pin);
        }

        public void Dispose()
        {
        }
    }

    public class OutputPort : Port
    {
        public OutputPort(Cpu.Pin portId, bool initialState)
            : base(portId)
        {
            Stubs.Board.Drive(pin, initialState);
        }

        public void Write(bool state)
        {
            Stubs.Board.Drive(pin, state);
        }
    }

    public class InputPort : Port
    {
        public InputPort(Cpu.Pin portId, bool glitchFilter, ResistorMode resistor)
            : base(portId)
        {
        }
    }

    public class InterruptPort : InputPort
    {
        private readonly InterruptMode mode;
        private bool armed = true;

        public event NativeEventHandler OnInterrupt;

        public InterruptPort(Cpu.Pin portId, bool glitchFilter, ResistorMode resistor, InterruptMode interrupt)
            : base(portId, glitchFilter, resistor)
        {
            mode = interrupt;
            Stubs.Board.Register(this, pin);
        }

        /// <summary>Re-arms a level interrupt; it fires again at once while the level holds.</summary>
        public void ClearInterrupt()
        {
            armed = true;
            if (IsLevel && LevelActive(Read()))
                Fire(Read());
        }

        private bool IsLevel
        {
            get { return mode == InterruptMode.InterruptEdgeLevelHigh || mode == InterruptMode.InterruptEdgeLevelLow; }
        }

        private bool LevelActive(bool level)
        {
            return (mode == InterruptMode.InterruptEdgeLevelHigh) == level;
        }

        /// <summary>Called by the board when the pin's level changes.</summary>
        internal void LevelChanged(bool level)
        {
            switch (mode)
            {
                case InterruptMode.InterruptEdgeLow:
                    if (!level) Fire(level);
                    break;
                case InterruptMode.InterruptEdgeHigh:
                    if (level) Fire(level);
                    break;
                case InterruptMode.InterruptEdgeBoth:
                    Fire(level);
                    break;
                case InterruptMode.InterruptEdgeLevelHigh:
                case InterruptMode.InterruptEdgeLevelLow:
                    if (armed && LevelActive(level))
                    {
                        armed = false;
                        Fire(level);
                    }
                    break;
            }
        }

        private void Fire(bool level)
        {
            if (IsLevel)
                armed = false;
            NativeEventHandler handler = OnInterrupt;
            if (handler != null)
                Stubs.Board.Dispatch(delegate { handler((uint)pin, level ? 1u : 0u, DateTime.Now); });
        }
    }

    public class I2CDevice : IDisposable
    {
        public I2CDevice(Configuration config)
        {
            Config = config;
        }

        public Configuration Config { get; set; }

        /// <summary>Returns the number of bytes moved; a device that does not acknowledge moves none.</summary>
        public int Execute(I2CTransaction[] xActions, int timeout)
        {
            return Stubs.Board.I2CExecute(Config.Address, xActions);
        }

        public static I2CReadTransaction CreateReadTransaction(byte[] buffer)
        {
            return new I2CReadTransaction(buffer);
        }

        public static I2CWriteTransaction CreateWriteTransaction(byte[] buffer)
        {
            return new I2CWriteTransaction(buffer);
        }

        public void Dispose()
        {
        }

        public class Configuration
        {
            public readonly ushort Address;
            public readonly int ClockRateKhz;

            public Configuration(ushort address, int clockRateKhz)
            {
                Address = address;
                ClockRateKhz = clockRateKhz;
            }
        }

        public class I2CTransaction
        {
            public readonly byte[] Buffer;

            protected I2CTransaction(byte[] buffer)
            {
                Buffer = buffer;
            }
        }

        public sealed class I2CReadTransaction : I2CTransaction
        {
            internal I2CReadTransaction(byte[] buffer) : base(buffer) { }
        }

        public sealed class I2CWriteTransaction : I2CTransaction
        {
            internal I2CWriteTransaction(byte[] buffer) : base(buffer) { }
        }
    }

    public static class Utility
    {
        private static readonly Stopwatch machineTime = Stopwatch.StartNew();

        /// <summary>Offset of the board's local time from the machine's clock, set by SetLocalTime.</summary>
        public static TimeSpan LocalTimeOffset { get; private set; }

        /// <summary>The time since the board started.</summary>
        public static TimeSpan GetMachineTime()
        {
            return machineTime.Elapsed;
        }

        /// <summary>Sets the board's local time; the machine's own clock is never touched.</summary>
        public static void SetLocalTime(DateTime time)
        {
            LocalTimeOffset = time - DateTime.Now;
        }
    }
}
