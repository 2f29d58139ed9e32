/*
 * Moves slices of a memory region into and out of the device's general-purpose data storage
 * through APDU commands. An abstract consumer holds the injected parameters, shared data and a
 * command object; its write subclass sends each slice to the device and its verify subclass reads
 * the slice back and compares it, while a separate producer reads slices into the caller's buffer.
 * In every class, BeginRange must run before the per-slice call, because that call takes its slice
 * size from the region BeginRange stored. A device offset is always the slice offset plus the
 * operation region's StartAddress.
 */
namespace AlgoObsariaA7
{
    using System;
    using System.Linq;

    using AlgoFoundation;
    using DataIO.Viper.DriverInterface.Driver;
    using AlgoI2CPhy;

    using DataIO.Viper.DriverBase.Driver;

    using Viper;

    /// <summary>
    /// Common base for the write and verify consumers: it keeps the shared objects, builds its own
    /// command object, and implements the consumer members both subclasses share, leaving only
    /// BeginWrite abstract.
    /// </summary>
    [Serializable]
    public abstract class ObsariaA71chGlobalPurposeData
        : IConsumeDataV3
    {
        /// <summary>
        /// Backs Enabled; the base leaves it false and each subclass constructor sets it to true.
        /// </summary>
        protected bool _enabled;

        /// The _parms.
        protected A7000Parameters _parms;

        /// <summary>
        /// The _api.
        /// </summary>
        protected readonly IAlgoI2CApi _api;

        /// <summary>
        /// Shared device data: its _certSize bounds where writes may start, and successful writes
        /// append to its LookupTableEntries.
        /// </summary>
        protected readonly ObsariaA71Data _i2CA71chData;

        /// <summary>
        /// Region object whose StartAddress shifts every slice offset, and whose gpDataLength and
        /// gpDataSliceOffset are overwritten by each write or verify call.
        /// </summary>
        protected readonly ObsariaA71chDataObjectOperation _dataObjOp;

        /// <summary>
        /// Built in the constructor from the shared data and smart card; every APDU this instance
        /// sends goes through it.
        /// </summary>
        protected ObsariaA71CHApduCommands obsariaA71chCommands;
        
        /// <summary>
        /// Sets Data Object index in reference to the lookup table
        /// </summary>
        protected A71chObjectType ObjectType;

        private ObsariaA71chSmartCard _obsariaSmartCard;

        /// <summary>
        /// Set by BeginRange and read by BeginWrite for SliceSizeBytes; it is null until BeginRange
        /// runs, so that call must come first.
        /// </summary>
        protected IMemoryRegion _currentRegion;

        public abstract void BeginWrite(IMultiSlice slice);

        protected ObsariaA71CHHelper obsariaA71chHelper = new ObsariaA71CHHelper();

        /// <summary>
        /// Initializes a new instance of the class<see cref="ObsariaA71chGlobalPurposeData" />
        /// </summary>
        protected ObsariaA71chGlobalPurposeData(
            IAlgoI2CApi api, 
            A7000Parameters parameters, 
            ObsariaA71Data i2CA71chData,
            ObsariaA71chDataObjectOperation dataObjOp,
            ObsariaA71chSmartCard obsariaSmartCard,
            A71chObjectType objType)
        {
            this._parms = parameters;
            this._api = api;
            this._i2CA71chData = i2CA71chData;
            this._dataObjOp = dataObjOp;
            this._obsariaSmartCard = obsariaSmartCard;
            // Created after the data and smart card fields are assigned, because it is built from
            // them.
            this.obsariaA71chCommands = new ObsariaA71CHApduCommands(this._i2CA71chData, this._obsariaSmartCard);
            this.ObjectType = objType;
        } 

        #region IConsumeData members

        /// <summary>
        /// Reports the page size from the parameters, which is separate from the region's
        /// SliceSizeBytes that BeginWrite uses to compute lengths.
        /// </summary>
        public long SliceSize
        {
            get
            {
                return this._parms.PageSize;
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****   I2C Write **** - BeginRange ", this._parms.DutId);
            this._currentRegion = region;
        }

        /// <summary>
        /// No per-range finishing work is done; the range CRC passed in is ignored.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
        }

        public void EndRange()
        {
        }

        /// <summary>
        /// Reports false and leaves the errors collection untouched.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional
        {
            get
            {
                return false;
            }
        }

        public bool Enabled
        {
            get { return this._enabled; }
            set { this._enabled = value; }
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
            get
            {
                return true;
            }
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger(); 
        #endregion
    }

    [Serializable]
    public class ObsariaA71chSetGPData
        : ObsariaA71chGlobalPurposeData
    {
        public ObsariaA71chSetGPData(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chDataObjectOperation dataObjOp, ObsariaA71chSmartCard obsariaSmartCard, A71chObjectType objType)
             : base(api, parameters, i2CA71chData, dataObjOp, obsariaSmartCard, objType)
        {
            this._enabled = true;
        }

        /// <summary>
        /// Writes one multi-slice to general-purpose storage; for any JobProcess other than 2 or 4
        /// the call does nothing.
        /// </summary>
        public override void BeginWrite(IMultiSlice slice)
        {
            A71chApduErrorCode status = A71chApduErrorCode.ERROR_OK;

            if (this._parms.JobProcess == 2 || this._parms.JobProcess == 4)
            {

                // Length is the slice count times the region's slice size in bytes, so 2 slices of
                // 32 bytes give 64; the cast to UInt16 keeps only the low 16 bits of the product.
                UInt16 datalength = (UInt16) (slice.NumberOfSlices*_currentRegion.SliceSizeBytes);
                // Slice offset 0x40 in a region whose StartAddress is 0x400 gives device offset
                // 0x440; this cast also keeps only the low 16 bits.
                UInt16 offset = (UInt16) (slice.SliceOffset + _dataObjOp.StartAddress);
                // Recorded before the command is sent, so the region holds these values even when
                // the write then fails.
                _dataObjOp.gpDataLength = datalength;
                _dataObjOp.gpDataSliceOffset = slice.SliceOffset;

                // An offset below _certSize would start inside the device certificate kept at the
                // start of storage, so such a write is refused without sending any command and
                // counts as a failure.
                if (offset >= this._i2CA71chData._certSize)
                {
                    status = obsariaA71chCommands.SetGpDataCommand(this._parms.DutId, slice.Data, offset, datalength);
                }
                else
                {
                    status = A71chApduErrorCode.ERROR_LENGTH_OUT_OF_BOUND;
                    Logger.Error("DUT{0}: Memory region overlap device certificate", this._parms.DutId);
                }

                // Only successful writes are tracked, each as a new entry with index 0, the object
                // type given at construction, and this call's offset and length.
                if (A71chApduErrorCode.ERROR_OK == status)
                {
                    /* Keep track of succesful writes */
                    _i2CA71chData.LookupTableEntries.Add(
                        new ObsariaA71Data.ObsariaA71chLookupTableEntry
                        {
                            Type = ObjectType,
                            Index = 0,
                            Offset = offset,
                            Length = datalength
                        });
                }

                // With JobProcess 2, a failure first tries to put the module in an unusable state;
                // if that attempt fails it is only logged, and the exception is thrown either way.
                if (A71chApduErrorCode.ERROR_OK != status && this._parms.JobProcess == 2)
                {
                    var errorGenerated = obsariaA71chCommands.PutModuleInUnsableState(this._parms.DutId);
                    if (A71chApduErrorCode.ERROR_OK != errorGenerated)
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chSetGPData.", this._parms.DutId);
                    }

                    throw new ViperExceptions.ViperException(ErrorCodes.CalculateHashConstraintRetrieveHashValueFailed,
                        String.Format(" DUT{0}: Set GP Data failed with error code {1} for offset {2} length {3}",
                            this._parms.DutId, status, offset, datalength));
                }

                // With JobProcess 4, the same failure is thrown without touching the module's
                // state.
                if (status != A71chApduErrorCode.ERROR_OK && this._parms.JobProcess == 4)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.CalculateHashConstraintRetrieveHashValueFailed,
                        String.Format(" DUT{0}: Set GP Data failed with error code {1} for offset {2} length {3}",
                            this._parms.DutId, status, offset, datalength));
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
    public class ObsariaA71chVerifyGPData
    : ObsariaA71chGlobalPurposeData
    {
        public ObsariaA71chVerifyGPData(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chDataObjectOperation dataObjOp, ObsariaA71chSmartCard obsariaSmartCard, A71chObjectType objType)
             : base(api, parameters, i2CA71chData, dataObjOp, obsariaSmartCard, objType)
        {
            this._enabled = true;
        }

        /// <summary>
        /// Reads the same span back from the device and compares it with the slice data; offset and
        /// length are derived as in the write path, and nothing happens unless JobProcess is 2 or
        /// 4.
        /// </summary>
        public override void BeginWrite(IMultiSlice slice)
        {
            if (this._parms.JobProcess == 2 || this._parms.JobProcess == 4)
            {
                UInt16 datalength = (UInt16)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                UInt16 offset = (UInt16)(slice.SliceOffset + _dataObjOp.StartAddress);
                _dataObjOp.gpDataLength = datalength;
                _dataObjOp.gpDataSliceOffset = slice.SliceOffset;

                /* Read data and compare it  */
                byte[] readData;
                A71chApduErrorCode status =
                    obsariaA71chCommands.GetGpDataCommand(out readData, this._parms.DutId, offset, datalength);
                if (A71chApduErrorCode.ERROR_OK == status)
                {
                    // Only the first datalength bytes of the slice are compared, and SequenceEqual
                    // also fails when the device returns a different number of bytes.
                    byte[] dataToVerify = new byte[datalength];
                    Array.Copy(slice.Data, dataToVerify, dataToVerify.Length);

                    if (!readData.SequenceEqual(dataToVerify))
                    {
                        status = A71chApduErrorCode.ERROR_GP_DATA_VALIDATION_FAILED;
                        Logger.Error(" DUT{0}: Verify GP data failed", this._parms.DutId);
                    }
                }
                else
                {
                    Logger.Error(" DUT{0}: Reading GP data failed", this._parms.DutId);
                }

                // A failed read and a data mismatch take the same path: with JobProcess 2 the
                // module is marked unusable where possible, and the exception is thrown either
                // way.
                if (A71chApduErrorCode.ERROR_OK != status && this._parms.JobProcess == 2)
                {
                    var errorGenerated = obsariaA71chCommands.PutModuleInUnsableState(this._parms.DutId);
                    if (A71chApduErrorCode.ERROR_OK != errorGenerated)
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chVerifyGPData.", this._parms.DutId);
                    }

                    throw new ViperExceptions.ViperException(ErrorCodes.CalculateChecksumConstraintCalculationFailed,
                       String.Format(" DUT{0}: GP Data verify failed with error code {1} for offset {2} length {3}",
                       this._parms.DutId, status, offset, datalength));
                }

                // With JobProcess 4, the failure is thrown without changing the module's state.
                if (status != A71chApduErrorCode.ERROR_OK && this._parms.JobProcess == 4)
                {

                    throw new ViperExceptions.ViperException(ErrorCodes.CalculateChecksumConstraintCalculationFailed,
                        String.Format(" DUT{0}: GP Data verify failed with error code {1} for offset {2} length {3}",
                            this._parms.DutId, status, offset, datalength));
                }
            }
        }

        public override string Name
        {
            get
            {
                return "Verify data";
            }
        }
    }

    /// <summary>
    /// Reads general-purpose storage into the caller's slices; unlike the consumers it runs for any
    /// JobProcess value, refuses to read from a locked module, and reports itself optional and not
    /// modifying the device.
    /// </summary>
    [Serializable]
    public class ObsariaA71chReadGPMemoryRegion
        : IProduceDataV3
    {

        private A7000Parameters _parms;

        private readonly IAlgoI2CApi _api;

        private ObsariaA71chDataObjectOperation _dataObjOp;

        private ObsariaA71Data _i2CA71chData;

        protected ObsariaA71CHApduCommands obsariaA71chCommands;

        private ObsariaA71chSmartCard _obsariaSmartCard;

        protected IMemoryRegion _currentRegion;

        #region IConsumeData members
        public void EndRange()
        {
        }

        public long SliceSize
        {
            get
            {
                return this._parms.PageSize;
            }
        }
        /// <summary>
        /// Enabled from construction; nothing in this class turns it off.
        /// </summary>
        private bool _enabled = true;
        #endregion

        public ObsariaA71chReadGPMemoryRegion(IAlgoI2CApi api,
            A7000Parameters parameters,
            ObsariaA71Data i2CA71chData,
            ObsariaA71chDataObjectOperation dataObjOp,
            ObsariaA71chSmartCard obsariaSmartCard)
        {
            _api = api;
            _parms = parameters;
            _i2CA71chData = i2CA71chData;
            _dataObjOp = dataObjOp;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71chCommands = new ObsariaA71CHApduCommands(_i2CA71chData, _obsariaSmartCard);
        }

        /// <summary>
        /// Fills dataSlice.Data from device storage at the slice offset plus the region's
        /// StartAddress, sized as in the write path; BeginRange must have stored the region first.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            A71chApduErrorCode status = A71chApduErrorCode.ERROR_UNKNOWN;

            UInt16 datalength = (UInt16)(dataSlice.NumberOfSlices * _currentRegion.SliceSizeBytes);
            ObsariaA71CHHelper obsariaA71chHelper = new ObsariaA71CHHelper();
            UInt16 offset = (UInt16)(dataSlice.SliceOffset + _dataObjOp.StartAddress);

            /* Check module state, no going further if locked! */
            byte[] appletInfo;
            // Applet info is read before storage is touched, and a failure here throws at once
            // whatever the JobProcess value.
            status = obsariaA71chCommands.GetAppletInfoCommand(out appletInfo, this._parms.DutId);

            if (status != A71chApduErrorCode.ERROR_OK)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.CalculateChecksumConstraintCalculationFailed,
                    String.Format(" DUT{0}: Read GP data - GetGpDataCommand failed with error code {1} for offset {2} length {3}",
                        this._parms.DutId, status, offset, datalength));
            }

            // Byte 2 of the applet info goes to the helper to decide whether the module is locked;
            // a locked module stops the read with an exception.
            if (obsariaA71chHelper.IsModuleLocked(appletInfo[2]))
            {
                status = A71chApduErrorCode.ERROR_UNEXPECTED_MODULE_STATE;
                throw new ViperExceptions.ViperException(ErrorCodes.CalculateChecksumConstraintCalculationFailed,
                    String.Format(" DUT{0}: Read GP data - Module is LOCKED! GetGpDataCommand failed with error code {1} for offset {2} length {3}",
                        this._parms.DutId, status, offset, datalength));
            }

            byte[] data;
            status = obsariaA71chCommands.GetGpDataCommand(out data, this._parms.DutId, offset, datalength);

            // With JobProcess 2, a failed read tries to mark the module unusable before throwing;
            // a failure of that attempt is only logged.
            if (A71chApduErrorCode.ERROR_OK != status && this._parms.JobProcess == 2)
            {
                var errorGenerated = obsariaA71chCommands.PutModuleInUnsableState(this._parms.DutId);
                if (A71chApduErrorCode.ERROR_OK != errorGenerated)
                {
                    Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chReadGPMemoryRegion.", this._parms.DutId);
                }

                throw new ViperExceptions.ViperException(ErrorCodes.CalculateChecksumConstraintCalculationFailed,
                    String.Format(" DUT{0}: Read GP data - GetGpDataCommand failed with error code {1} for offset {2} length {3}",
                        this._parms.DutId, status, offset, datalength));
            }

            // With JobProcess 4, the failed read is thrown without changing the module's state.
            if (status != A71chApduErrorCode.ERROR_OK && this._parms.JobProcess == 4)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.CalculateChecksumConstraintCalculationFailed,
                    String.Format(" DUT{0}: Read GP data - GetGpDataCommand failed with error code {1} for offset {2} length {3}",
                        this._parms.DutId, status, offset, datalength));
            }

            // Copies as many bytes as the device returned into the start of the slice buffer.
            Array.Copy(data, 0, dataSlice.Data, 0, data.Length);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Only logs and stores the region that Read later uses for the slice size.
            Logger.Info("   DUT{0}  ****   I2C Read **** - BeginRange ", this._parms.DutId);
            this._currentRegion = region;
        }

        public void EndRange(int[] rangeCrc)
        {
        }

        /// <summary>
        /// Gets a value indicating whether optional.
        /// </summary>
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        public bool Enabled
        {
            get { return this._enabled; }
            set { this._enabled = value; }
        }

        public string Name
        {
            get
            {
                return "Read";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger(); 

    }
}
