/*
 * Provisions the chip's eight symmetric secret slots and then proves each one by comparing HMACs.
 * With ConfigTls, each SymmetricKeyNSource picks KDK-A or KDK-B, and the slot key is derived from
 * that KDK, the chip's unique ID and the slot index; slots with any other source are skipped. With
 * only RndSymKeys set, all eight slots get random values from the HSM. Run marks the chosen slots
 * as bits in Features.SharedSecretSlots and writes those keys to the chip. It then has the chip
 * HMAC a chip-supplied random challenge with each slot and checks the result against a host-side
 * HMAC. Validate checks the KDK properties against the slot choices.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using SpecialFeature = DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using AlgoI2CPhy;
using AlgoObsariaA7;

namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// The attributed properties below are the operation's job settings; Run acts on them and
    /// Validate checks them.
    /// </summary>
    public class ObsariaA71WriteSymmetricKey : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private ObsariaA71CHApduCommandsP2 _obsariaA71chCommands;
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Shared per-device data: it supplies the unique ID and HSM access, and it receives the
        /// feature flags, the slot mask and the personalization values.
        /// </summary>
        private ObsariaA71DataSyrera _i2CA71Data;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        private ObsariaA71CHHelperP2 _obsariaA71chHelper;

        /// <summary>
        /// Switches on the KDK-based path; Validate checks the slot and KDK settings only when this
        /// is true.
        /// </summary>
        [SecurityConfigurable("TLS-PSK and Shared Symmetric Keys", ConfigurationAccess.ReadWriteAllLines, "Does the product support TLS ?")]
        public bool ConfigTls { get; set; }

        /// <summary>
        /// Grouping node for the slot and KDK settings; no code here reads its value.
        /// </summary>
        [SecurityConfigurable("Configure Symmetric Keys", ConfigurationAccess.ReadWriteAllLines, "Configure Symmetric Keys", ConfigurationPresentation.Collapsed)]
        [DependentConfigurable("TLS-PSK and Shared Symmetric Keys", Condition.EqualTo, true)]
        public object ConfigSymmKeys { get; set; }

        /// <summary>
        /// Per-slot key source. Run derives a key only for KdkA and KdkB, and in the ConfigTls path
        /// a ProvidedByUser slot gets no key and no mask bit.
        /// </summary>
        public enum SymmKeySource
        {
            [Description("Derived from KDK-A")]
            KdkA,
            [Description("Derived from KDK-B")]
            KdkB,
            [Description("Unused")]
            ProvidedByUser,
        }

        /// <summary>
        /// Run reads SymmetricKey1Source through SymmetricKey8Source by reflection using the name
        /// pattern SymmetricKey{n}Source, so renaming any of these properties breaks Run at
        /// runtime.
        /// </summary>
        [SecurityConfigurable("Slot #1", ConfigurationAccess.ReadWriteAllLines, "Selects the KDK to use for Shared Secret slot #1.", Group = "TLS-PSK and Shared Symmetric Keys/Configure Symmetric Keys")]
        public SymmKeySource SymmetricKey1Source { get; set; }

        [SecurityConfigurable("Slot #2", ConfigurationAccess.ReadWriteAllLines, "Selects the KDK to use for Shared Secret slot #2.", Group = "TLS-PSK and Shared Symmetric Keys/Configure Symmetric Keys")]
        public SymmKeySource SymmetricKey2Source { get; set; }

        [SecurityConfigurable("Slot #3", ConfigurationAccess.ReadWriteAllLines, "Selects the KDK to use for Shared Secret slot #3.", Group = "TLS-PSK and Shared Symmetric Keys/Configure Symmetric Keys")]
        public SymmKeySource SymmetricKey3Source { get; set; }

        [SecurityConfigurable("Slot #4", ConfigurationAccess.ReadWriteAllLines, "Selects the KDK to use for Shared Secret slot #4.", Group = "TLS-PSK and Shared Symmetric Keys/Configure Symmetric Keys")]
        public SymmKeySource SymmetricKey4Source { get; set; }

        [SecurityConfigurable("Slot #5", ConfigurationAccess.ReadWriteAllLines, "Selects the KDK to use for Shared Secret slot #5.", Group = "TLS-PSK and Shared Symmetric Keys/Configure Symmetric Keys")]
        public SymmKeySource SymmetricKey5Source { get; set; }

        [SecurityConfigurable("Slot #6", ConfigurationAccess.ReadWriteAllLines, "Selects the KDK to use for Shared Secret slot #6.", Group = "TLS-PSK and Shared Symmetric Keys/Configure Symmetric Keys")]
        public SymmKeySource SymmetricKey6Source { get; set; }

        [SecurityConfigurable("Slot #7", ConfigurationAccess.ReadWriteAllLines, "Selects the KDK to use for Shared Secret slot #7.", Group = "TLS-PSK and Shared Symmetric Keys/Configure Symmetric Keys")]
        public SymmKeySource SymmetricKey7Source { get; set; }

        [SecurityConfigurable("Slot #8", ConfigurationAccess.ReadWriteAllLines, "Selects the KDK to use for Shared Secret slot #8.", Group = "TLS-PSK and Shared Symmetric Keys/Configure Symmetric Keys")]
        public SymmKeySource SymmetricKey8Source { get; set; }

        /// <summary>
        /// Run uses Handle to fetch the AES-128 key from the HSM, and Validate checks
        /// EncryptedData.
        /// </summary>
        [SecurityConfigurable("Shared Secret KDK A", ConfigurationAccess.ReadWriteAllLines, "Shared Secret KDK A used as part of Shared Secret Setup. AES-128 key.", ConfigurationPresentation.ActionAndValue, Group = "TLS-PSK and Shared Symmetric Keys/Configure Symmetric Keys")]
        public SpecialFeature.KeySpecialFeature SharedSecretKdka { get; set; }

        [SecurityConfigurable("Shared Secret KDK B", ConfigurationAccess.ReadWriteAllLines, "Shared Secret KDK B used as part of Shared Secret Setup. AES-128 key.", ConfigurationPresentation.ActionAndValue, Group = "TLS-PSK and Shared Symmetric Keys/Configure Symmetric Keys")]
        public SpecialFeature.KeySpecialFeature SharedSecretKdkb { get; set; }

        /// <summary>
        /// This is offered only when ConfigTls is off, and Run reaches its random branch only when
        /// ConfigTls is false.
        /// </summary>
        [SecurityConfigurable("Random values into symmetric key slots", ConfigurationAccess.ReadWriteAllLines, "Inject random values into all symmetric key slots ?")]
        [DependentConfigurable("TLS-PSK and Shared Symmetric Keys", Condition.EqualTo, false)]
        public bool RndSymKeys { get; set; }

        public ObsariaA71WriteSymmetricKey(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataSyrera i2CA71Data, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 ObsariaA71chCommands, ObsariaA71CHHelperP2 ObsariaA71chHelper)
        {
            this._parms = parameters;
            this._api = api;
            this._i2CA71Data = i2CA71Data;
            this.Enabled = true;
            this._obsariaSmartCard = obsariaSmartCard;
            this._obsariaA71chCommands = ObsariaA71chCommands;
            this._obsariaA71chHelper = ObsariaA71chHelper;

            // These copy the values ConfigTls and RndSymKeys hold at this point; later assignments
            // to the properties do not reach Features.
            _i2CA71Data.Features.Tls = ConfigTls;
            _i2CA71Data.Features.RndSymKeys = RndSymKeys;

            // Both KDK properties start as new key features using the AES key template, and
            // Validate and Run dereference them without a null check.
            SharedSecretKdka = new SpecialFeature.KeySpecialFeature(SpecialFeature.SecurityDataUser.None, true) { UseCaseTemplateKey = "AES_KEY_TEMPLATE" };
            SharedSecretKdkb = new SpecialFeature.KeySpecialFeature(SpecialFeature.SecurityDataUser.None, true) { UseCaseTemplateKey = "AES_KEY_TEMPLATE" };
        }

        public void Run()
        {
            // Any other job process, or a job with neither flag set, leaves Run with no device
            // access.
            if (_parms.JobProcess == (int)A7000Parameters.OperationMode.Provisioning) //Provisioning
            {
                if (ConfigTls || RndSymKeys)
                {
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: - Entering {1} ", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                    // Starts as a failure code; the device commands below overwrite it, and if a
                    // branch breaks out before any command, it stays a failure.
                    A71chApduErrorCodeP2 error = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                    // Indexed by zero-based slot; only entries whose bit is set in
                    // SharedSecretSlots receive a key and are used later.
                    A71chSymmetricKey[] symmetricKeys = new A71chSymmetricKey[8];
                    // Slot counts per KDK; the zero test on each count also makes each KDK get
                    // fetched from the HSM at most once.
                    int noEnabledKeya = 0;
                    byte[] kdkA = null;
                    int noEnabledKeyb = 0;
                    byte[] kdkB = null;
                    // Cleared by any failure; it gates both the chip write and the HMAC check.
                    bool continueProvisioning = true;

                    // Reset so that the mask reflects only this run's slot choices.
                    _i2CA71Data.Features.SharedSecretSlots = 0;

                    byte[] cmdRandChallenge;

                    // Derive symmetric Keys as specified by the user in the DMS properties.
                    for (int pos = 1; pos < 9; pos++)
                    {
                        if (ConfigTls)
                        {
                            // Looks up the property named SymmetricKey{pos}Source, so pos 3 reads
                            // SymmetricKey3Source.
                            if ((SymmKeySource)GetType().GetProperty("SymmetricKey" + pos.ToString() + "Source").GetValue(this) == SymmKeySource.KdkA)
                            {
                                // test if kdkA key is present and read it once
                                if (noEnabledKeya == 0)
                                {
                                    // Shared Secret KDK A
                                    kdkA = ObsariaA71HelperSyrera.HsmCallGetDataObject(_i2CA71Data, SharedSecretKdka.Handle);
                                    // A missing KDK, or one whose length is not the AES-128 key
                                    // length, aborts the whole slot loop.
                                    if (null == kdkA || Constants.AES128KeyLength != kdkA.Length)
                                    {
                                        Logger.Error(" DUT{0}: Invalid KdkA key.", _parms.DutId);
                                        error = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                        continueProvisioning = false;
                                        break;
                                    }
                                    else
                                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: KdkA read. ", _parms.DutId);
                                }
                                noEnabledKeya++;
                                // Sets the bit of the zero-based slot: pos 3 gives 1 << 2 = 0x04,
                                // so KdkA on slots 1 and 3 yields a mask of 0x05 and a
                                // noEnabledKeya of 2.
                                _i2CA71Data.Features.SharedSecretSlots |= (byte)(1 << (pos - 1));
                                symmetricKeys[pos - 1].keyValue = new byte[Constants.AES128KeyLength];
                                // The chip unique ID, the zero-based slot index and the KDK go
                                // into the derivation, so each slot on each chip gets its own key;
                                // the returned array replaces the buffer allocated on the line
                                // above.
                                symmetricKeys[pos - 1].keyValue = ObsariaA71HelperSyrera.KDF_AES128(_i2CA71Data.ObsariaA71ChUniqueId, (byte)(pos - 1), kdkA, _i2CA71Data.PtrSyrera, _parms.DutId, ObsariaA71HelperSyrera.KdfDerivationType.SHARED_SECRET);
                                ObsariaA71HelperSyrera.WriteDebugLine("AesKey#{0} derived. ", (pos - 1));
                            }
                            else if (SymmKeySource.KdkB == (SymmKeySource)GetType().GetProperty("SymmetricKey" + pos.ToString() + "Source").GetValue(this))
                            {
                                if (noEnabledKeyb == 0)
                                {
                                    // KDK B
                                    kdkB = ObsariaA71HelperSyrera.HsmCallGetDataObject(_i2CA71Data, SharedSecretKdkb.Handle);
                                    // Same check as for KdkA: KdkB is fetched only on its first
                                    // use.
                                    if (null == kdkB || Constants.AES128KeyLength != kdkB.Length)
                                    {
                                        Logger.Error(" DUT{0}: Invalid KdkB key.", _parms.DutId);
                                        error = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                        continueProvisioning = false;
                                        break;
                                    }
                                    else
                                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: KdkB read. ", _parms.DutId);
                                }
                                // This count is later stored as the number of shared secrets for
                                // entity 2. noEnabledKeya counts only KdkA slots and goes to entity 1.
                                noEnabledKeyb++;
                                _i2CA71Data.Features.SharedSecretSlots |= (byte)(1 << (pos - 1));
                                symmetricKeys[pos - 1].keyValue = new byte[Constants.AES128KeyLength];
                                symmetricKeys[pos - 1].keyValue = ObsariaA71HelperSyrera.KDF_AES128(_i2CA71Data.ObsariaA71ChUniqueId, (byte)(pos - 1), kdkB, _i2CA71Data.PtrSyrera, _parms.DutId, ObsariaA71HelperSyrera.KdfDerivationType.SHARED_SECRET);
                                ObsariaA71HelperSyrera.WriteDebugLine("AesKey#{0} derived. ", (pos - 1));
                            }
                        }
                        else if (RndSymKeys)
                        {
                            // Without ConfigTls every one of the eight slots takes this branch, so
                            // a complete run leaves a mask of 0xFF.
                            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Get random symmetric key #{1} from HSM.", _parms.DutId, (pos - 1));

                            symmetricKeys[pos - 1].keyValue = new byte[Constants.AES128KeyLength];

                            // An HSM exception becomes a failure code and stops the loop, and no
                            // slot is written to the chip.
                            try
                            {
                                // Get the random symmetric key from HSM
                                symmetricKeys[pos - 1].keyValue = _i2CA71Data.PtrSyrera.HsmCall.GetRandom(Constants.AES128KeyLength);
                            }
                            catch (Exception)
                            {
                                Logger.Error(" DUT{0}: Reading random key from HSM failed.", _parms.DutId);
                                error = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                continueProvisioning = false;
                                break;
                            }

                            // Mark which slots are valid in the SharedSecretSlots byte to be used as input in the Personalization script
                            _i2CA71Data.Features.SharedSecretSlots |= (byte)(1 << (pos - 1));
                        }

                    } // for (int pos = 1; pos < 9; pos++)

                    // Nothing reaches the chip unless the slot loop finished without a failure.
                    if (continueProvisioning)
                    {
                        // update data to be used for device personalization
                        if (ConfigTls)
                        {
                            _i2CA71Data.ObsariaA71ChTlsAndSharedSecrets = "Provisioned";
                            // Only the first byte of each array is set, holding the KdkA and KdkB
                            // slot counts.
                            _i2CA71Data.ObsariaA71ChNumOfSharedSecretsForEntity1[0] = (byte)(noEnabledKeya);
                            _i2CA71Data.ObsariaA71ChNumOfSharedSecretsForEntity2[0] = (byte)(noEnabledKeyb);
                        }
                        else if (RndSymKeys)
                        {
                            _i2CA71Data.ObsariaA71ChTlsAndSharedSecrets = "Provisioned with random values";
                        }
                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: - Symmetric keys derived from KDKA: {1} ", _parms.DutId, noEnabledKeya);
                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: - Symmetric keys derived from KDKB: {1} ", _parms.DutId, noEnabledKeyb);

                        // Provision/update symmetric keys on chip
                        for (byte i = 0; i < (byte)8; i++)
                        {
                            // bit iKeyId == 1 -> symmetric key used as user ReadWrite secret
                            if (0 != (_i2CA71Data.Features.SharedSecretSlots & (1 << i)))
                            {
                                // Each flagged slot i is written with its key under read-write
                                // authentication; the first failing write stops further writes,
                                // and slots written before it are already replaced.
                                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Set Symmetric Key {1}.", _parms.DutId, (int)i);
                                // replace symmetric key
                                error = _obsariaA71chCommands.SetSymSecretCommand(_parms.DutId, symmetricKeys[i].keyValue, i, (byte)A71chSetSymmetricKeyAuthenticationType.SET_SYMM_KEY_AUTH_READ_WRITE);
                                if (error != A71chApduErrorCodeP2.ERROR_OK)
                                {
                                    continueProvisioning = false;
                                    break;
                                }
                            }
                        }
                    }

                    if (continueProvisioning)
                    {
                        // One challenge generated by the chip is shared by all the slot checks
                        // below.
                        error = _obsariaA71chCommands.GetRandomCommand(out cmdRandChallenge, _parms.DutId);

                        // test if symmetric secrets were provisioned and test them.
                        if (A71chApduErrorCodeP2.ERROR_OK == error)
                        {
                            // Walks the same mask again, so exactly the slots written above are
                            // checked.
                            for (byte i = 0; i < (byte)8; i++)
                            {
                                if (0 != (_i2CA71Data.Features.SharedSecretSlots & (1 << i)))
                                {
                                    // Compute HMAC using Crypto API 
                                    byte[] hmacCryptoApiResponse;
                                    byte keyIndextAndEncryptedFlag;
                                    byte[] hmacA7000Response;

                                    try
                                    {
                                        // Host-side HMAC-SHA256 of the challenge using the key
                                        // value that was written to the chip.
                                        hmacCryptoApiResponse = ObsariaA71HelperSyrera.HMAC_SHA256(_parms.DutId, symmetricKeys[i].keyValue, cmdRandChallenge, _i2CA71Data);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (HMAC-SHA256), {1}", _parms.DutId, ex.Message);
                                        // A host-side failure stops the check of the remaining
                                        // slots.
                                        error = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                                        break;
                                    }

                                    // Compute HMAC using A7000 chip
                                    keyIndextAndEncryptedFlag = (byte)((byte)A71chKeyIdentifier.kHSMKeyObjectIdSharedSecretStarts | i);

                                    // Asks the chip for the same HMAC using the slot's key,
                                    // addressed by OR-ing the slot index into the shared-secret
                                    // key id base, so slot 2 becomes base | 2.
                                    error = _obsariaA71chCommands.Hmac_Sha256Command(_parms.DutId, cmdRandChallenge, keyIndextAndEncryptedFlag, out hmacA7000Response);

                                    if (A71chApduErrorCodeP2.ERROR_OK != error)
                                    {
                                        break;
                                    }

                                    // Compare both HMACs
                                    if (!_obsariaA71chHelper.CompareArrays(hmacCryptoApiResponse, hmacA7000Response))
                                    {
                                        // Unequal HMACs mean the chip slot does not hold the
                                        // expected key; the first mismatch ends the checks.
                                        error = A71chApduErrorCodeP2.ERROR_SYM_KEY_VALIDATION_FAILED;
                                        Logger.Error(" DUT{0}: Error! Symmetric Key validation failed with error {1} ", _parms.DutId, error);
                                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Error! Symmetric Key validation failed with error {1} ", _parms.DutId, error);
                                        break;
                                    }
                                    else
                                    {
                                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Computed HMACs for Symmetric Key validation are equal.", _parms.DutId);
                                    }
                                }
                            }
                        }
                    }

                    // In case of error, put module in unsable state.
                    if (error != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        // Any failure code left at this point, whether from KDK reading, random
                        // keys, writes or checks, disables the module before the throw; a failure
                        // to disable is only logged.
                        if (_obsariaA71chCommands.PutModuleInUnsableState(_parms.DutId) != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during provisioning.", _parms.DutId);
                        }

                        ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                        // The exception always carries FirmwareUpdateFailed, and the A71 error
                        // code appears only in the message text.
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.FirmwareUpdateFailed, string.Format("Dut{0}: {1} failed with error code {2} ", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, error));
                    }

                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                } // if (ConfigTls || RndSymKeys)
            } // Provisioning
        } // Run

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled { get; set; }

        public string Name
        {
            get { return "Symmetric Keys"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Returns true when at least one error was added; with ConfigTls off nothing is checked
        /// and it returns false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool hasErrors = false;

            if (ConfigTls)
            {
                // This flag means "at least one slot uses KdkA".
                bool kdkAUsed =
                    SymmKeySource.KdkA == this.SymmetricKey1Source
                    || SymmKeySource.KdkA == this.SymmetricKey2Source
                    || SymmKeySource.KdkA == this.SymmetricKey3Source
                    || SymmKeySource.KdkA == this.SymmetricKey4Source
                    || SymmKeySource.KdkA == this.SymmetricKey5Source
                    || SymmKeySource.KdkA == this.SymmetricKey6Source
                    || SymmKeySource.KdkA == this.SymmetricKey7Source
                    || SymmKeySource.KdkA == this.SymmetricKey8Source;

                if (kdkAUsed)
                {
                    // A KDK counts as missing when EncryptedData is null or empty.
                    if (this.SharedSecretKdka.EncryptedData == null || this.SharedSecretKdka.EncryptedData.Length == 0)
                    {
                        errors.Add(new DriverValidationError(DriverValidationErrorLevel.Er_OK_JobProperties, "Shared Secret KDK A is null."));
                        hasErrors = true;
                    }
                }
                else if (this.SharedSecretKdka.EncryptedData != null && this.SharedSecretKdka.EncryptedData.Length != 0)
                {
                    // A supplied KDK that no slot uses is also reported as an error.
                    errors.Add(new DriverValidationError(DriverValidationErrorLevel.Er_OK_JobProperties, "Shared Secret KDK A is not used. Please remove it."));
                    hasErrors = true;
                }

                bool kdkBUsed = SymmKeySource.KdkB == this.SymmetricKey1Source
                    || SymmKeySource.KdkB == this.SymmetricKey2Source
                    || SymmKeySource.KdkB == this.SymmetricKey3Source
                    || SymmKeySource.KdkB == this.SymmetricKey4Source
                    || SymmKeySource.KdkB == this.SymmetricKey5Source
                    || SymmKeySource.KdkB == this.SymmetricKey6Source
                    || SymmKeySource.KdkB == this.SymmetricKey7Source
                    || SymmKeySource.KdkB == this.SymmetricKey8Source;

                if (kdkBUsed)
                {
                    if (this.SharedSecretKdkb.EncryptedData == null || this.SharedSecretKdkb.EncryptedData.Length == 0)
                    {
                        errors.Add(new DriverValidationError(DriverValidationErrorLevel.Er_OK_JobProperties, "Shared Secret KDK B is null."));
                        hasErrors = true;
                    }
                }
                else if (this.SharedSecretKdkb.EncryptedData != null && this.SharedSecretKdkb.EncryptedData.Length != 0)
                {
                    errors.Add(new DriverValidationError(DriverValidationErrorLevel.Er_OK_JobProperties, "Shared Secret KDK B is not used. Please remove it."));
                    hasErrors = true;
                }

                // ConfigTls with every slot set to ProvidedByUser is rejected, since Run would
                // then write no keys.
                if (!kdkAUsed && !kdkBUsed)
                {
                    errors.Add(new DriverValidationError(DriverValidationErrorLevel.Er_OK_JobProperties, "'TLS-PSK and Shared Symmetric Keys' is checked but no Symmetric Key is enabled."));
                    hasErrors = true;
                }
            }

            return hasErrors;
        }

        /// <summary>
        /// Test reports no errors, Put and Get return null, and PutData and GetData return an empty
        /// array.
        /// </summary>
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

        public bool RunSerial { get { return true; } }
    }
}
