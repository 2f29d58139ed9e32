/*
 * During the secure program-and-verify job process, writes up to ten AES keys from the shared data
 * into symmetric key ids 0 to 9. Each write is delegated to SetSymSecretCommand. Null keys are
 * skipped. The first failing write stops the loop and the step throws with that error code. Any
 * other job process only logs.
 */
using AlgoFoundation;
using System;
using System.Reflection;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using AlgoObsariaA7;
using ViperExceptions;

namespace AlgoObsariaA70
{
    public class ObsariaA70WriteSymmetricKeys : IRun
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70Data _i2CA7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;
        /// <summary>
        /// Provides SetSymSecretCommand, which carries out the chip exchange for one key and
        /// returns an A70ApduErrorCode.
        /// </summary>
        private ObsariaA70ApduCommands _obsariaA70Commands;

        public ObsariaA70WriteSymmetricKeys(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard, ObsariaA70ApduCommands ObsariaA70Commands)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA70Commands = ObsariaA70Commands;
            Enabled = true;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return true; }
            set { }
        }

        public string Name
        {
            get { return "OBSARIA A70 - Write Symmetric Keys"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public void Run()
        {
            Logger.Info(" **** Dut {0}: Write Symmetric Keys: JobProcess {1}", _parms.DutId, _parms.JobProcess);
            // All writes are gated on this job process. Any other value only logs and returns.
            if (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify))
            {
                /* ##################################################################################### */
                /*             Write  Symmetric Keys                                                     */
                /* ##################################################################################### */

                A70ApduErrorCode errorCode = A70ApduErrorCode.ERROR_OK;
                // An entry's position in this array is the key id sent to the chip, so AesKey3
                // goes to id 3.
                A70SymmetricKey[] SymK = new A70SymmetricKey[10]; // Not Including master key

                SymK[0].keyValue = _i2CA7Data.AesKey0;
                SymK[1].keyValue = _i2CA7Data.AesKey1;
                SymK[2].keyValue = _i2CA7Data.AesKey2;
                SymK[3].keyValue = _i2CA7Data.AesKey3;
                SymK[4].keyValue = _i2CA7Data.AesKey4;
                SymK[5].keyValue = _i2CA7Data.AesKey5;
                SymK[6].keyValue = _i2CA7Data.AesKey6;
                SymK[7].keyValue = _i2CA7Data.AesKey7;
                SymK[8].keyValue = _i2CA7Data.AesKey8;
                SymK[9].keyValue = _i2CA7Data.AesKey9;

                byte id;
                // id is a byte because it is passed to SetSymSecretCommand as the key id. For
                // example, if only AesKey0 and AesKey5 are set, only ids 0 and 5 are written.
                for (id = 0; id < 10; id++)
                {
                    if (SymK[id].keyValue == null)
                    {
                        if (_parms.IsDebug)
                            Logger.Info(" **** Dut {0}: No Symmetric Key {1} - Key Skipped", _parms.DutId, id);
                    }
                    else
                    {
                        // The trailing 1 is passed unchanged for every key. On the first non-OK
                        // code the loop breaks, so later keys are not sent while earlier ones stay
                        // written.
                        errorCode = _obsariaA70Commands.SetSymSecretCommand(_parms.DutId, SymK[id].keyValue, id, 1);
                        if (errorCode != A70ApduErrorCode.ERROR_OK)
                            break;
                    }
                }
                // If every key is null, errorCode stays ERROR_OK and the step reports success
                // without writing anything.
                if (errorCode == A70ApduErrorCode.ERROR_OK)
                    Logger.Info(" **** Dut {0}: Write Symmetric Keys - Succeeded", _parms.DutId);

                // Not calling END when Writing symmetric Secret keys  

                if (errorCode != A70ApduErrorCode.ERROR_OK)
                {
                    // DeclaringType.Name resolves to this class's name, so the message names the
                    // DUT, this step and the failing code.
                    throw new ViperException(ErrorCodes.FailParameterValidation, $"Dut {_parms.DutId}: {MethodInfo.GetCurrentMethod().DeclaringType.Name} failed with error code 0x{errorCode} "); 
                }
                Logger.Info(" ---------------------------------------------------------------------");
            }
        }

        /// <summary>
        /// Returns false without touching errors. The remaining IRun members return null, an empty
        /// array or true, regardless of input.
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
