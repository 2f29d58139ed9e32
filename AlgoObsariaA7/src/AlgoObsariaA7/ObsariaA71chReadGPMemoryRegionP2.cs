using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using ViperExceptions;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Driver that reads general-purpose memory of the chip slice by slice. BeginRange must run
    /// before Read, because Read takes the slice size from the region that BeginRange stores.
    /// </summary>
    [Serializable]
    public class ObsariaA71chReadGPMemoryRegionP2 : IProduceDataV3, DataIO.Viper.DriverInterface.Driver.ISliceOperationV3, ISliceOperation, IOperation, IProduceData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA71chDataObjectOperationP2 _dataObjOp;
        private ObsariaA71DataP2 _i2CA71chData;
        protected ObsariaA71CHApduCommandsP2 obsariaA71chCommands;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        protected IMemoryRegion _currentRegion;


        public long SliceSize => _parms.PageSize;

        public ObsariaA71chReadGPMemoryRegionP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData,
                                         ObsariaA71chDataObjectOperationP2 dataObjOp, ObsariaA71chSmartCardP2 obsariaSmartCard,
                                         ObsariaA71CHApduCommandsP2 commands)
        {
            _api = api;
            _parms = parameters;
            _i2CA71chData = i2CA71chData;
            _dataObjOp = dataObjOp;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71chCommands = commands;
        }

        /// <summary>
        /// Read GP data of the requested slices.
        /// If the chip is locked or SCP is enabled then return an exception with the error code.
        /// If an error has happened in production put module in unusable state and return an exception with the error code.
        /// </summary>
        /// <exception cref="ViperException"></exception>
        public void Read(IMultiSlice dataSlice)
        {

            var retVal = A71chApduErrorCodeP2.ERROR_UNKNOWN;
            // The byte count is cast to ushort, so a request larger than 65535 bytes wraps around.
            // For example, 4 slices of 256 bytes give 1024 bytes.
            var dataSize = (ushort)(dataSlice.NumberOfSlices * _currentRegion.SliceSizeBytes);
            ObsariaA71CHHelperP2 obsariaA71CHHelper = new ObsariaA71CHHelperP2();

            //Get StartAddress. This is for the Atom regions.
            var startAddress = (ushort)(dataSlice.SliceOffset + _dataObjOp.StartAddress);

            // Get Applet info
            retVal = obsariaA71chCommands.GetAppletInfoCommand(out byte[] appInfo, _parms.DutId);

            if (retVal != A71chApduErrorCodeP2.ERROR_OK)
            {
                throw new ViperException(ErrorCodes.ERROR_NPX_READ_DATAOBJECTS_A71CH, $" DUT{_parms.DutId}: Read GP data - GetGpDataCommand failed with error code {retVal} for offset {startAddress} length {dataSize}");
            }

            // Byte 2 of the applet info carries the lock state and byte 3 carries the SCP channel
            // state. Both checks run before any GP read is sent.
            if (obsariaA71CHHelper.IsModuleLocked(appInfo[2]))
            {
                retVal = A71chApduErrorCodeP2.ERROR_MODULE_IS_LOCKED;
                throw new ViperException(ErrorCodes.ERROR_NPX_READ_DATAOBJECTS_A71CH, $" DUT{_parms.DutId}: Read GP data - Module is LOCKED! GetGpDataCommand failed with error code {retVal} for offset {startAddress} length {dataSize}");
            }

            if (obsariaA71CHHelper.GetScpChannelState(appInfo[3]) == (byte)A71chScpChannelStateP2.MANDATORY)
            {
                retVal = A71chApduErrorCodeP2.ERROR_SCP_IS_MANDATORY;
                throw new ViperException(ErrorCodes.ERROR_NPX_READ_DATAOBJECTS_A71CH, $" DUT{_parms.DutId}: Read GP data - SCP is enabled! GetGpDataCommand failed with error code {retVal} for offset {startAddress} length {dataSize}");
            }

            // Read data
            retVal = obsariaA71chCommands.GetGpDataCommand(out byte[] data, _parms.DutId, startAddress, dataSize);

            // Only JobProcess 2 puts the module into an unusable state on failure. Every other
            // value throws without touching the module.
            switch (_parms.JobProcess)
            {
                case 2:     //If productiion mode was choosed.

                    if (A71chApduErrorCodeP2.ERROR_OK != retVal)
                    {
                        // The module is put into an unusable state before the exception is thrown.
                        // If that step fails, the failure is only logged, so the caller still gets
                        // the original read error.
                        if (A71chApduErrorCodeP2.ERROR_OK != obsariaA71chCommands.PutModuleInUnsableState(_parms.DutId))
                        {
                            Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chReadGPMemoryRegionP2.",
                                    _parms.DutId);
                        }
                        throw new ViperException(ErrorCodes.ERROR_NPX_READ_DATAOBJECTS_A71CH, $" DUT{_parms.DutId}: Read GP data - GetGpDataCommand failed with error code {retVal} for offset {startAddress} length {dataSize}");

                    }
                    break;
                default:    //For any other mode.
                    if (A71chApduErrorCodeP2.ERROR_OK != retVal)
                    {
                        throw new ViperException(ErrorCodes.ERROR_NPX_READ_DATAOBJECTS_A71CH, $" DUT{_parms.DutId}: Read GP data - GetGpDataCommand failed with error code {retVal} for offset {startAddress} length {dataSize}");
                    }
                    break;
            }
                 // The whole returned buffer is copied into the slice, so dataSlice.Data must be
                 // at least as long as the reply.
                 Array.Copy(data, 0, dataSlice.Data, 0, data.Length);
           

        }

        /// <summary>
        /// Stores the region that gives the slice size used by Read. The start index is not used
        /// here.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****   I2C Read **** - BeginRange ", _parms.DutId);
            _currentRegion = region;
        }

        public void EndRange(int[] rangeCrc)
        {
        }

        bool _enabled = true;

        /// <summary>
        /// Driver is optional or not;  true means optional;  false means required
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// Returns true if this driver is enabled, false otherwise
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Get product name of this driver
        /// </summary>
        public string Name => "Read";

        /// <summary>
        /// Does this driver modifies the device during its operation?
        /// Retruns true, if this driver modifies the device during its operation.
        /// Retruns false, if this driver DOES NOT modifies the device during its operation.
        /// </summary>
        public bool ModifiesDevice => false;

        /// <summary>
        /// Not implemented yet
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Not implemented yet
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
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
}
