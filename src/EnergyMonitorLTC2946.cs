using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.Threading;
using GHI.Processor;
using GHI.IO.Storage;
using Microsoft.SPOT.IO;
using System.Runtime.CompilerServices;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// This is for I2C based energy monitor used in the pump and main batteries. It reads a voltage
    /// source and current sense resistance and reports voltage and current.  The voltage source is either the
    /// DDD pin or the ADIN pin.  Current is read from the Sense+ and Sense- pins and converted
    /// to mV by diving by the sense resistor; mA by dividing by 50 if Sense+ measured
    /// by vdelta.
    /// </summary>
    public class EnergyMonitorLTC2946 : I2CPortBase
    {
        /// <summary>
        /// Power supply (either VDD or ADIN
        /// </summary>
        public enum VoltageSource { Vdd, Adin }                        // These are assigned to the U2 bit of the 2bit variable

        /// <summary>
        /// Not read by any method here; the pump under-voltage limit is kept separately as
        /// busVoltageEndMissionThreshold.
        /// </summary>
        private const double minVoltage = 26.5;
        private VoltageSource _source;
        private double _milliAmpsPerCount;
        private double _voltsPerCount;
        /// <summary>
        /// Constructor if no voltage source is assigned.  Defaults to the Vdd voltage calaout, Sense+ voltage calaout,
        /// and 50mv/A conversion from sense voltage.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="slotnumber"></param>
        public EnergyMonitorLTC2946(I2CDevice.Configuration config, int slotnumber) : base(config, slotnumber) // I2Cport base constructor
        {
            // Only the Source, MilliampsPerCount and VoltsPerCount properties are set here; CTRLA
            // is never written, so the chip runs with whatever it already holds.
            Source = VoltageSource.Vdd;
            MilliampsPerCount = 0.5;
            VoltsPerCount = 0.025;
        }

        /// <summary>
        /// Constructor for assigning voltage source and scalling for sense voltage to milliamps.  Does assume
        /// sense voltage is from Sense+, vdelta.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="slotnumber"></param>
        /// <param name="source"></param>
        public EnergyMonitorLTC2946(I2CDevice.Configuration config, VoltageSource source, double voltspercount, double milliampspercount, int slotnumber = 0) : base(config, slotnumber) // I2Cport base constructor
        {
            // The scale factors are stored before any register write, so getVandI can be called
            // right after construction whichever source is chosen.
            Source = source;
            VoltsPerCount = voltspercount;
            MilliampsPerCount = milliampspercount;
            // Only the Adin source writes CTRLA; a Vdd monitor relies on the chip's existing
            // setting. The return value of SetCtlARegister is ignored, so a failed write or a
            // read-back mismatch goes unnoticed.
            if (Source == VoltageSource.Adin) 
                SetCtlARegister(
                    RegCTLA.CHCFG_ALTVI,  // Alternate voltage and current measurement
                    RegCTLA.VOLT_ADIN,    // Use the ADIN pin for the voltage source
                    RegCTLA.OFFSETCAL_EVERY,  // Offset calibration every conversion
                    RegCTLA.ADINCFG_GND); // ADIN pin configured to GND
        }

        /// <summary>
        /// This will hold two bytes, first is a lead in address then second is data
        /// required by the register being accessed.
        /// </summary>
        private readonly byte[] registerByte = new byte[1];
        /// <summary>
        /// Shared by both reads in getVandI and by the CTRLA write. The buffer is overwritten each
        /// time, so a caller must not hold on to its contents between calls.
        /// </summary>
        private readonly byte[] registerBytes2 = new byte[2];
        /* 
        The 4 configurable channel control registers which configure the 
        behavior of the various energy monitors
        */
        /// <summary>
        /// Address of control A register.  ControlA is read write and is used to set snapshot vs continuous power calculation, enable snapshot on.off, 
        /// measure voltage on Vdd or ADIN pin, offset saturation adjustment enable or special, enable ADIN pin, ADIN pin connect to GND or Vcc through 
        /// 50x divsion feedback, and the voltage divider loading the ADIN pin to save power.
        /// </summary>
        private readonly byte[] LTC2946_CONTROLA_REGISTER = new byte[] { 0x00 };

        /// <summary>
        /// LTC2946 registers addresses that hold measurments obtained from a read.  The instructions are first byte is the register lead address then 2 bytes are read.
        /// </summary>
        /// VIN MSB register.  Measures VDD or ADIN relative to GND.  ADIN must have divider enabled.
        private readonly byte[] LTC2946_VIN_MSB_REG = new byte[] { 0x1e };
        /// Two byte Register for additional voltage if ADIN is the measurement of interest (good to 80mV if divider enabled)
        private readonly byte[] LTC2946_ADIN_MSB_REG = new byte[] { 0x28 };
        /// Two byte register of Sense+ minus Sense- Voltage
        private readonly byte[] LTC2946_DELTA_SENSE_MSB_REG = new byte[] { 0x14 };

        /// <summary>
        /// These transaction fields are reused on every call and not guarded, so two threads
        /// calling into the same instance would overwrite each other's transactions.
        /// </summary>
        private I2CDevice.I2CReadTransaction _rt; // Read transaction type
        private I2CDevice.I2CWriteTransaction _wt; // Write transaction type
        private I2CDevice.I2CTransaction[] _xActions2946 = new I2CDevice.I2CTransaction[2]; // Array of 2 transactions either 2 reads, 2 writes, or a write and a read.
        private int _xActionReturn; //  number of transactions returned
        /// <summary>
        /// getVandI returns a copy of this struct, because EM_VandI is a value type; a caller
        /// cannot change the stored fields through the returned value.
        /// </summary>
        private EM_VandI _emVandI;

        // ////////////////////////////////////////////////////////////////////////////////////////////////////
        //  Control Register A of LTC2946
        //
        //  397     0x00.5b  `CTRLA: Channel Control Register A`  R/W  `0x00` - Configures the behavior of the various energy monitors
        //
        //   398  Bits Bit Name Description
        //   399
        //  400  `7` `CHCFG2` Channel 2 configuration, equivalent to CHCFG1
        //  401  `6` `CHCFG1` `0` = alternate VA and VI, set to 1 for snapshot, 0 for continuous after snapshot
        //  402  `5` `CHCFG0` `1` = VDD input with 16-sample or 4.8 min averaging
        //  403  `4` Reserved, set to zero    
        //  404  `3` `VOLT2` Channel 2 voltage, equivalent to VOLT1
        //  405  `2` `VOLT1` `0` = Delta Sense Volt  sense+ minus sense- //  `1` = Vdd  input supply                             = No ADIN sampling
        //  406  `2` `VOLT1` `1` = ADIN input = No Vdd sampling
        //  407  `1` `OFFSETCAL2` Channel 2 offset calibration, equivalent to OFFSETCAL1
        //  408  `0` `OFFSETCAL1` `0` = DSCRTM correction applied  once every 128 third random sample period 
        //  409  `0` `OFFSETCAL1` `1` = No correction unless the ADC code = 0 or 4095 then DSCRTM correction applied at next available conversion cycle  
        ///These register byte values used in SetCtlARegister method
        /// <summary>
        /// The "leading or first" bit of a future data setting value.  For example if 0000 1101 is the next byte, then 0000 will be shifted
        /// left by 4 so the first bit would be a 0 and the next would be a one.  This is a left shift.
        /// </summary>
        [Flags]
        enum RegCTLA : byte
        {
            /// <summary>
            /// The CHCFG_* members count up from 0 to 7 without a shift, while the other groups use
            /// 0x08, 0x10, 0x20 and up. Several of these values therefore share bits with VOLT_*
            /// and OFFSETCAL_*, so ORing members together gives the intended byte only when every
            /// CHCFG member passed is 0.
            /// </summary>
            CHCFG_ALTVI = 0,     // Alternate Voltage and Current measurement  
            CHCFG_VI16DC,        // The 16sample average by default
            CHCFG_VI128DC,       // Set average to 128 samples per second
            CHCFG_ADINNODIV,     // No 50x divided for ADIN voltage supply measurement
            CHCFG_ADIN32DC,      // Like 16 samples, but now 32 for ADIN measures only
            CHCFG_ADIN256DC,     // Like 128 but for 256 ADIN samples
            CHCFG_VONE_IINF,     // Enables the ON pin high hence ON1
            CHCFG_SNAPSHOT,      // Go out of snapshot mode and take measurements continuously
            /// <summary>
            /// VOLT_DELTA, OFFSETCAL_EVERY, ADINCFG_GND and CHCFG_ALTVI all equal 0, so passing any
            /// of them adds no bits to the OR.
            /// </summary>
            VOLT_DELTA = 0x00,   // Volt measured by Sense+ minus Sense-
            VOLT_VDD = 0x08,     // Volt measured by DDD pin supply specified by ltc2946 datasheet 
            VOLT_ADIN = 0x10,    // Volt measured by ADIN pin
            VOLT_SENSEP = 0x18,  // Not working see manufacturer datasheet
            OFFSETCAL_EVERY = 0x00,
            OFFSETCAL_EVERY16 = 0x20,
            OFFSETCAL_EVERY128 = 0x40,
            OFFSETCAL_POWERUP = 0x60,
            ADINCFG_GND = 0x00,
            ADINCFG_INTVCC = 0x80,
        }

        // Struct doesn't use get or set
        /// <summary>
        /// Voltage and Current are determined from reading this LTC2946 register pair.  They are passed back in a struct which allows two return arguments.
        /// </summary>
        public struct EM_VandI
        {
            public double voltage; // Voltage from one sensor
            public double current; // Current from another sensor
        }

        /// <summary>
        /// Pulls the voltage and current from the relevant LTC2946 via I2C.  Current is determined from the sense register.  Voltage is determined by which
        /// power source is specified (either Vdd or ADIN)
        /// </summary>
        /// <returns></returns>
        public EM_VandI getVandI()
        {
            // Both fields start as NaN, so a channel whose transfer fails is reported as NaN
            // rather than keeping the previous reading.
            _emVandI.current = double.NaN;
            _emVandI.voltage = double.NaN;
            // Source has only a private setter and can only hold Vdd or Adin here, so the default
            // branch is reached only if an out-of-range enum value is ever stored.
            switch (Source)
            {
                case VoltageSource.Vdd:
                    _wt = CreateWriteTransaction(LTC2946_VIN_MSB_REG);  // Registers are writes so first create a write - obtain from src language
                    break;
                case VoltageSource.Adin:
                    _wt = CreateWriteTransaction(LTC2946_ADIN_MSB_REG); // Registers are writes so first create a write - obtain from src language
                    break;
                default:
                    return _emVandI;
            }
            // The register value is taken as the first byte's 8 bits shifted left by 4, ORed with
            // the high nibble of the second byte, giving a 12-bit count from 0 to 4095.
            _rt = CreateReadTransaction(registerBytes2);   //  Create read transaction wtih 2 bytes allocated to receive lead in and data value
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt }; //  Transaction hold array, total of two transactions
            // The 500 ms timeout applies to the whole write-then-read pair. Fewer than the 3 bytes
            // of the pair (-1 on an exception) counts as failure, so stale buffer bytes are never
            // scaled.
            _xActionReturn = Execute(_xActions2946, 500); // _xActionReturn holds number of bytes moved; should be 3
            // Voltage calculation
            if (_xActionReturn >= 3)
            {
                // With the pump scale of 0.025 V per count, bytes 0x43 and 0x50 give (0x43 << 4) |
                // 0x5 = 1077 counts, which is 26.925 V.
                _emVandI.voltage = VoltsPerCount * ((registerBytes2[0] << 4) | (registerBytes2[1] >> 4)); // scale the read two bytes to volts
            }
            // Current (Delta) Calculation
            _xActions2946[0] = CreateWriteTransaction(LTC2946_DELTA_SENSE_MSB_REG); // The second instruction is a write of the lead address for the Delta Sense Register prior to the read
            _xActionReturn = Execute(_xActions2946, 500);          // Execute the transactions (two this time as before)
            if (_xActionReturn >= 3)
            {
                // With the pump scale of 5.0 mA per count, 200 counts give 1000 mA. The full
                // 12-bit count of 4095 gives 20475 mA.
                _emVandI.current = MilliampsPerCount * ((registerBytes2[0] << 4) | (registerBytes2[1] >> 4)); 
            }
            return _emVandI;
        }
        /// <summary>
        /// Read the state of the CTLA register (single byte only)
        /// </summary>
        /// <returns></returns>
        public byte ReadCtlARegister()
        {
            _wt = CreateWriteTransaction(LTC2946_CONTROLA_REGISTER);
            _rt = CreateReadTransaction(registerByte);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, _rt };
            _xActionReturn = Execute(_xActions2946, 500);
            // Returns 0xFF when the transfer fails. 0xFF is also a value the register can really
            // hold, so it cannot tell a failed read apart from a real one.
            return _xActionReturn < 2 ? (byte)0xFF : registerByte[0];
        }

        /// <summary>
        /// Set the value of CTLA with a single instruction
        /// </summary>
        /// <param name="chcfgCtla"></param>
        /// <param name="voltCtla"></param>
        /// <param name="offsetCtla"></param>
        /// <param name="adinCtla"></param>
        /// <returns></returns>
        private bool SetCtlARegister(RegCTLA chcfgCtla, RegCTLA voltCtla, RegCTLA offsetCtla, RegCTLA adinCtla)
        {
            // Form a new byte with the passed crtla values.  Only data bytes need change when this byte replaces the 
            // byte in the write. The write includes the CTLA register lead address 
            byte newValue = (byte)((byte)chcfgCtla | (byte)voltCtla | (byte)offsetCtla | (byte)adinCtla);
            // The pump shares registerBytes2 with getVandI. Byte 0 is the register address and
            // byte 1 is the data, which matches the device's address-then-data write format.
            registerBytes2[0] = LTC2946_CONTROLA_REGISTER[0];
            registerBytes2[1] = newValue;
            _wt = CreateWriteTransaction(registerBytes2);
            // The register address is sent again before the read, as the write moved the pointer
            // on. The value is considered confirmed only if the byte read back equals the value
            // written.
            _rt = CreateReadTransaction(registerByte);
            _xActions2946 = new I2CDevice.I2CTransaction[] { _wt, CreateWriteTransaction(LTC2946_CONTROLA_REGISTER), _rt };
            _xActionReturn = Execute(_xActions2946, 500);
            if (_xActionReturn >= 4)
            {
                if (registerByte[0] == newValue) return true;
            }
            return false;
        }

        /// <summary>
        /// Voltage source or EM_posistion is either the Vdd pin of Engergy Monitor or the Adin (without erratta) pin of the Energy Monitor
        /// </summary>
        public VoltageSource Source { get => _source; private set => _source = value; }
        /// <summary>
        /// Setters are private, so the scale factors are fixed once the constructor finishes.
        /// </summary>
        public double MilliampsPerCount { get => _milliAmpsPerCount; private set => _milliAmpsPerCount = value; }
        public double VoltsPerCount { get => _voltsPerCount; private set => _voltsPerCount = value; }
    }
}
