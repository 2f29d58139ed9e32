/*
 * Activates secure key update on the A71CH device, but only when the job process is AlgoStartTask.
 * Run copies three 16-byte keys from the shared data object and injects them in a fixed order.
 * First it injects the private-key wrapping key and then the public-key wrapping key. Next comes
 * the module-lock key, either plain or RFC 3394 wrapped with the transport key depending on a
 * feature flag. Last, it locks plain key injection. Each step runs only if every earlier one
 * returned ERROR_OK. On the first failure the device is put into an unusable state and a
 * ViperException carries the failing code.
 */
using System;
using System.Collections.ObjectModel;

using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoI2CPhy;
using AlgoFoundation;
using DataIO.Logger;


namespace AlgoObsariaA7
{
    /// <summary>
    /// This script is part of the testsequencer. It is mainly used to inject wrapping keys for secure key updates.
    /// </summary>
    public class ObsariaA71chActivateSecureKeyUpdate:IRun, IOperation
    {
        #region Members and constructors
        private A7000Parameters       _parms;
        private IAlgoI2CApi           _api;
        /// <summary>
        /// The shared data object supplies the three secure-key-update keys, the transport key and
        /// the Features flag read by Run.
        /// </summary>
        private ObsariaA71DataP2          _i2CA71chData;
        private ObsariaA71CHApduCommandsP2          _obsariaA71chCommands;
        private ObsariaA71chSmartCardP2             _obsariaSmartCard;


        /// <summary>
        /// Only stores its collaborators and enables the step; nothing is sent to the device until
        /// Run.
        /// </summary>
        public ObsariaA71chActivateSecureKeyUpdate(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 ObsariaA71chCommands)
        {
            this._parms = parameters;
            this._api = api;
            this._i2CA71chData = i2CA71chData;
            this.Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71chCommands = ObsariaA71chCommands;
         }
        #endregion

        #region Methods
        /// <summary>
        /// For any JobProcess other than AlgoStartTask, Run returns without touching the device or
        /// throwing.
        /// </summary>
        public void Run()
        {
            if (_parms.JobProcess == (int)JobProcessType.AlgoStartTask)
            {
                // ERROR_UNKNOWN never reaches the final check, because the first
                // SetConfigKeyCommand always overwrites it.
                A71chApduErrorCodeP2    errorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                byte[] secureKeyUpdateKey1 = new byte[16];
                byte[] secureKeyUpdateKey2 = new byte[16];
                byte[] secureKeyUpdateKey3 = new byte[16];

                // Only the first 16 bytes of each source key are used. A source shorter than 16
                // bytes makes Array.Copy throw before any command is sent, so that path skips the
                // unusable-state handling below.
                Array.Copy(_i2CA71chData.ObsariaA71ChSecureKeyUpdateKey1, secureKeyUpdateKey1, 16);
                Array.Copy(_i2CA71chData.ObsariaA71ChSecureKeyUpdateKey2, secureKeyUpdateKey2, 16);
                Array.Copy(_i2CA71chData.ObsariaA71ChSecureKeyUpdateKey3, secureKeyUpdateKey3, 16);


                // Key 2 goes to the private-key slot and key 3 to the public-key slot, both
                // unwrapped. These plain injections come before LockPlainInjectionCommand, which
                // is the last device command on the success path.
                errorCode = _obsariaA71chCommands.SetConfigKeyCommand(A71chConfigKeyIndexP2.CFG_KEY_IDX_PRIVATE_KEYS, A70WrappingIndicatorP2.UNWRAPPED, secureKeyUpdateKey2, _parms.DutId);
                
                if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                {
                    Logger.Error(" DUT{0}: Injecting AES wrapping key for private keys failed.", _parms.DutId);
                }
                // Every later block tests the same errorCode, so the first failure skips all
                // remaining steps and its code is the one reported in the exception.
                if (A71chApduErrorCodeP2.ERROR_OK == errorCode)
                {
                    errorCode = _obsariaA71chCommands.SetConfigKeyCommand(A71chConfigKeyIndexP2.CFG_KEY_IDX_PUBLIC_KEYS, A70WrappingIndicatorP2.UNWRAPPED, secureKeyUpdateKey3, _parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                    {
                            Logger.Error(" DUT{0}: Injecting AES wrapping key for public keys failed.", _parms.DutId);
                        }
                }
                if (A71chApduErrorCodeP2.ERROR_OK == errorCode)
                {
                    // The feature flag decides how key 1 reaches the module-lock slot. When true,
                    // it is injected as-is with UNWRAPPED. Otherwise it is combined with the
                    // transport key by RFC 3394 key wrap, and the result is sent with the WRAPPED
                    // indicator.
                    if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert == true)
                    {
                        //All requirements met to use secureKeyUpdateKey1 for module lock.
                        // Inject datawrapping key for module lock in secure A71CH
                        errorCode = _obsariaA71chCommands.SetConfigKeyCommand(A71chConfigKeyIndexP2.CFG_KEY_IDX_MODULE_LOCK, A70WrappingIndicatorP2.UNWRAPPED, secureKeyUpdateKey1, _parms.DutId);
                        if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                        {
                            Logger.Error(" DUT{0}: Injecting plain key for module lock failed.", _parms.DutId);
                        }
                    }
                    else
                    {
                        ObsariaA71CHHelperP2 helper = new ObsariaA71CHHelperP2();

                        byte[] wrappedTransportKeyForSecureUpdate;
                        // The wrapped output is only used when the helper returns ERROR_OK; on
                        // failure the next block is skipped.
                        errorCode = helper.WrapTransportKeyRfc3394(_parms.DutId, _i2CA71chData.ObsariaA71ChTransportKey, secureKeyUpdateKey1, out wrappedTransportKeyForSecureUpdate, _i2CA71chData);
                        if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                        {
                            Logger.Error(" DUT{0}: Wrapping RFC3394 transport key failed.", _parms.DutId);
                        }

                        if (A71chApduErrorCodeP2.ERROR_OK == errorCode)
                        {
                            errorCode = _obsariaA71chCommands.SetConfigKeyCommand(A71chConfigKeyIndexP2.CFG_KEY_IDX_MODULE_LOCK, A70WrappingIndicatorP2.WRAPPED, wrappedTransportKeyForSecureUpdate, _parms.DutId);
                            if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                            {
                                Logger.Error(" DUT{0}: Injecting wrapped RFC3394 key for module lock failed.", _parms.DutId);
                            }
                        }
                    }

                }
                if (A71chApduErrorCodeP2.ERROR_OK == errorCode)
                {
                    // Runs only after all three config keys were accepted. A failure here still
                    // sends the device to the unusable-state path.
                    errorCode = _obsariaA71chCommands.LockPlainInjectionCommand(_parms.DutId);
                    if (errorCode != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        Logger.Error(" DUT:{0} - Lock plain key injection failed", _parms.DutId);
                    }
                }


                // Whether or not PutModuleInUnsableState succeeds, the exception is thrown. A
                // failure of that call is only logged, and the exception keeps the original step's
                // error code.
                if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                {
                    //Put module in unusable state.
                    if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71chCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chActivateSecureKeyUpdate.", _parms.DutId);
                    }
                    throw new ViperException(ErrorCodes.DE_ALGO_ERROR_SECURE_KEY_UPDATE_FAILED, string.Format(" DUT{0}: Activating secure key update failed with error code {1}", _parms.DutId, errorCode));
                }
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Reports this step as not optional, unlike the public-key write step, which returns true.
        /// </summary>
        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// This script is enabled by default. But, can be enabled/disabled via ATP.
        /// </summary>
        
        public bool Enabled
        {
            get; set;
        }

        /// <summary>	
        /// Name of the script. This properties returns the name of the script.	
        /// </summary>
        public string Name
        {
            get 
            {
                return ("OBSARIA A71CH Secure Key Update");
            }
        }

        /// <summary>
        /// True because Run writes configuration keys to the device and can leave it unusable.
        /// </summary>
        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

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
            get
            {
                return true;
            }
        }
        #endregion

        #region private members
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion
    }
}
