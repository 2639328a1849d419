using System;
using System.IO.Ports;
using GHI;
using GHI.Processor;
using Microsoft.SPOT.Hardware;
using System.Text;

namespace HWModules
{
    public class ElmoTwitter //Twitter-Due motherboard's ElmoTwitter
    {
        /* Significant change was made non-electrically between the EPT994 G2 motherboards (POW, POR, CB, BP) and EPT-994b4 G2 motherboards 
         * (SN4, SN3, SN3.1, POA).  The old boards used COM2 to monitor the pump motor status register and COM3 to control the platform pump motor.
         * The new boards COM2 monitors the pump motor command channel for detecting presence or lack of power to the platform pump motor.  It may be
         * worth designing a strategy to detect motor U-turns (there's a big log currently on SN4 - PreL 41) and avoiding the decent issues.
         * Can't be done with the current hardware setup because the pot feedback doesn't turn on until responding to input from us.
         * 
         * Do we need to use the status register because of this?????????  YES, now we have to because the motor is in freewheel mode between J0 commands and use a tremendous (up to 5kPa near surface) amount of current easily missed by a time constant on the power mon
         */

        //this object requires at least one instantiation per MotherBoard class instantiation.
        //in order to update existing objects, the object must be created as a singleton, which could
        //require a major code rewrite to accommodate new instruments on existing motherboards, as only 
        //one Class instantiation should exist per motherboard.

        NativeUART IOPort;

        public ElmoTwitter(string id, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool useSTX, byte STX, byte ETX)
        {
            IOPort = new NativeUART(id, processMessage, portName, baudRate, parity, dataBits, stopBits, readTimeout, writeTimeout, useSTX, STX, ETX);
        }


        public int init()
        {
            // Reopening is skipped when the port is already open. Both buffers are then discarded
            // before the stop.
            if (!IOPort.IsOpen)
            {
                IOPort.Open();
            }
            IOPort.DiscardInBuffer();
            IOPort.DiscardOutBuffer();
            stopMotor();
            return 0;
        }

        /// <summary>
        /// This writes "MO=1;JV=&lt;n&gt;;BG;". For example, 30000 produces MO=1;JV=30000;BG;. The
        /// 100 ms sleep then blocks the caller.
        /// </summary>
        public bool sendJV(int jogVelocityCPS)
        {
            //Move the buoyancy engine in the indicated direction at it's max travel speed at all times to ensure we follow the commanded vel profile
            //Assumes binary serial I/O - either: 1) the comms are condisered asynchronous, or 2) there is no concern about collecting incorrect sensor data and ignoring it

            IOPort.DiscardOutBuffer();
            IOPort.Write(ElmoMotorOn,0,ElmoMotorOn.Length);
            IOPort.Write(ElmoJV,0,ElmoJV.Length);

            System.Array.Clear(TXBytes, 0, TXBytes.Length);
            // A new array replaces TXBytes here, so the Clear above has no effect on what is sent.
            TXBytes = System.Text.Encoding.UTF8.GetBytes(jogVelocityCPS.ToString());

            TXBytesLength = TXBytes.Length;

            IOPort.Write(TXBytes,0,TXBytesLength);
            IOPort.Write(semicolon,0,semicolon.Length);

            IOPort.Write(ElmoBegin,0, ElmoBegin.Length);

            System.Threading.Thread.Sleep(100);

            return true;
        }

        /// <summary>
        /// This writes "MO=1;JV=0;BG;ST;MO=0;": the motor is commanded to zero velocity, stopped,
        /// then disabled.
        /// </summary>
        public int stopMotor()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
            IOPort.Write(ElmoJV0, 0, ElmoJV0.Length);
            IOPort.Write(ElmoBegin, 0, ElmoBegin.Length);
            IOPort.Write(ElmoStop, 0, ElmoStop.Length);

            IOPort.Write(ElmoMotorOff, 0, ElmoMotorOff.Length);

            /* Note that the original code didn't turn the motor off.  I am now enabling this; I believe the Elmo controller operating in veocity
             * most may just be running its legacy programming from the last 4 years of deployments.  We'll look to verify this hypothesis. */

            return 0;
        }

        public int sendSR()
        {
            IOPort.DiscardOutBuffer();
            IOPort.Write(ElmoStatusRegister,0,ElmoStatusRegister.Length);
            return 0;
        }

        private void processMessage(SWModules.QRecord qRecord)
        {
            //do nothing with the messages
        }

        private static byte[] ElmoStop = System.Text.Encoding.UTF8.GetBytes("ST;");

        private static byte[] ElmoMotorOn = System.Text.Encoding.UTF8.GetBytes("MO=1;");
        private static byte[] ElmoMotorOff = System.Text.Encoding.UTF8.GetBytes("MO=0;");
        private static byte[] ElmoJV = System.Text.Encoding.UTF8.GetBytes("JV=");
        private static byte[] ElmoJV0 = System.Text.Encoding.UTF8.GetBytes("JV=0;");
        private static byte[] ElmoBegin= System.Text.Encoding.UTF8.GetBytes("BG;");

        private static byte[] ElmoVelocityMode = System.Text.Encoding.UTF8.GetBytes("UM=2;");
        private static byte[] ElmoStatusRegister= System.Text.Encoding.UTF8.GetBytes("SR;");
        

        private static byte[] semicolon = System.Text.Encoding.UTF8.GetBytes(";");

        /// <summary>
        /// The buffer is static and shared by every instance, so concurrent sendJV calls would race
        /// on it.
        /// </summary>
        private static byte[] TXBytes = new byte[16];
        private static int TXBytesLength = 0;
    }
}
