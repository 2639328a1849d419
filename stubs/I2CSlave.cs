// Part of the board stand-in: the base of the chips on the I2C bus. The board hands each transaction of
// an I2CDevice.Execute to the chip at the configured address, in order.
namespace Stubs
{
    public abstract class I2CSlave
    {
        /// <summary>The I2C_ENA slot the chip sits behind (0: always on the bus).</summary>
        public int Slot { get; protected set; }

        /// <summary>The power channel the chip needs (0: none).</summary>
        public int PowerChannel { get; protected set; }

        /// <summary>A write transaction; false is a NACK, which ends the Execute.</summary>
        public abstract bool Write(byte[] data);

        /// <summary>A read transaction fills the buffer; false is a NACK.</summary>
        public abstract bool Read(byte[] buffer);

        /// <summary>The STOP that ends each Execute addressed to the chip.</summary>
        public virtual void Stop()
        {
        }
    }
}
