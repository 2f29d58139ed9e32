/*
 * Writes up to three root CA ECC public keys (A, B, C) into the device under test, reads each back
 * and compares it. If any step fails, it marks the module unusable and throws. Configuration
 * properties choose, per key, whether it is skipped, taken from a stored key handle, or (for B and
 * C only) generated in the device. Run first records these choices in the shared
 * ObsariaA71DataSyrera object, then provisions only when the job process asks for it. For each key
 * index, Run fills one command buffer, and the APDU command object writes and reads it in a retry
 * loop. GetPublicKey turns a stored DER key into the raw point bytes placed in that buffer.
 */
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using static AlgoObsariaA71Syrera.ObsariaA71HelperSyrera;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using ViperException = ViperExceptions.ViperException;

namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// Implements the IOperation metadata and IRun; Run is the only member that sends commands to
    /// the device.
    /// </summary>
    public class ObsariaA71WriteVerifyPublicKeys : IRun, IOperation
    {
        /// <summary>
        /// Sends the set, get and generate public key commands, and the unusable-state command used
        /// on failure.
        /// </summary>
        private ObsariaA71CHApduCommandsP2 _obsariaA71CHCommands;
        /// <summary>
        /// Used here only for the byte-array comparison in the verification step.
        /// </summary>
        private ObsariaA71CHHelperP2 _obsariaA71chHelper;
        /// <summary>
        /// Supplies the DutId used in every log and command, and the JobProcess value that decides
        /// whether Run provisions anything.
        /// </summary>
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Shared data object. Run writes the key sources, lock flags and raw X‖Y key bytes into
        /// it, and GetPublicKey reads the stored key data and decoder through it.
        /// </summary>
        private ObsariaA71DataSyrera _i2CA71chData = null;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard = null;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


        /// <summary>
        /// Key A uses a smaller option type than B and C. Run treats only KEY_INJECTED as present
        /// and every other value as a skip.
        /// </summary>
        [SecurityConfigurable("Root CA Key A", ConfigurationAccess.ReadWrite, "Public Key A to be injected into device.")]
        public RootCASmallKeyOption RootCaKeyA { get; set; }

        /// <summary>
        /// Holds the handle that GetPublicKey resolves. It is shown only when key A is injected,
        /// and Validate requires data in it in that case.
        /// </summary>
        [SecurityConfigurable("ECC Public Key A", ConfigurationAccess.ReadWrite, "Root CA Public Key A", ConfigurationPresentation.Text)]
        [DependentConfigurable("Root CA Key A", Condition.Equals, RootCASmallKeyOption.KEY_INJECTED)]
        public KeySpecialFeature EccCaKeyA { get; set; }

        /// <summary>
        /// Shown for any option except KEY_UNUSED. Run only copies this flag into the shared data
        /// object and sends no lock command itself.
        /// </summary>
        [SecurityConfigurable("Lock ECC Public Key A", ConfigurationAccess.ReadWrite, "Lock Root CA ECC Public Key A.")]
        [DependentConfigurable("Root CA Key A", Condition.NotEquals, RootCASmallKeyOption.KEY_UNUSED)]
        public bool LockPubKeyA { get; set; }


        /// <summary>
        /// Unlike key A, key B can also be generated in the device, which the
        /// KEY_GENERATED_IN_DEVICE case in Run handles.
        /// </summary>
        [SecurityConfigurable("Root CA Key B", ConfigurationAccess.ReadWrite, "Public Key B to be injected into file.")]
        public RootCAKeyOption RootCaKeyB { get; set; }

        [SecurityConfigurable("ECC Public Key B", ConfigurationAccess.ReadWrite, "Root CA Public Key B", ConfigurationPresentation.Text)]
        [DependentConfigurable("Root CA Key B", Condition.Equals, RootCAKeyOption.KEY_INJECTED)]
        public KeySpecialFeature EccCaKeyB { get; set; }

        [SecurityConfigurable("Lock ECC Public Key B", ConfigurationAccess.ReadWrite, "Lock Root CA ECC Public Key B.")]
        [DependentConfigurable("Root CA Key B", Condition.NotEquals, RootCAKeyOption.KEY_UNUSED)]
        public bool LockPubKeyB { get; set; }


        /// <summary>
        /// Same option set and handling as key B, applied to public key index 2.
        /// </summary>
        [SecurityConfigurable("Root CA Key C", ConfigurationAccess.ReadWrite, "Public Key C to be injected into device.")]
        public RootCAKeyOption RootCaKeyC { get; set; }

        [SecurityConfigurable("ECC Public Key C", ConfigurationAccess.ReadWrite, "Root CA Public Key C", ConfigurationPresentation.Text)]
        [DependentConfigurable("Root CA Key C", Condition.Equals, RootCAKeyOption.KEY_INJECTED)]
        public KeySpecialFeature EccCaKeyC { get; set; }

        [SecurityConfigurable("Lock ECC Public Key C", ConfigurationAccess.ReadWrite, "Lock Root CA ECC Public Key C.")]
        [DependentConfigurable("Root CA Key C", Condition.NotEquals, RootCAKeyOption.KEY_UNUSED)]
        public bool LockPubKeyC { get; set; }


        public ObsariaA71WriteVerifyPublicKeys(IAlgoI2CApi api,
                                           A7000Parameters parameters,
                                           ObsariaA71DataSyrera i2CA71chData,
                                           ObsariaA71chSmartCardP2 obsariaSmartCard,
                                           ObsariaA71CHApduCommandsP2 ObsariaA71CHCommands,
                                           ObsariaA71CHHelperP2 ObsariaA71chHelper)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            // Enabled starts true; nothing in this class reads it.
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71CHCommands = ObsariaA71CHCommands;
            _obsariaA71chHelper = ObsariaA71chHelper;

            // All three key features are created up front, so Validate and Run can read their data
            // and handles without null checks whatever option is chosen.
            this.EccCaKeyA = new KeySpecialFeature(SecurityDataUser.InternalUse, true) { UseCaseTemplateKey = "ECDSA_PUBLIC_KEY_TEMPLATE" };
            this.EccCaKeyB = new KeySpecialFeature(SecurityDataUser.InternalUse, true) { UseCaseTemplateKey = "ECDSA_PUBLIC_KEY_TEMPLATE" };
            this.EccCaKeyC = new KeySpecialFeature(SecurityDataUser.InternalUse, true) { UseCaseTemplateKey = "ECDSA_PUBLIC_KEY_TEMPLATE" };
        }

        /// <summary>
        /// Retrieve public key by handle.
        /// </summary>
        public ObsariaA71HelperSyrera.A71ApduErrorCodeSyrera GetPublicKey(ObsariaA71DataSyrera i2CA71Data,
                                                                           A7000Parameters a71Param,
                                                                           String keyHandle,
                                                                           int keyIndex,
                                                                           out byte[] pubKey)
        {
            // initialize params.
            pubKey = null;

            // Looks up the stored key object by its handle. The result is DER-encoded and must be
            // decoded before it can go into a command.
            byte[] pubKeyDer = ObsariaA71HelperSyrera.HsmCallGetDataObject(i2CA71Data, keyHandle);
            WriteDebugLine(" DUT{0} - GetPublicKey: pubKeyDerFormat{1}={2} ", a71Param.DutId, keyIndex, ConvertByteToString(pubKeyDer));

            // Null or empty means nothing was returned for the handle. In that case pubKey stays
            // null and the caller aborts provisioning.
            if (pubKeyDer == null || pubKeyDer.Length == 0)
            {
                Logger.Error(" DUT{0} - GetPublicKey: Public Key #{1} DER cannot be retrieved.", a71Param.DutId, keyIndex);
                return A71ApduErrorCodeSyrera.ERROR_CANNOT_RETRIEVE_PUB_KEY;
            }

            // -------------------------------------------------------------------
            // Decode the public part of the key from its DER form.
            // -------------------------------------------------------------------
            pubKey = i2CA71Data.PtrSyrera.InvokeProvideChipData(a71Param.DutId, "decode-asymmetric-key", "ec-public", pubKeyDer);
            // The decoded bytes are logged before the size check, so a key of the wrong size still
            // shows up in the debug trace.
            WriteDebugLine(" DUT{0} - GetPublicKey: pubKey{1} = {2}", a71Param.DutId, keyIndex, ConvertByteToString(pubKey));

            // Check public key's length.
            if (pubKey.Length != (int)A71chPubKeyLengthP2.ECC_KEY_POINT_UNCOMPRESSED &&
                pubKey.Length != (int)A71chPubKeyLengthP2.ECC_KEY_X_Y_COMPONENTS)
            {
                // Two sizes are accepted: the uncompressed point with its leading prefix byte, and
                // the bare X‖Y components. The log names only the uncompressed size as expected.
                // On this error pubKey still holds the decoded bytes, but the caller discards
                // them.
                Logger.Error(" DUT{0} - GetPublicKey: Invalid Size for Public Key #{1}. KeySize={2} ExpectedKeySize={3}", a71Param.DutId, keyIndex, pubKey.Length, (byte)A71chPubKeyLengthP2.ECC_KEY_POINT_UNCOMPRESSED);
                return A71ApduErrorCodeSyrera.ERROR_INVALID_PUBKEY_SIZE;
            }
            // On success pubKey has one of the two accepted lengths, and the caller branches on
            // that length.
            return A71ApduErrorCodeSyrera.ERROR_OK;
        }

        /// <summary>
        /// Records the configuration, then, for the matching job process, writes and verifies keys
        /// in index order and stops at the first failure. A failure puts the module in an unusable
        /// state and throws ViperException; success returns normally.
        /// </summary>
        public void Run()
        {
            // The configuration is copied before the job-process check, so the shared data object
            // holds it even when this step skips provisioning.
            _i2CA71chData.PublicKeyA = (RootCASmallKeyOption.KEY_INJECTED == RootCaKeyA);
            _i2CA71chData.PublicKeyASource = (byte)RootCaKeyA;
            _i2CA71chData.LockPubKeyA = LockPubKeyA;

            // B and C are marked present when their option's numeric value is above zero, not by
            // comparing with KEY_INJECTED. The Source fields keep the raw option value so the two
            // cases can be told apart.
            _i2CA71chData.PublicKeyB = (0 < (byte)RootCaKeyB);
            _i2CA71chData.PublicKeyBSource = (byte)RootCaKeyB;
            _i2CA71chData.LockPubKeyB = LockPubKeyB;

            _i2CA71chData.PublicKeyC = (0 < (byte)RootCaKeyC);
            _i2CA71chData.PublicKeyCSource = (byte)RootCaKeyC;
            _i2CA71chData.LockPubKeyC = LockPubKeyC;

            // Any other job process returns here without sending a device command.
            if ((byte)JobProcess.WriteVerifyPubKey != _parms.JobProcess)
            {
                /* Skip this subrecipe */
                return;
            }

            // DeclaringType.Name gives this class's name, which labels the entry log, the exit log
            // and the failure message.
            WriteDebugLine(" DUT{0}: - Entering {1}.", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name);

            // Starts as ERROR_UNKNOWN, so the exit check fails unless the last handled key leaves
            // ERROR_OK.
            A71chApduErrorCodeP2 errorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;

            // One buffer, sized for an uncompressed point, is reused for every key: byte 0 is the
            // prefix and the rest is X‖Y. It is both the payload written and the reference
            // compared with the read-back value. It is not cleared between keys.
            byte[] cmdData = new byte[(int)A71chPubKeyLengthP2.ECC_KEY_POINT_UNCOMPRESSED]; // we are starting the read from the X - Thus, we do not read the first byte --> Initial value = 00


            /* ---------------------------------------------
             * Step 2: Write all public keys and verify them
             * --------------------------------------------- */
            for (byte pubKeyIdx = 0; pubKeyIdx < Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length; pubKeyIdx++)
            {
                // Counts only verification mismatches; a command error leaves the retry loop at
                // once without counting.
                byte invokeCounter = 0; // counter for number of attempts

                // Reset per key, so an error from an earlier key cannot carry into this one.
                errorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;

                // skipKey bypasses the device entirely, and writeKey makes the retry loop write
                // before reading. abortLoop ends the whole key loop with the errorCode set in the
                // switch. A generated key sets neither skipKey nor writeKey, so it is only read
                // back and compared.
                bool skipKey = false;
                bool writeKey = false;
                bool abortLoop = false;

                // Each case handles one public key index. An index produced by the loop but
                // without a case falls to default and fails the run.
                switch (pubKeyIdx)
                {
                    // Case A: Handle public key from root CA "ECC Public Key A"
                    case (byte)A71chPublicKeyIndexP2.PUBLICKEY_INDEX_0:
                        if (RootCASmallKeyOption.KEY_INJECTED == RootCaKeyA)
                        {

                            byte[] genericPubKeyA = null;
                            // The prefix byte is always set here, so the prefix of an uncompressed
                            // input is dropped rather than copied.
                            cmdData[0] = (byte)A71chSetPubKeyCmdValuesP2.ECC_SET_PUBKEY_PC_VALUE;


                            // The cast exposes the handle under which the configured key A is
                            // stored.
                            A71ApduErrorCodeSyrera retStatus = GetPublicKey(_i2CA71chData, _parms, ((SecurityDataSpecialFeature)EccCaKeyA).Handle, pubKeyIdx, out genericPubKeyA);
                            if (A71ApduErrorCodeSyrera.ERROR_OK != retStatus)
                            {
                                // This break leaves only the switch; abortLoop makes the check
                                // after the switch leave the key loop.
                                errorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                abortLoop = true;
                                break;
                            }

                            // If provided key is uncompressed it contains the PC and it shall be removed
                            if (genericPubKeyA.Length == (int)A71chPubKeyLengthP2.ECC_KEY_POINT_UNCOMPRESSED)
                            {
                                // For an uncompressed input [prefix, X, Y], X and Y land at
                                // cmdData[1..]. An X‖Y input is copied whole to cmdData[1..].
                                // Either way cmdData ends as [set prefix, X, Y].
                                Array.Copy(genericPubKeyA, 1, cmdData, 1, (genericPubKeyA.Length - 1));
                            }
                            else
                            {
                                Array.Copy(genericPubKeyA, 0, cmdData, 1, genericPubKeyA.Length);
                            }
                            // The shared data object receives only X‖Y, without the prefix byte.
                            Array.Copy(cmdData, 1, _i2CA71chData.ObsariaA71ChEccPublicKeyA, 0, (cmdData.Length - 1));
                            writeKey = true;
                        }
                        else
                        {
                            // An Indirect access "ECC Public Key A" equal to 0 will request the SKIP of Public Key A.
                            skipKey = true;
                        }
                        break;

                    // Case B: Handle public key from root CA "ECC Public Key B"
                    case (byte)A71chPublicKeyIndexP2.PUBLICKEY_INDEX_1:
                    {
                        // Inside the nested switch, each break ends only the inner switch;
                        // abortLoop carries a failure out to the key loop.
                        switch (RootCaKeyB)
                        {
                            // An Indirect access "ECC Public Key B" equal to 0 will request the SKIP of Public Key B.
                            case RootCAKeyOption.KEY_UNUSED:
                                skipKey = true;
                                break;

                            // Direct access: Retrieve public key B from the configured key
                            case RootCAKeyOption.KEY_INJECTED:
                            {
                                byte[] genericPubKeyB = null;
                                cmdData[0] = (byte)A71chSetPubKeyCmdValuesP2.ECC_SET_PUBKEY_PC_VALUE;

                                A71ApduErrorCodeSyrera retStatus = GetPublicKey(_i2CA71chData, _parms, ((SecurityDataSpecialFeature)EccCaKeyB).Handle, pubKeyIdx, out genericPubKeyB);
                                if (A71ApduErrorCodeSyrera.ERROR_OK != retStatus)
                                {
                                    errorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                    abortLoop = true;
                                    break;
                                }

                                // If provided key is uncompressed it contains the PC and it shall be removed
                                if (genericPubKeyB.Length == (int)A71chPubKeyLengthP2.ECC_KEY_POINT_UNCOMPRESSED)
                                {
                                    Array.Copy(genericPubKeyB, 1, cmdData, 1, (genericPubKeyB.Length - 1));
                                }
                                else
                                {
                                    Array.Copy(genericPubKeyB, 0, cmdData, 1, genericPubKeyB.Length);
                                }
                                // The result is stored in the same layout as key A: X‖Y without
                                // the prefix.
                                Array.Copy(cmdData, 1, _i2CA71chData.ObsariaA71ChEccPublicKeyB, 0, (cmdData.Length - 1)); // remove first byte from cmdData and copy to ObsariaA71ChEccPublicKeyB
                                writeKey = true;
                                break;
                            }

                            // Indirect access: Request public key B generated inside NXPA71CH
                            case RootCAKeyOption.KEY_GENERATED_IN_DEVICE:
                            {
                                byte[] randomEccPubKeyB;
                                // Asks the command object for a random ECC public key, using
                                // KEYPAIR_INDEX_3, for this public key index. errorCode comes
                                // straight from that command, so a failure keeps the device's own
                                // error code.
                                errorCode = _obsariaA71CHCommands.InjectRandomECCPublicKey(_parms.DutId, Convert.ToByte(A71chKeyPairIndexP2.KEYPAIR_INDEX_3), pubKeyIdx, out randomEccPubKeyB);
                                if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                                {
                                    abortLoop = true;
                                    break;
                                }
                                // The returned bytes, including their first byte, fill the whole
                                // reference buffer. writeKey stays false, so the retry loop only
                                // reads this index back and compares it with these bytes.
                                Array.Copy(randomEccPubKeyB, cmdData, cmdData.Length);
                                // Dropping the first byte stores X‖Y in the same layout as an
                                // injected key.
                                Array.Copy(randomEccPubKeyB, 1, _i2CA71chData.ObsariaA71ChEccPublicKeyB, 0, (randomEccPubKeyB.Length - 1)); // remove first byte from generatedPublicKey and copy to ObsariaA71ChEccPublicKeyB
                            break;
                            }
                        }
                        break;
                    }

                    // Case C: Handle public key from root CA "ECC Public Key C"
                    case (byte)A71chPublicKeyIndexP2.PUBLICKEY_INDEX_2:
                    {
                        // Key C follows the same three options and steps as key B, targeting index
                        // 2 and the C fields of the shared data object.
                        switch (RootCaKeyC)
                        {
                            // An Indirect access "ECC Public Key C" equal to 0 will request the SKIP of Public Key C.
                            case RootCAKeyOption.KEY_UNUSED:
                                skipKey = true;
                                break;

                            // Direct access: Retrieve public key C from the configured key
                            case RootCAKeyOption.KEY_INJECTED:
                            {
                                byte[] genericPubKeyC = null;
                                cmdData[0] = (byte)A71chSetPubKeyCmdValuesP2.ECC_SET_PUBKEY_PC_VALUE;

                                A71ApduErrorCodeSyrera retStatus = GetPublicKey(_i2CA71chData, _parms, ((SecurityDataSpecialFeature)EccCaKeyC).Handle, pubKeyIdx, out genericPubKeyC);
                                if (A71ApduErrorCodeSyrera.ERROR_OK != retStatus)
                                {
                                    errorCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                    abortLoop = true;
                                    break;
                                }

                                // If provided key is uncompressed it contains the PC and it shall be removed
                                if (genericPubKeyC.Length == (int)A71chPubKeyLengthP2.ECC_KEY_POINT_UNCOMPRESSED)
                                {
                                    Array.Copy(genericPubKeyC, 1, cmdData, 1, (genericPubKeyC.Length - 1));
                                }
                                else
                                {
                                    Array.Copy(genericPubKeyC, 0, cmdData, 1, genericPubKeyC.Length);
                                }
                                Array.Copy(cmdData, 1, _i2CA71chData.ObsariaA71ChEccPublicKeyC, 0, (cmdData.Length - 1)); // remove first byte from cmdData and copy to ObsariaA71ChEccPublicKeyC
                                writeKey = true;
                                break;
                            }

                            // Indirect access: Request public key C generated inside NXPA71CH
                            case RootCAKeyOption.KEY_GENERATED_IN_DEVICE:
                            {
                                byte[] randomEccPubKeyC;
                                // Same generation path as key B: the same key pair index, and this
                                // public key index as target.
                                errorCode = _obsariaA71CHCommands.InjectRandomECCPublicKey(_parms.DutId, Convert.ToByte(A71chKeyPairIndexP2.KEYPAIR_INDEX_3), pubKeyIdx, out randomEccPubKeyC);
                                if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                                {
                                    abortLoop = true;
                                    break;
                                }
                                Array.Copy(randomEccPubKeyC, cmdData, cmdData.Length);
                                Array.Copy(randomEccPubKeyC, 1, _i2CA71chData.ObsariaA71ChEccPublicKeyC, 0, (randomEccPubKeyC.Length - 1)); // remove first byte from generatedPublicKey and copy to ObsariaA71ChEccPublicKeyC
                            break;
                            }
                        }
                        break;
                    }

                    default:
                        // Any index without a case is treated as a parameter error and stops
                        // provisioning.
                        errorCode = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                        abortLoop = true;
                        break;
                }

                // Leaves the key loop with the failing errorCode so the exit handling below runs.
                if (abortLoop)
                {
                    break;
                }

                // Keys are always written unwrapped.
                byte pubKeyWrappingIndicator = Convert.ToByte(A70WrappingIndicatorP2.UNWRAPPED);

                // skip loop if indirect access/ no public key  "0" read from system parameter file
                if (true == skipKey)
                {
                    // errorCode is set to OK so that a skipped last key does not leave
                    // ERROR_UNKNOWN for the exit check.
                    errorCode = A71chApduErrorCodeP2.ERROR_OK;
                    continue;
                }


                // Each pass writes when required, reads back and compares. Only a mismatch repeats
                // the pass, up to the DUE_TO_STATUS_ERROR attempt count.
                while (invokeCounter < Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                {
                    // Step 1: Inject the public key
                    if (true == writeKey)
                    {
                        // The write is repeated on every pass, so a mismatch retries the full
                        // write and read rather than the read alone.
                        errorCode = _obsariaA71CHCommands.SetPublicKeyCommand(pubKeyIdx, pubKeyWrappingIndicator, cmdData, _parms.DutId);
                        if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                        {
                            break;
                        }
                    }


                    // Step 2: Read the public key
                    byte[] pubKeyValue;
                    // Reads the key currently held at this index; the returned bytes are compared
                    // with the whole command buffer.
                    errorCode = _obsariaA71CHCommands.GetPublicKeyCommand(pubKeyIdx, out pubKeyValue, _parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                    {
                        break;
                    }

                    // Step 3: Verification
                    if (_obsariaA71chHelper.CompareArrays(pubKeyValue, cmdData))
                    {
                        // The comparison covers the prefix byte as well as X and Y.
                        errorCode = A71chApduErrorCodeP2.ERROR_OK;
                        break;
                    }
                    else
                    {
                        // Only a mismatch advances the counter before the next write and read.
                        invokeCounter++;
                        Logger.Info("Info! Another attempt to inject public key due to failed verification!");
                    }
                }
                // Reached only when every attempt mismatched. A command error leaves the retry
                // loop with the counter below the limit and is caught by the next check.
                if (invokeCounter >= Convert.ToByte(A71chNumberOfAttemptsP2.DUE_TO_STATUS_ERROR))
                {
                    errorCode = A71chApduErrorCodeP2.ERROR_CONSUMED_NUMBER_OF_ATTEMPTS;
                    break;
                }
                // Any write or read error stops the remaining keys.
                if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
                {
                    break;
                }
            }

            // exit handling for any exception occurrence or error detection
            if (A71chApduErrorCodeP2.ERROR_OK != errorCode)
            {
                // A failure first tries to put the module in an unusable state. A failure of that
                // call is only logged, so the exception below is thrown either way.
                if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId))
                {
                    Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during provisioning.", _parms.DutId);
                } // else: operation allowed to fail
                WriteDebugLine(" DUT{0}: - Leaving {1}.", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name);
                // The message carries the DUT, this class's name and the last errorCode, so the
                // caller can tell an attempt limit from a command error.
                throw new ViperException(ErrorCodes.FAILED, string.Format("Dut{0}: {1} failed with error code {2}.", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name, errorCode));
            }

            // Reached on success or when every key was skipped.
            WriteDebugLine(" DUT{0}: - Leaving {1}.", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name);
        }

        #region IOperation Implmentation
        /// <summary>
        /// Not optional: this operation cannot be left out.
        /// </summary>
        public bool Optional
        {
            get
            {
                return false;
            }
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// Fixed display name for this operation.
        /// </summary>
        public string Name
        {
            get
            {
                return "Public Keys";
            }
        }

        /// <summary>
        /// Reports that running this operation changes the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get 
            { 
                return true; 
            }
        }

        /// <summary>
        /// Checks only that each key set to KEY_INJECTED has non-empty encrypted data, adding one
        /// error per failing key. Returns true when at least one setting is invalid and false
        /// otherwise. Generated and unused options need no key data.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool invalidSetting = false;
            if (RootCASmallKeyOption.KEY_INJECTED == RootCaKeyA)
            {
                if (null == EccCaKeyA.EncryptedData || 0 == EccCaKeyA.EncryptedData.Length)
                {
                    errors.Add(new DriverValidationError(ValidationErrorType.ReportedError, "Root CA Key A is null."));
                    invalidSetting = true;
                }
            }
            if (RootCAKeyOption.KEY_INJECTED == RootCaKeyB)
            {
                if (null == EccCaKeyB.EncryptedData || 0 == EccCaKeyB.EncryptedData.Length)
                {
                    errors.Add(new DriverValidationError(ValidationErrorType.ReportedError, "Root CA Key B is null."));
                    invalidSetting = true;
                }
            }
            if (RootCAKeyOption.KEY_INJECTED == RootCaKeyC)
            {
                if (null == EccCaKeyC.EncryptedData || 0 == EccCaKeyC.EncryptedData.Length)
                {
                    errors.Add(new DriverValidationError(ValidationErrorType.ReportedError, "Root CA Key C is null."));
                    invalidSetting = true;
                }
            }
            return invalidSetting;
        }

        /// <summary>
        /// Adds no errors and returns false without touching the device.
        /// </summary>
        public bool Test(Collection<DriverValidationError> errors)
        {
            // No hardware required
            return false;
        }

        /// <summary>
        /// No text command is handled; always returns null.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// No text query is handled; always returns null.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// No binary data is accepted; always returns an empty array.
        /// </summary>
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// No binary data is provided; always returns an empty array.
        /// </summary>
        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }
        #endregion

        #region IRun Implementation
        /// <summary>
        /// Run must be executed serially.
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }
        #endregion IRun Implementation
    }
}
