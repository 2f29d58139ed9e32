/*
 * Switches the secure element behind the shared smart-card channel into its configuration state
 * and reads the device public key into the shared ObsariaA7Data. Run branches on
 * _parms.JobProcess. A value of 2 sends the switch command and then the key read, 3 sends only the
 * key read, and any other value sends nothing. The 64 key bytes left in DevicePublicKey are what
 * ObsariaA70WriteCertificate passes to its certificate script, so this step must run before that
 * one for the same DUT.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoI2CPhy;
using ViperExceptions;


namespace AlgoObsariaA7
{
    public class ObsariaA70ChangeState : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Shared with the other steps: Run returns nothing and leaves its result in
        /// DevicePublicKey.
        /// </summary>
        private ObsariaA7Data _i2CA7Data;
        /// <summary>
        /// All device traffic goes through this object as a BlockWrite followed by an A70BlockRead,
        /// whose ScReturn carries the two status bytes and the reply data.
        /// </summary>
        private ObsariaA70SmartCard _obsariaSmartCard;

        public ObsariaA70ChangeState(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA7Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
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
        /// The getter returns true whatever is assigned, so the constructor's assignment and any
        /// later one have no effect.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
            set
            {
            }
        }
        public string Name
        {
            get { return "OBSARIA A70 - Change device state"; }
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
                byte[] scSwitchConfig = new byte[] { 0x80, 0x02, 0x01, 0x00, 0x06, 0x01, 0x01, 0x02, 0x02, 0x01, 0x03 };
                _obsariaSmartCard.BlockWrite(scSwitchConfig, 200);
                ScReturn scSwitchState = _obsariaSmartCard.A70BlockRead(200, debug: false);
                Logger.Info(" **** Dut {0}: Change device state - SW1:0x{1:X2} - SW2:0x{2:X2}", _parms.DutId, scSwitchState.Sw1, scSwitchState.Sw2);
                _obsariaSmartCard.WriteBufferToLogFile(
                    String.Format(" **** Dut {0}: Change device state - Data: ", _parms.DutId), scSwitchState.RetData);
                // Status 0x69/0x82 is logged as an already-switched device and the run continues.
                // 0x90/0x00 is logged as success. Any other pair throws WriteFail before the key
                // read is sent.
                if (scSwitchState.Sw1 == 0x69 && scSwitchState.Sw2 == 0x82)
                    Logger.Info(" **** Dut {0}: Device already 'switched' to Configuration state", _parms.DutId);
                else if (scSwitchState.Sw1 == 0x90 && scSwitchState.Sw2 == 0x00)
                    Logger.Info(" **** Dut {0}: Switch Config succeeded ", _parms.DutId);
                else
                    throw new ViperException(ErrorCodes.WriteFail,
                        String.Format(" Switch Config Command Failed: SW1=0x{0:X2} - SW2=0x{1:X2} ",
                            scSwitchState.Sw1, scSwitchState.Sw2));
            }
            if (_parms.JobProcess == 2 || _parms.JobProcess == 3)
            {
                Logger.Info(" -------------------------------Read public Key---------------------------------------------");
                byte[] scReadPublicKey = new byte[] { 0x80, 0x08, 0x01, 0x00, 0x06, 0x01, 0x01, 0x01, 0x02, 0x01, 0x00 };
                _obsariaSmartCard.BlockWrite(scReadPublicKey, 0);
                ScReturn scGetPublicKey = _obsariaSmartCard.A70BlockRead(200, debug: false);
                Logger.Info(" **** Dut {0}: Get Public Key - SW1:0x{1:X2} - SW2:0x{2:X2}", _parms.DutId, scGetPublicKey.Sw1, scGetPublicKey.Sw2);
                // The reply is accepted only when it is 65 bytes and starts with 0x04. Array.Copy
                // then skips that first byte and copies the remaining 64 (indices 1..64), so
                // DevicePublicKey must hold at least 64 bytes. Any other reply throws WriteFail
                // and leaves DevicePublicKey as it was.
                if (scGetPublicKey.RetData[0] == 0x04 && scGetPublicKey.RetData.Length == 65)
                {
                    Array.Copy(scGetPublicKey.RetData, 1, _i2CA7Data.DevicePublicKey, 0, scGetPublicKey.RetData.Length - 1);
                    _obsariaSmartCard.WriteBufferToLogFile(
                    String.Format(" **** Dut {0}: Get Public Key - Data: ", _parms.DutId), scGetPublicKey.RetData);
                }
                else throw new ViperException(ErrorCodes.WriteFail,
                        String.Format(" Unexpected Format of Public Key: First Byte =0x{0:X2} - Length=0x{1:X2} ",
                            scGetPublicKey.RetData[0], scGetPublicKey.RetData.Length));                   
            }
        }

        /// <summary>
        /// Validate and Test report false without examining errors. The Put, Get, PutData and
        /// GetData members below return null or an empty array and never touch the device.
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
            return null;
        }

        public string Get(string msg)
        {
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
