/*
 * During provisioning jobs, sends a freeze-module command and then reads the applet info,
 * repeating both until the debug-mode flag in that info reads off or a fixed attempt count runs
 * out. A failed command, or running out of attempts, asks ObsariaA71CHApduCommands to put the
 * module in an unusable state and then aborts with a ViperException; if that request fails, the
 * failure is only logged. Other job processes send nothing to the device in this step.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System.Reflection;

namespace AlgoObsariaA7
{
    public class ObsariaA71chDisableDebugMode: IRun, IOperation
    {
        /// <summary>
        /// Created in the constructor from the data and smart-card objects; every command that Run
        /// sends goes through it.
        /// </summary>
        private readonly ObsariaA71CHApduCommands obsariaA71CHCommands;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private readonly ObsariaA71Data _i2CA71chData;
        private readonly ObsariaA71chSmartCard _obsariaSmartCard;


        public ObsariaA71chDisableDebugMode(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard)
        {
            _i2CA71chData = i2CA71chData;
            _parms = parameters;
            _api = api;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71CHCommands = new ObsariaA71CHApduCommands(_i2CA71chData, _obsariaSmartCard);
        }

        public bool Optional => false;

        /// <summary>
        /// The getter returns true whatever is assigned, so the constructor's assignment does not
        /// change it.
        /// </summary>
        public bool Enabled { get => true; set { } }

        public string Name => "OBSARIA A71CH Disable Debug Mode";

        public bool ModifiesDevice => false;

        public void Run()
        {
            // PROVISIONING_AND_PAIRING jobs skip this step entirely, unlike EnterProgMode and
            // FreezeGpData, which act for both job kinds.
            if(_parms.JobProcess == (int) ProvisioningLogic.PROVISIONING)
            {
                A71chApduErrorCode apduErrorCode = A71chApduErrorCode.ERROR_UNKNOWN;
                // Counts only the reads that still showed debug mode on; a failed command leaves
                // the loop without counting.
                byte ignoreStatusErrorsCounter = 0;
                byte[] arrayGetAppletInfo;
                ObsariaA71CHHelper obsariaA71CHHelper = new ObsariaA71CHHelper();

                while(ignoreStatusErrorsCounter < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                {
                    apduErrorCode = obsariaA71CHCommands.FreezeModuleCommand(
                        _parms.DutId);
                    if(apduErrorCode != A71chApduErrorCode.ERROR_OK)
                        break;

                    apduErrorCode = obsariaA71CHCommands.GetAppletInfoCommand(
                        out arrayGetAppletInfo,
                        _parms.DutId);
                    if(apduErrorCode != A71chApduErrorCode.ERROR_OK)
                        break;

                    // Tests byte 1 of the applet info; while it still reports debug mode on, the
                    // freeze is sent again on the next pass.
                    if(obsariaA71CHHelper.IsDebugModeOn(arrayGetAppletInfo[1]))
                    {
                        ignoreStatusErrorsCounter++;
                        ObsariaA71chDisableDebugMode.Logger.Info($"Info! Another attempt to set Debug Mode to OFF!");
                    }
                    else
                    {
                        apduErrorCode = A71chApduErrorCode.ERROR_OK;
                        break;
                    }
                }

                // For example, with a limit of 3, three reads that each showed debug mode on leave
                // the counter at 3 and replace the last ERROR_OK with
                // ERROR_CONSUMED_NUMBER_OF_ATTEMPTS.
                if(ignoreStatusErrorsCounter >= Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                {
                    apduErrorCode = A71chApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                }

                if(apduErrorCode != A71chApduErrorCode.ERROR_OK)
                {
                    // Runs before the throw; if this request fails it is only logged, and the
                    // exception still carries the original error code.
                    if(obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCode.ERROR_OK)
                        ObsariaA71chDisableDebugMode.Logger.Error($" DUT:{_parms.DutId} - Error! Failed to put module in unsuable state after an error has been detected during provisioning.");

                    throw new ViperException(ErrorCodes.OverallFailure, $"Dut {_parms.DutId}: {MethodBase.GetCurrentMethod().DeclaringType.Name} failed with error code {apduErrorCode} ");
                }
            }

        }

        /// <summary>
        /// These interface members return fixed values and send nothing to the device.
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

        public bool RunSerial => true;

    }
}
