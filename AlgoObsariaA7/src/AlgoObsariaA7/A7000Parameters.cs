using System;
using AlgoI2C;
using AlgoI2CPhy;
using ViperExceptions;

namespace AlgoObsariaA7
{
    [Serializable]
    public class A7000Parameters : I2CParameters
    {
        /// <summary>
        /// Jobs of the Syrera GP freeze and symmetric key steps, compared with JobProcess.
        /// Provisioning is the Syrera driver's provisioning job 4. ProvisioningAdministration is
        /// the data job 0, in which the Syrera GP steps also write and which fails a step without
        /// disabling the module.
        /// </summary>
        public enum OperationMode
        {
            ProvisioningAdministration = 0,
            Provisioning = 4,
        };

        public A7000Parameters()
        {
            // I2C parameters
            # region I2C_CONFIG

            SizeInPages = 0;
            // Page settings are carried over from the generic I2C parameters; block transfers here
            // send their own framed length.
            PageSize = 32;
            PageProgDelay = 10000;
            PageReadDelay = 0;
            IoVoltage = I2CVoltage.Vol3V; 
            BusyTimeoutMs = 500;
            InitTimeoutMs = 3000; 
            ClockSpeed = I2CClock.Freq5;
            AddressCount = 0x01;
            // SlaveAddress is set here, but power-up selects the device by ChipId[0].
            SlaveAddress = 0xA0;
            DevAddressBitsInSlaveAddress = 0x00;
            MfgId = 0x00;
            ChipId = new byte[1] { 0xDE };  // = 0b_11011110
            NumUserPages = 0;
            DutId = 0;
            
            #endregion


            #region I2C_ADDITIONAL_CONFIG
            DataObjectCount =0; 
            CertificateSize = 1024;
            // Delays are passed as raw uint values to the I2C API; the unit is the API's.
            DelaytRm = 1000;
            DelaytWm = 15000;
            #endregion
            Cnt = 0;
            JobProcess = 0;          
        }
        public long DataObjectCount { get; set; }
        public int CertificateSize { get; set; }
        public uint DelaytRm { get; set; }
        public uint DelaytWm { get; set; }
    }
}
