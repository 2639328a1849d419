/*
 * Drives the board's GPIO lines through one lazily created MotherBoard object: switched power for
 * channels 1–15, six I2C enable lines, 12 V and 5 V run lines, a pump enable, a debug LED and the
 * MV command and status bits. The private constructor creates the ports in a fixed order and
 * attaches interrupt handlers, so every port exists once Instance is first read. Slot fault lines
 * are level-triggered. Each fault handler toggles the LED, logs through EngrLogger, re-arms its
 * line and cuts that channel's power. Channel 4 is instead switched off and back on. Callers
 * address channels by number or by ChannelNames, which casts to the same numbers.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.Threading;
using GHI.Utilities;
using SWModules;

namespace HWModules
{
  /// <summary>
  /// Ports are static fields, but they are assigned only by the private constructor reached through
  /// Instance, so the class must be used through Instance before any port is touched.
  /// </summary>
  public sealed class MotherBoard
  {
    //it's a singleton!
    public enum ChannelNames
    {
      /// <summary>
      /// Values are the channel numbers that turnChannelPowerOnOff and QueryChannelPower switch on.
      /// Counting on from 1 gives PumpMotorControllerElexChannel = 2 up to RadiometerChannel = 8.
      /// PTHSensorChannel restarts at 13, giving PositionSensorChannel = 14 and GPSChannel = 15.
      /// </summary>
      CTDChannel = 1,
      PumpMotorControllerElexChannel,
      BluetoothChannel ,
      IridiumChannel,
      FLBBChannel ,
      OptodeChannel ,
      MSCChannel ,
      RadiometerChannel,
      PTHSensorChannel = 13,
      PositionSensorChannel ,
      GPSChannel ,
      /// <summary>
      /// lastChannel is 16, which lies outside the 1–15 cases, so power calls with it do nothing
      /// and QueryChannelPower returns false.
      /// </summary>
      lastChannel
    }

    //I2C port enable lines : For isolated, power switching and/or data muxes. Power is on all ports always.
    private static OutputPort I2C_ENA1 = null;
    /// <summary>
    /// Each I2C enable line is created low by InitI2CEnableLines, so every port starts disabled
    /// until EnableI2CPort is called.
    /// </summary>
    private static OutputPort I2C_ENA2 = null;
    private static OutputPort I2C_ENA3 = null;
    private static OutputPort I2C_ENA4 = null;
    private static OutputPort I2C_ENA5 = null;
    private static OutputPort I2C_ENA6 = null;

    /// <summary>
    /// Run lines for the 12 V and 5 V rails. Both are created low in the constructor, so both rails
    /// start off until Enable12V or Enable5V is called.
    /// </summary>
    private static OutputPort V12_RUN = null;
    private static OutputPort V5_RUN = null;

    //Fault and interrupt lines.
    private static InterruptPort CH01_NFLT = null;        //75        (DIO        DIO)                    3Vout (when a channel has halt/wd? dont know) push button status (int) UP=1
    /// <summary>
    /// The trailing numbers and notes on these fields do not always match the pins passed in
    /// InitSlotFaults. The constructor calls are the ones that take effect.
    /// </summary>
    private static InterruptPort CH02_NFLT = null;        //89        (DIO        DIO)                    CLK
    private static InterruptPort CH03_NFLT = null;        //100        (DIO       AN)                     for optode 30, RTS flow control
    private static InterruptPort CH04_NFLT = null;        //101       (AN        SPI1-CS)                 FAULT LINE bluetooth? leave for now
    private static InterruptPort CH05_NFLT = null;        //76        (DIO        DIO)                    DATA
    private static InterruptPort CH06_NFLT = null;        //73        (AN         FAULT)                  IRQ? not sure bout this one.
    private static InterruptPort CH07_NFLT = null;        //39        (SPI1-MOSI  AN   )                  .
    private static InterruptPort CH08_NFLT = null;        //93        (FAULT      FAULT   )                  FAULT LINE IRQ?
    private static InterruptPort CH09_NFLT = null;        //71        (FAULT      FAULT   )
    private static InterruptPort CH10_NFLT = null;        //74        (FAULT      FAULT   )
    private static InterruptPort CH11_NFLT = null;        //42        (SPI1-CLK   AN   )                  . (CTS for optode (BB + BUOY both use these))
    private static InterruptPort CH12_NFLT = null;        //40        (SPI1-MISO  FAULT   )
    private static InterruptPort CH13_NFLT = null;        //77        (DIO        DIO)             28VOUT (Pth cam? )
                                                        //--------------------------------
    private static InterruptPort CH07_NIRQ = null;        //39        (SPI1-MOSI  AN   )                  . BUTTON INPUT
    /// <summary>
    /// NIRQ ports are falling-edge interrupts set up in InitIRQLines. Each one toggles the debug
    /// LED, and RegisterInterruptHandler can add more listeners.
    /// </summary>
    private static InterruptPort CH08_NIRQ = null;        //93        (FAULT      FAULT   )            (unused, channel 8 can only act as channel 5's backup)
    private static InterruptPort CH09_NIRQ = null;        //71        (FAULT      FAULT   )            VNAV 9 volts        fixed
    private static InterruptPort CH10_NIRQ = null;        //74        (FAULT      FAULT   )            BATTERY VOLTAGE     fixed
    private static InterruptPort CH11_NIRQ = null;        //42        (SPI1-CLK   AN   )                  .                   fixed (literally)
    private static InterruptPort CH12_NIRQ = null;        //40        (SPI1-MISO  FAULT   )            BATTERY CURRENT     fixed
    private static InterruptPort LDR0_BUTTON = null;      //24
    private static InterruptPort LDR1_BUTTON = null;      //4  LIVES ON HEADER J18!

    /// <summary>
    /// The pump enable starts low, and the PUMP_FLT handler forces it low again whenever the fault
    /// line fires.
    /// </summary>
    private static OutputPort PUMP_ENA = null;           //85
    private static InterruptPort PUMP_FLT = null;         //86        Fault Output

    /// <summary>
    /// Read through SDDetected, which inverts the raw level.
    /// </summary>
    private static InputPort SD_DETECT = null;            //105

    //Outputs
    private static OutputPort CH01_PWR = null;            //74
    /// <summary>
    /// Fifteen channel power switches, indexed 1–15 by turnChannelPowerOnOff and QueryChannelPower.
    /// All are created low, so every channel starts unpowered.
    /// </summary>
    private static OutputPort CH02_PWR = null;            //72
    private static OutputPort CH03_PWR = null;            //67
    private static OutputPort CH04_PWR = null;            //55
    private static OutputPort CH05_PWR = null;            //140
    private static OutputPort CH06_PWR = null;            //70
    private static OutputPort CH07_PWR = null;            //99
    private static OutputPort CH08_PWR = null;            //102
    private static OutputPort CH09_PWR = null;            //97
    private static OutputPort CH10_PWR = null;            //114
    private static OutputPort CH11_PWR = null;            //126
    private static OutputPort CH12_PWR = null;            //100
    private static OutputPort CH13_PWR = null;            //21
    private static OutputPort CH14_PWR = null;            //130
    private static OutputPort CH15_PWR = null;            //18
  
    //singleton handling
    private static MotherBoard _instance = null;

    //local fields
    private int ct = 0;

    //properste
    public bool Ldr0Pushed { get; set; }
    /// <summary>
    /// Set to true by the button handlers and never reset in this class. A caller that polls these
    /// flags must clear them itself to notice the next press.
    /// </summary>
    public bool Ldr1Pushed { get; set; }

    /// <summary>
    /// The first read creates the object and so configures every port. Later reads return the same
    /// object.
    /// </summary>
    public static MotherBoard Instance
    {
      get
      {
        if (_instance == null)
          _instance = new MotherBoard();
        return _instance;
      }
    }

    #region Constructors
    /// <summary>
    /// Order matters. InitSlotOutputs runs before InitSlotFaults because the fault handlers call
    /// DisableChannelPower, which writes the CHxx_PWR ports. All handlers also use DebugLED, which
    /// is a static field initializer and so is ready before this constructor runs.
    /// </summary>
    private MotherBoard()
    {
      InitI2CEnableLines();
      InitSlotOutputs();
      InitSlotFaults();
      InitIRQLines();
      InitButtons();

      // Both rails are created low, so 12 V and 5 V stay off after construction.
      V12_RUN = new OutputPort((Cpu.Pin)82, false);       //70    (DIO    AN)
      V5_RUN = new OutputPort((Cpu.Pin)49, false);        //101   (DIO    AN)

      // The pull-up holds the line high when nothing drives it low, and SDDetected treats a low
      // reading as a card present.
      SD_DETECT = new InputPort((Cpu.Pin)103, false, Port.ResistorMode.PullUp);     //10 PIN 1

      InitPumpIO();

    }

    /// <summary>
    /// Every port is created with an initial value of false, so no channel is powered during
    /// start-up.
    /// </summary>
    private static void InitSlotOutputs()
    {
      CH01_PWR = new OutputPort((Cpu.Pin)91, false);
      CH02_PWR = new OutputPort((Cpu.Pin)68, false);
      CH03_PWR = new OutputPort((Cpu.Pin)41, false);
      CH04_PWR = new OutputPort((Cpu.Pin)90, false);
      CH05_PWR = new OutputPort((Cpu.Pin)77, false);
      CH06_PWR = new OutputPort((Cpu.Pin)67, false);
      CH07_PWR = new OutputPort((Cpu.Pin)64, false);
      CH08_PWR = new OutputPort((Cpu.Pin)42, false);
      CH09_PWR = new OutputPort((Cpu.Pin)37, false);
      CH10_PWR = new OutputPort((Cpu.Pin)38, false);
      CH11_PWR = new OutputPort((Cpu.Pin)50, false);
      CH12_PWR = new OutputPort((Cpu.Pin)65, false);
      CH13_PWR = new OutputPort((Cpu.Pin)29, false);
      CH14_PWR = new OutputPort((Cpu.Pin)98, false);
      CH15_PWR = new OutputPort((Cpu.Pin)26, false);
    }

    /// <summary>
    /// Same as turnChannelPowerOnOff(channelnum, true). Numbers outside 1–15 are silently ignored.
    /// </summary>
    public void EnableChannelPower(int channelnum)
    {
      turnChannelPowerOnOff(channelnum, true);
    }
    /// <summary>
    /// The enum value is cast to its number. For example, GPSChannel becomes 15 and switches
    /// CH15_PWR.
    /// </summary>
    public void EnableChannelPower(ChannelNames channel)
    {
      turnChannelPowerOnOff((int)channel, true);
    }
    /// <summary>
    /// Loops i = 1 through 15 inclusive, so every CHxx_PWR port is driven high in turn.
    /// </summary>
    public void EnableChannelPowerAll()
    {
      for(int i = 1; i < 16; i++)
        EnableChannelPower(i);
    }

    public void DisableChannelPower(int channelnum)
    {
      turnChannelPowerOnOff(channelnum, false);
    }
    public void DisableChannelPower(ChannelNames channel)
    {
      turnChannelPowerOnOff((int)channel, false);
    }

    /// <summary>
    /// Maps the channel number to its port and writes the state. Any number outside 1–15, such as 0
    /// or 16, matches no case and leaves all ports unchanged.
    /// </summary>
    public void turnChannelPowerOnOff(int channel, bool state)
    {
      switch (channel)
      {
        case 1: CH01_PWR.Write(state); break;
        case 2: CH02_PWR.Write(state); break;
        case 3: CH03_PWR.Write(state); break;
        case 4: CH04_PWR.Write(state); break;
        case 5: CH05_PWR.Write(state); break;
        case 6: CH06_PWR.Write(state); break;
        case 7: CH07_PWR.Write(state); break;
        case 8: CH08_PWR.Write(state); break;
        case 9: CH09_PWR.Write(state); break;
        case 10: CH10_PWR.Write(state); break;
        case 11: CH11_PWR.Write(state); break;
        case 12: CH12_PWR.Write(state); break;
        case 13: CH13_PWR.Write(state); break;
        case 14: CH14_PWR.Write(state); break;
        case 15: CH15_PWR.Write(state); break;
      }
    }

    /// <summary>
    /// Reads back the level the output port is driving, which is the last value written, not a
    /// measured rail. Unknown numbers return false, the same answer as an unpowered channel.
    /// </summary>
    public bool QueryChannelPower(int channel)
    {
      switch (channel)
      {
        case 1:  return CH01_PWR.Read();
        case 2:  return CH02_PWR.Read();
        case 3:  return CH03_PWR.Read();
        case 4:  return CH04_PWR.Read();
        case 5:  return CH05_PWR.Read();
        case 6:  return CH06_PWR.Read();
        case 7:  return CH07_PWR.Read();
        case 8:  return CH08_PWR.Read();
        case 9:  return CH09_PWR.Read();
        case 10: return CH10_PWR.Read();
        case 11: return CH11_PWR.Read();
        case 12: return CH12_PWR.Read();
        case 13: return CH13_PWR.Read();
        case 14: return CH14_PWR.Read();
        case 15: return CH15_PWR.Read();
        default: return false;
      }
    }
    public bool QueryChannelPower(ChannelNames channel)
    {
      return QueryChannelPower((int)channel);
    }

    /// <summary>
    /// The glitch filter is on, internal resistors are off, and each line fires on a falling edge.
    /// Edge mode does not latch like the level-mode fault lines, so the default handlers never call
    /// ClearInterrupt.
    /// </summary>
    private void InitIRQLines()
    {
      CH07_NIRQ = new InterruptPort((Cpu.Pin)39, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);
      CH08_NIRQ = new InterruptPort((Cpu.Pin)76, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);
      CH09_NIRQ = new InterruptPort((Cpu.Pin)75, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);
      CH10_NIRQ = new InterruptPort((Cpu.Pin)32, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);
      CH11_NIRQ = new InterruptPort((Cpu.Pin)74, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);
      CH12_NIRQ = new InterruptPort((Cpu.Pin)33, true, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLow);

      // These default handlers stay attached, so handlers added later through
      // RegisterInterruptHandler run alongside the LED toggle.
      CH07_NIRQ.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); };
      CH08_NIRQ.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); };
      CH09_NIRQ.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); };
      CH10_NIRQ.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); };
      CH11_NIRQ.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); };
      CH12_NIRQ.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); };
    }

    /// <summary>
    /// Both buttons are pulled up and fire while held low, with the glitch filter on. A level
    /// interrupt stays disabled until ClearInterrupt is called.
    /// </summary>
    private void InitButtons()
    {
      LDR0_BUTTON = new InterruptPort((Cpu.Pin)24, true,Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);          //23 PIN 7
      LDR1_BUTTON = new InterruptPort((Cpu.Pin)4, true, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);           //23 PIN 6

      // The handler sleeps for 1000 ms before re-arming the port. A button still held or bouncing
      // therefore cannot re-fire for about a second, and one press sets Ldr0Pushed once.
      LDR0_BUTTON.OnInterrupt += delegate(uint x, uint y, DateTime z){ ToggleDebugLED(); EngrLogger.Comment("LDR0 Button Pushed");
                                                                                        System.Threading.Thread.Sleep(1000);
                                                                                        LDR0_BUTTON.ClearInterrupt();
                                                                                        Ldr0Pushed = true;
                                                                                        };
      // Mirrors the LDR0 handler for LDR1, including the one-second hold-off before the line is
      // re-armed, then sets Ldr1Pushed.
      LDR1_BUTTON.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("LDR1 Button Pushed");
                                                                                        System.Threading.Thread.Sleep(1000);
                                                                                        LDR1_BUTTON.ClearInterrupt();
                                                                                        Ldr1Pushed = true;  
                                                                                        };
    }

    /// <summary>
    /// The pump starts disabled. Its fault line has the glitch filter off and is pulled up, so it
    /// fires only while something pulls it low.
    /// </summary>
    private static void InitPumpIO()
    {
      PUMP_ENA = new OutputPort((Cpu.Pin)83, false);
      PUMP_FLT = new InterruptPort((Cpu.Pin)84, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);                                  //85

      // Logs the fault, disables the faulted pump unit, which releases the line, and re-arms it.
      PUMP_FLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { EngrLogger.Comment("Pump Unit Faulted"); PUMP_ENA.Write(false); PUMP_FLT.ClearInterrupt(); };
    }

    /// <summary>
    /// All six enable lines start low, so every I2C port begins disabled.
    /// </summary>
    private static void InitI2CEnableLines()
    {
      I2C_ENA1 = new OutputPort((Cpu.Pin)43, false);      //96    (DIO    DIO)
      I2C_ENA2 = new OutputPort((Cpu.Pin)44, false);      //69    (DIO    FAULT)
      I2C_ENA3 = new OutputPort((Cpu.Pin)45, false);      //129   (DIO    DIO)
      I2C_ENA4 = new OutputPort((Cpu.Pin)46, false);      //131   (DIO    DIO)
      I2C_ENA5 = new OutputPort((Cpu.Pin)47, false);      //24    (AN     AN)
      I2C_ENA6 = new OutputPort((Cpu.Pin)48, false);      //23    (AN     AN)
    }

    /// <summary>
    /// Every fault line fires on a low level, and all but CH04_NFLT are pulled up. CH04_NFLT has no
    /// internal resistor, so its level depends on what drives the pin externally.
    /// </summary>
    private void InitSlotFaults()
    {
      CH01_NFLT = new InterruptPort((Cpu.Pin)78, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH02_NFLT = new InterruptPort((Cpu.Pin)36, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH03_NFLT = new InterruptPort((Cpu.Pin)94, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH04_NFLT = new InterruptPort((Cpu.Pin)95, false, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeLevelLow);
      CH05_NFLT = new InterruptPort((Cpu.Pin)79, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH06_NFLT = new InterruptPort((Cpu.Pin)70, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH07_NFLT = new InterruptPort((Cpu.Pin)34, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH08_NFLT = new InterruptPort((Cpu.Pin)88, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH09_NFLT = new InterruptPort((Cpu.Pin)66, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH10_NFLT = new InterruptPort((Cpu.Pin)71, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH11_NFLT = new InterruptPort((Cpu.Pin)40, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH12_NFLT = new InterruptPort((Cpu.Pin)35, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);
      CH13_NFLT = new InterruptPort((Cpu.Pin)100, false, Port.ResistorMode.PullUp, Port.InterruptMode.InterruptEdgeLevelLow);

      // Handler order is LED toggle, log, re-arm, then cut channel 1's power. Without
      // ClearInterrupt, the level-mode line would stay disabled after this first fault.
      CH01_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 01 FAULTED"); CH01_NFLT.ClearInterrupt(); DisableChannelPower(1); };
      CH02_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 02 FAULTED"); CH02_NFLT.ClearInterrupt(); DisableChannelPower(2); };
      CH03_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 03 FAULTED"); CH03_NFLT.ClearInterrupt(); DisableChannelPower(3); };
      // Unlike the other slots, channel 4 is power-cycled rather than left off: power goes low,
      // the handler waits 100 ms inside the interrupt, then power goes high again.
      CH04_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 04 FAULTED"); CH04_NFLT.ClearInterrupt(); DisableChannelPower(4); Thread.Sleep(100); EnableChannelPower(4); };
      CH05_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 05 FAULTED"); CH05_NFLT.ClearInterrupt(); DisableChannelPower(5); };
      CH06_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 06 FAULTED"); CH06_NFLT.ClearInterrupt(); DisableChannelPower(6); };
      CH07_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 07 FAULTED"); CH07_NFLT.ClearInterrupt(); DisableChannelPower(7); };
      CH08_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 08 FAULTED"); CH08_NFLT.ClearInterrupt(); DisableChannelPower(8); };
      CH09_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 09 FAULTED"); CH09_NFLT.ClearInterrupt(); DisableChannelPower(9); };
      CH10_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 10 FAULTED"); CH10_NFLT.ClearInterrupt(); DisableChannelPower(10); };
      CH11_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 11 FAULTED"); CH11_NFLT.ClearInterrupt(); DisableChannelPower(11); };
      CH12_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 12 FAULTED"); CH12_NFLT.ClearInterrupt(); DisableChannelPower(12); };
      CH13_NFLT.OnInterrupt += delegate(uint x, uint y, DateTime z) { ToggleDebugLED(); EngrLogger.Comment("CHANNEL 13 FAULTED"); CH13_NFLT.ClearInterrupt(); DisableChannelPower(13); };
    }
    #endregion

    #region Methods
    //Query Methods
    public bool SDDetected
    {
      // Inverts the raw level, so a pin pulled low reads as a card present and the idle pulled-up
      // high reads as absent.
      get{return ! SD_DETECT.Read();}
    }

    /// <summary>
    ///  This method Toggles the debug light 10 times. It's a fun party trick.
    /// </summary>
    public void DitherDebugLED()
    {
      // Uses the instance field ct as the loop counter, so ct is left at 10 after the call.
      ct = 0;
      // Ten toggles is an even count, so the LED ends in the state it started in. No delay
      // separates the toggles.
      for (; ct < 10; ct++)
        ToggleDebugLED();
    }
    public void ToggleDebugLED()
    {
      // Reading an OutputPort returns its current drive level, so this flips the LED whatever its
      // previous state.
      DebugLED.Write(! DebugLED.Read());
    }

    public void EnableI2CPort(int portnum)
    {
      I2CPORT(portnum, true);
    }
    public void DisableI2CPort(int portnum)
    {
      I2CPORT(portnum, false);
    }

    /// <summary>
    /// Ports 1–6 map to I2C_ENA1..I2C_ENA6. Any other number returns without touching a line.
    /// </summary>
    private void I2CPORT(int portnum, bool state)
    {
      switch(portnum)
      {
        case 1: I2C_ENA1.Write(state); break;
        case 2: I2C_ENA2.Write(state); break;
        case 3: I2C_ENA3.Write(state); break;
        case 4: I2C_ENA4.Write(state); break;
        case 5: I2C_ENA5.Write(state); break;
        case 6: I2C_ENA6.Write(state); break;
        default: return;
      }
    }

    //Power Controls
    public void Enable12V()
    {
      V12_RUN.Write(true);
    }
    public void Disable12V()
    {
      V12_RUN.Write(false);
    }
    public void Enable5V()
    {
      V5_RUN.Write(true);
    }
    public void Disable5V()
    {
      V5_RUN.Write(false);
    }
    public void EnablePump()
    {
      PUMP_ENA.Write(true);
    }
    public void DisablePump()
    {
      PUMP_ENA.Write(false);
    }

    /// <summary>
    /// Adds the handler to the chosen NIRQ port's event, next to the default LED toggle. An id with
    /// no case below is ignored. Registering the same handler twice makes it run twice per edge.
    /// </summary>
    public void RegisterInterruptHandler(MbInterrupt id, NativeEventHandler handler)
    {
      switch (id)
      {
        case MbInterrupt.CH07IRQ: CH07_NIRQ.OnInterrupt += handler; break;
        case MbInterrupt.CH08IRQ: CH08_NIRQ.OnInterrupt += handler; break;
        case MbInterrupt.CH09IRQ: CH09_NIRQ.OnInterrupt += handler; break;
        case MbInterrupt.CH10IRQ: CH10_NIRQ.OnInterrupt += handler; break;
        case MbInterrupt.CH11IRQ: CH11_NIRQ.OnInterrupt += handler; break;
        case MbInterrupt.CH12IRQ: CH12_NIRQ.OnInterrupt += handler; break;
      }
    }
    /// <summary>
    /// Forwards to the port's ClearInterrupt for the chosen line. Ids without a case are ignored.
    /// </summary>
    public void ClearInterrupt(MbInterrupt id)
    {
      switch (id)
      {
        case MbInterrupt.CH07IRQ: CH07_NIRQ.ClearInterrupt(); break;
        case MbInterrupt.CH08IRQ: CH08_NIRQ.ClearInterrupt(); break;
        case MbInterrupt.CH09IRQ: CH09_NIRQ.ClearInterrupt(); break;
        case MbInterrupt.CH10IRQ: CH10_NIRQ.ClearInterrupt(); break;
        case MbInterrupt.CH11IRQ: CH11_NIRQ.ClearInterrupt(); break;
        case MbInterrupt.CH12IRQ: CH12_NIRQ.ClearInterrupt(); break;
      }
    }

    #endregion

    #region Miscellaneous
    /// <summary>
    /// A static initializer, so the LED port exists before the constructor's handlers can call
    /// ToggleDebugLED. It starts low.
    /// </summary>
    private static OutputPort DebugLED = new OutputPort((Cpu.Pin)85, false);
    #endregion
    #region MV bits
    /// <summary>
    /// The MV command port is created low, which is the same level openMV writes.
    /// </summary>
    private static OutputPort MVOpenCommandBit = new OutputPort((Cpu.Pin)101, false);
    /// <summary>
    /// Both status inputs have the glitch filter on and no internal resistor, so their levels
    /// depend on what drives them externally.
    /// </summary>
    private static InputPort MVOpenedStatusBit = new InputPort((Cpu.Pin)99, true, Port.ResistorMode.Disabled);
    private static InputPort MVReadyStatusBit = new InputPort((Cpu.Pin)3, true, Port.ResistorMode.Disabled);


    public void openMV()
    {
      // The open command is active low: opening drives the bit false, and closeMV drives it true.
      MVOpenCommandBit.Write(false);
    }
    public void closeMV()
    {
      MVOpenCommandBit.Write(true);
    }
    public bool getMVOpenedStatus()
    {
      // Returns the raw pin level with no inversion, unlike SDDetected.
      return MVOpenedStatusBit.Read();
    }
    public bool getMVReadyStatus()
    {
      return MVReadyStatusBit.Read();
    }
    #endregion
  }
}
