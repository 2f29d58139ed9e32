/*
 * Freezes selected general-purpose storage ranges on the device during provisioning jobs. Run
 * parses the EnableGpDataFreeze setting from the data-object operation into one flag per memory
 * range. It then checks that the flag count matches _i2CA71chData.MemoryRangeEntries, that the
 * range count stays within the job's maximum, and that every range is 32-aligned with a nonzero
 * length. After that it sends one freeze command for each flagged range and appends each frozen
 * range to the shared ObsariaA71DataP2. Any failure ends in a ViperException, and in plain
 * Provisioning mode the module is first put into an unusable state.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoI2CPhy;
using AlgoObsariaA7;

namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// The operation keeps the collaborators given to the constructor and does all of its device
    /// work in Run; the other interface members are fixed answers.
    /// </summary>
    public class ObsariaA71FreezeGpData : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private ObsariaA71CHApduCommandsP2 obsariaA71CHCommands;
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Shared per-device data: it supplies MemoryRangeEntries and collects the frozen chunks in
        /// gpStorageChunksOffsetAndLength.
        /// </summary>
        private ObsariaA71DataP2 _i2CA71chData;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;

        /// <summary>
        /// Holds the EnableGpDataFreeze setting string that Run parses.
        /// </summary>
        private readonly ObsariaA71chDataObjectOperationP2 _dataObjOperation;

        public ObsariaA71FreezeGpData(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71chDataObjectOperationP2 dataObjOperation,
            ObsariaA71CHApduCommandsP2 commands)
        {
            this._parms = parameters;
            this._api = api;
            this._i2CA71chData = i2CA71chData;
            this._obsariaSmartCard = obsariaSmartCard;
            this._dataObjOperation = dataObjOperation;
            this.Enabled = true;

            this.obsariaA71CHCommands = commands;
        }

        public void Run()
        {
            // Any other job process leaves Run without any device access or logging.
            if (_parms.JobProcess == (int)A7000Parameters.OperationMode.Provisioning || _parms.JobProcess == (int)A7000Parameters.OperationMode.ProvisioningAdministration)
            {
                // error stays ERROR_OK unless a check or device command fails; each nested step
                // runs only while it is OK, and the two checks at the end act on its final value.
                A71chApduErrorCodeP2 error = A71chApduErrorCodeP2.ERROR_OK;

                // Check EnableGpDataFreeze format
                ObsariaA71CHHelperP2 obsariaA71CHHelper = new ObsariaA71CHHelperP2();
                bool[] enableGpDataFreeze;

                // On success enableGpDataFreeze holds one flag per memory range, where index i
                // decides MemoryRangeEntries[i].
                A71chApduErrorCodeP2 parseResult = obsariaA71CHHelper.ParseEnableGpDataFreezeString(out enableGpDataFreeze, _dataObjOperation.EnableGpDataFreeze);
                if (A71chApduErrorCodeP2.ERROR_OK != parseResult)
                {
                    Logger.Error("DUT{0}: Wrong format of 'Freeze GP storage' settings. Please update DMS job.", _parms.DutId);
                    error = A71chApduErrorCodeP2.ERROR_INVALID_SETTING_FREEZE_GP_STORAGE;
                }
                else
                {
                    // Check if number of 'Static Data' and 'Serialized Data' equal to number of memory ranges from 'Freeze GP storage' setting

                    if (_i2CA71chData.MemoryRangeEntries.Count != enableGpDataFreeze.Length)
                    {
                        // With mismatched counts, such as 3 flags for 4 ranges, some ranges would
                        // have no freeze decision, so the run stops here with an invalid-setting
                        // error.
                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Freeze buff length {1}, MemRangeEntries count {2}.", _parms.DutId, enableGpDataFreeze.Length, _i2CA71chData.MemoryRangeEntries.Count);
                        Logger.Error("DUT{0}: Number of 'Static Data' and 'Serialized Data' not equal to number of memory ranges from 'Freeze GP storage' setting. Please update DMS job.", _parms.DutId);
                        error = A71chApduErrorCodeP2.ERROR_INVALID_SETTING_FREEZE_GP_STORAGE;
                    }
                    else
                    {
                        obsariaA71CHHelper = new ObsariaA71CHHelperP2();

                        // Check number of data objects
                        if (_i2CA71chData.MemoryRangeEntries.Count > ObsariaA71HelperSyrera.GetMaxNumberOfMemoryRanges(_parms.JobProcess))
                        {
                            // The allowed maximum comes from GetMaxNumberOfMemoryRanges and
                            // depends on the job process.
                            error = A71chApduErrorCodeP2.ERROR_MAX_NUMBER_OF_MEMORY_RANGES;
                            Logger.Error("DUT{0}: Exceeded maximum number of 'Static Data' and 'Serialized data'. Please update DMS job.", _parms.DutId);
                        }
                        else
                        {
                            // Check offsets and lengths
                            // Offsets have to be multiples of 32 and lengths different than 0
                            foreach (var m in _i2CA71chData.MemoryRangeEntries)
                            {
                                // Every range is checked here, flagged or not. Offset 64 passes
                                // because 64 % 32 == 0, while offset 40 fails because 40 % 32 ==
                                // 8; the first bad range ends the loop.
                                if ((m.Offset % 32 != 0) || (m.Length == 0))
                                {
                                    Logger.Error("DUT{0}: Memory range offset has to be multiple of 32 and length different than 0.", _parms.DutId);
                                    error = A71chApduErrorCodeP2.ERROR_INVALID_OFFSET_LEN;
                                    break;
                                }
                            }

                            // error is still OK here only if every range passed the alignment and
                            // length check.
                            if (A71chApduErrorCodeP2.ERROR_OK == error)
                            {
                                // Freeze GP storage for data objects
                                for (int i = 0; i < enableGpDataFreeze.Length; i++)
                                {
                                    // A range whose flag is false is neither frozen nor recorded.
                                    if (true == enableGpDataFreeze[i])
                                    {
                                        ushort offset = _i2CA71chData.MemoryRangeEntries[i].Offset;
                                        ushort length = _i2CA71chData.MemoryRangeEntries[i].Length;

                                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Freeze GP at offset {1} with length {2}.", _parms.DutId, offset, length);

                                        // Freeze run time GP data
                                        error = obsariaA71CHCommands.FreezeGPDataCommand(offset, length, _parms.DutId);

                                        // A failed command stops the loop, and ranges frozen
                                        // before it stay frozen and stay recorded.
                                        if (A71chApduErrorCodeP2.ERROR_OK != error)
                                        {
                                            Logger.Error(" DUT{0}: Freezing GP storage chunks failed", _parms.DutId);
                                            break;
                                        }
                                        else
                                        {
                                            // Add chunk offset and lengths to be validated when validating the Select response
                                            _i2CA71chData.gpStorageChunksOffsetAndLength.Add(new ObsariaA71DataP2.ObsariaA71ChGpStorageChunksOffsetAndLength { offset = offset, length = length });
                                        }
                                    } // if (true == EnableGpDataFreeze[i])
                                } // for (int i = 0; i < EnableGpDataFreeze.Length; i++)
                            }
                        } // Check number of data objects

                    } // Check if number of 'Static Data' and 'Serialized Data' equal to number of memory ranges from 'Freeze GP storage' setting
                } // Check EnableGpDataFreeze format

                // In case of error, put module in unsable state.
                if (error != A71chApduErrorCodeP2.ERROR_OK && _parms.JobProcess == (int)A7000Parameters.OperationMode.Provisioning)
                {
                    // Only Provisioning mode disables the module; if disabling fails, that is only
                    // logged and the exception below is still thrown.
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: ERROR - Put Module in Unusable State.", _parms.DutId);
                    if (obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        Logger.Error(" DUT:{0} - Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chFreezeGpDataP2.", _parms.DutId);
                    }
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                    throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FirmwareUpdateFailed, string.Format("DUT{0}: {1} failed with error code {2}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, error));
                }

                // ProvisioningAdministration raises the same exception but leaves the module
                // usable.
                if (error != A71chApduErrorCodeP2.ERROR_OK && _parms.JobProcess == (int)A7000Parameters.OperationMode.ProvisioningAdministration)
                {
                    throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FirmwareUpdateFailed, string.Format("DUT{0}: {1} failed with error code {2}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, error));
                }

                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
            } // Provisioning
        } // Run

        /// <summary>
        /// Always false, so the operation is never marked optional.
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled { get; set; }

        public string Name
        {
            get { return "OBSARIA A71CH Freeze GP Data"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Adds nothing to errors and returns false, meaning no validation error; this operation
        /// has no job-property checks.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The text and data exchange members do nothing: Put and Get return null, and PutData and
        /// GetData return an empty array.
        /// </summary>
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

        public bool RunSerial { get { return true; } }
    }
}
