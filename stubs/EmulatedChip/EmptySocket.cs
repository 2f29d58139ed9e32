// Stand-in for an empty socket of the programmer: the host's I2C bus API with no chip attached.
// Power and settings work, but no transfer is ever acknowledged.
using AlgoI2CPhy;

namespace EmulatedChip
{
    /// <summary>
    /// A socket with nothing in it: every read and write fails.
    /// </summary>
    public class EmptySocket : IAlgoI2CApi
    {
        /// <summary>Bus clock; only stored.</summary>
        public I2CClock ClockSpeed { get; set; }

        /// <summary>Address bytes per transfer; only stored.</summary>
        public int AddressCount { get; set; }

        /// <summary>I2C device address; only stored.</summary>
        public byte DeviceSelectAddress { get; set; }

        /// <summary>Address increment; only stored.</summary>
        public int AddressIncrementSize { get; set; }

        /// <summary>Always 0: the bus and the power are fine, there is just no device.</summary>
        public uint DeviceErrorRegister
        {
            get { return 0; }
        }

        /// <summary>Reset line; nothing to drive.</summary>
        public void SetReset(bool reset)
        {
        }

        /// <summary>Powers VCC; nothing answers.</summary>
        public void VccPowerUp(float volts)
        {
        }

        /// <summary>Powers VIO; nothing answers.</summary>
        public void VioPowerUp(float volts)
        {
        }

        /// <summary>Cuts VCC.</summary>
        public void VccPowerDown()
        {
        }

        /// <summary>Cuts VIO.</summary>
        public void VioPowerDown()
        {
        }

        /// <summary>Resets the host side of the bus.</summary>
        public void ResetCommandInterface()
        {
        }

        /// <summary>Fails: no device acknowledges the address.</summary>
        public I2CApiResponseFifo ReadFifoData(uint address, uint length, uint delay = 0, uint timeout = 0)
        {
            return NoDevice();
        }

        /// <summary>Fails: no device acknowledges the address.</summary>
        public I2CApiResponseFifo WriteFifoData(uint address, byte[] data, uint length = 0, uint delay = 0, uint timeout = 0)
        {
            return NoDevice();
        }

        /// <summary>
        /// A failed transfer; ResponseData still holds two bytes, as the drivers log them first.
        /// </summary>
        private static I2CApiResponseFifo NoDevice()
        {
            return new I2CApiResponseFifo { Fail = true, ResponseData = new byte[2], ResponseString = "no answer: socket empty" };
        }
    }
}
