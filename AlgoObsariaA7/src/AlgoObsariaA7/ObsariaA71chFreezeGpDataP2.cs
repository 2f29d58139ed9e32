/*
 * Freezes selected GP storage ranges on an A71CH module during provisioning or factory reset jobs;
 * for other job values, Run does nothing. Parsing the EnableGpDataFreeze setting gives one freeze
 * flag per range, matched by index to the memory range entries in the shared ObsariaA71DataP2
 * object. All settings are validated before any freeze command is sent. Each flagged range is then
 * frozen and recorded in gpStorageChunksOffsetAndLength, so later steps can see which chunks are
 * frozen. An error throws, and for provisioning the module is first put in an unusable state.
 */
using System;
using System.Collections.ObjectModel;
using AlgoI2CPhy;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Class that implements IRun interface for Freezing GP storage
    /// </summary>
    public class ObsariaA71chFreezeGpDataP2 : IRun
    {
        private ObsariaA71CHApduCommandsP2 obsariaA71CHCommands;
        private readonly A7000Parameters _parms;
        private readonly IAlgoI2CApi _api;
        private readonly ObsariaA71DataP2 _i2CA71chData;
        private readonly ObsariaA71chSmartCardP2 _obsariaSmartCard;
        /// <summary>
        /// Supplies the raw freeze setting string. Only EnableGpDataFreeze is read from it.
        /// </summary>
        private readonly ObsariaA71chDataObjectOperationP2 _dataObjOperation;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parameters"></param>
        /// <param name="i2CA71chData"></param>
        /// <param name="obsariaSmartCard"></param>
        /// <param name="dataObjOperation"></param>
        /// <param name="commands"></param>
        public ObsariaA71chFreezeGpDataP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71chDataObjectOperationP2 dataObjOperation, ObsariaA71CHApduCommandsP2 commands)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            _obsariaSmartCard = obsariaSmartCard;
            _dataObjOperation = dataObjOperation;
            // Enabled is an auto-property here, so this sets it to true, and callers can change it
            // afterwards.
            Enabled = true;
            obsariaA71CHCommands = commands;
        }
        public void Run()
        {
            // For any other job value, no check or command runs and the method returns without
            // error.
            if (_parms.JobProcess == (int)eProcess.eA71chMpProvisioning || _parms.JobProcess == (int)eProcess.eFactoryReset)
            {
                A71chApduErrorCodeP2 errorDetected = A71chApduErrorCodeP2.ERROR_OK;
                ObsariaA71CHHelperP2 obsariaA71ChHelper = new ObsariaA71CHHelperP2();

                Boolean[] enableGpDataFreeze;
                // A parse failure skips every later check and goes straight to the error handling
                // at the end.
                A71chApduErrorCodeP2 enableGpDataFreezeErr = obsariaA71ChHelper.ParseEnableGpDataFreezeString(out enableGpDataFreeze, _dataObjOperation.EnableGpDataFreeze);
                if (A71chApduErrorCodeP2.ERROR_OK != enableGpDataFreezeErr)
                {
                    Logger.Error("DUT{0}: Wrong format of 'Freeze GP storage' settings. Please update DMS job.", _parms.DutId);
                    errorDetected = A71chApduErrorCodeP2.ERROR_INVALID_SETTING_FREEZE_GP_STORAGE;
                }
                else if (_i2CA71chData.MemoryRangeEntries.Count != enableGpDataFreeze.Length)
                {
                    // Flags and ranges are paired by index, so their counts must match exactly.
                    // For example, three ranges need three flags, even if most are false.
                    Logger.Error("DUT{0}: Number of 'Static Data' and 'Serialized Data' not equal to number of memory ranges from 'Freeze GP storage' setting. Please update DMS job.", _parms.DutId);
                    errorDetected = A71chApduErrorCodeP2.ERROR_INVALID_SETTING_FREEZE_GP_STORAGE;
                }
                else
                {
                    ObsariaA71CHHelperP2 rangeLimitHelper = new ObsariaA71CHHelperP2();
                    // The limit comes from the helper for this job and the GbAuth LMR job type. A
                    // count equal to the limit still passes.
                    if (_i2CA71chData.MemoryRangeEntries.Count > rangeLimitHelper.GetMaxNumberOfMemoryRanges(_parms.JobProcess, (int)eLmrJobTypes.GbAuth))
                    {
                        errorDetected = A71chApduErrorCodeP2.ERROR_MAX_NUMBER_OF_MEMORY_RANGES;
                        Logger.Error("DUT{0}: Exceeded maximum number of 'Static Data' and 'Serialized data'. Please update DMS job.", _parms.DutId);
                    }
                    else
                    {
                        // Every range is checked before anything is frozen, so one bad entry stops
                        // the step before any freeze is sent. For example, offset 64 with length
                        // 10 passes, while offset 40 fails because 40 % 32 is 8.
                        foreach (ObsariaA71DataP2.ObsariaA71chMemoryRangeEntry entry in _i2CA71chData.MemoryRangeEntries)
                        {
                            // Memory range offset has to be 32 byte aligned and length != 0.
                            if (entry.Offset % 32 != 0 || entry.Length == 0)
                            {
                                Logger.Error("DUT{0}: Memory range offset has to be multiple of 32 and length different than 0.", _parms.DutId);
                                errorDetected = A71chApduErrorCodeP2.ERROR_INVALID_OFFSET_LEN;
                                break;
                            }
                        }

                        if (errorDetected == A71chApduErrorCodeP2.ERROR_OK)
                        {
                            // Ranges are frozen in list order and the loop stops at the first
                            // failed command. Earlier ranges stay frozen and later ones are not
                            // tried.
                            for (int i = 0; i < enableGpDataFreeze.Length; i++)
                            {
                                // Check if the i-th memory range needs to be frozen
                                if (enableGpDataFreeze[i])
                                {
                                    ushort offset = _i2CA71chData.MemoryRangeEntries[i].Offset;
                                    ushort length = _i2CA71chData.MemoryRangeEntries[i].Length;

                                    // Only a range whose command succeeded is added to the shared
                                    // chunk list below. This method appends to that list without
                                    // clearing it.
                                    errorDetected = obsariaA71CHCommands.FreezeGPDataCommand(offset, length, _parms.DutId);
                                    if (A71chApduErrorCodeP2.ERROR_OK != errorDetected)
                                    {
                                        Logger.Error(" DUT{0}: Freezing GP storage chunks failed", _parms.DutId);
                                        break;
                                    }
                                    //Remember the freeze command
                                    _i2CA71chData.gpStorageChunksOffsetAndLength.Add
                                        (new ObsariaA71DataP2.ObsariaA71ChGpStorageChunksOffsetAndLength
                                            {
                                                offset = offset,
                                                length = length
                                            }
                                        );
                                }
                            }
                        }
                    }
                }

                // For provisioning, an error leads to an attempt to make the module unusable; if
                // that attempt fails, the failure is only logged. Factory reset errors throw
                // without that step.
                if ((errorDetected != A71chApduErrorCodeP2.ERROR_OK) && (_parms.JobProcess == (int)eProcess.eA71chMpProvisioning))
                {
                    A71chApduErrorCodeP2 putToUnusableStateError = obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId);

                    if (putToUnusableStateError != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        Logger.Error(" DUT:{0} - Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chFreezeGpDataP2.", _parms.DutId);
                    }
                    throw new ViperException(ErrorCodes.RootCheckFail, string.Format("DUT{0}: {1} failed with error code {2}", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, errorDetected));
                }
                else if ((errorDetected != A71chApduErrorCodeP2.ERROR_OK) && (_parms.JobProcess == (int)eProcess.eFactoryReset))
                {
                    throw new ViperException(ErrorCodes.RootCheckFail, string.Format("DUT{0}: {1} failed with error code {2}", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, errorDetected));
                }
            }
        }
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
        /// The remaining IRun members are fixed stubs that return false, null or an empty array.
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
