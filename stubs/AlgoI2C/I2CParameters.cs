// Stand-in for the host's I2C algorithm base (AlgoI2C): the bus and job settings an I2C driver
// hands its operations.
using System;
using AlgoI2CPhy;

namespace AlgoI2C
{
    /// <summary>
    /// Settings shared by the operations of one I2C job.
    /// </summary>
    [Serializable]
    public class I2CParameters
    {
        /// <summary>
        /// Socket number of the device.
        /// </summary>
        public int DutId { get; set; }

        /// <summary>
        /// The job the driver runs, as the driver's own job-process value.
        /// </summary>
        public int JobProcess { get; set; }

        public bool IsDebug { get; set; }

        public long PageSize { get; set; }

        public long SizeInPages { get; set; }

        public uint PageProgDelay { get; set; }

        public uint PageReadDelay { get; set; }

        public I2CVoltage IoVoltage { get; set; }

        public I2CClock ClockSpeed { get; set; }

        public int BusyTimeoutMs { get; set; }

        public int InitTimeoutMs { get; set; }

        public int AddressCount { get; set; }

        public byte SlaveAddress { get; set; }

        public byte DevAddressBitsInSlaveAddress { get; set; }

        public byte MfgId { get; set; }

        /// <summary>
        /// Device select address; the first byte is used.
        /// </summary>
        public byte[] ChipId { get; set; }

        public long NumUserPages { get; set; }

        public int Cnt { get; set; }
    }
}
