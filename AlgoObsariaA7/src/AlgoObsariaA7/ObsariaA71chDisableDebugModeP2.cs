/*
 * Runs the module freeze step of a device job and, when the freeze fails, tries to put the module
 * into an unusable state before stopping the job with an exception. The constructor builds the
 * command helper from the shared module data and smart card objects. Only Run sends commands; the
 * other interface members return fixed values.
 */
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using DriverValidationError = DataIO.Viper.DriverInterface.Driver.DriverValidationError;

namespace AlgoObsariaA7
{
    public class ObsariaA71chDisableDebugModeP2 : IRun
    {
        /// <summary>
        /// Built in the constructor from the same data and smart card objects that this class
        /// holds, so its commands act on that shared state.
        /// </summary>
        public ObsariaA71CHApduCommandsP2 obsariaA71CHCommands;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA71DataP2 _i2CA71chData;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        ///<summary>Standard device driver constructor.</summary>
        ///<param name = "api">I2C API that driver will communicate through.</param>
        ///<param name = "parameters">Parameters from processBar.</param>
        public ObsariaA71chDisableDebugModeP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData,
            ObsariaA71chSmartCardP2 obsariaSmartCard)
        {
            _i2CA71chData = i2CA71chData;
            _parms = parameters;
            _api = api;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71CHCommands = new ObsariaA71CHApduCommandsP2(_i2CA71chData, _obsariaSmartCard);
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return true; }
            set {; }
        }

        public string Name
        {
            get { return "OBSARIA A71CH Disable Debug Mode"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public void Run()
        {
            // Any JobProcess value other than 2 makes Run return without sending any command to
            // the module.
            if (_parms.JobProcess == 2)
            {
                A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                status = obsariaA71CHCommands.FreezeModuleCommand(_parms.DutId);
                if (status != A71chApduErrorCodeP2.ERROR_OK)
                {
                    // The result of this fallback only decides whether an error is logged; the
                    // exception below is thrown whether or not the module could be made unusable.
                    if (A71chApduErrorCodeP2.ERROR_OK != obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        Logger.Error(" DUT{0}: - Error! Failed to put module in unsuable state after an error has been detected during provisioning.", _parms.DutId);
                    }
                    // The message reports the freeze status, not the fallback's status, so the log
                    // line above is the only trace of a failed fallback.
                    throw new ViperException((ErrorCodes)OCPErrorCodes.NXPSPECIFIC_OPERATION_FAILED,
                        string.Format("DUT{0}: Disable debug mode failed with error code {1}", _parms.DutId, status));
                }
            }
        }

        /// <summary>
        /// Returns false without adding any entry to the errors collection, and Test does the same.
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
