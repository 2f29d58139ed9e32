/*
 * For both provisioning job kinds, and only when GP data freezing is enabled, freezes one range of
 * general-purpose storage and checks that the range reads back as locked. The range comes from
 * ObsariaA71chDataObjectOperation, and each read-back range is recorded in the chunk list of
 * ObsariaA71Data, which may hold at most GP_STORAGE_SIZE entries. Failures follow the pattern of
 * the other steps: PROVISIONING makes the module unusable and throws, while
 * PROVISIONING_AND_PAIRING only throws.
 */
using System;
using System.Collections.ObjectModel;
using AlgoI2CPhy;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System.Reflection;
using DataIO.Viper.DriverBase.Driver;

namespace AlgoObsariaA7
{
    public class ObsariaA71chFreezeGpData: IRun, IOperation
    {
        private readonly ObsariaA71CHApduCommands obsariaA71CHCommands;
        
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private readonly ObsariaA71Data _i2CA71chData;
        private readonly ObsariaA71chSmartCard _obsariaSmartCard;
        /// <summary>
        /// Supplies the freeze switch, the slice offset, the start address and the length of the
        /// range to freeze.
        /// </summary>
        private readonly ObsariaA71chDataObjectOperation _dataObjOperation;


        public ObsariaA71chFreezeGpData(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard, ObsariaA71chDataObjectOperation dataObjOperation)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _dataObjOperation = dataObjOperation;
            obsariaA71CHCommands = new ObsariaA71CHApduCommands(_i2CA71chData, _obsariaSmartCard);
        }

        public void Run()
        {
            if((_parms.JobProcess == (int) ProvisioningLogic.PROVISIONING) || (_parms.JobProcess == (int) ProvisioningLogic.PROVISIONING_AND_PAIRING))
            {
                // With the switch off, the step sends nothing and records no chunk.
                if(_dataObjOperation.EnableGPDataFreeze)
                {
                    A71chApduErrorCode apduErrorCode =  A71chApduErrorCode.ERROR_OK;
                    byte[] arrayGetCredentialInfo;
                    ObsariaA71CHHelper obsariaA71CHHelper = new ObsariaA71CHHelper();

                    // The (ushort) casts keep the low 16 bits in an unchecked context; for
                    // example, a slice offset of 0x20 and a start address of 0xFFF0 give offset
                    // 0x0010, not 0x10010.
                    ushort gpLength = (ushort)_dataObjOperation.gpDataLength;
                    ushort gpOffset = (ushort)(_dataObjOperation.gpDataSliceOffset + _dataObjOperation.StartAddress);

                    apduErrorCode = obsariaA71CHCommands.FreezeGPDataCommand(
                        gpOffset,
                        gpLength,
                        false,
                        _parms.DutId);

                    // A failed freeze skips the read-back and the chunk record, and keeps that
                    // command's error code.
                    if(A71chApduErrorCode.ERROR_OK != apduErrorCode)
                    {
                        ObsariaA71chFreezeGpData.Logger.Error($" DUT{_parms.DutId}: Freezing GP storage chunks failed" +
                            $"");
                    }
                    else
                    {
                        apduErrorCode = obsariaA71CHCommands.GetCredentialInfoCommand(
                                            out arrayGetCredentialInfo,
                                            _parms.DutId);
                        if(A71chApduErrorCode.ERROR_OK != apduErrorCode)
                        {
                            ObsariaA71chFreezeGpData.Logger.Error($" DUT{_parms.DutId}: Verify frozen GP data chunks failed");
                        }
                        else
                        {
                            // A range that the helper does not see as locked sets the validation
                            // error, but the range is still recorded below.
                            if(!obsariaA71CHHelper.IsGpDataLocked(gpOffset, gpLength, arrayGetCredentialInfo))
                            {
                                ObsariaA71chFreezeGpData.Logger.Error($" DUT{_parms.DutId}: Verify frozen GP data chunks failed");
                                apduErrorCode = A71chApduErrorCode.ERROR_GP_FREEZE_VALIDATION_FAILED;
                            }

                            // The chunk list is shared through ObsariaA71Data and is cleared only by
                            // the reset in the enter-programming-mode step. Each run therefore
                            // adds to it.
                            _i2CA71chData.gpStorageChunksOffsetAndLength.Add(
                                   new ObsariaA71Data.ObsariaA71ChGpStorageChunksOffsetAndLength
                                   {
                                       offset=gpOffset,
                                       length=gpLength
                                   });
                            // The list may hold up to GP_STORAGE_SIZE entries; adding one more
                            // throws OverallFailure at once, without the unusable-state step that
                            // the other errors get.
                            if(_i2CA71chData.gpStorageChunksOffsetAndLength.Count >  Convert.ToInt32(A71chGeneralStorage.GP_STORAGE_SIZE))
                            {
                                apduErrorCode = A71chApduErrorCode.ERROR_ARRAY_SIZE;
                                throw new ViperException(ErrorCodes.OverallFailure, 
                                $"   DUT{_parms.DutId}: Freezing GP storage chunks failed with error code {apduErrorCode}, offset {gpOffset.ToString()}, length {gpLength.ToString()}");                                
                            }
                        }

                    }

                  // Runs for any non-OK code that reaches here, whether it came from the freeze,
                  // the read-back or the validation.
                  if((apduErrorCode != A71chApduErrorCode.ERROR_OK) && (_parms.JobProcess == (int) ProvisioningLogic.PROVISIONING)) 
                   {
                    if(obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCode.ERROR_OK)
                        ObsariaA71chFreezeGpData.Logger.Error($" DUT:{_parms.DutId} - Error! Failed to put module in unsuable state after an error has been detected during provisioning.");

                    throw new ViperException(ErrorCodes.OverallFailure, $"Dut {_parms.DutId}: {MethodBase.GetCurrentMethod().DeclaringType.Name} failed with error code {apduErrorCode} ");
                   }

                   if((apduErrorCode != A71chApduErrorCode.ERROR_OK) && (_parms.JobProcess == (int) ProvisioningLogic.PROVISIONING_AND_PAIRING))
                   {
                       throw new ViperException(ErrorCodes.OverallFailure, $"Dut {_parms.DutId}: {MethodBase.GetCurrentMethod().DeclaringType.Name} failed with error code {apduErrorCode} ");
                   }
                }
            }
        }

        public bool Optional => true;
        /// <summary>
        /// Set to true in the constructor; unlike the getter in the debug-mode steps, this property
        /// keeps any value assigned to it.
        /// </summary>
        public bool Enabled { get; set; }
        public string Name => "OBSARIA A71CH Freeze Security Objects";
        public bool ModifiesDevice => true;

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

        /// <summary>
        /// Fills eight bytes from the cryptographic random provider and reads them as an Int64 in
        /// the machine's byte order, so any value, negative ones included, can be returned.
        /// </summary>
        private static Int64 NextInt64()
        {
            var mBuffer = new byte[8];
            var rand = new System.Security.Cryptography.RNGCryptoServiceProvider();
            rand.GetBytes(mBuffer);
            return BitConverter.ToInt64(mBuffer, 0);
        }
    }
}
