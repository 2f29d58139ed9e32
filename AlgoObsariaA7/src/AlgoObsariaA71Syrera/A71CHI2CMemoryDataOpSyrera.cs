/*
 * Programs and checks the device's general-purpose data area as two write-side data consumers that
 * share one abstract base. The host calls BeginRange first, which stores the region and turns the
 * starting slice index into a byte offset. Each later BeginWrite turns its multi-slice into an
 * offset and a length. It then either writes the bytes with SetGpDataCommand, or reads them back
 * with GetGpDataCommand and compares them. Both act only when JobProcess is 4 or 0. Successful
 * writes go into the shared data object's memory range list, and failures throw a ViperException,
 * after first trying to make the module unusable when JobProcess is 4.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoObsariaA7;
using AlgoI2CPhy;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using AlgoFoundation;
using ViperExceptions;

namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// Base for the general-purpose data consumers: it holds the collaborators given to the
    /// constructor and the range state set by BeginRange, and leaves BeginWrite to the derived
    /// classes.
    /// </summary>
    [Serializable]
    public abstract class ObsariaA71GlobalPurposeData : IConsumeDataV3
    {
        #region "Private Variables"
        /// <summary>
        /// Backs Enabled; it stays false unless a derived constructor sets it, which both derived
        /// classes do.
        /// </summary>
        protected bool _enabled;
        protected A7000Parameters _parms; /// Stores the input parameters for the driver.
        protected IAlgoI2CApi _api; /// Stores a reference to the I2C API.
        protected readonly ObsariaA71DataSyrera _i2Ca71Data; /// Stores a reference to the ObsariaA71ChData object to store constant data of the component.
        protected readonly ObsariaA71chDataObjectOperationP2 _dataObjOp; /// Stores the ObsariaA71chDataObjectOperationP2 object.
        protected ObsariaA71CHApduCommandsP2 _obsariaA71ChCommands; /// Stores the ObsariaA71CHApduCommandsP2 object.
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        /// stores the ObsariaA71CHHelperP2 object.
        protected ObsariaA71CHHelperP2 _obsariaA71ChHelper = new ObsariaA71CHHelperP2();
        #endregion

        #region "Protected Variables"
        /// <summary>
        /// Region from the latest BeginRange; both BeginWrite overrides read its SliceSizeBytes, so
        /// calling BeginWrite before any BeginRange fails on a null region.
        /// </summary>
        protected IMemoryRegion _currentRegion;
        /// <summary>
        /// Byte offset of the range's first slice in the region, e.g. start slice 3 with 256-byte
        /// slices gives 768 (0x300); derived classes narrow it to ushort for the device command.
        /// </summary>
        protected uint _startOffset;
        #endregion

        #region "Viper Consume Interface and Logger"
        /// <summary>
        /// Used for logging
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion

        #region Constructor

        /// <summary>
        /// Class constructor
        /// </summary>
        protected ObsariaA71GlobalPurposeData
            (IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataSyrera i2Ca71Data,
             ObsariaA71chDataObjectOperationP2 dataObjOp, ObsariaA71chSmartCardP2 obsariaSmartCard,
             ObsariaA71CHApduCommandsP2 commands)
        {
            // References are stored as given with no argument checks, so a null only shows up when
            // a method later uses it.
            _parms = parameters;
            _api = api;
            _i2Ca71Data = i2Ca71Data;
            _dataObjOp = dataObjOp;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71ChCommands = commands;
        }
        #endregion

        /// <summary>
        /// Gets the size of the page to be used for access to the device.
        /// </summary>
        public long SliceSize { get { return _parms.PageSize; } }

        /// <summary>
        /// Abstract method to be implemented by derived classes.
        /// </summary>
        /// <param name="slice"></param>
        public abstract void BeginWrite(IMultiSlice slice);

        /// <summary>
        /// Nothing is left to finish per multi-slice, since BeginWrite sends or checks all of its
        /// bytes in one command.
        /// </summary>
        public void EndWrite(IMultiSlice slice) { }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****   I2C Write **** - BeginRange ", _parms.DutId);
            _currentRegion = region;
            // Slice index times slice size in bytes, e.g. index 2 with 128-byte slices gives 256,
            // cast to uint.
            _startOffset = (uint)(startSliceIndex * _currentRegion.SliceSizeBytes);
            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0} - Entering {1}, Start Slice Index {2}. Slize Size Bytes {3}",
                _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().Name, startSliceIndex,
                region.SliceSizeBytes);
        }

        #region Viper Method Implementation

        /// <summary>
        /// Range CRCs are ignored; nothing is checked when a range ends.
        /// </summary>
        public void EndRange(int[] rangeCrc) { }

        /// <summary>
        /// Only the CRC overload of EndRange is supported; this one always throws
        /// NotSupportedException.
        /// </summary>
        public void EndRange() { throw new NotSupportedException(); }

        /// <summary>
        /// Always reports false without adding any entry to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) { return false; }

        public bool Optional { get { return false; } }

        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        /// <summary>
        /// Overridden as "Program" and "Verify" by the two derived classes.
        /// </summary>
        public virtual string Name { get { return "unknown"; } }

        public bool ModifiesDevice { get { return true; } }

        /// <summary>
        /// Returns true if the driver is able to execute without problem.
        /// errors is an array list of messages about the exceptions encountered while testing driver.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }

        /// <summary>
        /// Get and Put ignore their argument and always return null.
        /// </summary>
        public string Get(string msg) { return null; }

        public string Put(string cmd) { return null; }

        #endregion

    }

    /// <summary>
    /// Write consumer: sends each multi-slice to the device's general-purpose data area and records
    /// each range the device accepts.
    /// </summary>
    [Serializable]
    public class ObsariaA71SetGPData : ObsariaA71GlobalPurposeData
    {

        #region Constructor
        public ObsariaA71SetGPData(IAlgoI2CApi api,  A7000Parameters parameters, ObsariaA71DataSyrera i2Ca71Data,
            ObsariaA71chDataObjectOperationP2 dataObjOp, ObsariaA71chSmartCardP2 obsariaSmartCard,  ObsariaA71CHApduCommandsP2 commands)
            : base(api, parameters, i2Ca71Data, dataObjOp, obsariaSmartCard, commands)
        {
            _enabled = true;
        }
        #endregion

        /// <summary>
        /// For JobProcess 4 or 0 this writes the slice bytes at the range offset and appends offset
        /// and length to MemoryRangeEntries on success; any other JobProcess makes it a no-op.
        /// </summary>
        public override void BeginWrite(IMultiSlice slice)
        {
            A71chApduErrorCodeP2 errorCode = A71chApduErrorCodeP2.ERROR_OK;

            if (_parms.JobProcess == 4 || _parms.JobProcess == 0)
            {
                // Byte count for this call is slices times slice size, e.g. 2 slices of 256 bytes
                // give 512 (0x200); the ushort cast keeps only the low 16 bits of larger products.
                var length = (ushort)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Offset {1:X} and length {2:X}.", _parms.DutId,
                    _startOffset, length);
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: DevCertMaxSize: {1}.", _parms.DutId,
                    _i2Ca71Data.DevCertMaxSize);
                // BeginWrite never advances _startOffset, so every call within one range uses the
                // offset set by BeginRange.
                var offset = (ushort)_startOffset;
                errorCode = _obsariaA71ChCommands.SetGpDataCommand(_parms.DutId, slice.Data, offset, length);

                if (A71chApduErrorCodeP2.ERROR_OK == errorCode)
                {
					ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Add Memory Range with offset {1:X} and length {2:X}.", _parms.DutId, offset, length);
					// Only successful writes are recorded; a failed write adds no entry.
					_i2Ca71Data.MemoryRangeEntries.Add(new ObsariaA71DataP2.ObsariaA71chMemoryRangeEntry
					{
						Offset = offset,
						Length = length
					});
                }
                // With JobProcess 4 a failed write first tries to put the module into its unusable
                // state; if that attempt also fails it is only logged, so the write error is still
                // the one thrown.
                if (A71chApduErrorCodeP2.ERROR_OK != errorCode && _parms.JobProcess == 4)
                {
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: ERROR - Put Module in Unusable State.", _parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71ChCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        Logger.Error(
                            " DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chSetGPDataP2.",
                            _parms.DutId);
                    }
                    throw new ViperException(ErrorCodes.NoneTransmitted, string.Format(" DUT{0}: Set GP Data failed with error code {1} for offset {2} length {3}", _parms.DutId, errorCode, offset, length));
                }
                // With JobProcess 0 the failure is thrown directly and the module state is left
                // alone.
                if (A71chApduErrorCodeP2.ERROR_OK != errorCode && _parms.JobProcess == 0)
                {
                    throw new ViperException(ErrorCodes.NoneTransmitted, string.Format(" DUT{0}: Set GP Data failed with error code {1} for offset {2} length {3}", _parms.DutId, errorCode, offset, length));
                }
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        public override string Name { get { return "Program"; } }
    }

    /// <summary>
    /// Verify consumer: reads back the same offset and length and compares them with the slice
    /// bytes instead of writing.
    /// </summary>
    [Serializable]
    public class ObsariaA71VerifyGPData : ObsariaA71GlobalPurposeData
    {

        #region Constructor
        public ObsariaA71VerifyGPData(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataSyrera i2Ca71Data,
            ObsariaA71chDataObjectOperationP2 dataObjOp, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 commands)
            : base(api, parameters, i2Ca71Data, dataObjOp, obsariaSmartCard, commands)
        {
            _enabled = true;
        }
        #endregion

        /// <summary>
        /// Runs only for JobProcess 4 or 0; a failed read and a content mismatch reach the same
        /// failure path below.
        /// </summary>
        public override void BeginWrite(IMultiSlice slice)
        {
            if (_parms.JobProcess == 4 || _parms.JobProcess == 0)
            {
                var length = (ushort)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Entering {1}, Verify GP Data Only: Size:0x{2:X}, Offset:0x{3:X}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().Name, length, _startOffset);
                var offset = (ushort)_startOffset;

                A71chApduErrorCodeP2 errorCode;
                byte[] dataToVerify;
                errorCode = _obsariaA71ChCommands.GetGpDataCommand(out dataToVerify, _parms.DutId, offset, length);
                if (A71chApduErrorCodeP2.ERROR_OK == errorCode)
                {
                    // Only the first length bytes of slice.Data are compared; Array.Copy throws if
                    // slice.Data is shorter than length.
                    var originalData = new byte[length];
                    Array.Copy(slice.Data, originalData, originalData.Length);

					// SequenceEqual also fails when the device returns a different number of bytes
					// than were requested.
					if (!dataToVerify.SequenceEqual(originalData))
                    {
                        // A mismatch becomes an error code so that one failure path handles both
                        // read errors and content differences.
                        errorCode = A71chApduErrorCodeP2.ERROR_GP_DATA_VALIDATION_FAILED;
                        Logger.Error(" DUT{0}: Verify GP data failed", _parms.DutId);
                    }
                }
                else
                {
                    Logger.Error(" DUT{0}: Reading GP data failed", _parms.DutId);
                }

                if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                {
                    // As in the write path, JobProcess 4 tries to make the module unusable before
                    // throwing, and a failure of that attempt is only logged.
                    if (_parms.JobProcess == 4)
                    {
                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: ERROR - Put Module in Unusable State.", _parms.DutId);
                        if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71ChCommands.PutModuleInUnsableState(_parms.DutId))
                        {
                            Logger.Error(
                                " DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chVerifyGPDataP2.",
                                _parms.DutId);
                        }
                        throw new ViperException(ErrorCodes.GeneralHardwareException, string.Format(" DUT{0}: GP Data verify failed with error code {1} for offset {2} length {3}", _parms.DutId, errorCode, offset, length));
                    }

                    // JobProcess 0 throws without touching the module state.
                    if (_parms.JobProcess == 0)
                    {
                        throw new ViperException(ErrorCodes.GeneralHardwareException, string.Format(" DUT{0}: GP Data verify failed with error code {1} for offset {2} length {3}", _parms.DutId, errorCode, offset, length));
                    }
                }
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        public override string Name { get { return "Verify"; } }
    }
}
