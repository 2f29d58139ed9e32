/*
 * Writes and verifies public keys for as many slots as A71chPublicKeyIndex has names, and treats
 * slots 0, 1 and 2 individually. For each slot Run builds a 65-byte buffer with a leading 0x04
 * followed by 64 key bytes. Slot 0 always takes its key from the product properties. Slots 1 and 2
 * take it from the product properties when the matching "required" byte is nonzero; otherwise they
 * obtain it from InjectRandomECCPublicKey. Each key is also stored in the shared data object with
 * an OEM-provided flag. A retry loop then writes the key if needed, reads it back and compares it.
 * Any command error, exhausted attempts or an index beyond 2 ends at ScriptResult, which puts the
 * device into an unusable state and throws.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoI2CBasic;


namespace AlgoObsariaA7
{
    /// <summary>
    /// This script is part of test sequencer. It implements Write and Verify public keys.
    /// </summary>
    public class ObsariaA71chWriteVerifyPublicKeys:IRun, IOperation
    {
        #region "Variables"
        
        /// <summary>
        /// Built in the constructor from the same shared data and smart-card objects this step
        /// receives.
        /// </summary>
        private ObsariaA71CHApduCommands obsariaA71CHCommands;
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA71Data _i2CA71chData;
        private ObsariaA71chSmartCard _obsariaSmartCard;


        #endregion

        #region "Constructor"
        
        /// <summary>
        /// Sets Enabled to true and creates the command object; no device traffic happens until
        /// Run.
        /// </summary>
        public ObsariaA71chWriteVerifyPublicKeys(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71Data i2CA71chData, ObsariaA71chSmartCard obsariaSmartCard)
        {
            this._parms = parameters;
            this._api = api;
            this._i2CA71chData = i2CA71chData;
            this.Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;

            obsariaA71CHCommands = new ObsariaA71CHApduCommands(_i2CA71chData, _obsariaSmartCard);

        }
        #endregion

        #region "Methods"

        public void Run()
        {
            if (this._parms.JobProcess == (int)JobProcessType.AlgoStartTask)
            {
                A71chApduErrorCode errorCode = A71chApduErrorCode.ERROR_UNKNOWN;
                byte attempt = 0;
                // One buffer serves all slots, and every case writes all 65 bytes before use, so
                // no bytes carry over from the previous key.
                byte[] publicKeyApduData = new byte[65];
                byte[] publicKeyRead;
                byte unwrappedIndicator = Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED);
                // True means the key is written with SetPublicKeyCommand before read-back. False
                // (random-key path) means the loop only reads back and compares.
                bool recoverRequired = false;
                
                ObsariaA71CHHelper helper = new ObsariaA71CHHelper();

                // The loop count is the number of names in A71chPublicKeyIndex. A fourth or later
                // name would land in the default case and fail with ERROR_INVALID_PARAMETER.
                for (byte index = 0; index < Enum.GetNames(typeof(A71chPublicKeyIndex)).Length; index++)
                {
                    // Attempt count, write flag and error code restart for each key, so retries
                    // are counted per slot.
                    attempt = 0;
                    recoverRequired = false;
                    errorCode =  A71chApduErrorCode.ERROR_UNKNOWN;
                    
                    switch(index)
                    {
                        case (byte)A71chPublicKeyIndex.PUBLICKEY_INDEX_0:
                    publicKeyApduData[0] = 0x04;
                    //get public key A from product properties
                    for (byte i = 0; i < 64; i++)
                    {
                                // Reads 64 bytes starting at the ROOT_CA_PUBLICKEY_A index. That
                                // index plus 63 must stay inside the 282-byte product properties
                                // array, or this throws IndexOutOfRangeException.
                                publicKeyApduData[i + 1] = _i2CA71chData.ObsariaA71ChProductProperties[i + (UInt16)ObsariaA71ChProductPropertiesIndex.ROOT_CA_PUBLICKEY_A];
                    }
                            // The stored copy is taken from the fixed offset 64 for the 64-byte
                            // length of ObsariaA71ChEccPublicKeyA, separately from the enum index
                            // used for the APDU buffer.
                            Array.Copy(_i2CA71chData.ObsariaA71ChProductProperties, 64, _i2CA71chData.ObsariaA71ChEccPublicKeyA, 0, _i2CA71chData.ObsariaA71ChEccPublicKeyA.Length);
                            // Flag 0x01 records that this key came from the product properties;
                            // the random-key branches below set 0x00.
                            _i2CA71chData.ObsariaA71ChEccPublicKeyAprovidedByOem[0] = 0x01;
                            recoverRequired = true;
                            break;
                        
                        case (byte)A71chPublicKeyIndex.PUBLICKEY_INDEX_1:
                            // A zero "required" byte selects a key from InjectRandomECCPublicKey
                            // using keypair index 3 and this slot index. Any other value selects
                            // the product-properties key.
                            if (_i2CA71chData.ObsariaA71ChProductProperties[(UInt16)ObsariaA71ChProductPropertiesIndex.ROOT_CA_PUBLICKEY_B_REQUIRED] == 0x00)
                            {
                                byte[] keypairAndPublicKey;
                                errorCode = obsariaA71CHCommands.InjectRandomECCPublicKey(_parms.DutId, (byte)A71chKeyPairIndex.KEYPAIR_INDEX_3, index, out keypairAndPublicKey);
                                if (errorCode != A71chApduErrorCode.ERROR_OK)
                                {
                                    // Jumping to ScriptResult skips all remaining slots and goes
                                    // straight to the failure handling.
                                    goto ScriptResult;
                                }

                                // The returned array must hold at least 65 bytes, or Array.Copy
                                // throws ArgumentException. Its first 65 bytes become the expected
                                // value, and bytes 1 to 64 become the stored key.
                                Array.Copy(keypairAndPublicKey, publicKeyApduData, publicKeyApduData.Length);
                                Array.Copy(keypairAndPublicKey, 1, _i2CA71chData.ObsariaA71ChEccPublicKeyB, 0, _i2CA71chData.ObsariaA71ChEccPublicKeyB.Length);
                                _i2CA71chData.ObsariaA71ChEccPublicKeyBprovidedByOem[0] = 0x00;
                            }
                            else
                            {
                                publicKeyApduData[0] = 0x04;
                                for (byte i = 0; i < 64; i++)
                                {
                                    publicKeyApduData[i + 1] = _i2CA71chData.ObsariaA71ChProductProperties[i + (UInt16)ObsariaA71ChProductPropertiesIndex.ROOT_CA_PUBLICKEY_B];
                                }
                                
                                // As for key A, the stored copy uses a fixed offset, here 129,
                                // rather than the ROOT_CA_PUBLICKEY_B index.
                                Array.Copy(_i2CA71chData.ObsariaA71ChProductProperties, 129, _i2CA71chData.ObsariaA71ChEccPublicKeyB, 0, _i2CA71chData.ObsariaA71ChEccPublicKeyB.Length);
                                _i2CA71chData.ObsariaA71ChEccPublicKeyBprovidedByOem[0] = 0x01;

                                recoverRequired = true;
                            }
                            break;

                        case (byte)A71chPublicKeyIndex.PUBLICKEY_INDEX_2:
                            // Same selection as slot 1, using the C "required" byte and storing
                            // into the C buffers.
                            if (_i2CA71chData.ObsariaA71ChProductProperties[(UInt16)ObsariaA71ChProductPropertiesIndex.ROOT_CA_PUBLICKEY_C_REQUIRED] == 0x00)
                            {
                                byte[] keypairAndPublicKey;
                                errorCode = obsariaA71CHCommands.InjectRandomECCPublicKey(_parms.DutId, (byte)A71chKeyPairIndex.KEYPAIR_INDEX_3, index, out keypairAndPublicKey);
                                if (errorCode != A71chApduErrorCode.ERROR_OK)
                                {
                                    goto ScriptResult;
                                }

                                Array.Copy(keypairAndPublicKey, publicKeyApduData, publicKeyApduData.Length);
                                Array.Copy(keypairAndPublicKey, 1, _i2CA71chData.ObsariaA71ChEccPublicKeyC, 0, _i2CA71chData.ObsariaA71ChEccPublicKeyC.Length);
                                _i2CA71chData.ObsariaA71ChEccPublicKeyCprovidedByOem[0] = 0x00;
                            }
                            else
                            {
                                publicKeyApduData[0] = 0x04;
                                for (byte i = 0; i < 64; i++)
                                {
                                    publicKeyApduData[i + 1] = _i2CA71chData.ObsariaA71ChProductProperties[i + (UInt16)ObsariaA71ChProductPropertiesIndex.ROOT_CA_PUBLICKEY_C];
                                }

                                // Fixed offset 194, 64 bytes long, fills the stored key C.
                                Array.Copy(_i2CA71chData.ObsariaA71ChProductProperties, 194, _i2CA71chData.ObsariaA71ChEccPublicKeyC, 0, _i2CA71chData.ObsariaA71ChEccPublicKeyC.Length);
                                _i2CA71chData.ObsariaA71ChEccPublicKeyCprovidedByOem[0] = 0x01;

                                recoverRequired = true;
                            }
                            break;
                        // Reached only when the enum has more names than the three handled cases.
                        default:
                            errorCode = A71chApduErrorCode.ERROR_INVALID_PARAMETER;
                            goto ScriptResult;
                    }
                    unwrappedIndicator = Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED);

                    // For example, with a limit of 3 and three mismatches in a row, attempt ends
                    // at 3, the loop exits, and the check below reports
                    // ERROR_CONSUMED_NUMBER_OF_ATTEMPTS.
                    while (attempt < (Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR)))
                    {
                            // On the random-key path no write happens, so each retry only reads
                            // the slot again.
                            if (recoverRequired)
                            {
                                errorCode = obsariaA71CHCommands.SetPublicKeyCommand(index, unwrappedIndicator, publicKeyApduData, _parms.DutId);
                        if(errorCode != A71chApduErrorCode.ERROR_OK)
                        {
                            goto ScriptResult;
                        }
                            }
                        // A command error here ends the whole run instead of consuming an attempt;
                        // only a content mismatch is retried.
                        errorCode = obsariaA71CHCommands.GetPublicKeyCommand(index, out publicKeyRead, _parms.DutId);
                        if (errorCode != A71chApduErrorCode.ERROR_OK)
                        {
                            goto ScriptResult;
                        }

                        // A match sets ERROR_OK and leaves the retry loop, and the next slot
                        // begins.
                        if (helper.CompareArrays(publicKeyRead, publicKeyApduData) == false)
                        {
                            attempt++;
                            Logger.Info("Info! Another attempt to inject public key due to failed verification!");
                        }
                        else
                        {
                                errorCode = A71chApduErrorCode.ERROR_OK;
                            break;
                        }
                    }
                        
                    // This break leaves the outer for loop, so later slots are not written, and
                    // control falls through to the failure handling.
                    if (attempt >= (Convert.ToByte(A71chNumberOfAttempts.DUE_TO_STATUS_ERROR)))
                    {
                        errorCode = A71chApduErrorCode.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                            break;
                    }

                }
 
                // Check if script was successful
                ScriptResult:
                if (errorCode != A71chApduErrorCode.ERROR_OK)
                {
                    // Put module in unusable state if any failure occurred.
                    if (A71chApduErrorCode.ERROR_OK != obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        // A failure of this call is only logged, and the exception below is thrown
                        // regardless.
                        Logger.Error(" DUT:{0} - Error! Failed to put module in unsuable state after an error has been detected during provisioning.", _parms.DutId);
                    }
                    // The message names the declaring class through reflection, followed by the
                    // error code that ended the run.
                    throw new ViperException(ErrorCodes.DE_ALGO_ERROR_WRITE_PUBLIC_KEYS_FAILED, string.Format("Dut {0}: {1} failed with error code {2} ", _parms.DutId, System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name, errorCode));
                }
            }
        }
        #endregion

        #region "Properties"
        
        // Methods in IRun    
        public bool Optional
        {
            // Reports this step as optional, unlike the secure-key-update step, which returns
            // false.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// This script is enabled by default. But, can be enabled/disabled via Dme.
        /// </summary>

        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// Name of the script. This properties returns the name of the script.
        /// </summary>
        public string Name
        {
            get
            {
                return "OBSARIA A71CH Write Public Keys";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return true;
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
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        public bool RunSerial
        {
            get
            {
                return true;
            }
        }

        // End of Methods in IRun  
        #endregion

        #region "Helper functions"

        /// <summary>
        /// Return random pseudo-Int64 value
        /// </summary>
        private static long NextInt64()
        {
            // Fills eight bytes from the cryptographic random generator and reads them as an Int64
            // in the machine's byte order, so any value, negative ones included, can result.
            var bytes = new byte[sizeof(Int64)];
            new System.Security.Cryptography.RNGCryptoServiceProvider().GetBytes(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }

        #endregion

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    }
	
}
