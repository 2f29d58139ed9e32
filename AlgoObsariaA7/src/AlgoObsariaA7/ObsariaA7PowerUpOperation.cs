/*
 * Powers the device up and prepares the I2C link for smart-card traffic. Run releases reset,
 * raises Vcc and then Vio at the configured voltages, and waits 20 ms. It then resets the command
 * interface and loads clock speed and single-byte device addressing from the shared
 * A7000Parameters. It checks the device error register and resets the command interface again.
 * Finally it restarts the ObsariaSmartCard sequence counter, so the first block after power-up
 * carries a PCB of 0x00.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaA7
{
    [Serializable]
    public class ObsariaA7PowerUpOperation : IRun, IOperation
    {
        private readonly A7000Parameters _parms;
        private readonly ObsariaSmartCard _obsariaSmartCard;
        private bool _enabled = true;
        private IAlgoI2CApi _api;
        
        public ObsariaA7PowerUpOperation(IAlgoI2CApi api, A7000Parameters parameters, ObsariaSmartCard obsariaSmartCard)
        {
            _api = api;
            _parms = parameters;
            _obsariaSmartCard = obsariaSmartCard;
            // Both rails default to 3.3 V and can be overridden through the properties before Run.
            VccVoltage = 3.3f;
            VioVoltage = 3.3f;
        }

        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }

        #region IRun Members

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Power Up"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// True, unlike the power-down step, which returns false.
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }

        public void Run()
        {
            _api.SetReset(false);
            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);
            Console.WriteLine("DUT{0} - Do PowerUp VCC:{1:f} - VCCio:{2:f} ",_parms.DutId,VccVoltage, VioVoltage); 
         
            // Gives the supplies 20 ms to settle before the command interface is touched.
            Thread.Sleep(20);

            _api.ResetCommandInterface();

            // ClockSpeed comes from the parameters, but the address settings are fixed here. It
            // uses one address byte and no address increment, and the device select is taken from
            // ChipId[0]. ChipId therefore needs at least one element.
            _api.ClockSpeed = _parms.ClockSpeed; 
            _api.AddressCount = 1;
            _api.DeviceSelectAddress = _parms.ChipId[0];
            _api.AddressIncrementSize = 0;
            
            uint errorRegister  = _api.DeviceErrorRegister;
            // Any non-zero bit in the error register aborts power-up with a device error that
            // reports the register in hex.
            if (errorRegister != 0)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.AlgoFoundationDeviceError,
                    string.Format("Dut {0}: Error during FPGA setup - WRI is set. ErrorCode: 0x{1:X}",
                        _parms.DutId, errorRegister));
            }
            // Cleared a second time so that reading the error register leaves nothing pending.
            _api.ResetCommandInterface();

            // The counter goes back to 0x70, so the next GetSequenceCounter call yields 0x00.
            _obsariaSmartCard.ResetSmartCardLayer();
        }

        #endregion

        #region "IOperation Members"

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }
}
