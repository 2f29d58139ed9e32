/*
 * Writes the general-purpose storage lookup table to the device during INIT_DEVICE and
 * RESTORE_DEVICE jobs. ObsariaA71CHHelper turns the LookupTableEntries on the shared
 * ObsariaA71Data into a byte array, and SetGpDataCommand writes that array at a fixed GP offset
 * with a fixed size. A failure in either step is thrown as a ViperException; in INIT jobs the
 * module is put in an unusable state first.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaA7
{
    public class ObsariaA71chProgramLookupTable : IRun, IOperation
    {

        #region Constructor, Destructor and Fields

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private ObsariaA71CHApduCommands obsariaA71ChCommands;

        private A7000Parameters _parms;

        private IAlgoI2CApi _api;

        private ObsariaA71Data _i2CA71chData;

        private ObsariaA71chSmartCard _obsariaSmartCard;

        /// <summary>
        /// Assigning Enabled here has no effect, because the property's setter discards writes.
        /// </summary>
        public ObsariaA71chProgramLookupTable(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard)
        {
            _i2CA71chData = i2CA71chData;
            _parms = parameters;
            _api = api;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71ChCommands = new ObsariaA71CHApduCommands(_i2CA71chData, _obsariaSmartCard);
        }

        #endregion

        #region Operation

        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Always true and the setter is empty, so this step cannot be switched off through the
        /// property.
        /// </summary>
        public bool Enabled
        {
            get { return (true); }
            set { }
        }

        public string Name
        {
            get { return "OBSARIA A71CH Program Lookup Table"; }
        }

        /// <summary>
        /// Reports false even though Run writes GP data; callers that go by this flag will treat
        /// the step as non-modifying.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }


        public void Run()
        {
            // Other job types, TEST_DEVICE included, skip the step without touching the device.
            if ((_parms.JobProcess == (int)JobProcessType.INIT_DEVICE) || (_parms.JobProcess == (int)JobProcessType.RESTORE_DEVICE))
            {
                A71chApduErrorCode ret = A71chApduErrorCode.ERROR_OK;
                ObsariaA71CHHelper obsariaA71CHHelper = new ObsariaA71CHHelper();
                // The write address and length both come from fixed enum values, so the table
                // always lands at the same place in GP storage with the same length, whatever the
                // entries hold.
                ushort gpDataTableAddress = Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.GP_STORAGE_LOOKUP_TABLE_OFFSET);
                ushort gpDataTableSize = Convert.ToUInt16(A71chLookupTableEntrySizeInBytes.LOOKUP_TABLE_SIZE);
                Byte[] dataGp;

                // If building the array fails, SetGpDataCommand is skipped and the helper's error
                // code flows into the checks below.
                ret = obsariaA71CHHelper.SetGpStorageLookupTable(out dataGp, _i2CA71chData.LookupTableEntries);

                if (A71chApduErrorCode.ERROR_OK == ret)
                {
                    ret = obsariaA71ChCommands.SetGpDataCommand(_parms.DutId, dataGp, gpDataTableAddress, gpDataTableSize);
                }
                else
                {
                    Logger.Error(" DUT{0}: Error! Filling in GP lookup table array failed with error {1} ", _parms.DutId, ret);
                }

                // Only INIT jobs disable the module on failure; a RESTORE failure is thrown below
                // without changing the module state.
                if ((ret != A71chApduErrorCode.ERROR_OK) && (_parms.JobProcess == (int)JobProcessType.INIT_DEVICE))
                {
                    // To ensure this sample will not transition directly to the test phase we put the module in an unusable state.
                    if (obsariaA71ChCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCode.ERROR_OK)
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chProgramLookupTable.", _parms.DutId);
                    }

                    throw new ViperException(ErrorCodes.DeviceThrewError, string.Format(" DUT{0}: Programming lookup table failed with error code {1} ", _parms.DutId, ret));
                }

                if ((ret != A71chApduErrorCode.ERROR_OK) && (_parms.JobProcess == (int)JobProcessType.RESTORE_DEVICE))
                {
                    throw new ViperException(ErrorCodes.DeviceThrewError, string.Format(" DUT{0}: Programming lookup table failed with error code {1} ", _parms.DutId, ret));
                }

            }
        }

        /// <summary>
        /// Validate, Test, Put, Get, PutData and GetData are fixed stubs returning false, null or
        /// an empty array.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Put(String cmd)
        {
            return null;
        }

        public string Get(String msg)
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

        #endregion

        #region IRunSerial

        public bool RunSerial
        {
            get { return true; }
        }

        #endregion
    }
}
