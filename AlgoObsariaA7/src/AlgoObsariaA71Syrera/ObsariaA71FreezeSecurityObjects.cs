/*
 * For DEBUG_MODE_OFF jobs, freezes the security objects selected in the shared provisioning data:
 * up to four key pairs, then each public key slot whose provision and lock flags are both set.
 * Each freeze goes through the injected APDU command object. The commands run in a fixed order and
 * share one status value, so the first failure skips every later freeze. After a failure the
 * module is put in an unusable state and a ViperException is thrown. Other job types make Run a
 * no-op, and the remaining IRun members return fixed values.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoObsariaA71Syrera
{
    public class ObsariaA71FreezeSecurityObjects : IRun, IOperation
    {
        private readonly ObsariaA71CHApduCommandsP2 _obsariaA71CHCommands;
        private readonly A7000Parameters _parms;
        private readonly IAlgoI2CApi _api;
        private readonly ObsariaA71DataSyrera _i2Ca71Data;
        private readonly ObsariaA71chSmartCardP2 _obsariaSmartCard;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public ObsariaA71FreezeSecurityObjects(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataSyrera i2Ca71Data, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 obsariaA71chCommands)
        {
            _parms = parameters;
            _api = api;
            _i2Ca71Data = i2Ca71Data;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71CHCommands = obsariaA71chCommands;
        }

        #region IRun Members
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// A plain auto-property here, unlike in the disable-debug step, so the true set by the
        /// constructor can be changed by callers.
        /// </summary>
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "OBSARIA A71CH Freeze Security Objects"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }
        #endregion

        public void Run()
        {
            if (_parms.JobProcess == (Int32)A71chPlatformJobProcessP2.DEBUG_MODE_OFF)
            {
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}:  Entering {1}.", _parms.DutId,
                    MethodBase.GetCurrentMethod().DeclaringType.Name);
                // Starting at ERROR_OK means a job that asks to lock nothing passes through every
                // block and Run ends without error.
                A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_OK;

                // Key pair 0 is gated only by the ProvisionKeypair1AndDevcert feature, with no
                // separate lock flag. Each later key pair needs both its provision flag and its
                // lock flag in the shared data.
                if (_i2Ca71Data.Features.ProvisionKeypair1AndDevcert)
                {
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}:  Lock Key Pair #{1}.",
                        _parms.DutId, (Int32)A71chKeyPairIndexP2.KEYPAIR_INDEX_0);
                    status = _obsariaA71CHCommands.FreezeKeyPairCommand((Int32)A71chKeyPairIndexP2.KEYPAIR_INDEX_0, _parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != status)
                    {
                        // The log and the debug lines both number key pairs from zero (#0 to
                        // #3), the chip's key pair index.
                        Logger.Error(" DUT{0}: Freezing Key Pair #0 failed.", _parms.DutId);
                    }
                }
                // Each later block first checks that status is still ERROR_OK. If freezing
                // KEYPAIR_INDEX_1 fails, for example, pairs 2 and 3 and every public key are left
                // unfrozen, and control drops to the failure handling below.
                if (A71chApduErrorCodeP2.ERROR_OK == status && _i2Ca71Data.ProvisionKeyPair2 && _i2Ca71Data.LockKeyPair2)
                {
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}:  Lock Key Pair #{1}.",
                        _parms.DutId, (Int32)A71chKeyPairIndexP2.KEYPAIR_INDEX_1);
                    status = _obsariaA71CHCommands.FreezeKeyPairCommand((Int32)A71chKeyPairIndexP2.KEYPAIR_INDEX_1, _parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != status)
                    {
                        Logger.Error(" DUT{0}: Freezing Key Pair #1 failed.", _parms.DutId);
                    }
                }
                if (A71chApduErrorCodeP2.ERROR_OK == status && _i2Ca71Data.ProvisionKeyPair3 && _i2Ca71Data.LockKeyPair3)
                {
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}:  Lock Key Pair #{1}.",
                        _parms.DutId, (Int32)A71chKeyPairIndexP2.KEYPAIR_INDEX_2);
                    status = _obsariaA71CHCommands.FreezeKeyPairCommand((Int32)A71chKeyPairIndexP2.KEYPAIR_INDEX_2, _parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != status)
                    {
                        Logger.Error(" DUT{0}: Freezing Key Pair #2 failed.", _parms.DutId);
                    }
                }
                if (A71chApduErrorCodeP2.ERROR_OK == status && _i2Ca71Data.ProvisionKeyPair4 && _i2Ca71Data.LockKeyPair4)
                {
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}:  Lock Key Pair #{1}.",
                        _parms.DutId, (Int32)A71chKeyPairIndexP2.KEYPAIR_INDEX_3);
                    status = _obsariaA71CHCommands.FreezeKeyPairCommand((Int32)A71chKeyPairIndexP2.KEYPAIR_INDEX_3, _parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != status)
                    {
                        Logger.Error(" DUT{0}: Freezing Key Pair #3 failed.", _parms.DutId);
                    }
                }
                // The loop bound is the count of names in A71chPublicKeyIndexP2, and the loop also
                // stops once status is not OK. An index with no matching case leaves
                // shouldLockCurrPublicKey false and is skipped.
                for (byte index = 0; A71chApduErrorCodeP2.ERROR_OK == status && index < Enum.GetNames(typeof(A71chPublicKeyIndexP2)).Length; index++)
                {
                    bool shouldLockCurrPublicKey = false;
                    // The byte index is matched against the enum values cast to Int32. A slot is
                    // locked only where its enum value equals a loop index, here 0, 1 and 2.
                    switch (index)
                    {
                        case (Int32)A71chPublicKeyIndexP2.PUBLICKEY_INDEX_0:
                            shouldLockCurrPublicKey = _i2Ca71Data.PublicKeyA && _i2Ca71Data.LockPubKeyA;
                            break;
                        case (Int32)A71chPublicKeyIndexP2.PUBLICKEY_INDEX_1:
                            shouldLockCurrPublicKey = _i2Ca71Data.PublicKeyB && _i2Ca71Data.LockPubKeyB;
                            break;
                        case (Int32)A71chPublicKeyIndexP2.PUBLICKEY_INDEX_2:
                            shouldLockCurrPublicKey = _i2Ca71Data.PublicKeyC && _i2Ca71Data.LockPubKeyC;
                            break;
                    }

                    if (shouldLockCurrPublicKey)
                    {
                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}:  Lock ECC Public Key #{1}.",
                            _parms.DutId, index);
                        // The loop index itself is passed to the command as the public key slot
                        // number.
                        status = _obsariaA71CHCommands.FreezePublicKeyCommand(index, _parms.DutId);
                        if (status != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(" DUT{0}: Freezing Public Key #{1} failed.", _parms.DutId, index);
                            // break leaves the loop at once; the loop condition would also stop it
                            // on the next pass, because status is no longer OK.
                            break;
                        }
                    }
                }

                // Reached with the non-OK status of whichever freeze failed. The module is made
                // unusable before the throw. If that also fails, only a log entry is added, so the
                // exception still carries the freeze error code.
                if (status != A71chApduErrorCodeP2.ERROR_OK)
                {
                    if (_obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during provisioning.", _parms.DutId);
                    }
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                    // The message names the step through reflection on the current method's
                    // declaring type, which gives ObsariaA71FreezeSecurityObjects.
                    throw new ViperException(ErrorCodes.SendCommandFailed, string.Format("Dut{0}: {1} failed with error code {2} .", _parms.DutId,
                        MethodBase.GetCurrentMethod().DeclaringType.Name,
                        status));
                }
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name);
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
            return new byte[] { };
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
    }
}
