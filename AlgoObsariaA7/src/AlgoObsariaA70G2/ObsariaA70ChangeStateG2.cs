/*
 * Post-region step. In job mode 2 it moves the device into configuration state and accepts status
 * 69 82 as already done. In modes 2 and 3 it then reads the device key pair's public key into
 * ObsariaA70Data.DevicePublicKey. Any other status, or a wrongly formatted key, raises
 * PlatformValidationFailed. Other job modes, such as 0 or the 0xFF set by the driver's Put, leave
 * the device untouched.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaA70G2
{
    public class ObsariaA70ChangeStateG2 : IRun
    {
        #region Member Variables

        #region Private
        /// <summary>
        /// Shared parameter snapshot from the driver; JobProcess decides which parts of Run
        /// execute.
        /// </summary>
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70Data _i2CA7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;
        #endregion

        #region Protected
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion

        #endregion

        public ObsariaA70ChangeStateG2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            Enabled = true;
        }

        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// The setter ignores its value, so the step cannot be turned off and the constructor's
        /// assignment does nothing.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
            set { }
        }

        public string Name
        {
            get { return "OBSARIA A70 - Change device state";}
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public void Run()
        {
            Logger.Info(" **** Dut {0}: change device state - setup ECC_NIST_P256: {1}", _parms.DutId, _parms.JobProcess);
            if (_parms.JobProcess == 2)
            {
                // Change to Configuration state
                var apdus = new byte[] { 0x80, 0x02, 0x01, 0x00, 06, 01, 01, 02, 02, 01, 03 };
                _obsariaSmartCard.BlockWrite(apdus, 200);
                var retValue = _obsariaSmartCard.A70BlockRead(200, false);
                Logger.Info(" **** Dut {0}: Change device state - SW1:0x{1:X2} - SW2:0x{2:X2}", _parms.DutId, retValue.Sw1, retValue.Sw2);
                // The reply data is logged every time, not only in debug mode.
                _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Change device state - Data: ", _parms.DutId), retValue.RetData);
                // Accepting 69 82 as already switched lets a repeated run go on instead of
                // failing; 90 00 is plain success, and any other status stops the job with both
                // bytes in the message.
                if(retValue.Sw1 == 0x69 && retValue.Sw2 == 0x82 )
                {
                    Logger.Info(" **** Dut {0}: Device already 'switched' to Configuration state", _parms.DutId);
                }
                else if (retValue.Sw1 == 0x90 && retValue.Sw2 == 0x00)
                {
                    Logger.Info(" **** Dut {0}: Switch Config succeeded ", _parms.DutId);
                }
                else
                {
                    throw new ViperException(ErrorCodes.PlatformValidationFailed, string.Format(" Switch Config Command Failed: SW1=0x{0:X2} - SW2=0x{1:X2} ", retValue.Sw1,retValue.Sw2));
                }
            }

            // This block also runs in mode 3, so verify-only jobs still fetch the public key
            // without changing the device state.
            if ((_parms.JobProcess == 2) || (_parms.JobProcess == 3))
            {

                Logger.Info(" -------------------------------Read public Key---------------------------------------------");

                // Do device key pair read
                // 64-byte public key, encoded in uncompressed format with a leading 0x04 byte.
                var apdus2 = new byte[] { 0x80, 0x08, 0x01, 0x00, 06, 01, 01, 01, 02, 01, 0x00 };
                _obsariaSmartCard.BlockWrite(apdus2);
                var retValue2 = _obsariaSmartCard.A70BlockRead(200, false);
                Logger.Info(" **** Dut {0}: Get Public Key - SW1:0x{1:X2} - SW2:0x{2:X2}", _parms.DutId, retValue2.Sw1, retValue2.Sw2);
                // Needs exactly 65 bytes with 0x04 first. The marker is dropped and the remaining
                // 64 bytes fill DevicePublicKey, which Init sized to 64.
                if (retValue2.RetData[0] == 0x04 && retValue2.RetData.Length == 65)
                {
                    Array.Copy(retValue2.RetData, 1, _i2CA7Data.DevicePublicKey, 0, retValue2.RetData.Length - 1);
                    _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Get Public Key - Data: ", _parms.DutId), retValue2.RetData);
                }
                else
                {
                    // The length is shown in hex, so a 33-byte reply reads Length=0x21.
                    throw new ViperException(ErrorCodes.PlatformValidationFailed, string.Format(" Unexpected Format of Public Key: First Byte =0x{0:X2} - Length=0x{1:X2} ", retValue2.RetData[0], retValue2.RetData.Length));
                }
            }
        }

        /// <summary>
        /// Validate and Test add no errors and return false; the hooks below return null or empty
        /// arrays.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Put(string cmd)
        {
            // in case a communication with the operations is needed
            return null;
        }

        public string Get(string msg)
        {
            // in case a communication with the operations is needed
            return null;
        }
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        public bool RunSerial
        {
            get { return true; }
        }
    }
}
