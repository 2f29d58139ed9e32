/*
 * During PROVISIONING jobs, freezes each key pair and public key that the product properties mark
 * SET_LOCKED, then reads the credential info back to check that each of them is locked. The
 * credential info is read once before the first pass and again after every pass, and each freeze
 * command receives its object's status byte from the latest read. If a selected object is still
 * unlocked, the whole pass is repeated, up to a fixed number of attempts. A failed command or
 * exhausted attempts makes the module unusable and throws OverallFailure.
 */
using System;
using System.Collections.ObjectModel;
using AlgoI2CPhy;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System.Reflection;
using DataIO.Viper.DriverBase.Driver;

namespace AlgoObsariaA7
{
    public class ObsariaA71chFreezeSecurityObjects: IRun, IOperation
    {
        private readonly ObsariaA71CHApduCommands obsariaA71CHCommands;
        
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private readonly ObsariaA71Data _i2CA71chData;
        private readonly ObsariaA71chSmartCard _obsariaSmartCard;

        public ObsariaA71chFreezeSecurityObjects(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            obsariaA71CHCommands = new ObsariaA71CHApduCommands(_i2CA71chData, _obsariaSmartCard);
        }

        public void Run()
        {
            if(_parms.JobProcess == (int) ProvisioningLogic.PROVISIONING)
            {
                byte ignoreErrorCounter = 0;
                bool retryFreeze = false;
                A71chApduErrorCode apduErrorCode =  A71chApduErrorCode.ERROR_UNKNOWN;
                byte[] arrayGetCredentialInfo = new byte[Convert.ToUInt16(
                    Enum.GetNames(typeof(A71chCredentialStatusMap)).Length)];
                // These enum value arrays map a loop position to the index sent in the command and
                // to the slot read from the credential info.
                Array arrayKeyPairIndex = Enum.GetValues(typeof(A71chKeyPairIndex));
                Array arrayPublicKeyIndex = Enum.GetValues(typeof(A71chPublicKeyIndex));
                Array arrayCredentialStatusIndex = Enum.GetValues(typeof(A71chCredentialStatusMap));
                ObsariaA71CHHelper obsariaA71CHHelper = new ObsariaA71CHHelper();

                apduErrorCode = obsariaA71CHCommands.GetCredentialInfoCommand(out arrayGetCredentialInfo, _parms.DutId);
                // A failed first read skips the loop; the code is then not ERROR_OK, so the error
                // path at the end runs.
                bool commandFailed = apduErrorCode != A71chApduErrorCode.ERROR_OK;

                while(!commandFailed && (ignoreErrorCounter < Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR)))
                {
                    apduErrorCode = A71chApduErrorCode.ERROR_UNKNOWN;
                    retryFreeze = false;

                    for(byte keypairIndex=0; (keypairIndex<Enum.GetNames(typeof(A71chKeyPairIndex)).Length) && (commandFailed == false); keypairIndex++)
                    {
                        // Key pair i is frozen only when product property INDEX_KEY_PARIS + i is
                        // SET_LOCKED; its status byte comes from the credential-info slot named by
                        // the status map value at position i + 1, so key pair 0 uses position 1.
                        if(_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.INDEX_KEY_PARIS + keypairIndex)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED))
                        {
                            apduErrorCode = obsariaA71CHCommands.FreezeKeyPairCommand(
                                Convert.ToByte(arrayKeyPairIndex.GetValue(keypairIndex)),
                                arrayGetCredentialInfo[Convert.ToByte(arrayCredentialStatusIndex.GetValue(keypairIndex+1))],
                                _parms.DutId);
                            commandFailed = apduErrorCode != A71chApduErrorCode.ERROR_OK;
                        }
                    }

                    for(byte publicKeyIndex=0; (publicKeyIndex<Enum.GetNames(typeof(A71chPublicKeyIndex)).Length) && (commandFailed == false); publicKeyIndex++)
                    {
                        // Public keys use product properties counted from INDEX_PUBLIC_KEY and
                        // status map positions counted from 5, so public key 0 uses position 5.
                        if(_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.INDEX_PUBLIC_KEY + publicKeyIndex)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED))
                        {
                            apduErrorCode = obsariaA71CHCommands.FreezePublicKeyCommand(
                                Convert.ToByte(arrayPublicKeyIndex.GetValue(publicKeyIndex)),
                                arrayGetCredentialInfo[Convert.ToByte(arrayCredentialStatusIndex.GetValue(publicKeyIndex+5))],
                                _parms.DutId);
                            commandFailed = apduErrorCode != A71chApduErrorCode.ERROR_OK;
                        }
                    }

                    // A freeze failure stops both loops and leaves the retry loop with that
                    // command's error code.
                    if(commandFailed)
                        break;

                    // Re-reads the credential info, so the check below and the freeze commands of
                    // any further pass use the updated status bytes.
                    apduErrorCode = obsariaA71CHCommands.GetCredentialInfoCommand(out arrayGetCredentialInfo, _parms.DutId);
                    if(apduErrorCode != A71chApduErrorCode.ERROR_OK)
                        break;

                    // The check stops at the first selected object that is still unlocked, and the
                    // public-key loop is then skipped, so only that one object is logged per pass.
                    for(byte keypairIndex=0; (keypairIndex<Enum.GetNames(typeof(A71chKeyPairIndex)).Length) && (retryFreeze == false); keypairIndex++) 
                    {
                        if(_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.INDEX_KEY_PARIS + keypairIndex)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED) &&
                            obsariaA71CHHelper.IsKeyPairLocked(arrayGetCredentialInfo[Convert.ToByte(arrayCredentialStatusIndex.GetValue(keypairIndex+1))], _parms.DutId)==false)
                        {
                            retryFreeze = true;
                            ObsariaA71chFreezeSecurityObjects.Logger.Error(
                                $" DUT:{_parms.DutId} - Another attempt to send {MethodBase.GetCurrentMethod().DeclaringType.Name} due to Key Pair at Index {keypairIndex.ToString()} did not get locked.");
                        }
                    }

                    for(byte publicKeyIndex=0; (publicKeyIndex<Enum.GetNames(typeof(A71chPublicKeyIndex)).Length) && (retryFreeze == false); publicKeyIndex++) 
                    {
                        if(_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndex.INDEX_PUBLIC_KEY + publicKeyIndex)] == Convert.ToByte(ObsariaA71ChUserChoice.SET_LOCKED) &&
                            obsariaA71CHHelper.IsPublicKeyLocked(arrayGetCredentialInfo[Convert.ToByte(arrayCredentialStatusIndex.GetValue(publicKeyIndex+5))], _parms.DutId)==false)
                        {
                            retryFreeze = true;
                            ObsariaA71chFreezeSecurityObjects.Logger.Error(
                                $" DUT:{_parms.DutId} - Another attempt to send {MethodBase.GetCurrentMethod().DeclaringType.Name} due to Public Key at Index {publicKeyIndex.ToString()} did not get locked.");
                        }
                    }

                    // A retry resends the freeze for every selected object, including those
                    // already locked.
                    if(retryFreeze == true)
                    {
                        ignoreErrorCounter++;
                    }
                    else
                    {
                        apduErrorCode = A71chApduErrorCode.ERROR_OK;
                        break;
                    }

                    // For example, with a limit of 3, a third pass that still finds an unlocked
                    // object raises the counter to 3 and ends with
                    // ERROR_CONSUMED_NUMBER_OF_ATTEMPTS.
                    if(ignoreErrorCounter >= Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR))
                    {
                        apduErrorCode = A71chApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                        break;
                    }
                }

                // Reached with a non-OK code after a failed read, a failed freeze or exhausted
                // attempts; a pass in which all selected objects read as locked ends with ERROR_OK
                // instead.
                if(apduErrorCode != A71chApduErrorCode.ERROR_OK)
                {
                    //Put Module in Error State if applicable
                    if(obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCode.ERROR_OK)
                        ObsariaA71chFreezeSecurityObjects.Logger.Error($" DUT:{_parms.DutId} - Error! Failed to put module in unsuable state after an error has been detected during provisioning.");

                    throw new ViperException(ErrorCodes.OverallFailure, $"Dut {_parms.DutId}: {MethodBase.GetCurrentMethod().DeclaringType.Name} failed with error code {apduErrorCode} ");
                }
            }
        }

        public bool Optional => true;
        /// <summary>
        /// Set to true in the constructor; any value assigned later is kept.
        /// </summary>
        public bool Enabled { get; set; }
        public string Name => "OBSARIA A71CH Freeze Security Objects";
        public bool ModifiesDevice => true;

        /// <summary>
        /// These interface members return fixed values and send nothing to the device.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) { return false; }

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

        /// <summary>
        /// Fills eight bytes from the cryptographic random provider and reads them as an Int64 in
        /// the machine's byte order, so any value, negative ones included, can be returned.
        /// </summary>
        private static Int64 NextInt64()
        {
            var mBuffer = new byte[8];
            var rand = new System.Security.Cryptography.RNGCryptoServiceProvider();
            rand.GetBytes(mBuffer);
            return BitConverter.ToInt64(mBuffer, 0);
        }
    }
}
