using HWModules;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System;
using System.Threading;

namespace HWModules
{
    /// <summary>
    /// Reads a 2485 A/D converter on the shared bus. Its buffers are static and shared by all
    /// instances, so two reads must not run at once. Every failure returns int.MaxValue.
    /// </summary>
    public class ADC2485 : I2CPortBase
    {
        // Set up for Register Zero
        private static I2CDevice.I2CTransaction[] xActions2485 = new I2CDevice.I2CTransaction[2];
        private static byte[] sampleBytes = new byte[4];
        private static byte[] convertBytes = new byte[4];

        private static byte[] mode0 = new byte[] {0};
        private static byte[] mode4 = new byte[] { 4 };

        private static int xActionReturn = 0;
        private static int value = int.MaxValue;

        public ADC2485(I2CDevice.Configuration config, int slotNumber) : base(config, slotNumber)
        {}

        /** readValue Method
        ***
        *** Send command to convert a sample. Wait 200 ms and read the sample. The command MUST be sent 
        *** each time, data is not held. The 2485 is sensitive to power noise and may give incorrect samples
        *** if the A/D is performing a conversion as the power is turned off. The A/D will perform a perform a conversion
        *** every 100 ms automatically so the timing of the command vs. the auto conversion is critical.
        ***
        ***/
        public int readValue()
        {
            try
            {
                // Create the actions
                xActions2485[0] = CreateWriteTransaction(mode4); // This command starts a conversion
                // The one-byte command 4 goes out first; the 4-byte read follows in its own
                // Execute call once the conversion it started is done.
                xActions2485[1] = CreateReadTransaction(sampleBytes);
                Thread.Sleep(200);  // Let a conversion started by the last transfer end
                xActionReturn = Execute(new I2CDevice.I2CTransaction[] { xActions2485[0] }, 1000);
                Thread.Sleep(200);  // Wait for conversion to take place
                if (xActionReturn > 0)
                    xActionReturn = Execute(new I2CDevice.I2CTransaction[] { xActions2485[1] }, 1000);
                // Anything but the 4 sample bytes (-1 on an exception) counts as a failed read.
                if (xActionReturn != sampleBytes.Length)
                {
                    EngrLogger.writeToColumns("Error executing 2485 Transaction = " + xActionReturn);
                    return int.MaxValue;
                }

                // The 2 highest bits of the sample should be 01
                if (sampleBytes[0] >= 0xC0 || sampleBytes[0] < 0x40)
                {
                    // Only a first byte from 0x40 to 0xBF passes.
                    EngrLogger.writeToColumns("2485 Sample out of range");
                    return int.MaxValue;                    
                }

                // Convert the bytes
                convertBytes[0] = sampleBytes[3];
                // The byte order is reversed before extraction. For example, a received 0x40 0x12
                // 0x34 0x56 is stored as 0x56 0x34 0x12 0x40.
                convertBytes[1] = sampleBytes[2];
                convertBytes[2] = sampleBytes[1];
                convertBytes[3] = sampleBytes[0];

                // Extract the sample into an int
                value = GHI.Utilities.Arrays.ExtractInt32(convertBytes, 0);
                // The raw 32-bit word is returned unscaled, with its top status bits included.
                return value;
           }

            catch
            {
                EngrLogger.writeToColumns("Error in ADC2485.readValue Method");
                return int.MaxValue;
            }
        }


        

    }
}
