// Stand-in for the host's I2C bus API (AlgoI2CPhy): what a driver calls to power the socket and
// move bytes to and from the device. The host hands the driver an implementation.
namespace AlgoI2CPhy
{
    /// <summary>
    /// I/O voltage of the socket. Several spellings of the two levels are in use.
    /// </summary>
    public enum I2CVoltage
    {
        Is3V3,
        Low_3_3V,
        OneDotEightVolt,
        V1P8,
        V3_3,
        Vol3V
    }

    /// <summary>
    /// I2C clock of the socket. Several spellings are in use.
    /// </summary>
    public enum I2CClock
    {
        Clock400KHz,
        Freq5,
        Is320Khz,
        KhzOperation,
        S400,
        kHz400
    }

    /// <summary>
    /// The result of one bus transfer.
    /// </summary>
    public class I2CApiResponseFifo
    {
        public I2CApiResponseFifo()
        {
            ResponseData = new byte[0];
            ResponseString = string.Empty;
        }

        /// <summary>
        /// The device did not acknowledge, or the transfer failed.
        /// </summary>
        public bool Fail { get; set; }

        /// <summary>
        /// The bytes read; for a length-prefixed read, the length byte followed by the data.
        /// </summary>
        public byte[] ResponseData { get; set; }

        public string ResponseString { get; set; }
    }

    /// <summary>
    /// The socket's power and I2C bus.
    /// </summary>
    public interface IAlgoI2CApi
    {
        void SetReset(bool reset);

        void VccPowerUp(float volts);

        void VioPowerUp(float volts);

        void VccPowerDown();

        void VioPowerDown();

        void ResetCommandInterface();

        I2CClock ClockSpeed { get; set; }

        /// <summary>
        /// Number of address bytes sent before the data of a transfer.
        /// </summary>
        int AddressCount { get; set; }

        byte DeviceSelectAddress { get; set; }

        int AddressIncrementSize { get; set; }

        /// <summary>
        /// Non-zero after a bus or power fault.
        /// </summary>
        uint DeviceErrorRegister { get; }

        /// <summary>
        /// Sends the address, then reads length bytes; a length of 0xFFFF reads a length byte and
        /// as many bytes as it says.
        /// </summary>
        I2CApiResponseFifo ReadFifoData(uint address, uint length, uint delay = 0, uint timeout = 0);

        /// <summary>
        /// Sends the address, then the first length bytes of data.
        /// </summary>
        I2CApiResponseFifo WriteFifoData(uint address, byte[] data, uint length = 0, uint delay = 0, uint timeout = 0);
    }
}
