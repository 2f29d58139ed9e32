/*
 * Opens the session with the module and checks whether it can be provisioned. It sends a byte and
 * a soft reset over the smart-card link, reads the answer to reset and a parameter exchange, and
 * throws CommandNotSupported if any of these replies is wrong. It then resets the ObsariaA71Data,
 * selects the applet, stores the unique ID and reads the applet info. For provisioning jobs it
 * requires an unlocked module, no SCP keys, unlocked plain-credential injection, an accepted ROM
 * size and debug mode on, then erases the module and checks that no security object is locked.
 * Later failures throw OverallFailure for both provisioning job kinds, and PROVISIONING alone
 * first makes the module unusable.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System.Reflection;
using DataIO.Viper.DriverBase.Driver;

namespace AlgoObsariaA7
{
    public class ObsariaA71chEnterProgMode: IRun, IOperation
    {
        /// <summary>
        /// Shares _i2CA71chData with Run, which resets that data before the first command is sent
        /// through this object.
        /// </summary>
        private readonly ObsariaA71CHApduCommands obsariaA71CHCommands;
        
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private readonly ObsariaA71Data _i2CA71chData;
        private readonly ObsariaA71chSmartCard _obsariaSmartCard;

        public ObsariaA71chEnterProgMode(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard)
        {
            _i2CA71chData = i2CA71chData;
            _parms = parameters;
            _api = api;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71CHCommands = new ObsariaA71CHApduCommands(_i2CA71chData, _obsariaSmartCard);
        }

        public bool Optional => false;
        /// <summary>
        /// Reads true whatever is assigned, so the constructor's assignment does not change it.
        /// </summary>
        public bool Enabled { get => true; set { } }
        public string Name => "OBSARIA A71CH Enter Programming Mode";
        public bool ModifiesDevice => false;

        public void Run()
        {
            A71chApduErrorCode apduErrorCode = A71chApduErrorCode.ERROR_UNKNOWN;
            byte[] arrayRemainingBytes;
            byte[] arrayGetUniqueId;
            byte[] arrayGetAppletInfo;
            ushort ProductProp_romSize;
            bool IsModuleLocked;
            bool IsScpChannelKeysSet;
            bool IsInjectionOfPlainCredentialLocked;
            bool IsGpStorageRomSize;
            byte[] arrayGetCredentialInfo;

            ObsariaA71CHHelper obsariaA71CHHelper = new ObsariaA71CHHelper();

            _obsariaSmartCard.ObsariaA71ChSendByte(15, 200);
            
            // The reset reply must start with bytes 1 and 0 and not be marked failed; the first
            // two bytes are read before Fail is tested, so the reply needs at least two bytes.
            I2CApiResponseFifo myresponse = _obsariaSmartCard.SoftReset();
            if(myresponse.ResponseData[0] != 1 || myresponse.ResponseData[1] != 0 || myresponse.Fail == true)
            {
                throw new ViperException(ErrorCodes.CommandNotSupported," Soft Reset Failed: Size:"+ 
                     myresponse.ResponseData[0].ToString("X2") + " - PCB:" 
                    + myresponse.ResponseData[1].ToString("X2") + " ");
            }

             // Reads the answer to reset and logs its length and content before Fail is tested, so
             // a failed read still leaves a log entry.
             myresponse = _api.ReadFifoData(47, UInt16.MaxValue, 200, 0);
             Logger.Info(" #####  Read Answer to Reset() - Length: {0:X2}", myresponse.ResponseData.Length);
             _obsariaSmartCard.WriteBufferToLogFile(" #####  Read Answer to Reset(): ", myresponse.ResponseData);


            // Only replies longer than four bytes are decoded, and their first two bytes are
            // dropped; for example, a 20-byte reply passes bytes 2 to 19 as an 18-byte buffer.
            if(myresponse.ResponseData.Length > 4)
            {
                byte[] TargetAtsBuffer = new byte[myresponse.ResponseData.Length - 2];
                Array.Copy(myresponse.ResponseData, 2, TargetAtsBuffer, 0, myresponse.ResponseData.Length - 2);
                _obsariaSmartCard.ExtractDeviceInfoToLogFile(TargetAtsBuffer);
            }

            if(myresponse.Fail)
            {
               throw new ViperException(ErrorCodes.CommandNotSupported," Read Answer to Reset: Failed = " + myresponse.Fail + " ");
            }

           // The parameter exchange reply must be exactly 0x01 then 0xCC; a failed read throws
           // first, but both bytes are logged before either check.
           myresponse = _api.ReadFifoData(255, 2, 200, 0);
           Logger.Info(" #####  Parameter Exchange(): {0:X2}-{1:X2}", myresponse.ResponseData[0], myresponse.ResponseData[1]);
           if(myresponse.Fail)
           {
               throw new ViperException(ErrorCodes.CommandNotSupported," Parameter Exchange command failed due to Fail response ");
            }
           else if(myresponse.ResponseData[0] != 0x01 || myresponse.ResponseData[1]!= 0xCC)
           {
               throw new ViperException(ErrorCodes.CommandNotSupported," Parameter Exchange command failed due to wrong response " 
               + myresponse.ResponseData[0] + "-" + myresponse.ResponseData[1] + " ");
           }

            // Resets the data at the start of each session, before any applet response is stored
            // into it.
            _i2CA71chData.Reset();

            // Each command runs only if the previous one returned ERROR_OK; the first failure's
            // code is kept and handled after the nested blocks.
            apduErrorCode = obsariaA71CHCommands.SelectCommand(
                out arrayRemainingBytes,
                _parms.DutId);
            if (apduErrorCode == A71chApduErrorCode.ERROR_OK)
            {
                apduErrorCode = obsariaA71CHCommands.GetUniqueIdCommand(
                    out arrayGetUniqueId,
                    _parms.DutId);
                if (apduErrorCode == A71chApduErrorCode.ERROR_OK)
                {
                    // Copies the first 18 bytes of the unique ID into the data object, so both
                    // arrays need at least 18 bytes.
                    Array.Copy(arrayGetUniqueId, _i2CA71chData.ObsariaA71ChUniqueId, 18);
                    apduErrorCode = obsariaA71CHCommands.GetAppletInfoCommand(
                        out arrayGetAppletInfo,
                        _parms.DutId);
                    if (apduErrorCode == A71chApduErrorCode.ERROR_OK)
                    {
                        // The ROM size is built from two applet-info bytes, with GP_STORAGE_SIZE_1 as the
                        // high byte. For example, 0x12 and 0x34 give 0x1234, which is 4660.
                        ushort romSizeHigh = Convert.ToUInt16(arrayGetAppletInfo[(int)A71chAppletInfoIndex.GP_STORAGE_SIZE_1] << 8);
                        // The two bytes are combined with a bitwise OR; the result is at most
                        // 0xFFFF, so the conversion back to ushort cannot overflow.
                        ulong romSizeLow = Convert.ToUInt16(arrayGetAppletInfo[(int)A71chAppletInfoIndex.GP_STORAGE_SIZE_2]);
                        ProductProp_romSize = Convert.ToUInt16(romSizeHigh | romSizeLow);

                        IsModuleLocked = obsariaA71CHHelper.IsModuleLocked(arrayGetAppletInfo[(int)A71chAppletInfoIndex.MODULE_LOCK_STATE]);
                        IsScpChannelKeysSet = obsariaA71CHHelper.IsScpChannelKeysSet(arrayGetAppletInfo[(int)A71chAppletInfoIndex.SCP_AND_INJECTION]);
                        IsInjectionOfPlainCredentialLocked = obsariaA71CHHelper.IsInjectionOfPlainCredentialLocked(arrayGetAppletInfo[(int)A71chAppletInfoIndex.SCP_AND_INJECTION]);
                        IsGpStorageRomSize = obsariaA71CHHelper.IsGpStorageRomSize(ProductProp_romSize);

                        // A locked module stops both provisioning job kinds before anything else
                        // is checked or logged; other job kinds fall through to the else branch,
                        // which only logs the ROM size and versions for them.
                        if (((_parms.JobProcess == (int)ProvisioningLogic.PROVISIONING) || (_parms.JobProcess == (int)ProvisioningLogic.PROVISIONING_AND_PAIRING)) & IsModuleLocked)
                        {
                            ObsariaA71chEnterProgMode.Logger.Error($" DUT:{_parms.DutId} - Error! Cannot proceed with provisioning:");
                            ObsariaA71chEnterProgMode.Logger.Error($" DUT:{_parms.DutId} - Error! IsModuleLocked: {IsModuleLocked.ToString()} ");
                            apduErrorCode = A71chApduErrorCode.ERROR_MODULE_IS_LOCKED;
                        }
                        else
                        {
                            ObsariaA71chEnterProgMode.Logger.Info($" DUT:{_parms.DutId} - Module's ROM size: {ProductProp_romSize.ToString()} ");
                            // Any one of these states fails provisioning, and all four flags are
                            // logged so the cause can be seen.
                            if (((_parms.JobProcess == (int)ProvisioningLogic.PROVISIONING) || (_parms.JobProcess == (int)ProvisioningLogic.PROVISIONING_AND_PAIRING)) &&
                                (IsModuleLocked || IsScpChannelKeysSet || IsInjectionOfPlainCredentialLocked || (IsGpStorageRomSize == false)))
                            {
                                ObsariaA71chEnterProgMode.Logger.Error($" DUT:{_parms.DutId} - Error! Cannot proceed with provisioning:");
                                ObsariaA71chEnterProgMode.Logger.Error($" DUT:{_parms.DutId} - Error! IsModuleLocked: {IsModuleLocked.ToString()} ");
                                ObsariaA71chEnterProgMode.Logger.Error($" DUT:{_parms.DutId} - Error! IsScpChannelKeysSet: {IsScpChannelKeysSet.ToString()} ");
                                ObsariaA71chEnterProgMode.Logger.Error($" DUT:{_parms.DutId} - Error! IsInjectionOfPlainCredentialLocked: {IsInjectionOfPlainCredentialLocked.ToString()} ");
                                ObsariaA71chEnterProgMode.Logger.Error($" DUT:{_parms.DutId} - Error! IsGpStorageRomSize: {IsGpStorageRomSize.ToString()} ");
                                apduErrorCode = A71chApduErrorCode.ERROR_UNEXPECTED_APPLETINFO_STATE;
                            }
                            else if (!obsariaA71CHHelper.IsDebugModeOn(arrayRemainingBytes[(int)A71chRemainingBytesIndex.VERSION_MINOR]) &&
                                ((_parms.JobProcess == (int)ProvisioningLogic.PROVISIONING) || (_parms.JobProcess == (int)ProvisioningLogic.PROVISIONING_AND_PAIRING)))
                            {
                                ObsariaA71chEnterProgMode.Logger.Error($" DUT:{_parms.DutId} - Error! Debug Mode is OFF! Cannot proceed with provisioning.");
                                apduErrorCode = A71chApduErrorCode.ERROR_UNEXPECTED_DEBUG_MODE_STATE;
                            }
                            else
                            {
                                // Logs the high nibble of the minor-version byte as the minor
                                // version; for example, 0x25 is logged as 2.
                                ObsariaA71chEnterProgMode.Logger.Info(
                                    $" DUT:{_parms.DutId} - Applet Major Version: {arrayRemainingBytes[(int)A71chRemainingBytesIndex.VERSION_MAJOR].ToString()} , Applet Minor Version: {((arrayRemainingBytes[(int)A71chRemainingBytesIndex.VERSION_MINOR] >> 4)).ToString()} ");

                                apduErrorCode = A71chApduErrorCode.ERROR_OK;

                                if ((_parms.JobProcess == (int)ProvisioningLogic.PROVISIONING) || (_parms.JobProcess == (int)ProvisioningLogic.PROVISIONING_AND_PAIRING))
                                {
                                    // Only provisioning jobs erase the module, and the credential
                                    // check runs only after a successful erase.
                                    apduErrorCode = obsariaA71CHCommands.EraseModuleCommand(_parms.DutId);
                                    if (apduErrorCode == A71chApduErrorCode.ERROR_OK)
                                    {
                                        apduErrorCode = obsariaA71CHCommands.GetCredentialInfoCommand(
                                            out arrayGetCredentialInfo,
                                            _parms.DutId);
                                        // If the credential read itself fails, its error code is
                                        // kept rather than the locked code, and the helper is not
                                        // called.
                                        if ((apduErrorCode == A71chApduErrorCode.ERROR_OK) && obsariaA71CHHelper.IsCredentialInfoLocked(arrayGetCredentialInfo, _parms.DutId))
                                        {
                                            ObsariaA71chEnterProgMode.Logger.Error($" DUT:{_parms.DutId} - Error! Cannot proceed with provisioning. One of the Security Objects is locked");
                                            apduErrorCode = A71chApduErrorCode.ERROR_SECURITY_OBJECT_IS_LOCKED;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // PROVISIONING failures make the module unusable before throwing;
            // PROVISIONING_AND_PAIRING failures throw without that step; any other job kind
            // returns normally even when a command failed.
            if ((apduErrorCode != A71chApduErrorCode.ERROR_OK) && (_parms.JobProcess == (int)ProvisioningLogic.PROVISIONING))
            {
                if (obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCode.ERROR_OK)
                    ObsariaA71chEnterProgMode.Logger.Error($" DUT:{_parms.DutId} - Error! Failed to put module in unsuable state after an error has been detected during provisioning.");

                throw new ViperException(ErrorCodes.OverallFailure, $"Dut {_parms.DutId}: {MethodBase.GetCurrentMethod().DeclaringType.Name} failed with error code {apduErrorCode} ");
            }

            if ((apduErrorCode != A71chApduErrorCode.ERROR_OK) && (_parms.JobProcess == (int)ProvisioningLogic.PROVISIONING_AND_PAIRING))
            {
                throw new ViperException(ErrorCodes.OverallFailure, $"Dut {_parms.DutId}: {MethodBase.GetCurrentMethod().DeclaringType.Name} failed with error code {apduErrorCode} ");
            }
        }

        /// <summary>
        /// These interface members return fixed values and send nothing to the device.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) { return false; }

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


        public bool RunSerial => true;


    }
}
