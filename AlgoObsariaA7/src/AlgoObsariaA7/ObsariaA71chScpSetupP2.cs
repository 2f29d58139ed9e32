using System;
using System.Collections.ObjectModel;
using System.Reflection;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using ViperException = ViperExceptions.ViperException;

namespace AlgoObsariaA7
{
    /// <summary>
    ///  This class implements the OBSARIA A71CH SCP Setup.
    /// 
    /// For consumer accessories final provisioning, this is our last chance to install our SCP keys
    /// into the A71CH. Our A71CH has been provisioned with a mandatory SCP03 Secure Channel.
    /// To achieve this, we need to:
    /// - Provision new SCP keys using the PUT_KEY command. The keys are "Enc", "Mac" and "Dek" in GlobalPlatform terms.
    /// - Activate the SCP03 channel with a "SELECT" command followed by an "INITIALIZE UPDATE" and an "EXTERNAL AUTHENTICATE" command.
    /// If everything is OK, steps 1 and 2 should succeed.
    /// </summary>
    public class ObsariaA71chScpSetupP2 : IRun, IOperation
    {
        private ObsariaA71CHApduCommandsP2 _obsariaA71CHCommands;
        private ObsariaA71CHHelperP2 _obsariaA71chHelper;
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA71DataP2 _i2CA71chData;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;

        /// <summary>
        /// Constructor for ObsariaA71chScpSetup class.
        /// </summary>
        /// <param name="api">Currently I2Cphy api object</param>
        /// <param name="parameters">Current Parameter class for writing out debugging information</param>
        /// <param name="i2CA71chData">Current OBSARIA i2CA71chData object</param>
        /// <param name="obsariaSmartCard">Current OBSARIA SmartCard Driver object.</param>
        /// <param name="obsariaA71chCommands">Current OBSARIA A71CH APDU Driver object.</param>
        /// <param name="obsariaA71chHelper">Current OBSARIA A71CH helper library used.</param>
        public ObsariaA71chScpSetupP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 obsariaA71chCommands
                                , ObsariaA71CHHelperP2 obsariaA71chHelper)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71CHCommands = obsariaA71chCommands;
            _obsariaA71chHelper = obsariaA71chHelper;
        }

        /// <summary>
        /// Method that perform the OBSARIA A71CH SCP Setup
        /// Go into this implementation only if we're in the FINAL_JOB_PROCESS state,
        /// and if set fo features includes the SCP PROVISION SCP KEY
        /// Then the View is passed as Product Feature
        /// </summary>
        public void Run()
        {
            // The Final job process with ProvisionScpKeys is required; otherwise the step does
            // nothing.
            if (_parms.JobProcess == (int)ObsariaA71JobProcessIndexP2.FINAL_JOB_PROCESS
             && _i2CA71chData.Features.ProvisionScpKeys)
            {
                A71chApduErrorCodeP2 error = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                byte[] sck1, sck2, sck3;

                //we store the SCP keys in 3 variables, because thats what the PUT_KEY command takes
                //as variable. The SCP keys are referenced in a consolidated way inside _i2CA71chData;
                //we will therefore copy the values from this object.
                sck1 = new byte[16];
                sck2 = new byte[16];
                sck3 = new byte[16];

                // Each key source must hold at least 16 bytes or Array.Copy throws; a null source
                // throws instead of giving ERROR_NULLVALUE.
                Array.Copy(_i2CA71chData.ObsariaA71ChSecureChannelKey1, sck1, 16);
                Array.Copy(_i2CA71chData.ObsariaA71ChSecureChannelKey2, sck2, 16);
                Array.Copy(_i2CA71chData.ObsariaA71ChSecureChannelKey3, sck3, 16);

                // Never true, because the three arrays were just allocated.
                if ((sck1 == null)
                 || (sck2 == null)
                 || (sck3 == null)
                   )
                {
                    error = A71chApduErrorCodeP2.ERROR_NULLVALUE;
                }
                else
                {
                    //1) Install the new SCP keys:
                    error = _obsariaA71CHCommands.PutKeyCommand(_parms.DutId, sck1, sck2, sck3, _obsariaA71chHelper, _i2CA71chData);

                    //2) Verify they're working:
                    if ((error == A71chApduErrorCodeP2.ERROR_OK)
                        && _i2CA71chData.Features.ActivateScp)
                    {
                        //in order to trigger SCP03, we need to:
                        //->get a random number
                        //Compute a session key, the blaze crypto library does that.
                        //Compute a host cryptogram, the Blaze library does that.
                        //Send an init update command, to generate a random number that'll be a card cryptogram.
                        //Compare that with the host cryptogram; if they are equal, we can verify the keys are working.
                        //External Authenticate is required to turn SCP03 mode on.
                        byte[] initUpdtRxRandom;

                        // The chip's own random output is reused as the host challenge; only its
                        // first 8 bytes are used.
                        error = _obsariaA71CHCommands.GetRandomCommand(out initUpdtRxRandom, _parms.DutId);

                        if (error == A71chApduErrorCodeP2.ERROR_OK)
                        {
                            if (initUpdtRxRandom == null)
                            {
                                error = A71chApduErrorCodeP2.ERROR_NULLVALUE;
                            }
                            else
                            {
                                byte[] initUpdtRx;
                                byte[] initUpdtTxHostRandom = new byte[8];
                                byte[] sMac;
                                byte[] cardCryptogram;
                                byte[] hostCryptogram;

                                // The source must hold at least 8 bytes or the copy throws.
                                Array.Copy(initUpdtRxRandom, initUpdtTxHostRandom, initUpdtTxHostRandom.Length);

                                error = _obsariaA71CHCommands.InitializeUpdateCommand(_parms.DutId, initUpdtTxHostRandom, out initUpdtRx);

                                if (error == A71chApduErrorCodeP2.ERROR_OK)
                                {
                                    if (initUpdtRx == null)
                                    {
                                        error = A71chApduErrorCodeP2.ERROR_NULLVALUE;
                                    }
                                    else
                                    {
                                        //extract chip random from InitUpdate response; see G&D's documentation
                                        byte[] initUpdtRxChipRandom = new byte[8];

                                        //extract chip random from InitUpdate response; see G&D's documentation
                                        Array.Copy(initUpdtRx, 0x0D, initUpdtRxChipRandom, 0, initUpdtRxChipRandom.Length);

                                        try
                                        {
                                            // Only sck2 is passed in. The result is the session
                                            // value that all three later computations depend on,
                                            // so it must come first.
                                            sMac = _obsariaA71chHelper.ComputeSMac(_parms.DutId, sck2, initUpdtTxHostRandom ,initUpdtRxChipRandom, _i2CA71chData);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (CMAC_AES3), {1}",
                                                _parms.DutId, ex.Message);
                                            error = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                                            // Failures jump straight to the shared exit, which
                                            // makes the module unusable and throws.
                                            goto outch;
                                        }

                                        if (sMac == null)
                                        {
                                            error = A71chApduErrorCodeP2.ERROR_NULLVALUE;
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // Computed on the host so it can be compared with
                                                // the value the chip sent; a mismatch means the
                                                // installed keys do not match the host keys.
                                                cardCryptogram = _obsariaA71chHelper.ComputeCardCryptogram(_parms.DutId, sMac, initUpdtTxHostRandom, initUpdtRxChipRandom, _i2CA71chData);
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (CMAC_AES4), {1}",
                                                    _parms.DutId, ex.Message);
                                                error = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                                                goto outch;
                                            }

                                            if (cardCryptogram == null)
                                            {
                                                error = A71chApduErrorCodeP2.ERROR_NULLVALUE;
                                            }
                                            else
                                            {
                                                byte[] originalCardCryptogram = new byte[8];

                                                //extract chip cryptogram from InitUpdate response in order to fake "card authentication":
                                                Array.Copy(initUpdtRx, 0x15, originalCardCryptogram, 0, originalCardCryptogram.Length);


                                                if (_obsariaA71chHelper.CompareArrays(cardCryptogram, originalCardCryptogram) == false)
                                                {
                                                    error = A71chApduErrorCodeP2.ERROR_SCP_INIT_UPDATE_FAILED;
                                                    Logger.Error(" DUT{0}: Error! SCP Mutual Authentication failed with error {1} ", _parms.DutId, error);
                                                }
                                                else
                                                {
                                                    //chip cryptogram verification was ok, we compute the host one.
                                                    try
                                                    {
                                                        // The host cryptogram is computed only after the
                                                        // card cryptogram matches, so wrong keys never reach
                                                        // EXTERNAL AUTHENTICATE.
                                                        hostCryptogram = _obsariaA71chHelper.ComputeHostCryptogram(_parms.DutId, sMac, initUpdtTxHostRandom, initUpdtRxChipRandom, _i2CA71chData);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (CMAC_AES2), {1}",
                                                            _parms.DutId, ex.Message);
                                                        error = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                                                        goto outch;
                                                    }

                                                    if (hostCryptogram == null)
                                                    {
                                                        error = A71chApduErrorCodeP2.ERROR_NULLVALUE;
                                                    }
                                                    else
                                                    {
                                                        //we can enable SCP03 by sending an ExternalAuthenticate command
                                                        //secure channel enabled at this point!
                                                        byte[] mac;
                                                        // EXTERNAL AUTHENTICATE is what switches the secure
                                                        // channel on; every later command depends on it
                                                        // succeeding.
                                                        error = _obsariaA71CHCommands.ExternalAuthenticateCommand(
                                                            _parms.DutId,
                                                            sMac,
                                                            hostCryptogram,
                                                            out mac,
                                                            _obsariaA71chHelper,
                                                            _i2CA71chData);

                                                        if (error == A71chApduErrorCodeP2.ERROR_OK)
                                                        {
                                                            if (mac == null)
                                                            {
                                                                error = A71chApduErrorCodeP2.ERROR_NULLVALUE;
                                                            }
                                                            else if (mac.Length != 16)
                                                            {
                                                                error = A71chApduErrorCodeP2.ERROR_ARRAY_SIZE;
                                                            }
                                                            else
                                                            {
                                                                // The stored chaining value must be 16 bytes or
                                                                // longer, or the copy throws.
                                                                Array.Copy(mac, _i2CA71chData.ObsariaA71ChMacChainingValue, mac.Length);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                outch:
                if (error != A71chApduErrorCodeP2.ERROR_OK)
                {
                    // Any error, including a null result, makes the module unusable before
                    // throwing, so a DUT whose keys are half-provisioned never passes.
                    if (_obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        Logger.Error(" DUT:{0} - Error! Failed to put module in unsuable state after an error" +
                                     " has been detected during provisioning.", _parms.DutId);
                    }

                    // The message names this class through reflection, so renaming the class
                    // changes the logged text.
                    throw new ViperException(ErrorCodes.InvalidData, string.Format("Dut {0}: {1} failed with error code {2} ", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name, error));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this operation is optional.
        /// This operation is never an optional operation in the process for the A71ch Sample Code, so it will always return false.
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this operation is enabled.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets the display name of this operation.
        /// Whenever this operation is listed in the operations bubble in the ULTImate UI It will display the name OBSARIA A71CH SCP Setup.
        /// </summary>
        public string Name
        {
            get { return "OBSARIA A71CH SCP Setup";  }
        }

        /// <summary>
        /// Gets a value indicating whether this operation modifies the DUT.
        /// It will always return true.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Validates this operation.  This method is not implemented and returns false.
        /// </summary>
        /// <param name="errors">Collection of all from previously encountered errors.</param>
        /// <returns>Always false since method not implemented</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Test this operation.  This method is not implemented and returns false.
        /// <param name="errors">Collection of all from previously encountered errors.</param>
        /// <returns>Always false since method not implemented</returns>
        /// </summary>
        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Put.  This drive specific method is not implemented and returns null
        /// </summary>
        /// <param name="cmd">Command from calling function</param>
        /// <returns>Null pointer since this is not implemented for this driver</returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Get.  This drive specific method is not implemented and returns null
        /// </summary>
        /// <param name="msg">Message of command</param>
        /// <returns>Null pointer since this is not implemented for this driver</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Method allow directly puting data on drivers.  This method is not implemented and returns an empty byte array.
        /// </summary>
        /// <param name="data">Data to put on driver</param>
        /// <returns>Empty byte array since not implemented in driver</returns>
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// Method allow getting directly puting data on drivers.  This method is not implemented and returns an empty byte array.
        /// </summary>
        /// <param name="data">Data to get on driver</param>
        /// <returns>Empty byte array since not implemented in driver</returns>
        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// Gets a flag indicating if driver runs in Serial
        /// Since ULTImate AlgoI2C Phy is not thread safe all drivers using ULTImate AlgoI2C Phy must be 
        /// run in Serial.  This always returns true for this drivers.
        /// </summary>
        public bool RunSerial { get { return true; } }

        /// <summary>
        /// The static logging object.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    }
}
