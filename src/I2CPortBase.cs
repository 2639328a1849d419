/*
 * Gives each I2C device class a slot on a bus that all instances share through one static
 * I2CDevice, built with the first instance's configuration. Every Execute loads the caller's own
 * Config into that device under a static lock, so devices with different settings take turns on
 * it. Instances also record their slot in a shared bit mask, so IsolatePort can switch off the
 * other registered slots and UnisolatePort can switch them back. Disposal counts instances down
 * and releases the shared device when the last one goes.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace HWModules
{
    public class I2CPortBase
    {
        /// <summary>
        /// Once set, the transaction factories and Execute refuse to work for this instance.
        /// </summary>
        private bool _isDiposed;
        private static object _executelock = new object();
        public I2CDevice.Configuration Config;
        protected static I2CDevice G400I2C;
        /// <summary>
        /// Number of live instances; the shared device is disposed only when this drops back to
        /// zero.
        /// </summary>
        private static int _instanceCount;
        private MotherBoard _mb;
        /// <summary>
        /// Bit n is set once any instance has been created for slot n; no shown code clears it.
        /// </summary>
        private static FlPorts _flPorts;
        private int m_SlotNumber;
        public int SlotNumber
        {
            get { return m_SlotNumber; }
            protected set { m_SlotNumber = value; }
        }

        [Flags]
        private enum FlPorts
        {
            En0 = 1,
            En1 = 2,
            En2 = 4,
            En3 = 8,
            En4 = 16,
            En5 = 32,
            En6 = 64
        }

        public I2CPortBase(I2CDevice.Configuration config, int slotnumber)
        {
            if (config == null)
                throw new ArgumentNullException("Argument Null Exception in I2CPortBase Constructor");
            Config = config;
            // Later instances do not rebuild the device; they keep their own Config and apply it
            // on each Execute.
            if (G400I2C == null)
            {
                G400I2C = new I2CDevice(config);
            }
            SlotNumber = slotnumber;
            _mb = MotherBoard.Instance;
            _instanceCount++;
            // Slot 3, for example, sets bit 8, which is En3.
            _flPorts |= (FlPorts)(1 << slotnumber);
            EnablePort();
            System.Threading.Thread.Sleep(1);
        }

        // CreateReadTransaction and CreateWriteTransaction are simply wrappers for the basic I2C Device Call. But I 
        // may want to do more things for a specific device in the future, so it's better to wrap them.
        public I2CDevice.I2CReadTransaction CreateReadTransaction(byte[] buffer)
        {
            if (_isDiposed)
                throw new ObjectDisposedException("Object Disposed Exception in I2CPortBase CreateReadTransaction");
            return I2CDevice.CreateReadTransaction(buffer);
        }

        public I2CDevice.I2CWriteTransaction CreateWriteTransaction(byte[] buffer)
        {
            if (_isDiposed)
                throw new ObjectDisposedException("Object Disposed Exception in I2CPortBase CreateWriteTransaction");
            return I2CDevice.CreateWriteTransaction(buffer);
        }

    
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Dispose(bool fDisposing)
        {
            // A second call returns at once. The finally block marks this instance disposed even
            // on the early returns below. The shared count and device are changed under the
            // static lock, which every instance takes.
            if (_isDiposed) return;
            lock (_executelock)
            {
                try
                {
                    if (_instanceCount <= 0) return;
                    _instanceCount--;
                    if (_instanceCount != 0) return;
                    if (G400I2C == null) return;
                    G400I2C.Dispose();
                    G400I2C = null;
                }
                finally
                {
                    _isDiposed = true;
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public int Execute(I2CDevice.I2CTransaction[] xActions, int timeout)
        {
            try
            {
                if (_isDiposed)
                    throw new ObjectDisposedException("Object Disposed Exception in I2CPortBase Execute");
                // The catch also returns -1, so callers see a disposed object and a driver error
                // as the same result.
                int rtnval = -1;
                lock (_executelock)
                {
                    // The shared device still holds the last caller's settings, so they must be
                    // replaced before each transfer, inside the same lock.
                    G400I2C.Config = Config;
                    rtnval = G400I2C.Execute(xActions, timeout);
                }
                return rtnval;
            }
            catch
            {
                EngrLogger.writeToColumns("Error in I2CPortBase.Execute");
                return -1;
            }
        }

        
        private void EnablePort()
        {
            _mb.EnableI2CPort(SlotNumber);
        }

        
        private void DisablePort()
        {
            _mb.DisableI2CPort(SlotNumber);
        }

        public void IsolatePort()
        {
            ChangeOtherPorts(false);
        }

        public void UnisolatePort()
        {
            ChangeOtherPorts(true);
        }

        private void ChangeOtherPorts(bool enable)
        {
            // Walks slots 1 to 6, touching only registered slots other than this instance's own,
            // with a 20 ms pause after each switch.
            for (int i = 1; i <= 6; i++)
            {
                FlPorts flPort = _flPorts & (FlPorts)(1 << i);
                if (flPort == 0 || SlotNumber == i) continue;
                if (enable)
                    _mb.EnableI2CPort(i);
                else
                    _mb.DisableI2CPort(i);
                Thread.Sleep(20);
            }
        }




        /// <summary>
        /// Runs the same count-down as Dispose when the instance was never disposed explicitly.
        /// </summary>
        ~I2CPortBase()
        {
            Dispose(false);
        }
    }

}
