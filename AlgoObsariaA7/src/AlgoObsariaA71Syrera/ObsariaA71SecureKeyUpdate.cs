/*
 * Derives three secure-update keys for an A71 device from HSM-held key derivation keys, injects
 * them into the device's configuration key slots, and then sends a lock command. The configuration
 * properties decide whether provisioning happens and which KDK feeds each slot. Validate checks
 * those choices, and GetKdkPubPriv resolves the KDK used for the private and public slots. Run
 * copies each derived key into the shared ObsariaA71DataSyrera buffers and sends the commands
 * through ObsariaA71CHApduCommandsP2. Any failure first requests that the module be put in an
 * unusable state and then throws a ViperException.
 */
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using ViperExceptions;

namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// Implements IRun and IOperation. The public properties carry the user's configuration, and
    /// the private fields hold the collaborators handed to the constructor.
    /// </summary>
    public class ObsariaA71SecureKeyUpdate : IRun, IOperation
    {
        /// <summary>
        /// One logger is shared by all instances. Every error is logged with the DUT id before the
        /// failure code is set.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #region member section

        /// <summary>
        /// Job parameters. Run uses DutId in every log line and exception, and uses JobProcess to
        /// decide whether it does anything at all.
        /// </summary>
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Per-device shared data. It supplies the unique ID, HSM access, transport key and feature
        /// flags, and it receives the three derived keys in its SecureKeyUpdateKey buffers.
        /// </summary>
        private ObsariaA71DataSyrera _i2CA71Data;
        /// <summary>
        /// Sends the SetConfigKey, lock-plain-injection and unusable-state commands to the device,
        /// each tagged with the DUT id.
        /// </summary>
        private ObsariaA71CHApduCommandsP2 _obsariaA71chCommands;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        #endregion

        #region properties
        /// <summary>
        /// Master switch. Run copies it into the shared data and only provisions when it is true;
        /// Validate only checks the KDKs when it is true.
        /// </summary>
        [SecurityConfigurable("Provision Configuration Keys", ConfigurationAccess.R_W, "Provision Configuration Keys for Module ?")]
        public bool CfgKeys { get; set; }

        /// <summary>
        /// Declared dependent on CfgKeys being true. It is a plain auto-property with no logic of
        /// its own.
        /// </summary>
        [SecurityConfigurable("Configure Configuration Keys", ConfigurationAccess.R_W, "Configure Configuration Keys", (ConfigurationPresentation)21)]
        [DependentConfigurable("Provision Configuration Keys", Condition.Equals, true)]
        public object CfgKeysObject { get; set; }

        /// <summary>
        /// The Handle of this feature is used to fetch KDK-A from the HSM. KDK-A always feeds the
        /// module-lock key, and it also feeds the private and public keys when CfgKeyPrivPub
        /// selects it.
        /// </summary>
        [SecurityConfigurable("Secure Update Key KDK-A", ConfigurationAccess.R_W, "Selects the KDK to use for Key Derivation Function.",
            ConfigurationPresentation.Hidden, Group = "Provision Configuration Keys/Configure Configuration Keys")]
        public KeySpecialFeature SecUpKdkA { get; set; }

        /// <summary>
        /// KDK-B is only read when CfgKeyPrivPub is SecUpdateKdkB and SecUpKdkBSource is
        /// ProvidedByUser. In every other case it is ignored.
        /// </summary>
        [SecurityConfigurable("Secure Update Key KDK-B", ConfigurationAccess.R_W, "Selects the KDK to use for Key Derivation Function.",
          ConfigurationPresentation.Hidden, Group = "Provision Configuration Keys/Configure Configuration Keys")]
        public KeySpecialFeature SecUpKdkB { get; set; }

        /// <summary>
        /// The enum holds only SecUpdateKdkA. Run rejects any other value, such as one cast from an
        /// integer, with ERROR_UNKNOWN.
        /// </summary>
        [SecurityConfigurable("Config Key Index Module Lock", ConfigurationAccess.R_W, "Selects the KDK to use for key at CFG_KEY_IDX_MODULE_LOCK",
            Group = "Provision Configuration Keys/Configure Configuration Keys")]
        public A71CfgKeyModLockOption CfgKeyModLock { get; set; } = A71CfgKeyModLockOption.SecUpdateKdkA;

        /// <summary>
        /// Chooses the KDK that GetKdkPubPriv returns for derivations 2 and 3. The default is
        /// KDK-A.
        /// </summary>
        [SecurityConfigurable("Config Key Index Private and Public", ConfigurationAccess.R_W, "Selects the KDK to use for key at CFG_KEY_IDX_PRIVATE_KEYS and CFG_KEY_IDX_PUBLIC_KEYS",
         Group = "Provision Configuration Keys/Configure Configuration Keys")]
        public A71CfgKeyOption CfgKeyPrivPub { get; set; } = A71CfgKeyOption.SecUpdateKdkA;

        /// <summary>
        /// Declared dependent on CfgKeyPrivPub being SecUpdateKdkB. With the default
        /// ProvidedByUser, KDK-B must be supplied, and Validate checks that it was.
        /// </summary>
        [SecurityConfigurable("Source of KDK-B", ConfigurationAccess.R_W, "Source of Key Derivation Key B.")]
        [DependentConfigurable("Provision Configuration Keys/Configure Configuration Keys/Config Key Index Private and Public", Condition.Equals, A71CfgKeyOption.SecUpdateKdkB)]
        public A71CfgKeySourceOption SecUpKdkBSource { get; set; } = A71CfgKeySourceOption.ProvidedByUser;
        #endregion

        #region enumeration

        /// <summary>
        /// Values for CfgKeyPrivPub. GetKdkPubPriv switches on both members.
        /// </summary>
        public enum A71CfgKeyOption
        {
            [Description("Secure Update Key KDK-A")]
            SecUpdateKdkA = 0x01,
            [Description("Secure Update Key KDK-B")]
            SecUpdateKdkB = 0x02,
        }

        /// <summary>
        /// Single-member enum for CfgKeyModLock. The module-lock key can only come from KDK-A.
        /// </summary>
        public enum A71CfgKeyModLockOption
        {
            [Description("Secure Update Key KDK-A")]
            SecUpdateKdkA = 0x01
        }

        /// <summary>
        /// Values for SecUpKdkBSource. Either a user-supplied KDK-B or a random key generated per
        /// device.
        /// </summary>
        public enum A71CfgKeySourceOption
        {
            [Description("Provided by user")]
            ProvidedByUser = 0x01,
            [Description("Generate In Hsm Per Device")]
            GenerateInHsmPerDevice = 0x02
        }
        #endregion

        #region constructors
        /// <summary>
        /// Stores the collaborators as given, with no null checks, and marks the operation enabled.
        /// </summary>
        public ObsariaA71SecureKeyUpdate(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataSyrera i2Ca71Data, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 obsariaA71chCommands)
        {
            _parms = parameters;
            _api = api;
            _i2CA71Data = i2Ca71Data;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71chCommands = obsariaA71chCommands;

            // Both KDK holders are created here with the same owner and AES key template, so
            // SecUpKdkA and SecUpKdkB are never null after construction.
            SecUpKdkA = new KeySpecialFeature(SecurityDataUser.SYSTEM_OWNER, true)
            {
                UseCaseTemplateKey = "AES_KEY_TEMPLATE"
            };
            SecUpKdkB = new KeySpecialFeature(SecurityDataUser.SYSTEM_OWNER, true)
            {
                UseCaseTemplateKey = "AES_KEY_TEMPLATE"
            };
        }
        #endregion
        #region Private_methodology
        /// <summary>
        /// Resolves the KDK for derivations 2 and 3 from CfgKeyPrivPub, and for KDK-B also from
        /// SecUpKdkBSource. It returns ERROR_OK with the key in the out parameter, or
        /// ERROR_KDK_IS_NULL after logging. Run calls it only after key 1 has been derived and
        /// stored.
        /// </summary>
        public ObsariaA71HelperSyrera.A71ApduErrorCodeSyrera GetKdkPubPriv(out byte[] kdkPubPriv)
        {
            ObsariaA71HelperSyrera.A71ApduErrorCodeSyrera retVal = ObsariaA71HelperSyrera.A71ApduErrorCodeSyrera.ERROR_OK;
            // Starts as null so that an undefined enum value, which matches no case, falls through
            // to the length check below and is reported as ERROR_KDK_IS_NULL.
            kdkPubPriv = null;

            switch (CfgKeyPrivPub)
            {
                case A71CfgKeyOption.SecUpdateKdkA:
                    kdkPubPriv = ObsariaA71HelperSyrera.HsmCallGetDataObject(_i2CA71Data,
                         SecUpKdkA.Handle);
                    break;
                case A71CfgKeyOption.SecUpdateKdkB:
                    switch (SecUpKdkBSource)
                    {
                        case A71CfgKeySourceOption.ProvidedByUser:
                            kdkPubPriv = ObsariaA71HelperSyrera.HsmCallGetDataObject(_i2CA71Data,
                                 SecUpKdkB.Handle);
                            break;

                        case A71CfgKeySourceOption.GenerateInHsmPerDevice:
                            // Asks the HSM for fresh random bytes of AES-128 key length. Each
                            // device therefore gets its own KDK, which lives only in this local
                            // array.
                            kdkPubPriv = _i2CA71Data.PtrSyrera.HsmCall.GetRandom(Constants.AES128KeyLength);
                            break;
                    }
                    break;
            }

            // Also rejects a key of the wrong length, for example one byte short. The error code
            // is the same as for a missing key.
            if (kdkPubPriv == null || Constants.AES128KeyLength != kdkPubPriv.Length)
            {
                Logger.Error(" DUT{0}: Invalid KDK for Secure Update Provate/Public keys.", _parms.DutId);
                retVal = ObsariaA71HelperSyrera.A71ApduErrorCodeSyrera.ERROR_KDK_IS_NULL;
            }

            return retVal;
        }
        #endregion
        #region IRun, IOperation methodology
        /// <summary>
        /// Derive necessary KDK(s) for the Provate/Public key index (CFG_KEY_IDX_PRIVATE_KEYS and CFG_KEY_IDX_PUBLIC_KEYS)
        /// </summary>
        public void Run()
        {
            // Set before the JobProcess check, so the shared flag mirrors CfgKeys even on job
            // steps where nothing is provisioned.
            _i2CA71Data.ProvisionConfigKeys = CfgKeys;

            // All provisioning and all failure handling run only when JobProcess equals 4. For any
            // other value, Run returns right after setting the flag.
            if (_parms.JobProcess == 4)
            {
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Entering {1}.", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name);

                // Stays ERROR_OK when CfgKeys is false. In that case no command is sent, and the
                // method only writes its entry and exit debug lines.
                A71chApduErrorCodeP2 sendErrCode = A71chApduErrorCodeP2.ERROR_OK;

                if (CfgKeys)
                {
                    // Guards against a CfgKeyModLock value outside the enum. No HSM or device call
                    // is made in that case.
                    if (A71CfgKeyModLockOption.SecUpdateKdkA != CfgKeyModLock)
                    {
                        Logger.Error(" DUT{0}: Invalid option selection for Secure Update KDK-A key.", _parms.DutId);
                        sendErrCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                    }
                    else
                    {
                        // Update Module Lock key block
                        byte[] kdkA = ObsariaA71HelperSyrera.HsmCallGetDataObject(_i2CA71Data,
                           SecUpKdkA.Handle);

                        // KDK-A must resolve to exactly the AES-128 key length before it is used
                        // for derivation.
                        if (kdkA == null || Constants.AES128KeyLength != kdkA.Length)
                        {
                            Logger.Error(" DUT{0}: Invalid Secure Update KDK-A key.", _parms.DutId);
                            sendErrCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                        }
                        else
                        {
                            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Secure Update KdkA loaded.", _parms.DutId);

                            // Derivation 1 combines the device unique ID with KDK-A. Counters 1, 2
                            // and 3 keep the three keys apart, so the module-lock key differs from
                            // keys 2 and 3 even when all three use KDK-A.
                            byte[] pSecUpdateKey1 = ObsariaA71HelperSyrera.KDF_AES128(_i2CA71Data.ObsariaA71ChUniqueId, 1, kdkA, _i2CA71Data.PtrSyrera, _parms.DutId, ObsariaA71HelperSyrera.KdfDerivationType.SECURE_UPDATE);

                            if (pSecUpdateKey1 == null || Constants.AES128KeyLength != pSecUpdateKey1.Length)
                            {
                                Logger.Error(" DUT{0}: Invalid Secure Update Module Lock Key.", _parms.DutId);
                                sendErrCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                            }
                            else
                            {
                                // The destination buffer in the shared data must be at least this
                                // long. Otherwise BlockCopy throws ArgumentException, which skips
                                // the unusable-state handling at the end.
                                Buffer.BlockCopy(pSecUpdateKey1, 0, _i2CA71Data.ObsariaA71ChSecureKeyUpdateKey1, 0, pSecUpdateKey1.Length);

                                // Update Private and Public key block
                                byte[] kdkPubPriv = null;

                                // Only now is the second KDK fetched. A failure here leaves key 1
                                // already copied into the shared data.
                                ObsariaA71HelperSyrera.A71ApduErrorCodeSyrera retVal = GetKdkPubPriv(out kdkPubPriv);
                                if (ObsariaA71HelperSyrera.A71ApduErrorCodeSyrera.ERROR_OK != retVal)
                                {
                                    sendErrCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                }
                                else
                                {
                                    // Derivation 2 uses counter 2 with the KDK resolved for the
                                    // private and public slots.
                                    byte[] pSecUpdateKey2 = ObsariaA71HelperSyrera.KDF_AES128(_i2CA71Data.ObsariaA71ChUniqueId, 2, kdkPubPriv, _i2CA71Data.PtrSyrera, _parms.DutId, ObsariaA71HelperSyrera.KdfDerivationType.SECURE_UPDATE);

                                    if (pSecUpdateKey2 == null || Constants.AES128KeyLength != pSecUpdateKey2.Length)
                                    {
                                        Logger.Error(" DUT{0}: Invalid Secure Update Private Key.", _parms.DutId);
                                        sendErrCode = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                    }
                                    else
                                    {
                                        // Key 2 is stored in the shared data and then sent
                                        // unwrapped to the CFG_KEY_IDX_PRIVATE_KEYS slot.
                                        Buffer.BlockCopy(pSecUpdateKey2, 0, _i2CA71Data.ObsariaA71ChSecureKeyUpdateKey2, 0, pSecUpdateKey2.Length);
                                        // Inject PLAIN private key used for Secure Key Update
                                        sendErrCode = _obsariaA71chCommands.SetConfigKeyCommand(A71chConfigKeyIndexP2.CFG_KEY_IDX_PRIVATE_KEYS,
                                            A70WrappingIndicatorP2.UNWRAPPED, pSecUpdateKey2, _parms.DutId);

                                        if (A71chApduErrorCodeP2.ERROR_OK != sendErrCode)
                                        {
                                            Logger.Error(" DUT{0}: Injecting AES wrapping key for private keys failed.", _parms.DutId);
                                        }
                                        else
                                        {
                                            // Derivation 3 uses the same KDK with counter 3. The
                                            // result is stored and sent unwrapped to the
                                            // CFG_KEY_IDX_PUBLIC_KEYS slot.
                                            byte[] pSecUpdateKey3 = ObsariaA71HelperSyrera.KDF_AES128(_i2CA71Data.ObsariaA71ChUniqueId, 3, kdkPubPriv, _i2CA71Data.PtrSyrera, _parms.DutId, ObsariaA71HelperSyrera.KdfDerivationType.SECURE_UPDATE);

                                            Buffer.BlockCopy(pSecUpdateKey3, 0, _i2CA71Data.ObsariaA71ChSecureKeyUpdateKey3, 0, pSecUpdateKey3.Length);
                                            // Inject PLAIN public key used for Secure Key Update
                                            sendErrCode = _obsariaA71chCommands.SetConfigKeyCommand(A71chConfigKeyIndexP2.CFG_KEY_IDX_PUBLIC_KEYS,
                                                A70WrappingIndicatorP2.UNWRAPPED, pSecUpdateKey3, _parms.DutId);

                                            if (A71chApduErrorCodeP2.ERROR_OK != sendErrCode)
                                            {
                                                Logger.Error(" DUT{0}: Injecting AES wrapping key for public keys failed.", _parms.DutId);
                                            }
                                            else
                                            {
                                                // This feature flag decides how key 1 reaches the
                                                // module-lock slot. When it is true, key 1 is sent
                                                // plain; otherwise it is first wrapped with the
                                                // device transport key.
                                                if (_i2CA71Data.Features.ProvisionKeypair1AndDevcert)
                                                {
                                                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Cfg Key Module Lock - non IBM Watson use case !!!", _parms.DutId);

                                                    sendErrCode = _obsariaA71chCommands.SetConfigKeyCommand(
                                                        A71chConfigKeyIndexP2.CFG_KEY_IDX_MODULE_LOCK, A70WrappingIndicatorP2.UNWRAPPED, pSecUpdateKey1, _parms.DutId);

                                                    if (A71chApduErrorCodeP2.ERROR_OK != sendErrCode)
                                                    {
                                                        Logger.Error(" DUT{0}: Injecting plain key for module lock failed.", _parms.DutId);
                                                    }
                                                    else
                                                    {
                                                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Cfg Key Module Lock successfully injected.", _parms.DutId);
                                                    }
                                                }
                                                else
                                                {
                                                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Cfg Key Module Lock - IBM Watson use case !!!", _parms.DutId);

                                                    byte[] pEncKeySecUpdate = null;

                                                    // Wraps key 1 with the transport key using RFC 3394
                                                    // AES key wrap. The wrapped output, not key 1
                                                    // itself, is what gets sent with the WRAPPED
                                                    // indicator.
                                                    sendErrCode = ObsariaA71HelperSyrera.WrapTransportKeyRfc3394(_parms.DutId,
                                                        _i2CA71Data.ObsariaA71ChTransportKey, pSecUpdateKey1, out pEncKeySecUpdate, _i2CA71Data);
                                                    if (A71chApduErrorCodeP2.ERROR_OK != sendErrCode)
                                                    {
                                                        Logger.Error(" DUT{0}: Wrapping RFC3394 transport key failed.", _parms.DutId);
                                                    }
                                                    else
                                                    {
                                                        sendErrCode = _obsariaA71chCommands.SetConfigKeyCommand(
                                                            A71chConfigKeyIndexP2.CFG_KEY_IDX_MODULE_LOCK, A70WrappingIndicatorP2.WRAPPED, pEncKeySecUpdate, _parms.DutId);

                                                        if (A71chApduErrorCodeP2.ERROR_OK != sendErrCode)
                                                        {
                                                            Logger.Error(" DUT{0}: Injecting wrapped RFC3394 key for module lock failed.", _parms.DutId);
                                                        }
                                                        else
                                                        {
                                                            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Cfg Key Module Lock successfully injected.", _parms.DutId);
                                                        }
                                                    }
                                                }

                                                // Both module-lock branches end here. The lock
                                                // command is the last device command, and it is sent
                                                // only when every earlier step returned ERROR_OK.
                                                if (A71chApduErrorCodeP2.ERROR_OK == sendErrCode)
                                                {
                                                    // Invalidate Plain secure Key Update
                                                    sendErrCode = _obsariaA71chCommands.LockPlainInjectionCommand(_parms.DutId);
                                                    if (sendErrCode != A71chApduErrorCodeP2.ERROR_OK)
                                                    {
                                                        Logger.Error(" DUT{0}: Lock plain key injection failed.", _parms.DutId);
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

                // Catches every failure from the chain above, including the local KDK and
                // derivation checks that never sent a command.
                if (A71chApduErrorCodeP2.ERROR_OK != sendErrCode)
                {
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Put Device in unusable state!!!", _parms.DutId);
                    // A failure of the unusable-state request is only logged. The exception below
                    // is thrown in either case.
                    if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71chCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71SecureKeyUpdate.", _parms.DutId);
                    }

                    // The message carries the last error code seen. For the local checks above,
                    // that code is ERROR_UNKNOWN.
                    throw new ViperException(AlgoFoundation.ErrorCodes.INTERNAL_ERROR, String.Format(" DUT{0}: Activating secure key update failed with error code {1}.", _parms.DutId, sendErrCode));
                }

                // Reached only on success, because every failure throws above.
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, MethodBase.GetCurrentMethod().DeclaringType.Name);
            }
        }
        #endregion

        #region properties
        /// <summary>
        /// Fixed metadata: the step is not optional, has a constant display name and reports that
        /// it modifies the device.
        /// </summary>
        public bool Optional { get { return false; } }
        /// <summary>
        /// Set to true by the constructor. Nothing in this class reads it.
        /// </summary>
        public bool Enabled { get; set; }
        public string Name { get { return "Secure Key Update"; } }
        /// <summary>Get a value indicating whether the operation modifies the DUT.</summary>
        public bool ModifiesDevice { get { return true; } }
        #endregion

        #region methodology
        /// <summary>
        /// Returns true when at least one error was added and false when none was, each error using
        /// code 32. KDK-A is checked whenever CfgKeys is set, because the module-lock key always
        /// comes from it. KDK-B is checked only when it is both selected and user-provided. For
        /// example, with CfgKeys on, CfgKeyPrivPub set to SecUpdateKdkB, source
        /// GenerateInHsmPerDevice and an empty KDK-A, exactly one error is added and the method
        /// returns true.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool result = false; // No validation failed

            if (CfgKeys)
            {
                if (SecUpKdkA.EncryptedData == null || SecUpKdkA.EncryptedData.Length == 0)
                {
                    errors.Add(new DriverValidationError(32, "Secure Update Key KDK-A is null."));
                    result = true;
                }

                if (A71CfgKeyOption.SecUpdateKdkB == CfgKeyPrivPub && A71CfgKeySourceOption.ProvidedByUser == SecUpKdkBSource)
                {
                    if (SecUpKdkB.EncryptedData == null || SecUpKdkB.EncryptedData.Length == 0)
                    {
                        errors.Add(new DriverValidationError(32, "Secure Update Key KDK-B is null."));
                        result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds no errors and returns false, which matches Validate's convention that false means
        /// nothing failed.
        /// </summary>
        public bool Test(Collection<DriverValidationError> errors)
        {
            return false; // nothing to do
        }

        /// <summary>
        /// There is no text command channel, so Put and Get both return null.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }
        public string Get(string msg)
        {
            return null;
        }
        /// <summary>
        /// PutData and GetData return a new empty array rather than null.
        /// </summary>
        public byte[] PutData(byte[] data)
        {
            return new byte[] { };
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[] { };
        }
        /// <summary>Get a value indicating whether the operation runs in the controlling thread.</summary>
        public bool RunSerial { get { return true; } }
        #endregion

    }
}
