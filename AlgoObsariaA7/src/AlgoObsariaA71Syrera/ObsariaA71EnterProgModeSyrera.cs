/*
 * Brings an A71CH module on the I2C bus into a checked state as one driver step whose work is all
 * in Run. Run resets the shared per-DUT data and restarts communication with the module. It then
 * selects the applet, reads the unique id and the applet info, and releases the transport lock
 * when the job type and lock state call for it. It then checks lock, key pair, SCP, injection, ROM
 * size and debug-mode state against the job type, and read jobs and keypair provisioning jobs then
 * erase the module. Start-up failures throw at once, while later failures are held in one return
 * code that decides at the end whether Run throws; provisioning jobs first put the module into an
 * unusable state.
 */
using System;
using System.Reflection;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoObsariaA7;
using AlgoI2CPhy;
using ViperExceptions;

namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// Driver step for one device under test. The framework calls Run, and the other members return
    /// fixed flags or stub out the put/get interface.
    /// </summary>
    public class ObsariaA71EnterProgModeSyrera : IRun, IOperation
    {
        /// <summary>
        /// Shared by all instances and used for the Info and Error messages; entry, leave and
        /// key-length traces go through the helper's debug writer instead.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Issues every device command in Run after start-up, including unlock, erase and the
        /// unusable-state command.
        /// </summary>
        private ObsariaA71CHApduCommandsP2 _obsariaA71ChCommands;
        /// <summary>
        /// Supplies DutId, which appears in every message, and JobProcess, which selects the
        /// unlock, check, erase and throw paths that Run takes.
        /// </summary>
        private A7000Parameters _parms;
        /// <summary>
        /// Passed only to StartCommunicationWithDevice; later commands go through the commands
        /// object with just the DUT id.
        /// </summary>
        private IAlgoI2CApi _api;

        /// <summary>
        /// Per-DUT data that Run resets and then fills with the unique id and transport key. Its
        /// PtrSyrera part supplies the stored lock flag and key, and Features carries that lock
        /// flag and the keypair-provisioning setting.
        /// </summary>
        private ObsariaA71DataSyrera _i2CA71Data;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;

        public ObsariaA71EnterProgModeSyrera(IAlgoI2CApi api,
                                  A7000Parameters parameters,
                                  ObsariaA71DataSyrera i2CA71Data,
                                  ObsariaA71chSmartCardP2 obsariaSmartCard,
                                  ObsariaA71CHApduCommandsP2 commands)
        {
            // The constructor only stores its arguments; no device I/O happens until Run.
            _i2CA71Data = i2CA71Data;
            _parms = parameters;
            _api = api;
            Enabled = true;

            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71ChCommands = commands;
        }

        //#################################################################################
        #region IRun Members
        /// <summary>
        /// If this flag is set to true, the driver may be omitted
        /// </summary>
        public bool Optional
        {
            // Returns false, so the step is never marked as one that may be omitted.
            get { return false; }
        }

        /// <summary>
        /// Flags the driver as enabled. IAllows the framework to determine
        /// whether or not the driver should be run. 
        /// </summary>
        public bool Enabled
        {
            // The getter always returns true and the setter discards its value, so the step always
            // reports as enabled.
            get { return true; }
            set { }
        }
        #endregion  
      
        //#################################################################################
        #region IOperation Members
        /// <summary>
        /// Gets the name of the driver.
        /// </summary>
        public string Name
        {
            // Fixed display name; Run's traces and errors use the class name from reflection
            // instead.
            get { return "OBSARIA A71CH Enter Programming Mode"; }
        }

        /// <summary>
        /// Flags the drivers as having no impact on the state of the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Executes the driver.
        /// </summary>
        public void Run()
        {                        
             // The matching leave trace is written only on the normal exit and just before the
             // provisioning throw at the end. Every other throw leaves without it.
             ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Entering {1}.",
                            _parms.DutId,
                            MethodBase.GetCurrentMethod().DeclaringType.Name);

            // Cleared first so that no id, key or flag from an earlier run carries into this one.
            _i2CA71Data.Reset();

            // This lock flag comes from the stored parametric data, not from the device. The
            // device's own lock bit is read later from the applet info, and the two flags drive
            // different unlock paths.
            _i2CA71Data.Features.IsModuleLockedWithTranspKey = _i2CA71Data.PtrSyrera.IsModuleLocked;
            // Copies the whole stored key when the stored data reports a lock. Buffer.BlockCopy
            // throws if the destination is shorter than the source.
            if (_i2CA71Data.Features.IsModuleLockedWithTranspKey)
            {
                //transport key is stored in the parametric data structure.
                Buffer.BlockCopy(_i2CA71Data.PtrSyrera.TransportKey, 
                                 0, _i2CA71Data.ObsariaA71ChTransportKey, 
                                 0, 
                                 _i2CA71Data.PtrSyrera.TransportKey.Length);
            }
            
            //--------------------------------------------------------------
            A71chApduErrorCodeP2 obsariaRet = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            // Decodes the status bits of the applet info and Select response bytes used below.
            ObsariaA71CHHelperP2 obsariaHelper = new ObsariaA71CHHelperP2();

            //SOFT RESET
            I2CApiResponseFifo lastError;
            // Soft reset and parameter exchange. lastError holds the raw response of the failing
            // step, and its first two bytes go into the messages below.
            obsariaRet = _obsariaA71ChCommands.StartCommunicationWithDevice(_api, out lastError);

            // Each start-up failure throws DeviceComm at once. The final handling at the end of
            // Run, including the unusable-state step for provisioning, is never reached on these
            // paths.
            if (obsariaRet == A71chApduErrorCodeP2.ERROR_DEVICE_WRONG_SOFT_RESET)
            {
                throw new ViperException(ErrorCodes.DeviceComm,
                                         string.Format(" DUT{0}: Soft Reset Failed: Size:{1:X2} - PCB:{2:X2}.",
                                         _parms.DutId,
                                         lastError.ResponseData[0],
                                         lastError.ResponseData[1]));
            }
            else if (obsariaRet == A71chApduErrorCodeP2.ERROR_DEVICE_SOFT_RESET)
            {
                throw new ViperException(ErrorCodes.DeviceComm,
                                         string.Format(" DUT{0}: Read Answer to Reset: Failed = {1}.",
                                         _parms.DutId,
                                         lastError.Fail));
            }
            else if (obsariaRet == A71chApduErrorCodeP2.ERROR_DEVICE_PARAM_EXCHANGE)
            {
                throw new ViperException(ErrorCodes.DeviceComm,
                                         string.Format(" DUT{0}: Parameter Exchange command failed due to Fail response.",
                                         _parms.DutId));
            }
            else if (obsariaRet == A71chApduErrorCodeP2.ERROR_DEVICE_WRONG_PARAM)
            {
                throw new ViperException(ErrorCodes.DeviceComm,
                                         string.Format(" DUT{0}: Parameter Exchange command failed due to wrong response {1:X2}-{2:X2}.",
                                         _parms.DutId,
                                         lastError.ResponseData[0],
                                         lastError.ResponseData[1]));
            }
            else if (obsariaRet != A71chApduErrorCodeP2.ERROR_OK)
            {
                // Any other non-OK start-up code is reported by its enum name.
                throw new ViperException(ErrorCodes.DeviceComm,
                                          string.Format(" DUT{0}: Unknown error: {1}. Cannot start communication with A71CH module.",
                                          _parms.DutId,
                                          obsariaRet));
            }

            byte[] obsariaResponse;
            // obsariaResponse is kept for much later use. Byte 0 is logged as the major version,
            // and byte 1 carries the debug bit and, in its high nibble, the minor version.
            obsariaRet = _obsariaA71ChCommands.SelectCommand(
                                                    out obsariaResponse,
                                                    _parms.DutId
                                                    );
            // A failed Select is only logged here. Every later command and check is skipped, and
            // obsariaRet keeps the Select error, so the final error handling below decides whether
            // this run throws.
            if (obsariaRet != A71chApduErrorCodeP2.ERROR_OK)
            {
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Error! Failed sending Select Command.",
                              _parms.DutId);
            }
            else
            {                               
                byte[] obsariaUniqueId;
                obsariaRet = _obsariaA71ChCommands.GetUniqueIdCommand(
                    out obsariaUniqueId,
                    _parms.DutId
                );
                // If reading the id fails, its code stays in obsariaRet and all later steps are
                // skipped, the same as for a failed Select.
                if (obsariaRet == A71chApduErrorCodeP2.ERROR_OK)
                {
                    // Copies exactly 18 bytes; Array.Copy throws if either the returned id or the
                    // stored buffer is shorter than that.
                    Array.Copy(obsariaUniqueId, _i2CA71Data.ObsariaA71ChUniqueId, 18);

                    // When the stored data reported no lock, the key was not copied above, so it
                    // is copied here; an unlock job copies it again in any case. Either way, the
                    // first 16 stored key bytes are in place before any unlock attempt.
                    if (_parms.JobProcess == Defines.FTPM_JOB_PROCESS_MODULE_UNLOCK ||
                        !_i2CA71Data.Features.IsModuleLockedWithTranspKey)
                    {
                        Array.Copy(_i2CA71Data.PtrSyrera.TransportKey,
                                   _i2CA71Data.ObsariaA71ChTransportKey,
                                   16);
                    }

                    byte[] obsariaAppletInfo;
                    // First applet info read, taken before any unlock.
                    obsariaRet = _obsariaA71ChCommands.GetAppletInfoCommand(out obsariaAppletInfo, _parms.DutId);
                    if (obsariaRet == A71chApduErrorCodeP2.ERROR_OK)
                    {
                        // This first result only changes the log line and decides whether an
                        // unlock job attempts the unlock.
                        bool A71ModuleIsLocked = obsariaHelper.IsModuleLocked(obsariaAppletInfo[2]);
                        if (A71ModuleIsLocked)
                        {
                            Logger.Info(" DUT{0}: EnterProgMode - The Device is Locked.", _parms.DutId);
                        }
                        else
                        {
                            Logger.Info(" DUT{0}: EnterProgMode - The Device is NOT Locked.", _parms.DutId);
                        }

                        //Need to exit "Locked" and enter the "Locked-and-Transported" states
                        if (_parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_PROVISION &&
                            _i2CA71Data.Features.IsModuleLockedWithTranspKey 
                            ||
                            _parms.JobProcess == Defines.FTPM_JOB_PROCESS_MODULE_UNLOCK &&
                            A71ModuleIsLocked) 
                        {                            
                            // Reached when a provisioning job has the stored lock flag set, or
                            // when an unlock job finds the device itself locked. Because && binds
                            // tighter than ||, each job type is paired with its own lock source.
                            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Length of Transport Key {1}.",
                                           _parms.DutId, 
                                           _i2CA71Data.ObsariaA71ChTransportKey.Length);

                            // Releases the transport lock with the stored key. A failure throws
                            // DeviceFailure at once, so on this path a provisioning module is not
                            // put into an unusable state.
                            obsariaRet = _obsariaA71ChCommands.ProcessModuleUnlocking(
                                _parms.DutId,
                                _i2CA71Data.ObsariaA71ChTransportKey
                            );
                            if (obsariaRet != A71chApduErrorCodeP2.ERROR_OK)
                            {
                                throw new ViperException(ErrorCodes.DeviceFailure,
                                                         string.Format("DUT{0}: Failed to release transport lock with error code {1}", 
                                                         _parms.DutId,
                                                         obsariaRet));
                            }                            
                        }
                        
                        // Reads the applet info again so the checks below see the state after any
                        // unlock. Byte 2 gives the lock and restricted-key-pair bits, and byte 3
                        // the SCP and plain-injection bits.
                        obsariaRet = _obsariaA71ChCommands.GetAppletInfoCommand(out obsariaAppletInfo, _parms.DutId);
                        if (obsariaRet == A71chApduErrorCodeP2.ERROR_OK)
                        {
                            // ROM size is big-endian from bytes 4 and 5: 0x10 and 0x00 give 0x1000
                            // = 4096. The shifted byte is at most 0xFF00, so the conversions to
                            // UInt16 cannot overflow.
                            UInt16 nRomSizeMsb = Convert.ToUInt16(obsariaAppletInfo[4] << 8);
                            UInt16 nRomSizeLsb = Convert.ToUInt16(obsariaAppletInfo[5]);
                            UInt16 nRomSize = Convert.ToUInt16(nRomSizeMsb | nRomSizeLsb);
                            // Every status flag is recomputed from this second read.
                            A71ModuleIsLocked = obsariaHelper.IsModuleLocked(obsariaAppletInfo[2]);
                            bool A71ModuleIsRestricted = obsariaHelper.IsRestrictedKeyPair(obsariaAppletInfo[2]);
                            bool A71ModuleIsSCPSet = obsariaHelper.IsScpChannelKeysSet(obsariaAppletInfo[3]);
                            bool A71ModuleIsInjectionLocked = obsariaHelper.IsInjectionOfPlainCredentialLocked(obsariaAppletInfo[3]);
                            bool A71ModuleRomSizeIsOk = obsariaHelper.IsGpStorageRomSize(nRomSize);


                            //Module must not be locked if we are doing a FCT job or if it's a Production route. 
                            if ((_parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_PROVISION || 
                                 _parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_READ ||
                                 _parms.JobProcess == Defines.FTPM_JOB_PROCESS_DECRYPT ||
                                 _parms.JobProcess == Defines.FTPM_JOB_PROCESS_MODULE_UNLOCK)
                                && A71ModuleIsLocked)
                            {
                                // A module that is still locked fails every listed job type,
                                // including unlock. The code is stored, and the remaining checks
                                // and the erase are skipped.
                                Logger.Error(" DUT{0}: Error! Cannot proceed with provisioning:",
                                             _parms.DutId);
                                Logger.Error(" DUT{0}: Error! IsModuleLocked: {1}.", 
                                             _parms.DutId,
                                             A71ModuleIsLocked.ToString());
                                obsariaRet = A71chApduErrorCodeP2.ERROR_MODULE_IS_LOCKED;
                            }
                            else
                            {
                                // The checks below form one chain in which only the first failure
                                // sets its code, in the order restricted key pair, SCP, injection
                                // lock, ROM size. None of them applies to an unlock job or to any
                                // job type not listed.
                                Logger.Info(" DUT{0}: Module's ROM size: {1}.", 
                                            _parms.DutId,
                                            nRomSize.ToString());
                                //Module must not be restricted if we are doing a FCT job.
                                if ((_parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_PROVISION ||
                                     _parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_READ ||
                                     _parms.JobProcess == Defines.FTPM_JOB_PROCESS_DECRYPT) 
                                    && A71ModuleIsRestricted)
                                {
                                    Logger.Error(" DUT{0}: Error! Cannot proceed with provisioning.",
                                                 _parms.DutId);
                                    Logger.Error(" DUT{0}: Error! isRestrictedKeyPair: {1}.", 
                                                 _parms.DutId,
                                                 A71ModuleIsRestricted.ToString());
                                    obsariaRet = A71chApduErrorCodeP2.ERROR_RESTRICTED_KEYPAIR;
                                }//SCP must not be set if we are doing a FCT job or if it's a Production route.  
                                else if ((_parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_PROVISION ||
                                          _parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_READ ||
                                          _parms.JobProcess == Defines.FTPM_JOB_PROCESS_DECRYPT)
                                    && A71ModuleIsSCPSet)
                                {
                                    Logger.Error(" DUT{0}: Error! Cannot proceed with provisioning.",
                                                 _parms.DutId);
                                    Logger.Error(" DUT{0}: Error! IsScpChannelKeysSet: {1}.", 
                                                 _parms.DutId,
                                                 A71ModuleIsSCPSet.ToString());
                                    // An SCP state of 3 is reported as keys already present. Any
                                    // other state with the SCP bit set is reported as SCP being
                                    // mandatory.
                                    if (obsariaHelper.GetScpChannelState(obsariaAppletInfo[3]) == 3)
                                    {
                                         obsariaRet = A71chApduErrorCodeP2.ERROR_SCP_HAS_KEYS;
                                    }
                                    else
                                    { 
                                        obsariaRet = A71chApduErrorCodeP2.ERROR_SCP_IS_MANDATORY;
                                    }
                                }// Injection locked must not be set if we are doing FCT or if it's a Production route.  
                                else if ((_parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_PROVISION ||
                                          _parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_READ ||
                                          _parms.JobProcess == Defines.FTPM_JOB_PROCESS_DECRYPT) 
                                    && A71ModuleIsInjectionLocked)
                                {
                                    Logger.Error(" DUT{0}: Error! Cannot proceed with provisioning.",
                                                 _parms.DutId);
                                    Logger.Error(" DUT{0}: Error! IsInjectionOfPlainCredentialLocked: {1}.", 
                                                 _parms.DutId,
                                                 A71ModuleIsInjectionLocked.ToString());
                                    obsariaRet = A71chApduErrorCodeP2.ERROR_UNEXPECTED_INJECTIONLOCK_STATE;
                                }
                                else if ((_parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_PROVISION ||
                                          _parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_READ  ||
                                          _parms.JobProcess == Defines.FTPM_JOB_PROCESS_DECRYPT  )
                                    && !A71ModuleRomSizeIsOk)
                                {
                                    Logger.Error(" DUT{0}: Error! Cannot proceed with provisioning.",
                                                 _parms.DutId);
                                    Logger.Error(" DUT{0}: Error! IsGpStorageRomSize: {1}.", 
                                                 _parms.DutId,
                                                 A71ModuleRomSizeIsOk.ToString());
                                    obsariaRet = A71chApduErrorCodeP2.ERROR_UNEXPECTED_ROM_SIZE;
                                }
                                else
                                {
                                    // Debug mode comes from the Select response byte, not from the
                                    // applet info.
                                    bool A71ModuleIsDebugMode = obsariaHelper.IsDebugModeOn(obsariaResponse[1]);
                                    // True when the stored features do not ask for keypair 1 and
                                    // the device certificate.
                                    bool gbDoesNotNeedDebuggingMode = !_i2CA71Data.Features.ProvisionKeypair1AndDevcert;

                                    // Parsed as (provisioning, no keypair needed and debug on) or
                                    // (keypair needed and debug off). The second clause has no
                                    // job-type test, so with ProvisionKeypair1AndDevcert set, any
                                    // job that gets here fails when debug mode is off. Without
                                    // that setting, only a provisioning job fails, and only when
                                    // debug mode is on.
                                    if(_parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_PROVISION  && 
                                       gbDoesNotNeedDebuggingMode &&
                                       A71ModuleIsDebugMode ||
                                       (!gbDoesNotNeedDebuggingMode &&
                                        !A71ModuleIsDebugMode)
                                       
                                        )
                                    {
                                        string szDebugModeOnOff = A71ModuleIsDebugMode ? "ON" : "OFF";
                                        Logger.Error(" DUT{0}: Error! Debug Mode is {1}! Cannot proceed with provisioning.",
                                                     _parms.DutId, 
                                                     szDebugModeOnOff);
                                        obsariaRet = A71chApduErrorCodeP2.ERROR_UNEXPECTED_DEBUG_MODE_STATE;
                                    }
                                    else
                                    {
                                        // The minor version is the high nibble of byte 1: 0x25
                                        // shifted right by 4 gives 2.
                                        Logger.Info(" DUT{0}: Applet Major Version: {1} , Applet Minor Version: {2}.",
                                                    _parms.DutId,
                                                    obsariaResponse[0].ToString(),
                                                    (obsariaResponse[1]>>4).ToString());

                                        // Only a provisioning job that writes keypair 1 and the
                                        // device certificate, or a read job, erases the module. An
                                        // erase failure is logged, and its code is left in obsariaRet
                                        // so the final error handling sees it.
                                        if ((_parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_PROVISION  &&
                                             _i2CA71Data.Features.ProvisionKeypair1AndDevcert) 
                                             ||
                                            _parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_READ)
                                        {
                                            //Module needs to be prepared before provisioning.
                                            obsariaRet = _obsariaA71ChCommands.EraseModuleCommand(_parms.DutId);
                                            if (obsariaRet != A71chApduErrorCodeP2.ERROR_OK)
                                            {
                                                Logger.Error(" DUT{0}: Erase module command failed with error code {1}.",
                                                             _parms.DutId,
                                                             obsariaRet);
                                            }
                                        }                                        
                                    }
                                }
                            }
                        }


                    }
                }
            }

            // Every non-OK code from Select onward ends up here. For provisioning, the module is
            // first put into an unusable state; a failure there is only logged, and the original
            // code is still the one thrown.
            if (obsariaRet != A71chApduErrorCodeP2.ERROR_OK &&
                Defines.FTPM_JOB_PROCESS_FT_PROVISION == _parms.JobProcess)
            {
                if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71ChCommands.PutModuleInUnsableState(_parms.DutId))
                {
                    Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during provisioning.",
                                 _parms.DutId);
                }

                // Written before the throw, since the leave trace at the end of Run is not reached
                // on this path.
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.",
                               _parms.DutId,
                               MethodBase.GetCurrentMethod().DeclaringType.Name);
                throw new ViperException(ErrorCodes.DeviceFailure,
                                         string.Format("DUT{0}: {1} failed with error code {2}.",
                                                       _parms.DutId,
                                                       MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                       obsariaRet));
            }
            else if (obsariaRet != A71chApduErrorCodeP2.ERROR_OK)
            {
                // Read, unlock and decrypt jobs throw the same error without touching the module.
                // For any other job type the code is dropped and Run returns normally.
                if (_parms.JobProcess == Defines.FTPM_JOB_PROCESS_FT_READ ||
                    _parms.JobProcess == Defines.FTPM_JOB_PROCESS_MODULE_UNLOCK ||
                    _parms.JobProcess == Defines.FTPM_JOB_PROCESS_DECRYPT )
                {
                    throw new ViperException(ErrorCodes.DeviceFailure,
                                                string.Format("DUT{0}: {1} failed with error code {2}.",
                                                                _parms.DutId,
                                                                MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                                obsariaRet));
                }

            }

            // Normal exit, reached on success and whenever a non-OK code is dropped for an
            // unlisted job type.
            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.",
                            _parms.DutId,
                            MethodBase.GetCurrentMethod().DeclaringType.Name);

        }

        /// <summary>
        /// Flags the driver as having no validation.
        /// </summary>
        /// <param name="errors">Any validation errors.</param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Always false; errors is not touched.
            return false;
        }

        /// <summary>
        /// Flags the driver as having no automated tests.
        /// </summary>
        /// <param name="errors">Any validation errors.</param>
        /// <returns></returns>
        public bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Also always false, without running anything or adding to errors.
            return false;
        }
        #endregion

        //#################################################################################
        #region IPut/IGet Members
        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            // Put and Get always return null, so callers get no reply string.
            return null;
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

       
        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="data">Data to Send</param>
        /// <returns>An empty array</returns>
        public byte[] PutData(byte[] data)
        {
            // Returns a new empty array on each call, never null; GetData below does the same.
            return new byte[0];
        }
        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="data">address of requeste information</param>
        /// <returns>An empty array</returns>
        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }
        /// <summary>
        /// Flags the driver as running serially.
        /// </summary>
        public bool RunSerial
        {
            // Always true, so the step is flagged to run serially.
            get { return true; }
        }
        #endregion
    }
}
