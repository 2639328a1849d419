// Stand-in for the GHI G400 board and the float's wiring. It keeps every pin's level, raises the
// interrupts, routes I2C transactions to the chips by address, holds the processor registers and the
// watchdog, and starts the device stand-ins: it starts when this assembly loads (a module initializer),
// so before the firmware opens its first port, and the firmware's own code never calls into it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.SPOT.Hardware;

namespace Stubs
{
    public static partial class Board
    {
        /// <summary>Power pins of channels 1 to 15 (index = channel).</summary>
        private static readonly int[] channelPowerPins = { -1, 91, 68, 41, 90, 77, 67, 64, 42, 37, 38, 50, 65, 29, 98, 26 };

        /// <summary>I2C_ENA pins of slots 1 to 6 (index = slot); slot 0 is always on the bus.</summary>
        private static readonly int[] slotEnablePins = { -1, 43, 44, 45, 46, 47, 48 };

        /// <summary>CH07..CH12 nIRQ pins, in MbInterrupt order.</summary>
        public static readonly int[] IrqPins = { 39, 76, 75, 32, 74, 33 };

        /// <summary>CH01..CH13 nFLT pins (index = channel).</summary>
        public static readonly int[] FaultPins = { -1, 78, 36, 94, 95, 79, 70, 34, 88, 66, 71, 40, 35, 100 };

        public const int Ldr0Pin = 24;
        public const int Ldr1Pin = 4;
        public const int PumpFaultPin = 84;
        public const int PumpEnablePin = 83;
        public const int V12RunPin = 82;
        public const int V5RunPin = 49;
        public const int DebugLedPin = 85;
        public const int SdDetectPin = 103;
        public const int ValveCommandPin = 101;
        public const int ValveOpenedPin = 99;

        private static readonly object sync = new object();
        private static readonly Dictionary<int, bool> levels = new Dictionary<int, bool>();
        private static readonly Dictionary<int, List<InterruptPort>> interruptPorts = new Dictionary<int, List<InterruptPort>>();
        private static readonly Dictionary<int, I2CSlave> i2cSlaves = new Dictionary<int, I2CSlave>();
        private static readonly Dictionary<uint, uint> registers = new Dictionary<uint, uint>();
        private static readonly BlockingCollection<Action> interrupts = new BlockingCollection<Action>();
        private static Timer watchdog;
        private static int watchdogTimeout;

        public static FloatModel Float { get; private set; }

        [ModuleInitializer]
        internal static void Start()
        {
            // Inputs that read low at power-up: the SD card is in its slot.
            levels[SdDetectPin] = false;

            Thread dispatcher = new Thread(delegate()
            {
                foreach (Action handler in interrupts.GetConsumingEnumerable())
                {
                    try
                    {
                        handler();
                    }
                    catch (Exception e)
                    {
                        System.Console.Error.WriteLine("interrupt handler: " + e);
                    }
                }
            });
            dispatcher.IsBackground = true;
            dispatcher.Name = "interrupt dispatch";
            dispatcher.Start();

            Float = new FloatModel();
            StartSerialDevices();
            StartModem();
            StartI2CDevices();
        }

        static partial void StartSerialDevices();
        static partial void StartModem();
        static partial void StartI2CDevices();

        /// <summary>A pin's level. Inputs nobody drives read high (pull-ups); the valve's opened status
        /// follows its command line (low = open).</summary>
        public static bool Level(int pin)
        {
            lock (sync)
            {
                if (pin == ValveOpenedPin)
                    pin = ValveCommandPin;
                bool level;
                return levels.TryGetValue(pin, out level) ? level : true;
            }
        }

        /// <summary>The firmware drives an output pin. A disabled pump unit releases its fault line.</summary>
        public static void Drive(int pin, bool level)
        {
            lock (sync)
                levels[pin] = level;
            if (pin == PumpEnablePin && !level)
                SetInput(PumpFaultPin, true);
        }

        /// <summary>A device or a test changes an input pin; its interrupt ports see the change.</summary>
        public static void SetInput(int pin, bool level)
        {
            List<InterruptPort> ports;
            lock (sync)
            {
                bool old = Level(pin);
                levels[pin] = level;
                if (old == level || !interruptPorts.TryGetValue(pin, out ports))
                    return;
                ports = new List<InterruptPort>(ports);
            }
            foreach (InterruptPort port in ports)
                port.LevelChanged(level);
        }

        /// <summary>Pulls a line low and lets it go again: one edge for an edge interrupt.</summary>
        public static void Pulse(int pin)
        {
            SetInput(pin, false);
            SetInput(pin, true);
        }

        internal static void Register(InterruptPort port, int pin)
        {
            lock (sync)
            {
                List<InterruptPort> ports;
                if (!interruptPorts.TryGetValue(pin, out ports))
                    interruptPorts[pin] = ports = new List<InterruptPort>();
                ports.Add(port);
            }
        }

        /// <summary>Interrupt handlers run one at a time on one dispatch thread, as on NETMF.</summary>
        internal static void Dispatch(Action handler)
        {
            interrupts.Add(handler);
        }

        public static bool ChannelPowered(int channel)
        {
            return channel > 0 && channel < channelPowerPins.Length && Level(channelPowerPins[channel]) && Drives(channelPowerPins[channel]);
        }

        public static bool SlotEnabled(int slot)
        {
            return slot <= 0 || slot >= slotEnablePins.Length || (Level(slotEnablePins[slot]) && Drives(slotEnablePins[slot]));
        }

        /// <summary>The valve is open while its command line is driven low.</summary>
        public static bool ValveOpen
        {
            get { return Drives(ValveCommandPin) && !Level(ValveCommandPin); }
        }

        private static bool Drives(int pin)
        {
            lock (sync)
                return levels.ContainsKey(pin);
        }

        public static void AttachI2C(int address, I2CSlave chip)
        {
            lock (i2cSlaves)
                i2cSlaves[address] = chip;
        }

        /// <summary>Runs the transactions against the addressed chip; returns the bytes moved. A chip that
        /// is absent, unpowered or behind a disabled slot does not acknowledge.</summary>
        public static int I2CExecute(int address, I2CDevice.I2CTransaction[] transactions)
        {
            I2CSlave chip;
            lock (i2cSlaves)
                i2cSlaves.TryGetValue(address, out chip);
            if (chip == null || !SlotEnabled(chip.Slot) || (chip.PowerChannel > 0 && !ChannelPowered(chip.PowerChannel)))
                return 0;
            int moved = 0;
            lock (chip)
            {
                foreach (I2CDevice.I2CTransaction transaction in transactions)
                {
                    bool ack = transaction is I2CDevice.I2CReadTransaction
                        ? chip.Read(transaction.Buffer)
                        : chip.Write(transaction.Buffer);
                    if (!ack)
                        break;
                    moved += transaction.Buffer.Length;
                }
                chip.Stop();
            }
            return moved;
        }

        public static uint RegisterValue(uint address)
        {
            lock (registers)
            {
                uint value;
                return registers.TryGetValue(address, out value) ? value : 0;
            }
        }

        public static void SetRegisterValue(uint address, uint value)
        {
            lock (registers)
                registers[address] = value;
        }

        /// <summary>The watchdog restarts the board (ends this program) when it is not reset in time.</summary>
        internal static void StartWatchdog(int timeoutMilliseconds)
        {
            watchdogTimeout = timeoutMilliseconds;
            if (watchdog == null)
                watchdog = new Timer(delegate
                {
                    System.Console.Error.WriteLine("WATCHDOG: not reset within " + watchdogTimeout + " ms, board restarts");
                    Environment.Exit(3);
                }, null, timeoutMilliseconds, Timeout.Infinite);
            else
                ResetWatchdog();
        }

        internal static void ResetWatchdog()
        {
            if (watchdog != null)
                watchdog.Change(watchdogTimeout, Timeout.Infinite);
        }

        /// <summary>Plugs a USB stick into the host port; an unformatted one has no folder yet.</summary>
        public static void ConnectUsbStick(bool formatted)
        {
            if (formatted)
                System.IO.Directory.CreateDirectory("USB");
            else if (System.IO.Directory.Exists("USB"))
                System.IO.Directory.Delete("USB", true);
            GHI.Usb.Host.Controller.Connect(new GHI.Usb.Host.MassStorage());
        }
    }
}
