/*
 * Opens communication with an A71CH module and checks its applet state before a job goes on. Run
 * starts the I2C link and selects the applet. It reads the unique ID into the shared
 * ObsariaA71DataP2 object and releases the transport lock where the job calls for it. It then
 * reads the applet info again and checks the lock, key pair, SCP, injection lock, ROM size and
 * debug mode flags against the JobProcess value. Factory reset jobs, and provisioning jobs whose
 * features ask for key pair 1 and the device certificate, then erase the module. For provisioning,
 * a failure first tries to make the module unusable and then throws.
 */
using System;
using System.Collections.ObjectModel;
using AlgoI2CPhy;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Class that implements IRun interface for Enter Programming Mode operation.
    /// </summary>
    public class ObsariaA71chEnterProgModeP2 : IRun
    {
        /// <summary>
        /// Sends every APDU sequence that Run uses, including the transport lock release and the
        /// erase.
        /// </summary>
        private ObsariaA71CHApduCommandsP2 _obsariaA71ChCommands;
        private readonly A7000Parameters _parms;
        private readonly IAlgoI2CApi _api;
        /// <summary>
        /// Shared data object. Run writes the unique ID and, in some cases, the transport key into
        /// it, and reads the job's feature flags from it.
        /// </summary>
        private ObsariaA71DataP2 _i2CA71chData;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parameters"></param>
        /// <param name="i2CA71chData"></param>
        /// <param name="obsariaSmartCard"></param>
        /// <param name="commands"></param>
        public ObsariaA71chEnterProgModeP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 commands)
        {
            _i2CA71chData = i2CA71chData;
            _parms = parameters;
            _api = api;
            // This has no effect. The Enabled setter discards its value and the getter returns
            // true whatever is assigned.
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71ChCommands = commands;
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
            get { return "OBSARIA A71CH Enter Programming Mode"; }
        }
        public bool ModifiesDevice
        {
            get{ return false;}
        }
        /// <summary>
        /// Start-up failures throw at once. Results of later steps flow through errorDetected to
        /// the final checks. So a failed select or unique ID read skips all further commands but is
        /// still handled at the end.
        /// </summary>
        public void Run()
        {
            // This value is overwritten by the first call below and never reaches the final
            // checks.
            A71chApduErrorCodeP2 errorDetected = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            Byte[] selectAppletResponse, getAppletInfoResponse;
            ObsariaA71CHHelperP2 _obsariaA71ChHelper = new ObsariaA71CHHelperP2();
            I2CApiResponseFifo startCommResponse;

            //Home commands.
            errorDetected = _obsariaA71ChCommands.StartCommunicationWithDevice(_api, out startCommResponse);
            // Each known start-up failure gets its own message. The soft reset and parameter
            // exchange cases quote the first two response bytes as two hex digits each, so 0x05
            // prints as 05.
            if (errorDetected == A71chApduErrorCodeP2.ERROR_DEVICE_WRONG_SOFT_RESET)
            {
                throw new ViperException(ErrorCodes.TestSpecific, " DUT:" + _parms.DutId + " Soft Reset Failed: Size:" + startCommResponse.ResponseData[0].ToString("X2") + " - PCB:" + startCommResponse.ResponseData[1].ToString("X2") + " ");
            }
            if (errorDetected == A71chApduErrorCodeP2.ERROR_DEVICE_SOFT_RESET)
            {
                throw new ViperException(ErrorCodes.TestSpecific, " DUT:" + _parms.DutId + " Read Answer to Reset: Failed = " + startCommResponse.Fail + " ");
            }
            if (errorDetected == A71chApduErrorCodeP2.ERROR_DEVICE_PARAM_EXCHANGE)
            {
                throw new ViperException(ErrorCodes.TestSpecific, " DUT:" + _parms.DutId + " Parameter Exchange command failed due to Fail response ");
            }
            if (errorDetected == A71chApduErrorCodeP2.ERROR_DEVICE_WRONG_PARAM)
            {
                throw new ViperException(ErrorCodes.TestSpecific, " DUT:" + _parms.DutId + " Parameter Exchange command failed due to wrong response " + startCommResponse.ResponseData[0].ToString("X2") + "-" + startCommResponse.ResponseData[1].ToString("X2") + " ");
            }
            // Any other non-OK start-up code aborts here, so the applet select runs only after a
            // successful start.
            if (errorDetected != A71chApduErrorCodeP2.ERROR_OK)
            {
                throw new ViperException(ErrorCodes.TestSpecific, " DUT:" + _parms.DutId + " Unknown error: " + errorDetected + ". Cannot start communication with A71CH module ");
            }
            // From here on, failures no longer throw at once. The nested ifs skip the remaining
            // steps and keep the code in errorDetected.
            errorDetected = _obsariaA71ChCommands.SelectCommand(out selectAppletResponse, _parms.DutId);
            //Get the initial state of the chip
            if (errorDetected == A71chApduErrorCodeP2.ERROR_OK)
            {
                Byte[] getUniqueIdResponse;
                errorDetected = _obsariaA71ChCommands.GetUniqueIdCommand(out getUniqueIdResponse, _parms.DutId);
                if (errorDetected == A71chApduErrorCodeP2.ERROR_OK)
                {
                    // Copies the first 18 bytes of the reply into the shared unique ID buffer.
                    // Array.Copy throws if the reply or the buffer is shorter than 18 bytes.
                    Array.Copy(getUniqueIdResponse, _i2CA71chData.ObsariaA71ChUniqueId, 18);

                    // The transport key is copied from the data object's ptr source for a full
                    // unlock job, or whenever the features say the module is not locked with a
                    // transport key. Otherwise this method leaves ObsariaA71ChTransportKey as it
                    // was.
                    if (_parms.JobProcess == (int)eProcess.eFulllModuleUnlock || !_i2CA71chData.Features.IsModuleLockedWithTranspKey)
                    {
                        Array.Copy(_i2CA71chData.ptr.TransportKey, _i2CA71chData.ObsariaA71ChTransportKey, 16);
                    }

                    errorDetected = _obsariaA71ChCommands.GetAppletInfoCommand(out getAppletInfoResponse, _parms.DutId);
                    if (errorDetected == A71chApduErrorCodeP2.ERROR_OK)
                    {
                        // Byte 2 of the applet info reply holds the lock flags. This first reading
                        // only decides the log line and whether to unlock.
                        Boolean isModuleLocked = _obsariaA71ChHelper.IsModuleLocked(getAppletInfoResponse[2]);

                        if (isModuleLocked)
                        {
                            Logger.Info(" DUT:{0} EnterProgMode: The Device is Locked ", _parms.DutId);
                        }
                        else
                        {
                            Logger.Info(" DUT:{0} EnterProgMode: The Device is NOT Locked ", _parms.DutId);
                        }

                        // For a provisioning job, unlocking is tried whenever the feature flags
                        // report a transport key lock, whatever the device reports. For a full
                        // unlock job, it is tried only when the device reports itself locked. A
                        // failed unlock throws at once and skips the unusable-state step at the
                        // end.
                        if (((_parms.JobProcess == (int)eProcess.eA71chMpProvisioning) && _i2CA71chData.Features.IsModuleLockedWithTranspKey) || ((_parms.JobProcess == (int)eProcess.eFulllModuleUnlock) && isModuleLocked))
                        {
                            errorDetected = _obsariaA71ChCommands.ProcessModuleUnlocking(_parms.DutId, _i2CA71chData.ObsariaA71ChTransportKey);
                            if (errorDetected != A71chApduErrorCodeP2.ERROR_OK)
                            {
                                throw new ViperException(ErrorCodes.RootCheckFail, "DUT" + _parms.DutId + ": Failed to release transport lock with error code " + errorDetected);
                            }
                        }

                        // The applet info is read again so that every check below sees the state
                        // after any unlock.
                        errorDetected = _obsariaA71ChCommands.GetAppletInfoCommand(out getAppletInfoResponse, _parms.DutId);
                        if (errorDetected == A71chApduErrorCodeP2.ERROR_OK)
                        {
                            //ROM Size value is byte[4] byte[5]
                            ushort romSizeHigh = Convert.ToUInt16(getAppletInfoResponse[4] << 8);
                            ushort romSizeLow = Convert.ToUInt16(getAppletInfoResponse[5]);
                            // Bytes 4 and 5 form a big-endian ROM size. For example, 0x01 and 0x40
                            // give a high part of 0x0100 and a result of 0x0140, which is 320.
                            ushort appletRomSize = Convert.ToUInt16(romSizeHigh | romSizeLow);

                            //get Applet Lock State
                            isModuleLocked = _obsariaA71ChHelper.IsModuleLocked(getAppletInfoResponse[2]);

                            Boolean isRestrictedKeypair = _obsariaA71ChHelper.IsRestrictedKeyPair(getAppletInfoResponse[2]);

                            Boolean isScpChannelKeySet = _obsariaA71ChHelper.IsScpChannelKeysSet(getAppletInfoResponse[3]);

                            Boolean isInjectionOfPlainCredentialLocked = _obsariaA71ChHelper.IsInjectionOfPlainCredentialLocked(getAppletInfoResponse[3]);

                            // A failing ROM size test matters only for provisioning, factory reset
                            // and full-state jobs.
                            Boolean isGpStorageRomSize = _obsariaA71ChHelper.IsGpStorageRomSize(appletRomSize);

                            // A module still locked after the second read fails all four listed
                            // jobs. Other job values skip this check and go to the else branch.
                            if (((((_parms.JobProcess == (int)eProcess.eA71chMpProvisioning) || (_parms.JobProcess == (int)eProcess.eFactoryReset)) || (_parms.JobProcess == (int)eProcess.eGetFullModuleState)) || (_parms.JobProcess == (int)eProcess.eFulllModuleUnlock)) & isModuleLocked)
                            {
                                Logger.Error(" DUT:{0} - Error! Cannot proceed with provisioning:", _parms.DutId);
                                Logger.Error(" DUT:{0} - Error! IsModuleLocked: {1} ", _parms.DutId, isModuleLocked.ToString());
                                errorDetected = A71chApduErrorCodeP2.ERROR_MODULE_IS_LOCKED;
                            }
                            else
                            {
                                Logger.Info(" DUT:{0} - Module's ROM size: {1} ", _parms.DutId, appletRomSize.ToString());

                                // These checks apply only to provisioning, factory reset and
                                // full-state jobs. They stop at the first match, so only one error
                                // code is kept even when several flags are set.
                                if (((_parms.JobProcess == (int)eProcess.eA71chMpProvisioning) || (_parms.JobProcess == (int)eProcess.eFactoryReset) || (_parms.JobProcess == (int)eProcess.eGetFullModuleState)) & isRestrictedKeypair)
                                {
                                    Logger.Error(" DUT:{0} - Error! Cannot proceed with provisioning:", _parms.DutId);
                                    Logger.Error(" DUT:{0} - Error! isRestrictedKeyPair: {1} ", _parms.DutId, isRestrictedKeypair.ToString());
                                    errorDetected = A71chApduErrorCodeP2.ERROR_RESTRICTED_KEYPAIR;
                                }
                                else if (((_parms.JobProcess == (int)eProcess.eA71chMpProvisioning) || (_parms.JobProcess == (int)eProcess.eFactoryReset) || (_parms.JobProcess == (int)eProcess.eGetFullModuleState)) & isScpChannelKeySet)
                                {
                                    Logger.Error(" DUT:{0} - Error! Cannot proceed with provisioning:", _parms.DutId);
                                    Logger.Error(" DUT:{0} - Error! IsScpChannelKeysSet: {1} ", _parms.DutId, isScpChannelKeySet.ToString());
                                    // A set SCP flag gives ERROR_SCP_HAS_KEYS when the channel
                                    // state equals KEYS_SET, and ERROR_SCP_IS_MANDATORY for any
                                    // other state.
                                    if (_obsariaA71ChHelper.GetScpChannelState(getAppletInfoResponse[3]) == Convert.ToByte(A71chScpChannelStateP2.KEYS_SET))//SCP keys in FFH state
                                        errorDetected = A71chApduErrorCodeP2.ERROR_SCP_HAS_KEYS;
                                    else
                                        errorDetected = A71chApduErrorCodeP2.ERROR_SCP_IS_MANDATORY;
                                }
                                else if (((_parms.JobProcess == (int)eProcess.eA71chMpProvisioning) || (_parms.JobProcess == (int)eProcess.eFactoryReset) || (_parms.JobProcess == (int)eProcess.eGetFullModuleState)) & isInjectionOfPlainCredentialLocked)
                                {
                                    Logger.Error(" DUT:{0} - Error! Cannot proceed with provisioning:", _parms.DutId);
                                    Logger.Error(" DUT:{0} - Error! IsInjectionOfPlainCredentialLocked: {1} ", _parms.DutId, isInjectionOfPlainCredentialLocked.ToString());
                                    errorDetected = A71chApduErrorCodeP2.ERROR_UNEXPECTED_INJECTIONLOCK_STATE;
                                }
                                else if (((_parms.JobProcess == (int)eProcess.eA71chMpProvisioning) || (_parms.JobProcess == (int)eProcess.eFactoryReset) || (_parms.JobProcess == (int)eProcess.eGetFullModuleState)) & !isGpStorageRomSize)
                                {
                                    Logger.Error(" DUT:{0} - Error! Cannot proceed with provisioning:", _parms.DutId);
                                    Logger.Error(" DUT:{0} - Error! IsGpStorageRomSize: {1} ", _parms.DutId, isGpStorageRomSize.ToString());
                                    errorDetected = A71chApduErrorCodeP2.ERROR_UNEXPECTED_ROM_SIZE;
                                }
                                else
                                {
                                    // Debug mode is read from byte 1 of the select reply. The high
                                    // nibble of the same byte is logged below as the minor
                                    // version.
                                    Boolean isDebugModeOn = _obsariaA71ChHelper.IsDebugModeOn(selectAppletResponse[1]);
                                    Boolean isInLmrMode = !_i2CA71chData.Features.ProvisionKeypair1AndDevcert; // if LMR or MLE
                                    // The first clause rejects debug mode ON only for provisioning
                                    // jobs in LMR mode. The second clause rejects debug mode OFF
                                    // outside LMR mode for any job value that reaches this point,
                                    // full unlock included.
                                    if ((_parms.JobProcess == (int)eProcess.eA71chMpProvisioning && (isInLmrMode && isDebugModeOn)) ||
                                        (!isInLmrMode && !isDebugModeOn)) // LMR requires debug mode off; MLE requires debug mode on.
                                    {
                                        var debugModeState = isDebugModeOn ? "ON" : "OFF";
                                        Logger.Error(" DUT:{0} - Error! Debug Mode is {1}! Cannot proceed with provisioning.", _parms.DutId, debugModeState);
                                        errorDetected = A71chApduErrorCodeP2.ERROR_UNEXPECTED_DEBUG_MODE_STATE;
                                    }
                                    else
                                    {
                                        // The minor version is the high nibble of byte 1, so 0x35
                                        // logs as 3.
                                        Logger.Info(" DUT:{0} - Applet Major Version: {1} , Applet Minor Version: {2} ", _parms.DutId, selectAppletResponse[0].ToString(), (selectAppletResponse[1] >> 4).ToString());
                                        //erase the module if needed
                                        if ((_parms.JobProcess == (int)eProcess.eA71chMpProvisioning && !isInLmrMode) || (_parms.JobProcess == (int)eProcess.eFactoryReset))
                                        {
                                            // The erase runs for factory reset, and for
                                            // provisioning outside LMR mode. Its failure is only
                                            // logged here, and the final checks act on it through
                                            // errorDetected.
                                            errorDetected = _obsariaA71ChCommands.EraseModuleCommand(_parms.DutId);
                                            if (errorDetected != A71chApduErrorCodeP2.ERROR_OK)
                                            {
                                                Logger.Error(" DUT:{0} Erase module command failed with error code {1}.", _parms.DutId, errorDetected);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // For provisioning, any error leads to an attempt to put the module in an unusable
            // state. If that call fails, the failure is only logged, and the exception carries the
            // original error code.
            if ((errorDetected != A71chApduErrorCodeP2.ERROR_OK) && (_parms.JobProcess == (int)eProcess.eA71chMpProvisioning))
            {
                A71chApduErrorCodeP2 putToUnusableStateError = _obsariaA71ChCommands.PutModuleInUnsableState(_parms.DutId);
                if (putToUnusableStateError != A71chApduErrorCodeP2.ERROR_OK)
                {
                    Logger.Error(" DUT:{0} - Error! Failed to put module in unsuable state after an error has been detected during provisioning.", _parms.DutId);
                }
                // The message names the class that declares this method, found through reflection.
                throw new ViperException(ErrorCodes.RootCheckFail, "DUT:" + _parms.DutId + " " + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " failed with error code " + errorDetected + " ");
            }
            else if (errorDetected != A71chApduErrorCodeP2.ERROR_OK)
            {
                // For other jobs an error throws when JobProcess is 0 or 255, or for a full unlock
                // job. Every other job value returns normally and leaves the error unreported to
                // the caller.
                if (_parms.JobProcess == (int)eProcess.eFactoryReset || _parms.JobProcess == (int)eProcess.eGetFullModuleState || _parms.JobProcess == (int)eProcess.eFulllModuleUnlock)
                {
                    throw new ViperException(ErrorCodes.RootCheckFail, "DUT:" + _parms.DutId + " " + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name + " failed with error code " + errorDetected + " ");
                }
            }
        }
        /// <summary>
        /// The remaining IRun members are fixed stubs. Validate and Test return false, and the put
        /// and get calls return null or an empty array without touching the device.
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
