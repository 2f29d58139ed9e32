using System;
using System.Collections.ObjectModel;
using System.Reflection;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using ViperException = ViperExceptions.ViperException;

namespace AlgoObsariaA7
{
    /// <summary>
    /// This class implements the OBSARIA A71CH Reliability Test.
    /// 
    /// The job of this class is to verify that the A71CH is configured how we expect it to be.
    /// This involves checking the submodule credentials, verifying that the injection of plain credentials
    /// is locked correctly, verifying that debug mode is turned off and -optionally- that the module is locked.
    /// Early in the manufacturing process, when other stages haven't been completed yet, this test will fail.
    /// Nevertheless it should be performed, for we have decide to perform this test on an empty module.
    /// </summary>
    public class ObsariaA71chReliabilityTestP2 : IRun, IOperation
    {
        private ObsariaA71CHApduCommandsP2 _obsariaA71CHCommands;
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA71DataP2 _i2CA71chData;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        private ObsariaA71CHHelperP2 _obsariaA71chHelper;
        
        /// <summary>
        /// Constructor for OBSARIA A71CH Reliability Test class.
        /// </summary>
        /// <param name="api">Currently I2Cphy api object</param>
        /// <param name="parameters">Current Parameter class for writing out debugging information</param>
        /// <param name="i2CA71chData">Current OBSARIA i2CA71chData object</param>
        /// <param name="obsariaSmartCard">Current OBSARIA SmartCard Driver object.</param>
        /// <param name="obsariaA71chCommand">Current OBSARIA A71CH APDU Driver object.</param>
        /// <param name="obsariaA71chHelper">Current OBSARIA A71CH helper library used.</param>
        public ObsariaA71chReliabilityTestP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 obsariaA71chCommand
                                       , ObsariaA71CHHelperP2 obsariaA71chHelper)
        {
            _i2CA71chData = i2CA71chData;
            _parms = parameters;
            _api = api;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71CHCommands = obsariaA71chCommand;
            _obsariaA71chHelper = obsariaA71chHelper;
        }

        /// <summary>
        /// Method that perform the OBSARIA A71CH reliability test.
        /// Looks at the current job process in the _parms variable.
        /// Currently supported process are (C# Viper Algoritim came from - 1.8.0.245):
        /// 2 = Final Job Process for Secure Consumer Chip (Binned/Injected into Consumer Accessories)
        /// 3 = Service Job Process
        /// 0 = None/Pass-Through/Engineering Debug automatically uses option 0
        /// </summary>
        public void Run()
        {
            // Any other job process skips every step without throwing.
            if ((_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.FINAL_JOB_PROCESS)
                || (_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.SERVICE_JOB_PROCESS)
                || (_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.NO_JOB_PROCESS)
               )
            {
                var error = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                //first get the list of credentials:
                byte[] getCredentialInfoResult;
                byte[] getAppletInfoResult;

                // This is a two-pass step: the first pass checks credentials and moves to
                // GET_APPLET_INFO, and the next Run performs the applet checks.
                if (_i2CA71chData.ReliabilityTest == (int)ObsariaA71ReliabilityTestProcessStepsP2.GET_CREDENTIAL_INFO)
                {
                    // The Service job process skips the credential comparison and only advances
                    // the step.
                    if ((_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.FINAL_JOB_PROCESS)
                        || (_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.NO_JOB_PROCESS)
                    )
                    {
                        byte[] expectedCredentialInfo; // This will be updated by the call to InitializeExpectedCredentialInfoMap().
                        _obsariaA71chHelper.InitializeExpectedCredentialInfoMap(
                                out expectedCredentialInfo, _i2CA71chData.gpStorageChunksOffsetAndLength,
                                _i2CA71chData.ObsariaA71ChProductProperties,
                                _parms.DutId, _parms.JobProcess, _i2CA71chData.Features.Tls, _i2CA71chData.Features.SharedSecretSlots);

                        error = _obsariaA71CHCommands.GetCredentialInfoCommand(
                           out getCredentialInfoResult,
                           _parms.DutId);

                        if (error != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            goto outch;
                        }

                        // Every byte the chip returns is compared by index against the expected
                        // map, so the map must be at least as long as the reply. The byte counter
                        // limits the reply to 255 entries.
                        for (byte cnt = 0; cnt < getCredentialInfoResult.Length; cnt++)
                        {
                            #region error checks

                            // The first mismatch stops the loop, so only one object is reported
                            // per run.
                            if (getCredentialInfoResult[cnt] != expectedCredentialInfo[cnt])
                            {
                                //expected state and actual state are different:
                                byte currentState = Convert.ToByte(getCredentialInfoResult[cnt] & 0x0F);
                                // The initialization state is the high nibble, kept unshifted, and
                                // is cast to the same state enum as the low-nibble lock state.
                                byte initState = Convert.ToByte(getCredentialInfoResult[cnt] & 0xF0);

                                Logger.Error(
                                    " DUT:{0} - index={1} Reliability Test Failure! Security Object {2} Lock Status: {3} ",
                                    _parms.DutId, cnt, (A71chCredentialStatusMapP2)cnt, (A71chCredentialStateP2)currentState);
                                Logger.Error(
                                    " DUT:{0} - index={1} Reliability Test Failure! Security Object {2} Initialization Status: {3} ",
                                    _parms.DutId, cnt, (A71chCredentialStatusMapP2)cnt, (A71chCredentialStateP2)initState);
                                 
                                error = A71chApduErrorCodeP2.ERROR_UNEXPECTED_SECURITY_OBJECT_STATE;
                                goto outch;
                            }

                            #endregion
                        }

                        // The reply is stored only after every byte has matched the expected map.
                        Array.Copy(getCredentialInfoResult, _i2CA71chData.ObsariaA71ChCredentialInfo, getCredentialInfoResult.Length);
                    }

                    // Reached both on success and for the Service job process; any failure jumps
                    // past this, so the step stays at GET_CREDENTIAL_INFO.
                    _i2CA71chData.ReliabilityTest = (int)ObsariaA71ReliabilityTestProcessStepsP2.GET_APPLET_INFO;
                }
                else if (_i2CA71chData.ReliabilityTest == (int)ObsariaA71ReliabilityTestProcessStepsP2.GET_APPLET_INFO)
                {
                    //at this point we've seen a reset. Send a select and then forgo the soft-reset which, would also
                    //have the effectd of resetting the injection lock.
                    byte[] selectRx;
                    // A Select is sent instead of a soft reset, because a soft reset would also
                    // clear the injection lock this step checks.
                    error = _obsariaA71CHCommands.SelectCommand(out selectRx, _parms.DutId);

                    if (error != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        Logger.Error(" DUT:{0} - Error! Failed sending Select Command in order to generate soft-reset.", _parms.DutId);
                        goto outch;
                    }

                    error = _obsariaA71CHCommands.GetAppletInfoCommand(out getAppletInfoResult, _parms.DutId);

                    if (error != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        goto outch;
                    }

                    //It is cleared at power-on reset but kept across soft-reset
                    //It is set from pre-personnalization state to 0x01 / 0x02 while loading plain injected credentials
                    //It is set to 0x03 and hereafter after having loaded plan credentials. For now injection only

                    byte expectedScpState   = Convert.ToByte(A71chScpChannelStateP2.NOT_REQUIRED);

                    // ActivateScp only counts when ProvisionScpKeys is set; MANDATORY overrides
                    // KEYS_SET.
                    if ((_i2CA71chData.Features.ProvisionScpKeys))
                    {
                        expectedScpState = Convert.ToByte(A71chScpChannelStateP2.KEYS_SET);

                        if ((_i2CA71chData.Features.ActivateScp))
                        {
                            expectedScpState = Convert.ToByte(A71chScpChannelStateP2.MANDATORY);
                        }
                    }

                    bool expectedPlainCredentialInjection = true;

                    // For Engineering debug use not required
                    if (_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.NO_JOB_PROCESS)
                    {
                        // Engineering debug expects the opposite of production: no SCP, injection
                        // not locked, debug mode on and the module unlocked.
                        expectedScpState    = Convert.ToByte(A71chScpChannelStateP2.NOT_REQUIRED);
                        expectedPlainCredentialInjection = false;
                    }

                    //1) verify injection of plain credentials is locked:
                    var isInjectionOfPlainCredentialLocked =
                        _obsariaA71chHelper.IsInjectionOfPlainCredentialLocked(getAppletInfoResult[3]); 

                    // Byte [3] of the applet info holds both the injection lock and, further down,
                    // the SCP channel state.
                    if (expectedPlainCredentialInjection != isInjectionOfPlainCredentialLocked)
                    {
                        Logger.Error(" DUT:{0} - Reliability Test Failure! Wrong injection lock state: should be {1} but it is {2}", _parms.DutId, expectedPlainCredentialInjection, isInjectionOfPlainCredentialLocked);
                        error = A71chApduErrorCodeP2.ERROR_UNEXPECTED_INJECTIONLOCK_STATE;
                        goto outch;
                    }

                    //2) Verify that module debug mode is OFF:
                    if (_obsariaA71chHelper.IsDebugModeOn(getAppletInfoResult[1]))
                    {
                        // With debug mode on, only the Final job process fails; the Service job
                        // process accepts either state.
                        if (_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.FINAL_JOB_PROCESS)
                        {
                            Logger.Error(" DUT:{0} - Reliability Test Failure! Debug Mode is ON.", _parms.DutId);
                            error = A71chApduErrorCodeP2.ERROR_UNEXPECTED_DEBUG_MODE_STATE;
                            goto outch;
                        }
                    }
                    else
                    {
                        if (_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.NO_JOB_PROCESS)
                        {
                            Logger.Error(" DUT:{0} - Reliability Test Failure! Debug Mode is OFF.", _parms.DutId);
                            error = A71chApduErrorCodeP2.ERROR_UNEXPECTED_DEBUG_MODE_STATE;
                            goto outch;
                        }
                    }

                    //3) Verify that module is locked
                    if (_i2CA71chData.Features.LockModule && _parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.FINAL_JOB_PROCESS)
                    {
                        if (!_obsariaA71chHelper.IsModuleLocked(getAppletInfoResult[2]))
                        {
                            Logger.Error(" DUT:{0} - Reliability Test Failure! Module is not locked.", _parms.DutId);
                            error = A71chApduErrorCodeP2.ERROR_UNEXPECTED_MODULE_STATE;
                            goto outch;
                        }
                    }

                    if (_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.NO_JOB_PROCESS && 
                        _obsariaA71chHelper.IsModuleLocked(getAppletInfoResult[2]))
                    {
                        Logger.Error(" DUT:{0} - Reliability Test Failure! Module is locked.", _parms.DutId);
                        error = A71chApduErrorCodeP2.ERROR_UNEXPECTED_MODULE_STATE;
                        goto outch;
                    }

                    //4) Verify SCP state:
                    byte scpState = _obsariaA71chHelper.GetScpChannelState(getAppletInfoResult[3]);

                    if (expectedScpState != scpState)
                    {
                        Logger.Error(" DUT:{0} - Reliability Test Failure! Wrong SCP channel state: should be {1} but it is {2} ", _parms.DutId, expectedScpState, scpState);
                        error = A71chApduErrorCodeP2.ERROR_UNEXPECTED_SCPCHANNEL_STATE;
                        goto outch;
                    }
                    else if( (scpState != Convert.ToByte(A71chScpChannelStateP2.NOT_REQUIRED)) && (_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.FINAL_JOB_PROCESS))
                    {
                        // In the Final job process an active SCP state overwrites byte 0 of the
                        // stored credential info.
                        _i2CA71chData.ObsariaA71ChCredentialInfo[0] = scpState;
                    }

                    Array.Copy(getAppletInfoResult, _i2CA71chData.ObsariaA71ChAppletInfo, getAppletInfoResult.Length);
                }
                else
                {
                    // An unknown step value skips the success assignment, so error stays
                    // ERROR_UNKNOWN and the Final or None job process throws below.
                    goto outch;
                }

                // Reached only when every check in the current step passed.
                error = A71chApduErrorCodeP2.ERROR_OK;

                outch:
                if ((error != A71chApduErrorCodeP2.ERROR_OK) && (_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.FINAL_JOB_PROCESS))
                {
                    // In the Final job process a failure first tries to make the module unusable.
                    // The exception is thrown even if that attempt fails.
                    if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        Logger.Error(" DUT{0}: - Error! Failed to put module in unsuable state after an error" +
                                     " has been detected during Reliability Test.", _parms.DutId);
                    }

                    throw new ViperException(ErrorCodes.InvalidData, string.Format("DUT{0}: Reliability Test failed with error code {1}", _parms.DutId, error));
                }

                // The None job process throws without making the module unusable, and the Service
                // job process never throws here, so its failures are dropped.
                if ((error != A71chApduErrorCodeP2.ERROR_OK) && (_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.NO_JOB_PROCESS))
                {
                    throw new ViperException(ErrorCodes.InvalidData, string.Format("DUT{0}: Reliability Test failed with error code {1}", _parms.DutId, error));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this operation is optional.
        /// This operation is never an optional operation in the process for the A71ch Sample Code, so it will always return false.
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this operation is enabled.
        /// This operation is always enabled for the A71CH Sample Code, so it will always return true.
        /// Setting it does not do anything.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
            // Setters are ignored, so the constructor's Enabled = true has no effect.
            set { }
        }

        /// <summary>
        /// Gets the display name of this operation.
        /// Whenever this operation is listed in the operations bubble in the ULTImate UI It will display the name OBSARIA A71CH Reliability Test.
        /// </summary>
        public string Name
        {
            get { return "OBSARIA A71CH Reliability Test"; }
        }

        /// <summary>
        /// Gets a value indicating whether this operation modifies the DUT.
        /// It will always return false.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Validates this operation.  This method is not implemented and returns false.
        /// </summary>
        /// <param name="errors">Collection of all from previously encountered errors.</param>
        /// <returns>Always false since method not implemented</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Test this operation.  This method is not implemented and returns false.
        /// <param name="errors">Collection of all from previously encountered errors.</param>
        /// <returns>Always false since method not implemented</returns>
        /// </summary>
        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Put.  This drive specific method is not implemented and returns null
        /// </summary>
        /// <param name="cmd">Command from calling function</param>
        /// <returns>Null pointer since this is not implemented for this driver</returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Get.  This drive specific method is not implemented and returns null
        /// </summary>
        /// <param name="msg">Message of command</param>
        /// <returns>Null pointer since this is not implemented for this driver</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Method allow directly puting data on drivers.  This method is not implemented and returns an empty byte array.
        /// </summary>
        /// <param name="data">Data to put on driver</param>
        /// <returns>Empty byte array since not implemented in driver</returns>
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// Method allow getting directly puting data on drivers.  This method is not implemented and returns an empty byte array.
        /// </summary>
        /// <param name="data">Data to get on driver</param>
        /// <returns>Empty byte array since not implemented in driver</returns>
        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// Gets a flag indicating if driver runs in Serial
        /// Since ULTImate AlgoI2C Phy is not thread safe all drivers using ULTImate AlgoI2C Phy must be 
        /// run in Serial.  This always returns true for this drivers.
        /// </summary>
        public bool RunSerial { get { return true; } }

        /// <summary>
        /// The static logging object.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
