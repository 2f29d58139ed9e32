/*
 * Checks, in two passes driven by the ReliabilityTest state held in the shared
 * ObsariaA71DataSyrera, that a device's security state matches the job. The
 * RESET_POWER_BEFORE_TEST pass compares the device's credential info with an expected map, stores
 * it and advances the state to RESET_SMARTCARD. The RESET_SMARTCARD pass sends a select and reads
 * applet info. It checks injection lock, debug mode, module lock and SCP channel state against the
 * job and feature flags, then keeps the applet bytes. Three job types run the check, and each
 * handles failure differently.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoObsariaA71Syrera
{
    public class ObsariaA71ReliabilityTest : IRun, IOperation
    {
        private readonly ObsariaA71CHApduCommandsP2 _obsariaA71CHCommands;
        private readonly A7000Parameters _parms;
        private readonly IAlgoI2CApi _api;
        /// <summary>
        /// Shared mutable state: Run reads and advances ReliabilityTest here and writes the
        /// credential-info and applet-info arrays stored in it.
        /// </summary>
        private readonly ObsariaA71DataSyrera _i2Ca71Data;
        private readonly ObsariaA71chSmartCardP2 _obsariaSmartCard;
        /// <summary>
        /// Decodes single applet-info bytes (injection lock, debug mode, module state, SCP state)
        /// and is passed to the builder of the expected credential map.
        /// </summary>
        private readonly ObsariaA71CHHelperP2 _obsariaA71chHelper;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public ObsariaA71ReliabilityTest(IAlgoI2CApi api,
                                      A7000Parameters parameters,
                                      ObsariaA71DataSyrera i2Ca71Data,
                                      ObsariaA71chSmartCardP2 obsariaSmartCard,
                                      ObsariaA71CHApduCommandsP2 obsariaA71ChCommand, ObsariaA71CHHelperP2 obsariaA71ChHelper)
        {
            _i2Ca71Data = i2Ca71Data;
            _parms = parameters;
            _api = api;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71CHCommands = obsariaA71ChCommand;
            _obsariaA71chHelper = obsariaA71ChHelper;
        }

        #region IRun Members
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Always reads true; the setter discards any value assigned to it.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
            set { }
        }

        public string Name
        {
            get { return "OBSARIA A71CH Reliability Test"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }
        #endregion

        #region  IRun Methods
        public void Run()
        {
            // Any other job type skips the whole body, so Run returns without reading the device.
            if (((Int32)A71chPlatformJobProcessP2.DEBUG_MODE_OFF == _parms.JobProcess) ||
                (((Int32)A71chPlatformJobProcessP2.SECURITY_OBJECTS_LOCK == _parms.JobProcess) ||
                ((Int32)A71chPlatformJobProcessP2.SECURITY_OBJECTS_CONNECTIVITY_TEST == _parms.JobProcess)))
            {
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Entering {1}.", _parms.DutId,
                    MethodBase.GetCurrentMethod().DeclaringType.Name);
                // ERROR_UNKNOWN stays the result if ReliabilityTest holds neither state handled
                // below. It then throws for DEBUG_MODE_OFF and connectivity-test jobs, but a
                // SECURITY_OBJECTS_LOCK job returns normally.
                A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                if ((Int32)ObsariaA71ReliabilityTestStateMachineP2.RESET_POWER_BEFORE_TEST == _i2Ca71Data.ReliabilityTest)
                {
                    // Set to OK first, so a SECURITY_OBJECTS_LOCK job, which skips the credential
                    // comparison, still advances to RESET_SMARTCARD.
                    status = A71chApduErrorCodeP2.ERROR_OK;
                    if (((Int32) A71chPlatformJobProcessP2.DEBUG_MODE_OFF == _parms.JobProcess) ||
                        ((Int32) A71chPlatformJobProcessP2.SECURITY_OBJECTS_CONNECTIVITY_TEST == _parms.JobProcess))
                    {
                        byte[] expectedCredentialInfoMap;
                        // The expected map is built from the shared data, the storage chunk
                        // offsets and lengths, and the job type. The loop below indexes it at
                        // every position of the credential info the device returns, so it must be
                        // at least that long.
                        ObsariaA71HelperSyrera.InitializeExpectedCredentialInfoMap(out expectedCredentialInfoMap, _i2Ca71Data.gpStorageChunksOffsetAndLength, _i2Ca71Data, _parms.DutId, _parms.JobProcess, _obsariaA71chHelper);

                        byte[] credentialInfo;
                        status = _obsariaA71CHCommands.GetCredentialInfoCommand(out credentialInfo, _parms.DutId);
                        if (status != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(" DUT{0}: Reading Credential Info from device failed!", _parms.DutId);
                        }
                        else
                        {
                            // Only the first differing byte is reported. Its position is logged as
                            // an A71chCredentialStatusMapP2 name, and the loop then breaks with
                            // ERROR_UNEXPECTED_SECURITY_OBJECT_STATE.
                            for (byte Index = 0; Index < credentialInfo.Length; Index++)
                            {
                                if (credentialInfo[Index] != expectedCredentialInfoMap[Index])
                                {
                                    // Each credential byte packs two fields. Masking separates the
                                    // lock-state part from the initialization-state part, so each
                                    // can be logged as an A71chCredentialStateP2 value.
                                    byte credentialLockStatePart = System.Convert.ToByte(credentialInfo[Index] & (byte)A71chCredentialInfoMaskP2.CREDENTIAL_STATE_MASK);
                                    byte credentialInitializationStatePart = System.Convert.ToByte(credentialInfo[Index] & (byte)A71chCredentialInfoMaskP2.INITIALIZATION_STATE_MASK);

                                    Logger.Error(" DUT{0}: index={1} Reliability Test Failure! Security Object {2} Lock Status: {3} ",
                                                        _parms.DutId, Index,
                                                        (A71chCredentialStatusMapP2)Index,
                                                        (A71chCredentialStateP2)credentialLockStatePart);
                                    Logger.Error(" DUT{0}: index={1} Reliability Test Failure! Security Object {2} Initialization Status: {3} ",
                                                        _parms.DutId, Index,
                                                        (A71chCredentialStatusMapP2)Index,
                                                        (A71chCredentialStateP2)credentialInitializationStatePart);

                                    status = A71chApduErrorCodeP2.ERROR_UNEXPECTED_SECURITY_OBJECT_STATE;
                                    break;
                                }
                            }
                            // Bytes are stored only after a full match. Buffer.BlockCopy throws if
                            // ObsariaA71ChCredentialInfo is shorter than the bytes read.
                            if (status == A71chApduErrorCodeP2.ERROR_OK)
                            {
                                //keep track of last anchor point update by saving the A71ch object states map in the smartcard driver
                                System.Buffer.BlockCopy(credentialInfo, 0,
                                    _i2Ca71Data.ObsariaA71ChCredentialInfo, 0, credentialInfo.Length);
                            }

                        }
                    }


                    // The state advances only after a clean first pass; on failure ReliabilityTest
                    // stays at RESET_POWER_BEFORE_TEST.
                    if (status == A71chApduErrorCodeP2.ERROR_OK)
                    {
                        _i2Ca71Data.ReliabilityTest = (Int32)ObsariaA71ReliabilityTestStateMachineP2.RESET_SMARTCARD;
                    }

                }
                else if ((Int32)ObsariaA71ReliabilityTestStateMachineP2.RESET_SMARTCARD == _i2Ca71Data.ReliabilityTest)
                {
                    // This branch never changes ReliabilityTest, so the state is still
                    // RESET_SMARTCARD after this pass.
                    byte[] select;
                    // The error text calls this select a soft reset. If it fails, the applet-info
                    // checks are skipped and control goes straight to the failure handling below.
                    status = _obsariaA71CHCommands.SelectCommand(out select, _parms.DutId);
                    if (status != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        Logger.Error(" DUT{0}: Error! Failed sending Select Command in order to generate soft-reset.",
                            _parms.DutId);
                    }
                    else
                    {
                        //Apdu Get Info
                        byte[] getAppletData;
                        status = _obsariaA71CHCommands.GetAppletInfoCommand(out getAppletData, _parms.DutId);
                        if (status == A71chApduErrorCodeP2.ERROR_OK)
                        {
                            // The expected SCP state comes from the features: NOT_REQUIRED by
                            // default, KEYS_SET when SCP keys are provisioned, MANDATORY when SCP
                            // is also activated. For example, ProvisionScpKeys true and
                            // ActivateScp false on a DEBUG_MODE_OFF job expects KEYS_SET with
                            // injection locked.
                            byte scpChannelState = System.Convert.ToByte(A71chScpChannelStateP2.NOT_REQUIRED);
                            if (_i2Ca71Data.Features.ProvisionScpKeys)
                            {
                                scpChannelState = System.Convert.ToByte(A71chScpChannelStateP2.KEYS_SET);
                                if (_i2Ca71Data.Features.ActivateScp)
                                {
                                    scpChannelState = System.Convert.ToByte(A71chScpChannelStateP2.MANDATORY);
                                }
                            }
                            bool shouldInjectionBeLocked = true;

                            // A connectivity test expects no SCP requirement and plain-credential
                            // injection unlocked, whatever the feature flags say.
                            if ((Int32)A71chPlatformJobProcessP2.SECURITY_OBJECTS_CONNECTIVITY_TEST == _parms.JobProcess)
                            {
                                scpChannelState = System.Convert.ToByte(A71chScpChannelStateP2.NOT_REQUIRED);
                                shouldInjectionBeLocked = false;
                            }

                            // The checks form one else-if chain in a fixed order: injection lock,
                            // debug mode, module lock, then SCP state. Only the first mismatch is
                            // logged and sets status.
                            bool isInjectionOfPlainCredentialLocked = _obsariaA71chHelper.IsInjectionOfPlainCredentialLocked(getAppletData[(Int32)A71chCredentialInfoIndexP2.APPLET_INFO_INJECTION_POSITION]);
                            if (shouldInjectionBeLocked != isInjectionOfPlainCredentialLocked)
                            {
                                Logger.Error(" DUT{0}: Reliability Test Failure! Wrong injection lock state: should be {1} but it is {2}", _parms.DutId,
                                    shouldInjectionBeLocked, isInjectionOfPlainCredentialLocked);
                                status = A71chApduErrorCodeP2.ERROR_UNEXPECTED_INJECTIONLOCK_STATE;
                            }
                            else if (_obsariaA71chHelper.IsDebugModeOn(getAppletData[(Int32)A71chCredentialInfoIndexP2.APPLET_INFO_DEBUG_MODE_POSITION])
                                                     && ((Int32)A71chPlatformJobProcessP2.DEBUG_MODE_OFF == _parms.JobProcess))
                            {
                                Logger.Error(" DUT{0}: Reliability Test Failure! Debug Mode is ON.", _parms.DutId);
                                status = A71chApduErrorCodeP2.ERROR_UNEXPECTED_DEBUG_MODE_STATE;
                            }
                            else if (!_obsariaA71chHelper.IsDebugModeOn(getAppletData[(Int32)A71chCredentialInfoIndexP2.APPLET_INFO_DEBUG_MODE_POSITION])
                                                          && ((Int32)A71chPlatformJobProcessP2.SECURITY_OBJECTS_CONNECTIVITY_TEST == _parms.JobProcess))
                            {
                                Logger.Error(" DUT{0}: Reliability Test Failure! Debug Mode is OFF.", _parms.DutId);
                                status = A71chApduErrorCodeP2.ERROR_UNEXPECTED_DEBUG_MODE_STATE;
                            }

                            else if (_i2Ca71Data.Features.LockModule
                                && ((Int32)A71chPlatformJobProcessP2.DEBUG_MODE_OFF == _parms.JobProcess)
                                && !_obsariaA71chHelper.IsModuleLocked(getAppletData[(Int32)A71chCredentialInfoIndexP2.APPLET_INFO_MODULE_STATE_POSITION]))
                            {
                                // Module lock is required only when the LockModule feature is set
                                // and the job is DEBUG_MODE_OFF. A SECURITY_OBJECTS_LOCK job has
                                // no debug-mode or module-lock check.
                                Logger.Error(" DUT{0}: Reliability Test Failure! Module is not locked.", _parms.DutId);
                                status = A71chApduErrorCodeP2.ERROR_UNEXPECTED_MODULE_STATE;
                            }
                            else if (((Int32)A71chPlatformJobProcessP2.SECURITY_OBJECTS_CONNECTIVITY_TEST == _parms.JobProcess)
                                && _obsariaA71chHelper.IsModuleLocked(getAppletData[(Int32)A71chCredentialInfoIndexP2.APPLET_INFO_MODULE_STATE_POSITION]))
                            {
                                Logger.Error(" DUT{0}: Reliability Test Failure! Module is locked.", _parms.DutId);
                                status = A71chApduErrorCodeP2.ERROR_UNEXPECTED_MODULE_STATE;
                            }

                            else
                            {
                                // Reached only when every earlier check passed, for any of the
                                // three job types.
                                byte getAppletResponseScpState = _obsariaA71chHelper.GetScpChannelState(getAppletData[(Int32)A71chCredentialInfoIndexP2.APPLET_INFO_SCP_CHANNEL_STATE_POSITION]);
                                if (scpChannelState != getAppletResponseScpState)
                                {
                                    Logger.Error(" DUT{0}: Reliability Test Failure! Wrong SCP channel state: should be {1} but it is {2} ",
                                                                                        _parms.DutId, scpChannelState, getAppletResponseScpState);
                                    status = A71chApduErrorCodeP2.ERROR_UNEXPECTED_SCPCHANNEL_STATE;
                                }
                                else
                                {
                                    // Only a DEBUG_MODE_OFF job whose device reports an SCP state
                                    // other than NOT_REQUIRED writes that state into the stored
                                    // credential info. The applet bytes below are stored for every
                                    // job that reaches this point.
                                    if ((getAppletResponseScpState != System.Convert.ToByte(A71chScpChannelStateP2.NOT_REQUIRED))
                                        && ((Int32)A71chPlatformJobProcessP2.DEBUG_MODE_OFF == _parms.JobProcess))
                                    {
                                        //keep track of last state to be saved at the next round of smartcard reset (this being a multiple pass test)
                                        _i2Ca71Data.ObsariaA71ChCredentialInfo[(Int32)A71chCredentialInfoIndexP2.CRED_INFO_SCP_CHANNEL_STATE_POSITION] = getAppletResponseScpState;
                                    }

                                    //keep track of last applet response data to be saved at the next round of smartcard reset (this being a multiple pass test)
                                    System.Buffer.BlockCopy(getAppletData, 0,
                                                            _i2Ca71Data.ObsariaA71ChAppletInfo, 0, getAppletData.Length);
                                }
                            }
                        }
                    }
                }

                // Failure handling depends on the job. DEBUG_MODE_OFF makes the module unusable
                // and throws. A connectivity test throws without touching the module. A
                // SECURITY_OBJECTS_LOCK job reaches the normal exit, and its error appears only
                // where a check logged it.
                if ((A71chApduErrorCodeP2.ERROR_OK != status) &&
                        ((Int32)A71chPlatformJobProcessP2.DEBUG_MODE_OFF == _parms.JobProcess))
                {
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Put module in unusable state!",
                        _parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        Logger.Error(" DUT{0}: - Error! Failed to put module in unsuable state after an error has been detected during Reliability Test.", _parms.DutId);
                    }
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name);
                    throw new ViperException(ErrorCodes.SendCommandFailed, string.Format("DUT{0}: Reliability Test failed with error code {1}", _parms.DutId, status));
                }
                if ((A71chApduErrorCodeP2.ERROR_OK != status) &&
                      ((Int32)A71chPlatformJobProcessP2.SECURITY_OBJECTS_CONNECTIVITY_TEST == _parms.JobProcess))
                {
                    // This path throws without writing the Leaving trace.
                    throw new ViperException(ErrorCodes.SendCommandFailed, string.Format("DUT{0}: Reliability Test failed with error code {1}", _parms.DutId, status));
                }

                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name);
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
            return new byte[] { };
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[] { };
        }

        public bool RunSerial
        {
            get
            {
                return true;
            }
        }
        #endregion
    }
}
