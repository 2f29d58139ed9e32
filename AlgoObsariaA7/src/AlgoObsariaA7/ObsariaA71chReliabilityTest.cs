/*
 * Checks the chip's credential and applet state in two stages for INIT_DEVICE, TEST_DEVICE and
 * RESTORE_DEVICE jobs, driven by the ReliabilityTest value on the shared ObsariaA71Data. Each call
 * to Run performs one stage. CHECK_CREDENTIAL_INFO compares credential info against an expected
 * map and moves the state on. CHECK_MODULE_STATE checks debug mode and the lock and injection
 * flags from applet info, and leaves the state unchanged. Results that pass are copied into the
 * shared credential and applet arrays, and every failure throws a ViperException, after first
 * disabling the module in INIT jobs.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaA7
{
    public class ObsariaA71chReliabilityTest : IRun, IOperation
    {

        #region Constructor, Destructor and Fields

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private ObsariaA71CHApduCommands obsariaA71CHCommands;

        private A7000Parameters _parms;

        private IAlgoI2CApi _api;

        private ObsariaA71Data _i2CA71chData;

        private ObsariaA71chSmartCard _obsariaSmartCard;

        public ObsariaA71chReliabilityTest(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard)
        {
            _i2CA71chData = i2CA71chData;
            _parms = parameters;
            _api = api;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71CHCommands = new ObsariaA71CHApduCommands(_i2CA71chData, _obsariaSmartCard);

        }

        #endregion

        #region Operation

        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Always true, and writes are discarded, so the step cannot be switched off.
        /// </summary>
        public bool Enabled
        {
            get { return (true); }
            set { }
        }

        public string Name
        {
            get { return "OBSARIA A71CH Reliability Test"; }
        }

        /// <summary>
        /// Reports false even though a failed INIT run sends PutModuleInUnsableState to the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        public void Run()
        {

            // Any other job type returns at once and leaves ReliabilityTest unchanged.
            if ((_parms.JobProcess == (int)JobProcessType.INIT_DEVICE) ||
                (_parms.JobProcess == (int)JobProcessType.TEST_DEVICE) ||
                (_parms.JobProcess == (int)JobProcessType.RESTORE_DEVICE))
            {
                // Starts as ERROR_UNKNOWN, so reaching the label without a result counts as a
                // failure.
                A71chApduErrorCode ret = A71chApduErrorCode.ERROR_UNKNOWN;

                Byte[] credentialInfo, appletInfo, expectedState;

                ObsariaA71CHHelper obsariaA71CHHelper = new ObsariaA71CHHelper();

                // The stage comes from shared state, not from the job type, so the module-state
                // checks run only on a later call, after the first stage has moved the state on.
                if (_i2CA71chData.ReliabilityTest == (int)ReliabilityTestState.CHECK_CREDENTIAL_INFO)
                {
                    // This step is executed in the Init Device and the Restore Device.
                    if ((_parms.JobProcess == (int)JobProcessType.INIT_DEVICE) ||
                        (_parms.JobProcess == (int)JobProcessType.RESTORE_DEVICE))
                    {
                        // The expected map is built from the GP storage chunk offsets and lengths,
                        // the product properties and the job type. It must be at least as long as
                        // the credential info read back, or the comparison indexes past its end.
                        obsariaA71CHHelper.InitializeExpectedCredentialInfoMap(out expectedState, _i2CA71chData.gpStorageChunksOffsetAndLength, _i2CA71chData.ObsariaA71ChProductProperties, _parms.DutId, _parms.JobProcess);
                        ret = obsariaA71CHCommands.GetCredentialInfoCommand(out credentialInfo, _parms.DutId);

                        if (ret != A71chApduErrorCode.ERROR_OK)
                        {
                            goto L_EndA71ChReliabilityTest;
                        }

                        // Config key 0 is left out of the comparison. A mismatch at, say, index 3
                        // stops at that first difference and logs only that security object, even
                        // if later entries differ too.
                        for (byte i = 0; i < credentialInfo.Length; i++)
                        {
                            if ((credentialInfo[i] != expectedState[i]) && (i != Convert.ToByte(A71chCredentialStatusMap.CONFIGKEY_0)))
                            {
                                // Same split as in the lock step: the low nibble is the lock state
                                // and the high nibble the initialization state, cast to
                                // A71chCredentialState only for the log text.
                                byte credentialLockStatus = Convert.ToByte(credentialInfo[i] & 0x0f);
                                byte credentialInitializationStatus = Convert.ToByte(credentialInfo[i] & 0xf0);
                                Logger.Error(" DUT:{0} - Reliability Test Failure! Security Object {1} Lock Status: {2} ", _parms.DutId, ((A71chCredentialStatusMap)i).ToString(), ((A71chCredentialState)credentialLockStatus).ToString());
                                Logger.Error(" DUT:{0} - Reliability Test Failure! Security Object {1} Initialization Status: {2} ", _parms.DutId, ((A71chCredentialStatusMap)i).ToString(), ((A71chCredentialState)credentialInitializationStatus).ToString());

                                ret = A71chApduErrorCode.ERROR_UNEXPECTED_SECURITY_OBJECT_STATE;

                                goto L_EndA71ChReliabilityTest;
                            }
                        }

                        // Stored only when every compared byte matched; the destination array must
                        // already hold at least credentialInfo.Length bytes.
                        Array.Copy(credentialInfo, _i2CA71chData.ObsariaA71ChCredentialInfo, credentialInfo.Length);
                    }
                    // TEST jobs reach this line too, having skipped the comparison, so for them
                    // the first call only advances the state and returns success.
                    _i2CA71chData.ReliabilityTest = (int)ReliabilityTestState.CHECK_MODULE_STATE;
                }
                else if (_i2CA71chData.ReliabilityTest == (int)ReliabilityTestState.CHECK_MODULE_STATE)
                {
                    // Second stage: the applet info read here feeds the debug-mode check and the
                    // three flag checks.
                    ret = obsariaA71CHCommands.GetAppletInfoCommand(out appletInfo, _parms.DutId);

                    if (ret != A71chApduErrorCode.ERROR_OK)
                    {
                        goto L_EndA71ChReliabilityTest;
                    }

                    // Debug mode must be off in INIT and on in RESTORE; TEST does not look at it.
                    if (obsariaA71CHHelper.IsDebugModeOn(appletInfo[Convert.ToInt16(A71chAppletInfoPosition.OPERATING_MODE_INDEX)]) && (_parms.JobProcess == (int)JobProcessType.INIT_DEVICE))
                    {
                        Logger.Error(" DUT:{0} - Reliability Test Failure! Debug Mode is ON.", _parms.DutId);
                        ret = A71chApduErrorCode.ERROR_UNEXPECTED_DEBUG_MODE_STATE;
                        goto L_EndA71ChReliabilityTest;
                    }

                    if (!obsariaA71CHHelper.IsDebugModeOn(appletInfo[Convert.ToInt16(A71chAppletInfoPosition.OPERATING_MODE_INDEX)]) && (_parms.JobProcess == (int)JobProcessType.RESTORE_DEVICE))
                    {
                        Logger.Error(" DUT:{0} - Reliability Test Failure! Debug Mode is OFF.", _parms.DutId);
                        ret = A71chApduErrorCode.ERROR_UNEXPECTED_DEBUG_MODE_STATE;
                        goto L_EndA71ChReliabilityTest;
                    }

                    // This is done in several steps to simplify branch outcome for pipeline tests.
                    bool isModuleLocked = obsariaA71CHHelper.IsModuleLocked(appletInfo[Convert.ToInt16(A71chAppletInfoPosition.LOCK_STATE_INDEX)]);
                    // Both this flag and the injection-lock flag come from the same
                    // injection-state byte of the applet info.
                    bool scpChannelKeysSet = obsariaA71CHHelper.IsScpChannelKeysSet(appletInfo[Convert.ToInt16(A71chAppletInfoPosition.INJECTION_STATE_INDEX)]);
                    bool injectionLocked = obsariaA71CHHelper.IsInjectionOfPlainCredentialLocked(appletInfo[Convert.ToInt16(A71chAppletInfoPosition.INJECTION_STATE_INDEX)]);

                    if (_parms.JobProcess == (int)JobProcessType.RESTORE_DEVICE)
                    {
                        // RESTORE expects all three flags to be false; using | instead of ||
                        // changes nothing here, because all three values are already computed.
                        if ((isModuleLocked | scpChannelKeysSet) || injectionLocked)
                        {
                            Logger.Error(" DUT:{0} - Reliability Test Failure! due to one or more of the following:", _parms.DutId);
                            Logger.Error(" DUT:{0} - Reliability Test Failure! IsModuleLocked should be FALSE, and it is: {1} ", _parms.DutId, isModuleLocked.ToString());
                            Logger.Error(" DUT:{0} - Reliability Test Failure! IsScpChannelKeysSet should be FALSE, and it is: {1} ", _parms.DutId, scpChannelKeysSet.ToString());
                            Logger.Error(" DUT:{0} - Reliability Test Failure! IsInjectionOfPlainCredentialLocked should be FALSE, and it is: {1} ", _parms.DutId, injectionLocked.ToString());
                            ret = A71chApduErrorCode.ERROR_UNEXPECTED_APPLETINFO_STATE;
                            goto L_EndA71ChReliabilityTest;
                        }
                    }
                    else // INIT or TEST
                    {
                        // module locked, channel keys not set, plain credential injection not locked.
                        if (!isModuleLocked | scpChannelKeysSet | injectionLocked)
                        {
                            Logger.Error(" DUT:{0} - Reliability Test Failure! due to one or more of the following:", _parms.DutId);
                            Logger.Error(" DUT:{0} - Reliability Test Failure! IsModuleLocked should be TRUE, and it is: {1} ", _parms.DutId, isModuleLocked.ToString());
                            Logger.Error(" DUT:{0} - Reliability Test Failure! IsScpChannelKeysSet should be FALSE, and it is: {1} ", _parms.DutId, scpChannelKeysSet.ToString());
                            Logger.Error(" DUT:{0} - Reliability Test Failure! IsInjectionOfPlainCredentialLocked should be FALSE, and it is: {1} ", _parms.DutId, injectionLocked.ToString());
                            ret = A71chApduErrorCode.ERROR_UNEXPECTED_APPLETINFO_STATE;
                            goto L_EndA71ChReliabilityTest;

                        }
                    }
                    // Saved only after the checks pass; the destination must hold at least
                    // appletInfo.Length bytes.
                    Array.Copy(appletInfo, _i2CA71chData.ObsariaA71ChAppletInfo, appletInfo.Length);

                    // After the last check, ReliabilityTest Should remain in CHECK_MODULE_STATE, hence this is the exit point.
                    if (_parms.JobProcess == (int)JobProcessType.RESTORE_DEVICE)
                    {
                        // ret still holds ERROR_OK from GetAppletInfoCommand here, so the jump
                        // does not throw, and RESTORE skips the config key 0 write below.
                        goto L_EndA71ChReliabilityTest;
                    }

                    // In INIT and TEST, the stored credential byte for config key 0 is set to the
                    // unlocked-and-initialized value instead of what the device reported; the
                    // first stage never compares this entry.
                    _i2CA71chData.ObsariaA71ChCredentialInfo[Convert.ToByte(A71chCredentialStatusMap.CONFIGKEY_0)] = Convert.ToByte(A71chCredentialState.CREDENTIAL_UNLOCKED | A71chCredentialState.CREDENTIAL_INITIALIZED);
                }
                else
                {
                    // Any other state value is skipped, and ret stays unknown, so INIT, RESTORE
                    // or TEST then throws.
                    goto L_EndA71ChReliabilityTest;
                }

                // Reached only by a stage that passed all its checks; the branch for an unknown
                // stage value jumps past it.
                ret = A71chApduErrorCode.ERROR_OK;

            // Every failure path lands here, with ret holding the failing command's code or one of
            // the ERROR_UNEXPECTED_* values.
            L_EndA71ChReliabilityTest:
                if ((ret != A71chApduErrorCode.ERROR_OK) && (_parms.JobProcess == (int)JobProcessType.INIT_DEVICE))
                {
                    // To ensure this sample will not transition directly to the test phase ( in case RestoreDevice is conducteds ),
                    // we put the module in an unusable state.
                    if (obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCode.ERROR_OK)
                            
                    {
                        Logger.Error(" DUT:{0} - Error! Failed to put module in unsuable state after an error has been detected during Reliability Test.", _parms.DutId);
                    }

                    throw new ViperException(ErrorCodes.DeviceThrewError,
                        string.Format("Dut {0}: {1} failed with error code {2} ",
                            _parms.DutId,
                            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                            ret));
                }

                // RESTORE and TEST failures are thrown without changing the module state.
                if ((ret != A71chApduErrorCode.ERROR_OK) &&
                    ((_parms.JobProcess == (int)JobProcessType.RESTORE_DEVICE) || (_parms.JobProcess == (int)JobProcessType.TEST_DEVICE)))
                {
                    throw new ViperException(ErrorCodes.DeviceThrewError, string.Format("Dut {0}: {1} failed with error code {2} ", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, ret));
                }
            }
        }

        /// <summary>
        /// Validate, Test, Put, Get, PutData and GetData are fixed stubs returning false, null or
        /// an empty array.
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
    }


}
