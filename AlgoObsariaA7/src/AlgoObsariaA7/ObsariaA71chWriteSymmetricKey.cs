/*
 * Writes up to eight 16-byte symmetric secrets to an A71CH secure element during production runs,
 * then checks each one by comparing an HMAC-SHA256 computed on the host with the one the chip
 * computes over the same random challenge. The constructor only stores its collaborators. The
 * command object sends the APDUs, the helper computes the reference HMAC and compares arrays, and
 * the data object supplies the key bytes and feature flags. Any failure asks the module to become
 * unusable and ends in a ViperException.
 */
using System;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Linq;
using System.Reflection;
using ViperExceptions;
using System.Collections.ObjectModel;
using AlgoI2CPhy;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Wrapper for the ObsariaA71chWriteSymmetricKey algorithm
    /// </summary>
    public class ObsariaA71chWriteSymmetricKey : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Sends every APDU used here, including the request to make the module unusable on
        /// failure.
        /// </summary>
        private ObsariaA71CHApduCommandsP2 _obsariaA71chCommands;
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Source of the eight shared-secret arrays, the feature flags and the SharedSecretSlots
        /// bit mask.
        /// </summary>
        private ObsariaA71DataP2 _i2CA71chData;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        /// <summary>
        /// Computes the host-side reference HMAC and compares it with the chip's result.
        /// </summary>
        private ObsariaA71CHHelperP2 _obsariaA71chHelper;
        
        public ObsariaA71chWriteSymmetricKey(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData,
                                                 ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 ObsariaA71chCommands,
                                                    ObsariaA71CHHelperP2 ObsariaA71chHelper)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            // Enabled starts true, so the operation runs unless a caller switches it off.
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71chCommands = ObsariaA71chCommands;
            _obsariaA71chHelper = ObsariaA71chHelper;
        }

        /// <summary>
        /// [OBSARIA A71CH] Write Symmetric Key
        /// According to provisioning specification do the following:
        ///  1.transfer symmetric secret key to the chip
        ///  2.Get random number from the chip
        ///  3.Provide this data to the user
        ///  4.Receive Hmac Sha256
        ///  5.calculate Hmac Sha256
        ///  6.Validate symmetric key.
        /// </summary>
        public void Run()
        {
            // Outside production, Run returns without touching the device and throws nothing.
            if (_parms.JobProcess == (byte)2) //production
            {
                // Keys are written only when the Tls or RndSymKeys feature is set; otherwise
                // production also skips this step.
                if (_i2CA71chData.Features.Tls ||
                    _i2CA71chData.Features.RndSymKeys)
                {
                    Logger.Info("\t*** SetSymSecretCommand  *** Writing random symmetric ECC keys");
                    // Starts as ERROR_UNKNOWN. Each later command overwrites it, and its final
                    // value alone decides pass or fail.
                    A71chApduErrorCodeP2 apduResultCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;


                    // Slot N of the array holds ObsariaA71ChSharedSecretKey(N+1). Exactly 16 bytes
                    // are copied from each source, so every source must have at least 16 bytes or
                    // Array.Copy throws.
                    A71chSymmetricKey[] randomSymmetricKeys = new A71chSymmetricKey[8]; // Array for keys.
                                                                                                                    //Copy a Symm. key in this array
                    randomSymmetricKeys[0].keyValue = new byte[16];
                    Array.Copy(_i2CA71chData.ObsariaA71ChSharedSecretKey1, randomSymmetricKeys[0].keyValue, 16);
                    randomSymmetricKeys[1].keyValue = new byte[16];
                    Array.Copy(_i2CA71chData.ObsariaA71ChSharedSecretKey2, randomSymmetricKeys[1].keyValue, 16);
                    randomSymmetricKeys[2].keyValue = new byte[16];
                    Array.Copy(_i2CA71chData.ObsariaA71ChSharedSecretKey3, randomSymmetricKeys[2].keyValue, 16);
                    randomSymmetricKeys[3].keyValue = new byte[16];
                    Array.Copy(_i2CA71chData.ObsariaA71ChSharedSecretKey4, randomSymmetricKeys[3].keyValue, 16);
                    randomSymmetricKeys[4].keyValue = new byte[16];
                    Array.Copy(_i2CA71chData.ObsariaA71ChSharedSecretKey5, randomSymmetricKeys[4].keyValue, 16);
                    randomSymmetricKeys[5].keyValue = new byte[16];
                    Array.Copy(_i2CA71chData.ObsariaA71ChSharedSecretKey6, randomSymmetricKeys[5].keyValue, 16);
                    randomSymmetricKeys[6].keyValue = new byte[16];
                    Array.Copy(_i2CA71chData.ObsariaA71ChSharedSecretKey7, randomSymmetricKeys[6].keyValue, 16);
                    randomSymmetricKeys[7].keyValue = new byte[16];
                    Array.Copy(_i2CA71chData.ObsariaA71ChSharedSecretKey8, randomSymmetricKeys[7].keyValue, 16);

                    bool setSecretFailed = false;

                    // Bit N of SharedSecretSlots selects chip slot N. For example, a mask of 0x05
                    // writes only slots 0 and 2. Unselected slots are neither written nor verified
                    // later.
                    for (byte KeyNumber = 0; KeyNumber < 8; KeyNumber++)
                    {
                        if ((_i2CA71chData.Features.SharedSecretSlots & (1 << KeyNumber)) != 0)
                        {
                            // END_SECURE_SESSION is passed as the session-state argument for every
                            // key.
                            apduResultCode = _obsariaA71chCommands.SetSymSecretCommand(_parms.DutId,
                                randomSymmetricKeys[KeyNumber].keyValue, KeyNumber, (byte)A71chHostMacSessionStateP2.END_SECURE_SESSION);

                            if (apduResultCode != A71chApduErrorCodeP2.ERROR_OK)
                            {
                                setSecretFailed = true;
                                // The first rejected key stops all writing. The failing code stays
                                // in apduResultCode, and verification is skipped.
                                break;
                            }
                        }
                    }

                    // With a mask of 0, no key is written. The random challenge is still
                    // requested, and its result alone decides the outcome.
                    if (!setSecretFailed)
                    {
                        // Get random number
                        apduResultCode = _obsariaA71chCommands.GetRandomCommand(out byte[] randomChipChallenge, _parms.DutId);

                        if (apduResultCode == A71chApduErrorCodeP2.ERROR_OK)
                        {

                            // One challenge is shared by all selected slots. Verification stops at
                            // the first slot that fails, and the slots after it are not checked.
                            for (byte keyIndex = 0; keyIndex < 8; keyIndex++)
                            {
                                if ((_i2CA71chData.Features.SharedSecretSlots & (1 << keyIndex)) != 0)
                                {
                                    byte[] hmac_Ref;
                                    byte hmacSel;
                                    try
                                    {
                                        // The reference HMAC is computed from the host's copy of
                                        // the key, so a match shows that the chip holds the same
                                        // secret.
                                        hmac_Ref = _obsariaA71chHelper.HMAC_SHA256(_parms.DutId, randomSymmetricKeys[keyIndex].keyValue, randomChipChallenge, _i2CA71chData);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error(@" DUT{0}: Error while calling InvokeProvideChipData (HMAC-SHA256), {1}", _parms.DutId, e.Message);
                                        apduResultCode = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                                        // An exception from the host-side HMAC becomes
                                        // ERROR_INVOKE_PROVIDE_CHIP_DATA. This failure is handled
                                        // like any failed APDU.
                                        break;
                                    }

                                    // The SECONDARY flag is ORed with the slot number. For
                                    // example, slot 3 gives SECONDARY | 3, which directs the
                                    // chip's HMAC to that slot's secret.
                                    hmacSel = (byte)(((byte)(A71chPrimarySecretFlagP2.SECONDARY)) | keyIndex);
                                    apduResultCode = _obsariaA71chCommands.Hmac_Sha256Command(_parms.DutId, randomChipChallenge, hmacSel, out byte[] hmac_Chip);
                                    if (apduResultCode != A71chApduErrorCodeP2.ERROR_OK)
                                    {
                                        break;
                                    }


                                    // Validate hmac sha256
                                    if (!_obsariaA71chHelper.CompareArrays(hmac_Ref, hmac_Chip))
                                    {
                                        // A mismatch gets its own error code, so it can be told
                                        // apart from a transport or APDU failure.
                                        apduResultCode = A71chApduErrorCodeP2.ERROR_SYM_KEY_VALIDATION_FAILED;
                                        Logger.Error(@" DUT{0}: Error! Symmetric Key validation failed with error {1} ", _parms.DutId, apduResultCode);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Every failure path ends here, whether from writing, the challenge, the host
                    // HMAC, the chip HMAC or the comparison.
                    if (apduResultCode != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        // If the module cannot be made unusable, that is only logged. The
                        // exception below is thrown either way.
                        if (_obsariaA71chCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(@" DUT:{0} - Error! Failed to put module in unsuable state after an error has been detected during provisioning.", _parms.DutId);
                        }
                        // The message names the declaring class, ObsariaA71chWriteSymmetricKey,
                        // together with the final error code.
                        throw new ViperException(ErrorCodes.ERROR_NPX_WRITE_SYMMETRIC_KEY_A71CH, string.Format(@"Dut {0}: {1} failed with error code {2} ", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name, apduResultCode));
                    }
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
        public string Name => "OBSARIA A71CH Write Symmetric Keys";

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
            // Returns false regardless of input and adds nothing to errors.
            return false;
        }

        /// <summary>
        /// Not implemented yet
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Test(Collection<DriverValidationError> errors)
        {
            // Like Validate, returns false without running any check.
            return false;
        }


        /// <summary>
        /// Send message to the driver
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public string Put(string cmd)
        {
            // Ignores the command and returns null.
            return null;
        }

        /// <summary>
        /// General purpose method to query driver properties
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Get(string msg)
        {
            // Ignores the query and returns null.
            return null;
        }

        /// <summary>
        /// Returns a new empty array rather than null, and the input is ignored.
        /// </summary>
        public byte[] PutData(byte[] data)
        {
            return new byte[] { };
        }

        /// <summary>
        /// Same as PutData: a fresh empty array on every call.
        /// </summary>
        public byte[] GetData(byte[] data)
        {
            return new byte[] { };
        }

        /// <summary>
        /// Fixed at true and not affected by Enabled or JobProcess.
        /// </summary>
        public bool RunSerial => true;
    }
}
