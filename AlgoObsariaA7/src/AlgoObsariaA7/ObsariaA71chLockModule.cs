/*
 * Locks the module during INIT_DEVICE jobs. It takes a 16-byte OEM public key from the product
 * properties held on the shared ObsariaA71Data and loads it as the module-lock config key. It then
 * confirms that config key 0 reads as unlocked and initialized, sends the lock command and reads
 * applet info back to see whether the lock took. While the applet still reports unlocked, the
 * whole sequence repeats until the attempt limit is spent. Any failure puts the module in an
 * unusable state and ends in a ViperException; other job types do nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaA7
{
    public class ObsariaA71chLockModule : IRun, IOperation
    {

        #region Constructor, Destructor and Fields

        /// <summary>
        /// One logger shared by every instance of this class, used only for the error reports in
        /// Run.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Built in the constructor from the data and smart-card objects this class holds, so the
        /// APDU commands work on the same shared ObsariaA71Data.
        /// </summary>
        private ObsariaA71CHApduCommands obsariaA71CHCommands;

        private A7000Parameters _parms;

        private IAlgoI2CApi _api;

        /// <summary>
        /// Shared run data; Run reads ObsariaA71ChProductProperties from it to get the OEM public
        /// key.
        /// </summary>
        private ObsariaA71Data _i2CA71chData;

        private ObsariaA71chSmartCard _obsariaSmartCard;

        /// <summary>
        /// Only stores the collaborators and enables the step; no device traffic happens until Run.
        /// </summary>
        public ObsariaA71chLockModule(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71CHCommands = new ObsariaA71CHApduCommands(_i2CA71chData, _obsariaSmartCard);

        }

        #endregion

        #region Operation

        public void Run()
        {
            if (_parms.JobProcess == (int)JobProcessType.INIT_DEVICE)
            {
                A71chApduErrorCode ret = A71chApduErrorCode.ERROR_UNKNOWN;
                // The attempt counter grows only when the applet still reports unlocked after a
                // lock command, so a failing command ends the loop without using up an attempt.
                byte validateAppletUnlocked = 0, configKeyIdentifier = Convert.ToByte(A71chConfigKeyIndex.CFG_KEY_IDX_MODULE_LOCK);
                bool moduleUnlocked = false;
                // The config key is sent in plain form, with the UNWRAPPED indicator.
                A70WrappingIndicatorP2 wrappingIndicator = A70WrappingIndicatorP2.UNWRAPPED;
                // credentialInfo and appletInfo are filled through the out parameters of the
                // commands below; oemPublicKey receives product-property bytes
                // GP_OEM_PUBKEY_OFFSET through GP_OEM_PUBKEY_OFFSET + 15.
                byte[] oemPublicKey = new byte[16], credentialInfo, appletInfo;

                // get OEM Public Key from Product Properties
                for (byte ix = 0; ix < 16; ix++)
                {
                    // Requires ObsariaA71ChProductProperties to be filled by the
                    // read-product-properties step first; a null or short array throws here.
                    oemPublicKey[ix] = _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.GP_OEM_PUBKEY_OFFSET) + ix];
                }

                // Each pass repeats the full set-key, check, lock and verify sequence. A command
                // error breaks out with that command's code still in ret. For example, a failing
                // LockModuleCommand leaves its own code in ret and the counter unchanged, so the
                // exception reports that code rather than the attempt limit.
                while (validateAppletUnlocked < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                {
                    ret = A71chApduErrorCode.ERROR_UNKNOWN;
                    moduleUnlocked = false;

                    ret = obsariaA71CHCommands.SetConfigKeyCommand(configKeyIdentifier, wrappingIndicator, oemPublicKey, _parms.DutId);

                    if (ret != A71chApduErrorCode.ERROR_OK)
                    {
                        break;
                    }

                    ret = obsariaA71CHCommands.GetCredentialInfoCommand(out credentialInfo, _parms.DutId);

                    if (ret != A71chApduErrorCode.ERROR_OK)
                    {
                        break;
                    }

                    // Locking is tried only while config key 0 reports exactly the combined
                    // unlocked-and-initialized value; any other byte stops the sequence with
                    // ERROR_UNEXPECTED_SECURITY_OBJECT_STATE.
                    if (credentialInfo[Convert.ToInt16(A71chCredentialStatusMap.CONFIGKEY_0)] != Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED))
                    {
                        // The low nibble holds the lock state and the high nibble the
                        // initialization state; each is cast back to A71chCredentialState only so
                        // the log can name it.
                        byte credentialLockStatus = Convert.ToByte(credentialInfo[Convert.ToInt16(A71chCredentialStatusMap.CONFIGKEY_0)] & 0x0f);
                        byte credentialInitializationStatus = Convert.ToByte(credentialInfo[Convert.ToInt16(A71chCredentialStatusMap.CONFIGKEY_0)] & 0xf0);
                        Logger.Error(" DUT:{0} - Reliability Test Failure! Security Object {1} Lock Status: {2} ", _parms.DutId, A71chCredentialStatusMap.CONFIGKEY_0.ToString(), ((A71chCredentialState)credentialLockStatus).ToString());
                        Logger.Error(" DUT:{0} - Reliability Test Failure! Security Object {1} Initialization Status: {2} ", _parms.DutId, A71chCredentialStatusMap.CONFIGKEY_0.ToString(), ((A71chCredentialState)credentialInitializationStatus).ToString());

                        ret = A71chApduErrorCode.ERROR_UNEXPECTED_SECURITY_OBJECT_STATE;
                        break;
                    }

                    ret = obsariaA71CHCommands.LockModuleCommand(_parms.DutId);

                    if (ret != A71chApduErrorCode.ERROR_OK)
                    {
                        break;
                    }

                    ret = obsariaA71CHCommands.GetAppletInfoCommand(out appletInfo, _parms.DutId);

                    if (ret != A71chApduErrorCode.ERROR_OK)
                    {
                        break;
                    }

                    ObsariaA71CHHelper obsariaA71CHHelper = new ObsariaA71CHHelper();
                    // moduleUnlocked is reset to false at the top of each pass, so this test
                    // depends only on the lock-state byte from the applet info just read.
                    if (!obsariaA71CHHelper.IsModuleLocked(appletInfo[Convert.ToInt16(A71chAppletInfoPosition.LOCK_STATE_INDEX)]) && !moduleUnlocked)
                    {
                        // If the module is not locked configkey[0] was not set successfully, so we will try again
                        moduleUnlocked = true;
                    }

                    // An unlocked readback spends one attempt and loops again; a locked readback
                    // is the only way out of the loop with ERROR_OK.
                    if (moduleUnlocked)
                    {
                        validateAppletUnlocked++;
                    }
                    else
                    {
                        ret = A71chApduErrorCode.ERROR_OK;
                        break;
                    }
                }

                // if the module never reported locked, all attempts have been consumed
                if (validateAppletUnlocked >= Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                {
                    ret = A71chApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                }

                // Reached for a failed command, an unexpected credential state or used-up
                // attempts. A failure of PutModuleInUnsableState is only logged, and the
                // ViperException is thrown either way, carrying ret.
                if (ret != A71chApduErrorCode.ERROR_OK)
                {
                    // To ensure this sample will not transition directly to the test phase we put the module in an unusable state.
                    if(obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId)!= A71chApduErrorCode.ERROR_OK)
                    {
                        Logger.Error(" DUT:{0} - Error! Failed to put module in unsuable state after an error has been detected during provisioning.", _parms.DutId);
                    }

                    // The class name in the message comes from reflection on the declaring type of
                    // Run.
                    throw new ViperException(ErrorCodes.DeviceThrewError, string.Format("Dut {0}: {1} failed with error code {2} ", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, ret));
                }
            }
        }

        /// <summary>
        /// Reports true, unlike the lookup-table, product-properties and reliability steps, which
        /// report false.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Set to true by the constructor; unlike the sibling steps, whose setters discard writes,
        /// this setter lets callers switch the step off.
        /// </summary>
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "OBSARIA A71CH Lock Module or Inject AES Symmetric Keys"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Validate, Test, Put, Get, PutData and GetData are fixed stubs that return false, null or
        /// an empty array and never touch the device.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Put(String cmd)
        {
            return null;
        }

        public string Get(String msg)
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

        #endregion

        #region IRunSerial

        public bool RunSerial
        {
            get { return true; }
        }

        #endregion

        /// <summary>
        /// Draws eight bytes from RNGCryptoServiceProvider and reads them back with BitConverter in
        /// machine byte order, so the result covers the full signed Int64 range, negatives
        /// included.
        /// </summary>
        private static Int64 NextInt64()
        {
            var bytes = new byte[sizeof (Int64)];
            var rng = new RNGCryptoServiceProvider();
            rng.GetBytes(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }
    }
}
