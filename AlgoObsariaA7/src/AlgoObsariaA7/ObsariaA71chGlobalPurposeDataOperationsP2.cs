/*
 * Writes and read-back-verifies blocks of a device's general purpose storage through APDU
 * commands, as data consumers that are driven slice by slice. A region class adds two
 * comma-separated per-range settings, freeze flags and object types, to the base memory region.
 * The abstract base holds the shared parameters, device data and command objects, and remembers
 * the region passed to BeginRange. Its set subclass writes each slice with a set command; its
 * verify subclass reads the same area back and compares bytes. Both act only in Program or Direct
 * jobs and compute the same device offset, and in Program jobs a failure puts the module in an
 * unusable state before throwing.
 */
using System;
using System.Linq;

namespace AlgoObsariaA7
{
    using AlgoFoundation;
    using AlgoI2CPhy;
    using ViperExceptions;
    using DataIO.Logger;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using DataIO.Viper.DriverBase.Driver;
    using DataIO.Viper.DriverInterface.Driver;

    /// <summary>
    /// Operation possible on ObsariaA71chDataObjectRegion : Begin,Actual Read or write.
    /// </summary>
    public class ObsariaA71chDataObjectOperationP2 : MemoryRegionV4
    {
        private string _enableGpDataFreeze;
        private string _objectType;

        /// <summary>
        /// Passes all geometry and feature arguments to the base region unchanged and starts both
        /// per-range settings as empty strings.
        /// </summary>
        public ObsariaA71chDataObjectOperationP2(
            string name, 
            long numSlices, 
            long sliceSize, 
            long startAddress, 
            byte blankState,
            long minSubRangeSize, 
            bool singleImagePerRegion, 
            long memoryMapOffset,
            IDictionary<string, string> regionFeature)
            : base(name, numSlices, sliceSize, startAddress,
                blankState, minSubRangeSize, singleImagePerRegion, memoryMapOffset, regionFeature)
        {
            EnableGpDataFreeze = "";
            ObjectType = "";
        }

        /// <summary>
        /// One 0 or 1 per memory range, comma-separated, so the entry count is expected to match
        /// the number of ranges; the string is stored as given and not parsed here.
        /// </summary>
        [ConfigurableAttribute("Freeze GP storage", ConfigurationAccess.ReadWrite,
            "Freeze (dissalow) or allow further modification of GP storage area. Specify 1 to freeze or 0 to allow, for each memory range, separated by a comma.\n" +
            "Example: 0,1,1 means there are three memory ranges and the last two shall shall be frozen. ", "DataObjectConfig")]
        public string EnableGpDataFreeze
        {
            // A null assigned through the setter is read back as an empty string, so callers never
            // see null.
            get { return _enableGpDataFreeze ?? string.Empty; }
            set { _enableGpDataFreeze = value; }
        }

        /// <summary>
        /// One 9 or A per memory range, comma-separated; like the freeze setting it is stored
        /// unparsed.
        /// </summary>
        [ConfigurableAttribute("Object Type", ConfigurationAccess.ReadWrite,
            "Type of object: Certificate or Data. Use 9 (Certificate) or A (Data), for each memory range, separated by a comma.\n" +
            "Example for 3 memory ranges: 9,A,A means first memory range contains a Certificate object and last two are Data objects.", "DataObjectConfig")]
        public string ObjectType
        {
            get { return _objectType ?? string.Empty; }
            set { _objectType = value; }
        }
    }

    [Serializable]
    public abstract class ObsariaA71chGlobalPurposeDataP2 : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        protected bool _enabled;
        protected A7000Parameters _parms;
        protected IAlgoI2CApi _api;
        /// <summary>
        /// Device data shared with other steps; the set subclass appends each successful write to
        /// its MemoryRangeEntries list and reads DevCertMaxSize from it for the offset.
        /// </summary>
        protected readonly ObsariaA71DataP2 _i2CA71chData;
        /// <summary>
        /// Supplies StartAddress, which is added to every slice offset when the device offset is
        /// computed.
        /// </summary>
        protected readonly ObsariaA71chDataObjectOperationP2 _dataObjOp;
        protected ObsariaA71CHApduCommandsP2 _obsariaA71ChCommands;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;

        /// <summary>
        /// Set by BeginRange and read by BeginWrite for the slice size, so BeginRange must run
        /// before any BeginWrite or the length calculation dereferences null.
        /// </summary>
        protected IMemoryRegion _currentRegion;
        protected ObsariaA71CHHelperP2 _obsariaA71ChHelper = new ObsariaA71CHHelperP2();

        /// <summary>
        /// Only the set and verify subclasses build this; their constructors turn _enabled on,
        /// which otherwise stays false.
        /// </summary>
        protected ObsariaA71chGlobalPurposeDataP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData,
            ObsariaA71chDataObjectOperationP2 dataObjOp, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 commands)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            _dataObjOp = dataObjOp;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71ChCommands = commands;

        }

        /// <summary>
        /// The reported slice size comes from the job's page size, while BeginWrite computes
        /// lengths from the current region's SliceSizeBytes.
        /// </summary>
        public long SliceSize
        {
            get { return _parms.PageSize; }
        }

        /// <summary>
        /// No per-slice finishing work; all device I/O for a slice happens in BeginWrite.
        /// </summary>
        public void EndWrite(IMultiSlice slice)
        {
        }

       
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****   I2C Write **** - BeginRange ", _parms.DutId);
            _currentRegion = region;
        }

        /// <summary>
        /// Range CRCs are not checked here; the verify subclass compares bytes read from the device
        /// instead.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
        }

        /// <summary>
        /// Called once per slice after BeginRange; subclasses do all device communication here.
        /// </summary>
        public abstract void BeginWrite(IMultiSlice slice);

        /// <summary>
        /// Adds nothing to errors and returns false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public virtual string Name
        {
            get
            {
                return "unknown";
            }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

    }

    [Serializable]
    public class ObsariaA71chSetGPDataP2 : ObsariaA71chGlobalPurposeDataP2
    {
        public ObsariaA71chSetGPDataP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData,
            ObsariaA71chDataObjectOperationP2 dataObjOp, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 commands)
            : base(api, parameters, i2CA71chData, dataObjOp, obsariaSmartCard, commands)
        {
            // Enabled from construction, so the consumer runs unless turned off later.
            _enabled = true;
        }

        /// <summary>
        /// Begin the data write operation.
        /// </summary>
        /// <param name="slice">Data to be written.</param>
        public override void BeginWrite(IMultiSlice slice)
        {
            // Stays ERROR_OK when the job is neither Program nor Direct, in which case nothing is
            // sent.
            A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_OK;
            if ((_parms.JobProcess == ProductionJob.Program) ||
                (_parms.JobProcess == ProductionJob.Direct))
            {
                // We need to write to the GP storage keeping in mind that the device certificate might be stored
                // in the GP storage area and should NOT be overwritten. Starting 64 bytes from the end of the
                // certificate area of the GP storage is where writing can start for data objects.
                UInt16 length = (UInt16)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                // Length is the slice count times the region slice size, e.g. 4 slices of 32 bytes
                // give 128. The offset adds the slice offset, StartAddress and DevCertMaxSize and
                // subtracts 640, e.g. 0 + 0 + 1024 - 640 = 384. Both casts keep only the low 16
                // bits, so totals above 65535 wrap in an unchecked context.
                UInt16 offset = (UInt16)(slice.SliceOffset + _dataObjOp.StartAddress + _i2CA71chData.DevCertMaxSize - 640);

                // Sends the slice buffer with the computed offset and length; the result is
                // handled as a status code below.
                status = _obsariaA71ChCommands.SetGpDataCommand(_parms.DutId, slice.Data, offset, length);
     
                if (A71chApduErrorCodeP2.ERROR_OK == status)
                {
                    // Only successful writes are recorded, so a failed write leaves no entry in
                    // MemoryRangeEntries.
                    _i2CA71chData.MemoryRangeEntries.Add(new ObsariaA71DataP2.ObsariaA71chMemoryRangeEntry { Offset = offset, Length = length });
                }

                // In a Program job a failed write makes the module unusable before the exception;
                // if that step also fails it is only logged, so the write error is still the one
                // thrown.
                if ((A71chApduErrorCodeP2.ERROR_OK != status) && (_parms.JobProcess == ProductionJob.Program))
                {
                    A71chApduErrorCodeP2 exitStatus = _obsariaA71ChCommands.PutModuleInUnsableState(_parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != exitStatus)
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chSetGPDataP2.", _parms.DutId);
                    }
                    throw new ViperException(ErrorCodes.SensorProgramFailed,
                        string.Format(" DUT{0}: Set GP Data failed with error code {1} for offset {2} length {3}", _parms.DutId, status, offset, length));
                }
                // Direct jobs throw the same error but skip the unusable-state step, leaving the
                // module writable for another attempt.
                if ((A71chApduErrorCodeP2.ERROR_OK != status) && (_parms.JobProcess == ProductionJob.Direct))
                {
                    // Include and throw exception if failed but do not consider it failure in Direct jobprocess - allows overwrite of written data
                    throw new ViperException(ErrorCodes.SensorProgramFailed,
                        string.Format(" DUT{0}: Set GP Data failed with error code {1} for offset {2} length {3}", _parms.DutId, status, offset, length));
                }
            }

        }

        public override string Name
        {
            get
            {
                return "Program";
            }
        }
    }

    [Serializable]
    public class ObsariaA71chVerifyGPDataP2 : ObsariaA71chGlobalPurposeDataP2
    {
        public ObsariaA71chVerifyGPDataP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData,
             ObsariaA71chDataObjectOperationP2 dataObjOp, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 commands)
             : base(api, parameters, i2CA71chData, dataObjOp, obsariaSmartCard, commands)
        {
            _enabled = true;
        }

        public override void BeginWrite(IMultiSlice slice)
        {
            if ((_parms.JobProcess == ProductionJob.Program) ||
                (_parms.JobProcess == ProductionJob.Direct))
            {
                // We need to write to the GP storage keeping in mind that the device certificate might be stored
                // in the GP storage area and should NOT be overwritten. Starting 64 bytes from the end of the
                // certificate area of the GP storage is where writing can start for data objects.
                UInt16 length = (UInt16)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                // Same offset and length formula as the write, so each slice is read back from
                // where the set consumer put it.
                UInt16 offset = (UInt16)(slice.SliceOffset + _dataObjOp.StartAddress + _i2CA71chData.DevCertMaxSize - 640);

                byte[] responseData;
                // On success responseData holds the bytes read; on failure the comparison is
                // skipped and the status is passed to the failure handling below.
                A71chApduErrorCodeP2 status = _obsariaA71ChCommands.GetGpDataCommand(out responseData, _parms.DutId, offset, length);
                if (A71chApduErrorCodeP2.ERROR_OK == status)
                {
                    // Only the first length bytes of the slice are compared; slice.Data must hold
                    // at least that many bytes or Array.Copy throws.
                    byte[] dataToVerify = new byte[length];
                    Array.Copy(slice.Data, dataToVerify, dataToVerify.Length);

                    // SequenceEqual also requires the read-back array to have exactly length
                    // bytes, so a shorter or longer response counts as a mismatch.
                    if (!responseData.SequenceEqual(dataToVerify))
                    {
                        // A mismatch becomes an error status so it takes the same failure path as
                        // a read error.
                        status = A71chApduErrorCodeP2.ERROR_GP_DATA_VALIDATION_FAILED;
                        Logger.Error(" DUT{0}: Verify GP data failed", _parms.DutId);
                    }
                }
                else
                {
                    Logger.Error(" DUT{0}: Reading GP data failed", _parms.DutId);
                }

                // Program jobs make the module unusable before throwing SensorOperationFailed;
                // Direct jobs throw the same error without that step.
                if ((A71chApduErrorCodeP2.ERROR_OK != status) && (_parms.JobProcess == ProductionJob.Program))
                {
                    A71chApduErrorCodeP2 exitStatus = _obsariaA71ChCommands.PutModuleInUnsableState(_parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != exitStatus)
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chVerifyGPDataP2.", _parms.DutId);
                    }
                    throw new ViperException(ErrorCodes.SensorOperationFailed,
                        string.Format(" DUT{0}: GP Data verify failed with error code {1} for offset {2} length {3}", _parms.DutId, status, offset, length));
                }
                if ((A71chApduErrorCodeP2.ERROR_OK != status) && (_parms.JobProcess == ProductionJob.Direct))
                {
                    // Include and throw exception if failed but do not consider it failure in Direct jobprocess - allows overwrite of written data
                    throw new ViperException(ErrorCodes.SensorOperationFailed,
                        string.Format(" DUT{0}: GP Data verify failed with error code {1} for offset {2} length {3}", _parms.DutId, status, offset, length));
                }
            }
        }

        public override string Name
        {
            get
            {
                return "Verify";
            }
        }
    }
}
