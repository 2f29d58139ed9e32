/*
 * Reads the device's general-purpose data area into the host's data slices as an optional producer
 * that does not modify the device. BeginRange stores the region and the starting byte offset. Each
 * Read then opens a fresh session: it starts communication, selects the applet and fetches applet
 * info. It stops if the module reports being locked or needing the secure channel, and only then
 * reads the requested bytes with GetGpDataCommand. Every failing step throws a ViperException; a
 * failed read when JobProcess is 4 first tries to put the module into its unusable state. The
 * bytes read are copied to the start of the slice buffer.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using ViperExceptions;

using AlgoFoundation;


namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// Read-side counterpart of the general-purpose data consumers, with the same collaborators and
    /// the same offset and length rules, but with no JobProcess gate on the read itself.
    /// </summary>
    [Serializable]
    public class ObsariaA71ReadGPMemoryRegion : IProduceDataV3
    {
        #region "Private Variables"
        private A7000Parameters _parms;								// Stores the Input Parameters
        private IAlgoI2CApi _api;									// Stores a reference to the I2C API object
        private ObsariaA71chDataObjectOperationP2 _dataObjOp;          // Stores the ObsariaA71chDataObjectOperationP2 object.
        private ObsariaA71DataSyrera _i2Ca71Data;						// Stores a reference to the ObsariaA71ChData object to store constant data of the component.
        #endregion
        /// <summary>
        /// Stores the ObsariaA71CHApduCommandsP2 object.
        /// </summary>
        protected ObsariaA71CHApduCommandsP2 obsariaA71chCommands;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        /// <summary>
        /// Set by BeginRange; Read uses its SliceSizeBytes, so calling Read before BeginRange fails
        /// on a null region.
        /// </summary>
        protected IMemoryRegion _currentRegion;
        /// <summary>
        /// Byte offset of the range's first slice, e.g. slice index 4 with 64-byte slices gives
        /// 256; Read narrows it to ushort and never advances it.
        /// </summary>
        protected uint _startOffset;

        #region Viper Consume Interface and Logger
        /// <summary>
        /// Method part of read Driver to be implemented by user but in this case is not necessary
        /// </summary>
        public void EndRange()
        {
            // Only EndRange(int[]) is supported; this overload always throws.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Used for logging
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion


        public long SliceSize { get { return _parms.PageSize; } }
        /// <summary>
        /// Starts enabled, whereas the consumer base leaves its flag to the derived constructors.
        /// </summary>
        private bool _enabled = true;

        #region Constructor
        public ObsariaA71ReadGPMemoryRegion(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataSyrera i2Ca71Data,
            ObsariaA71chDataObjectOperationP2 dataObjOp, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 commands)
        {
            _api = api;
            _parms = parameters;
            _i2Ca71Data = i2Ca71Data;
            _dataObjOp = dataObjOp;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71chCommands = commands;
        }
        #endregion

        /// <summary>
        /// Runs the whole session sequence on every call, so each multi-slice read stands alone;
        /// each step must succeed before the next command is sent.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            A71chApduErrorCodeP2 errorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;

            // Bytes to read are slices times slice size, e.g. 3 slices of 64 bytes give 192
            // (0xC0); the ushort cast keeps only the low 16 bits.
            var length = (ushort)(dataSlice.NumberOfSlices * _currentRegion.SliceSizeBytes);

            ObsariaA71HelperSyrera.WriteDebugLine
                (" DUT{0}: Entering {1}, Read: Size:0x{2:X}, Offset:0x{3:X}.",
                _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().Name, length, _startOffset);
            // Decodes the status bytes of the applet info reply below.
            ObsariaA71CHHelperP2 helper = new ObsariaA71CHHelperP2();
            var offset = (ushort) _startOffset;

            ObsariaA71HelperSyrera.WriteDebugLine(" DUT:{0} - Start Communication with Device.", _parms.DutId);
            I2CApiResponseFifo response;
            // The response is used only in the messages of the reset-related errors below, which
            // read its first two data bytes.
            errorCode = obsariaA71chCommands.StartCommunicationWithDevice(_api, out response);

            // The specific start-up codes are tested before the generic check so that each gets
            // its own message; all of them use StdfBackupFailure.
            if (errorCode == A71chApduErrorCodeP2.ERROR_DEVICE_WRONG_SOFT_RESET)
            {
                throw new ViperException(ErrorCodes.StdfBackupFailure,
                    string.Format(" DUT{0}: Soft Reset Failed: Size:{1:X2} - PCB:{2:X2}.",
                        _parms.DutId, response.ResponseData[0], response.ResponseData[1]));
            }
            if (errorCode == A71chApduErrorCodeP2.ERROR_DEVICE_SOFT_RESET)
            {
                throw new ViperException(ErrorCodes.StdfBackupFailure,
                    string.Format(" DUT{0}: Read Answer to Reset: Failed = {1}.",
                        _parms.DutId, response.Fail));
            }
            if (errorCode == A71chApduErrorCodeP2.ERROR_DEVICE_PARAM_EXCHANGE)
            {
                throw new ViperException(ErrorCodes.StdfBackupFailure,
                    string.Format(
                        " DUT{0}: Parameter Exchange command failed due to Fail response.", _parms.DutId));
            }
            if (errorCode == A71chApduErrorCodeP2.ERROR_DEVICE_WRONG_PARAM)
            {
                throw new ViperException(ErrorCodes.StdfBackupFailure,
                    string.Format(
                        " DUT{0}: Parameter Exchange command failed due to wrong response {1:X2}-{2:X2}.",
                        _parms.DutId, response.ResponseData[0], response.ResponseData[1]));
            }
            // Catches any start-up code not matched above.
            if (errorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                throw new ViperException(ErrorCodes.StdfBackupFailure,
                    string.Format(" DUT{0}: Unknown error: {1}. Cannot start communication with A71CH module.",
                        _parms.DutId, errorCode));
            }


            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: - Send Select Command.", _parms.DutId);
            byte[] recvSelectVal;
            // The applet is selected before any applet-level command, and its reply is not
            // inspected.
            errorCode = obsariaA71chCommands.SelectCommand(out recvSelectVal, _parms.DutId);

            if (errorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: - Error! Failed sending Select Command.", _parms.DutId);
                throw new ViperException(ErrorCodes.GeneralHardwareException,
                    string.Format(" DUT{0}: Read GP data - SelectCommand failed with error code {1}.",
                        _parms.DutId, errorCode));
            }

            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: - Send GetAppletInfo Command.", _parms.DutId);
            byte[] recvAppletInfo;
            // Applet info supplies the lock and secure-channel status bytes checked next; indexes
            // 2 and 3 are read without a length check.
            errorCode = obsariaA71chCommands.GetAppletInfoCommand(out recvAppletInfo, _parms.DutId);

            if (errorCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                throw new ViperException(ErrorCodes.GeneralHardwareException,
                    string.Format(" DUT{0}: Read GP data - GetGpDataCommand failed with error code {1} for offset {2} length {3}.",
                     _parms.DutId, errorCode, offset, length));
            }

            // A locked module stops the read; errorCode is set here only so it appears in the
            // message.
            if (helper.IsModuleLocked(recvAppletInfo[2]))
            {
                errorCode = A71chApduErrorCodeP2.ERROR_MODULE_IS_LOCKED;
                throw new ViperException(ErrorCodes.GeneralHardwareException,
                    string.Format(" DUT{0}: Read GP data - Module is LOCKED! GetGpDataCommand failed with error code {1} for offset {2} length {3}.",
                     _parms.DutId, errorCode, offset, length));
            }

            // A channel state of 1 from byte 3 is reported as ERROR_SCP_IS_MANDATORY and stops the
            // read.
            if (helper.GetScpChannelState(recvAppletInfo[3]) == 1)
            {
                errorCode = A71chApduErrorCodeP2.ERROR_SCP_IS_MANDATORY;
                throw new ViperException(ErrorCodes.GeneralHardwareException,
                    string.Format(" DUT{0}: Read GP data - SCP is enabled! GetGpDataCommand failed with error code {1} for offset {2} length {3}.",
                     _parms.DutId, errorCode, offset, length));
            }

            byte[] readDataToVerify;
            errorCode = obsariaA71chCommands.GetGpDataCommand(out readDataToVerify, _parms.DutId, offset, length);
            // With JobProcess 4 a failed read first tries to put the module into its unusable
            // state; if that attempt fails it is only logged, and the read error is still thrown.
            if (A71chApduErrorCodeP2.ERROR_OK != errorCode && _parms.JobProcess == 4)
            {
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: ERROR - Put Module in Unusable State.", _parms.DutId);
                if (A71chApduErrorCodeP2.ERROR_OK != obsariaA71chCommands.PutModuleInUnsableState(_parms.DutId))
                {
                    Logger.Error(
                        " DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chReadGPMemoryRegionP2.",
                        _parms.DutId);
                }
                throw new ViperException(ErrorCodes.GeneralHardwareException,
                    string.Format(" DUT{0}: Read GP data - GetGpDataCommand failed with error code {1} for offset {2} length {3}.",
                        _parms.DutId, errorCode, offset, length));
            }
            // Every other job process throws without changing state.
            if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
            {
                throw new ViperException(ErrorCodes.GeneralHardwareException,
                string.Format(" DUT{0}: Read GP data - GetGpDataCommand failed with error code {1} for offset {2} length {3}.",
                 _parms.DutId, errorCode, offset, length));
            }

            // Copies as many bytes as the device returned to the start of the slice buffer; a
            // reply longer than the buffer makes Array.Copy throw, and a shorter one leaves the
            // rest of the buffer untouched.
            Array.Copy(readDataToVerify, 0, dataSlice.Data, 0, readDataToVerify.Length);
            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId,
                System.Reflection.MethodBase.GetCurrentMethod().Name);
        }


        /// <summary>
        /// Must run before Read, which depends on both values stored here.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****   I2C Read **** - BeginRange ", _parms.DutId);
            _currentRegion = region;
            _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            ObsariaA71HelperSyrera.WriteDebugLine (" DUT{0}: Entering {1}, Start Slice Index {2}. Slize Size Bytes {3}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().Name, _startOffset, region.SliceSizeBytes);
        }
        /// <summary>
        /// Range CRCs are ignored.
        /// </summary>
        public void EndRange(int[] rangeCrc) { }



		#region Viper Method Implementation
        
		/// <summary>
		/// Optional and not modifying the device, unlike the write-side consumers.
		/// </summary>
		public bool Optional { get { return true; } }

		public bool Enabled { get { return _enabled; } set { _enabled = value; } }

		public string Name { get { return "Read"; } }

		public bool ModifiesDevice { get { return false; } }

		/// <summary>
		/// Validate and Test return false without adding errors, and Get and Put always return
		/// null.
		/// </summary>
		public bool Validate(Collection<DriverValidationError> errors) { return false; }

		public virtual bool Test(Collection<DriverValidationError> errors) { return false; }

		public string Get(string msg) { return null; }

		public string Put(string cmd) { return null; }

		#endregion


	}
}
