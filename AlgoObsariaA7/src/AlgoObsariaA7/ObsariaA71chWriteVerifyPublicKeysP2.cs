using System;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Reflection;
using ViperExceptions;
using System.Collections.ObjectModel;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Wrapper for the ObsariaA71chWriteVerifyPublicKeys algorithm
    /// </summary>
    public class ObsariaA71chWriteVerifyPublicKeysP2 : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private ObsariaA71CHApduCommandsP2 _obsariaA71CHCommands;
        private ObsariaA71CHHelperP2 _obsariaA71chHelper;
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA71DataP2 _i2CA71chData;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;


        public ObsariaA71chWriteVerifyPublicKeysP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData,
                                                 ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 ObsariaA71CHCommands,
                                                    ObsariaA71CHHelperP2 ObsariaA71chHelper)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71CHCommands = ObsariaA71CHCommands;
            _obsariaA71chHelper = ObsariaA71chHelper;
        }

        /// <summary>
        /// [OBSARIA A71CH] Write Public Keys
        /// </summary>
        public void Run()
        {
            if (_parms.JobProcess == (byte)2) //production
            {
                A71chApduErrorCodeP2 apduResultCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                Byte attempts = 0;
                // Array for verifier's public keys
                byte[] compareValue = new byte[ObsariaA71chSettingsP2.PUBLIC_KEY_LENGHT_65_WITH_SLASH];
                byte[] publicKeyVerifier;
                // Every key is written unwrapped. The value is reset on each pass, before the
                // write and verify loop.
                byte wrapping = Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED);
                bool writeKey = false;
                bool abortLoop = false;

                // The loop count comes from the number of names in A71chPublicKeyIndexP2. Only
                // indexes 0 to 2 have a case, so any extra name leads to ERROR_INVALID_PARAMETER.
                for (byte publicKeyIndex = 0; publicKeyIndex < Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length; publicKeyIndex++)
                {
                    attempts = 0;
                    writeKey = false;
                    apduResultCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                    bool nextForLoop = false;

                    switch (publicKeyIndex)
                    {
                        case 0:
                            // Key A can only be supplied by the host. Any other option skips slot
                            // 0.
                            if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_A_OPTION)] == Convert.ToByte(A71chPublicKeyOptionP2.A_HOST_VERIFIER))
                            {
                                // Write user specified public key
                                // Prepare the ECC public key of the host CA.
                                compareValue[0] = (byte)A71chECCPublicKeyHeaderP2.WITHOUTSLASH_INCLUSIVE;   // 0x04.

                                // Second byte onwards, write the actual ECC public key.
                                for (byte pubKeyIndex = 0; pubKeyIndex < ObsariaA71chSettingsP2.PUBLIC_KEY_LENGHT_64_WITHOUT_SLASH; pubKeyIndex++)
                                {
                                    // compareValue is the 0x04 header followed by the 64 key bytes
                                    // read from the product properties, which makes 65 bytes.
                                    compareValue[pubKeyIndex + 1] = _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(pubKeyIndex + Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_A))];
                                }

                                // Copy the verifier ECC public key into ObsariaA71ChEccPublicKeyA
                                Array.Copy(_i2CA71chData.ObsariaA71ChProductProperties,
                                    64, _i2CA71chData.ObsariaA71ChEccPublicKeyA,
                                    0, _i2CA71chData.ObsariaA71ChEccPublicKeyA.Length);

                                // Mark writing device verifier ECC public key is required.
                                writeKey = true;
                            }
                            else
                            {
                                nextForLoop = true;
                            }
                            break;

                        case 1:
                            if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_B_OPTION)] == Convert.ToByte(A71chPublicKeyOptionP2.B_MODULE_LEVEL_RANDOM))
                            {
                                // Inject the random ECC public key using keypair index 3.
                                apduResultCode = _obsariaA71CHCommands.InjectRandomECCPublicKey(_parms.DutId, Convert.ToByte(A71chKeyPairIndexP2.KEYPAIR_INDEX_3), publicKeyIndex, out byte[] randomInjectedPublicKey);
                                if (apduResultCode != A71chApduErrorCodeP2.ERROR_OK)
                                {
                                    abortLoop = true;
                                    break;
                                }

                                // copy the first 65 bytes of the randomInjectedPublicKey into compareValue.
                                Array.Copy(randomInjectedPublicKey, compareValue, compareValue.Length);

                                // Copy the last 64 bytes of the randomInjectedPublicKey for comparison purpose.
                                Array.Copy(randomInjectedPublicKey, 1, _i2CA71chData.ObsariaA71ChEccPublicKeyB, 0, _i2CA71chData.ObsariaA71ChEccPublicKeyB.Length);
                            }
                            // Write static ECC public key into the secure element
                            else if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_B_OPTION)] == Convert.ToByte(A71chPublicKeyOptionP2.B_HOST_VERIFIER))
                            {
                                // Prepare the ECC public key of the host CA.
                                compareValue[0] = (byte)A71chECCPublicKeyHeaderP2.WITHOUTSLASH_INCLUSIVE;   // 0x04.

                                // Second byte onwards, write the actual ECC public key.
                                for (byte pubKeyIndex = 0; pubKeyIndex < ObsariaA71chSettingsP2.PUBLIC_KEY_LENGHT_64_WITHOUT_SLASH; pubKeyIndex++)
                                {
                                    compareValue[pubKeyIndex + 1] = _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(pubKeyIndex + Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_B))];
                                }

                                // Copy the verifier ECC public key into ObsariaA71ChEccPublicKeyB
                                Array.Copy(_i2CA71chData.ObsariaA71ChProductProperties,
                                    129, _i2CA71chData.ObsariaA71ChEccPublicKeyB,
                                    0, _i2CA71chData.ObsariaA71ChEccPublicKeyB.Length);

                                // Mark writing device verifier ECC public key is required.
                                writeKey = true;
                            }
                            else
                            {
                                nextForLoop = true;
                            }
                            break;

                        case 2:
                            // Inject the random ECC public key if it was required using keypair index 3.
                            if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_C_OPTION)] == Convert.ToByte(A71chPublicKeyOptionP2.C_MODULE_LEVEL_RANDOM))
                            {
                                // Inject the random ECC public key using keypair index 3.
                                apduResultCode = _obsariaA71CHCommands.InjectRandomECCPublicKey(_parms.DutId, Convert.ToByte(A71chKeyPairIndexP2.KEYPAIR_INDEX_3), publicKeyIndex, out byte[] randomInjectedPublicKey);
                                if (apduResultCode != A71chApduErrorCodeP2.ERROR_OK)
                                {
                                    abortLoop = true;
                                    break;
                                }

                                // copy the first 65 bytes of the randomInjectedPublicKey into compareValue.
                                Array.Copy(randomInjectedPublicKey, compareValue, compareValue.Length);

                                // Copy the last 64 bytes of the randomInjectedPublicKey for comparison purpose.
                                Array.Copy(randomInjectedPublicKey, 1, _i2CA71chData.ObsariaA71ChEccPublicKeyC, 0, _i2CA71chData.ObsariaA71ChEccPublicKeyC.Length);
                            }
                            // Write static ECC public key into the secure element if it is defined
                            else if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_C_OPTION)] == Convert.ToByte(A71chPublicKeyOptionP2.C_HOST_VERIFIER))
                            {
                                // Prepare the ECC public key of the device CA.
                                compareValue[0] = (byte)A71chECCPublicKeyHeaderP2.WITHOUTSLASH_INCLUSIVE;   // 0x04.

                                // Second byte onwards, write the actual ECC public key.
                                for (byte pubKeyIndex = 0; pubKeyIndex < ObsariaA71chSettingsP2.PUBLIC_KEY_LENGHT_64_WITHOUT_SLASH; pubKeyIndex++)
                                {
                                    compareValue[pubKeyIndex + 1] = _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(pubKeyIndex + Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_C))];
                                }

                                // Copy the verifier ECC public key into ObsariaA71ChEccPublicKeyC
                                Array.Copy(_i2CA71chData.ObsariaA71ChProductProperties,
                                    194, _i2CA71chData.ObsariaA71ChEccPublicKeyC,
                                    0, _i2CA71chData.ObsariaA71ChEccPublicKeyC.Length);

                                // Mark writing device verifier ECC public key is required.
                                writeKey = true;
                            }
                            else
                            {
                                nextForLoop = true;
                            }
                            break;

                        default:
                            apduResultCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                            abortLoop = true;
                            break;
                    }

                    if (abortLoop)
                    {
                        break;
                    }

                    wrapping = Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED);
                    // A skipped slot counts as success, so an unused last slot does not leave
                    // ERROR_UNKNOWN behind and set off the failure path.
                    if (nextForLoop)
                    {
                        apduResultCode = A71chApduErrorCodeP2.ERROR_OK;
                        continue;
                    }

                    // A write or read error leaves this loop at once. Only a mismatch between the
                    // read-back key and the reference causes a retry, which rewrites the key when
                    // writeKey is set.
                    do
                    {
                        // Write public key.
                        if (writeKey)
                        {
                            apduResultCode = _obsariaA71CHCommands.SetPublicKeyCommand(publicKeyIndex, wrapping, compareValue, _parms.DutId);
                            if (apduResultCode != A71chApduErrorCodeP2.ERROR_OK)
                            {
                                break;
                            }
                        }

                        // Get public key.
                        apduResultCode = _obsariaA71CHCommands.GetPublicKeyCommand(publicKeyIndex, out publicKeyVerifier, _parms.DutId);
                        if (apduResultCode != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            break;
                        }

                        // Compare against the reference value.
                        if (!_obsariaA71chHelper.CompareArrays(publicKeyVerifier, compareValue))
                        {
                            attempts++;
                            Logger.Info("Info! Another attempt to inject public key due to failed verification!");
                        }
                        else
                        {
                            apduResultCode = A71chApduErrorCodeP2.ERROR_OK;
                            break;
                        }
                    }

                    while (attempts < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR));

                    // The retries all failed verification, so the error is reported as consumed
                    // attempts rather than as the last APDU code.
                    if (attempts >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                    {
                        apduResultCode = A71chApduErrorCodeP2.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                        break;
                    }

                    if (apduResultCode != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        break;
                    }
                }

                // On any failure the module is made unusable. The exception reuses the
                // symmetric-key error code, with this class's name in the message.
                if (apduResultCode != A71chApduErrorCodeP2.ERROR_OK)
                {
                    if (_obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        Logger.Error(" DUT:{0} - Error! Failed to put module in unsuable state after an error has been detected during provisioning.", _parms.DutId);
                    }
                    throw new ViperException(ErrorCodes.ERROR_NPX_WRITE_SYMMETRIC_KEY_A71CH, string.Format("Dut {0}: {1} failed with error code {2} ", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name, apduResultCode));
                }
            }

        }

        /// <summary>
        /// Driver is optional or not;  true means optional;  false means required
        /// </summary>
        public bool Optional => false;

        /// <summary>
        /// Returns true if this driver is enabled, false otherwise
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Get product name of this driver
        /// </summary>
        public string Name => "OBSARIA A71CH Write Public Keys";

        /// <summary>
        /// Does this driver modifies the device during its operation?
        /// Retruns true, if this driver modifies the device during its operation.
        /// Retruns false, if this driver DOES NOT modifies the device during its operation.
        /// </summary>
        public bool ModifiesDevice => true;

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
        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }


        /// <summary>
        /// Send message to the driver
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// General purpose method to query driver properties
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            return null;
        }

        public byte[] PutData(byte[] data)
        {
            return new byte[] { };
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[] { };
        }

        public bool RunSerial => true;
    }
}
