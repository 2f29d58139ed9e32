/*
 * For a job whose JobProcess is DEBUG_MODE_OFF, Run sends the freeze-module command to the device
 * under test, using an APDU command object built from the shared device data and smart card. For
 * any other job Run does nothing. If the command fails, Run tries to put the module in an unusable
 * state and then throws a ViperException, which ends the step. The other IRun members only return
 * fixed values.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoObsariaA71Syrera
{
    public class ObsariaA71DisableDebugMode : IRun, IOperation
    {
        /// <summary>
        /// Public, and built here from the same data and smart-card objects the step receives,
        /// unlike the two other steps in this document, which get their command object from the
        /// caller.
        /// </summary>
        public ObsariaA71CHApduCommandsP2 obsariaA71CHCommands;
        private readonly A7000Parameters _parms;
        private readonly IAlgoI2CApi _api;
        private readonly ObsariaA71DataSyrera _i2Ca71Data;
        private readonly ObsariaA71chSmartCardP2 _obsariaSmartCard;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public ObsariaA71DisableDebugMode(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataSyrera i2Ca71Data, ObsariaA71chSmartCardP2 obsariaSmartCard)
        {
            _i2Ca71Data = i2Ca71Data;
            _parms = parameters;
            _api = api;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71CHCommands = new ObsariaA71CHApduCommandsP2(_i2Ca71Data, _obsariaSmartCard);
        }

        #region IRun Members
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Always reads true; any value assigned, including the constructor's, is discarded.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
            set { }
        }

        public string Name
        {
            get { return "OBSARIA A71CH Disable Debug Mode"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }
        #endregion

        #region  IRun Methods
        public void Run()
        {
            // Any JobProcess other than DEBUG_MODE_OFF skips the whole body, so Run returns
            // without sending anything to the device.
            if ((Int32)A71chPlatformJobProcessP2.DEBUG_MODE_OFF == _parms.JobProcess)
            {
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Entering {1}.", _parms.DutId,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                // ERROR_UNKNOWN is overwritten at once by the command result and only gives status
                // a defined starting value.
                A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                status = obsariaA71CHCommands.FreezeModuleCommand(_parms.DutId);
                // On any non-OK result, Run tries to make the module unusable before throwing. If
                // that second command also fails, the failure is only logged, and the exception
                // still reports the original freeze status.
                if (status != A71chApduErrorCodeP2.ERROR_OK)
                {
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Put module in unusable state!", _parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId))
                    {

                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during provisioning.", _parms.DutId);
                    }
                    // The Leaving trace is written before the throw, so the debug log shows the
                    // exit on the failure path as well as on the normal one.
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                    throw new ViperException(ErrorCodes.SendCommandFailed, string.Format("DUT{0}: Disable debug mode failed with error code {1}.", _parms.DutId, status));

                }
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
            }
        }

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
            return new byte[]{};
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[] { };
        }


        public bool RunSerial
        {
            get
            {
                return true;
            }
        }
        #endregion
    }
}
