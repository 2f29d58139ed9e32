/*
 * Configures, validates and runs a device provisioning step that can inject three Secure Channel
 * Protocol keys, activate the secure channel and lock the module. The tool sets the configurables:
 * ModuleLock, ScpKeys and one source option per key. Validate checks them, and they then drive
 * Run. On a factory job, Run maps ModuleLock to state flags on the shared data object. It then
 * gets each key through GenerateScpKey, sends all three with PutKeyCommand and, for the active
 * option, performs mutual authentication in EnableScpInDevice. Any failing status code in that
 * sequence makes Run put the device in an unusable state and throw a ViperException.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using DataIO.Logger;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using ViperExceptions;
using AlgoFoundation;
using System;

using System.Reflection;

namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// Provisioning operation run by the driver through IRun and described to it through
    /// IOperation; it keeps no per-run state of its own apart from what it writes into the shared
    /// ObsariaA71DataSyrera object.
    /// </summary>
    public class ObsariaA71ScpSetup : IRun, IOperation
    {
        /// <summary>
        /// Static, so every instance of this operation logs through the same logger.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #region Private Members

        private readonly ObsariaA71CHApduCommandsP2 _obsariaA71CHCommands;
        private readonly ObsariaA71CHHelperP2 _obsariaA71chHelper;
        private readonly A7000Parameters    _parms;
        private readonly IAlgoI2CApi        _api;
        /// <summary>
        /// Shared data object carrying the device unique id, the HSM access (PtrSyrera), feature
        /// flags, the lock/SCP state text and the MAC chaining value buffer filled by
        /// EnableScpInDevice.
        /// </summary>
        private readonly ObsariaA71DataSyrera _i2CA71Data;
        private readonly ObsariaA71chSmartCardP2 _obsariaSmartCard;

        #endregion

        #region Configuration Enums
        /// <summary>
        /// Run and Validate test "ModuleLockNoScp &lt; ModuleLock" to decide whether keys are
        /// provisioned, so ModuleLockNoScp must keep the smallest value; each of the other three
        /// options therefore provisions keys.
        /// </summary>
        public enum A71ModLockScpOptions
        {
            [Description("Lock, No SCP")]
            ModuleLockNoScp =1,

            [Description("Lock, SCP Keys, Not Active SCP")]
            ModuleLockInactiveScp=3,

            [Description("Unlocked, SCP Keys, Activate SCP")]
            ModuleUnlockActiveScp=4,

            [Description("Unlocked, SCP Keys, Not Active SCP")]
            ModuleUnlockInactiveScp=5,
                        
        }
        /// <summary>
        /// Chooses where each of the three keys comes from; any value other than these two makes
        /// GenerateScpKey return ERROR_OK with a null key.
        /// </summary>
        public enum A71ScpKeySrcOptions
        {
            [Description("Provided by user")]
            ProvidedByUser = 1,
             [Description("Generate in HSM, per Device")]
            GenerateInHsmPerDevice = 2,
          
        }
        #endregion
        #region Constructor

        /// <summary>
        /// All collaborators are stored as given; the three key features are created here so the
        /// configurables never start out null, each bound to the tool as security data user and to
        /// the same key template.
        /// </summary>
        public ObsariaA71ScpSetup(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataSyrera i2CA71chData, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 obsariaA71chCommands, ObsariaA71CHHelperP2 obsariaA71chHelper)
        {

            _parms = parameters;
            _api = api;

            this._i2CA71Data = i2CA71chData;

            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71CHCommands = obsariaA71chCommands;
            _obsariaA71chHelper = obsariaA71chHelper;
            EncKey = new KeySpecialFeature(SecurityDataUser.Tool, true);
            MacKey = new KeySpecialFeature(SecurityDataUser.Tool, true);
            DecKey = new KeySpecialFeature(SecurityDataUser.Tool, true);
            EncKey.UseCaseTemplateKey = "AES_KEY_TEMPLATE";
            MacKey.UseCaseTemplateKey = "AES_KEY_TEMPLATE";
            DecKey.UseCaseTemplateKey = "AES_KEY_TEMPLATE";
        }


        #endregion
        #region Configurables

       

        #region Module Lock and SCP
        /// <summary>
        /// Defaults to locking without SCP, in which case Run skips key generation entirely and
        /// only sends the lock command.
        /// </summary>
        [SecurityConfigurable("Module Lock and SCP", ConfigurationAccess.Engineering, "Configure Secure Channel Protocol (SCP) and Module Lock. If 'Lock, No SCP' is selected, then SCP Keys can be set by anyone after unlocking the device.")]
        public A71ModLockScpOptions ModuleLock { get; set; } = A71ModLockScpOptions.ModuleLockNoScp;

        /// <summary>
        /// Only matters for user-provided keys: when true, the HSM object named by the key handle
        /// is a key-derivation key that GenerateScpKey diversifies per device; when false, that
        /// object is injected as the key itself.
        /// </summary>
        [SecurityConfigurable("SCP Keys unique", ConfigurationAccess.Engineering, "Are SCP Keys unique to each device ? (Recommended: YES)", Group = "Module Lock and SCP/Configure SCP Keys")]
        public bool ScpKeys { get; set; } 
        #endregion

        #region Secure Channel Key properties


        #region Secure Channel Key-ENC Key
        /// <summary>
        /// Source for the key generated with index 1 in Run.
        /// </summary>
        [SecurityConfigurable("Secure Channel Key-ENC KDK", ConfigurationAccess.Engineering, "Secure Channel Key-ENC KDK used as part of Secure Channel setup. Select 'Generate in HSM, per Device' in order to inject a random value.", Group = "Module Lock and SCP/Configure SCP Keys")]
        public A71ScpKeySrcOptions ScpKeyEncSrcOption { get; set; } = A71ScpKeySrcOptions.GenerateInHsmPerDevice;


        /// <summary>
        /// The dependency shows this key only when its source option is ProvidedByUser; its Handle
        /// names the HSM object that GenerateScpKey reads.
        /// </summary>
        [DependentConfigurable("Module Lock and SCP/Configure SCP Keys/Secure Channel Key-ENC KDK", Condition.IsEqual, A71ScpKeySrcOptions.ProvidedByUser)]
        [SecurityConfigurable("Secure Channel Key-ENC Key", ConfigurationAccess.Engineering, "Secure Channel Key-ENC Key", ConfigurationPresentation.Expander)]
        public KeySpecialFeature EncKey
        {
            get;
            set;
        }
        #endregion
        #region Secure Channel Key-MAC Key
        /// <summary>
        /// Source for the key generated with index 2 in Run; this same key is later used by
        /// EnableScpInDevice to authenticate.
        /// </summary>
        [SecurityConfigurable("Secure Channel Key-MAC KDK", ConfigurationAccess.Engineering, "Secure Channel Key-MAC KDK used as part of Secure Channel setup. Select 'Generate in HSM, per Device' in order to inject a random value.", Group = "Module Lock and SCP/Configure SCP Keys")]
        public A71ScpKeySrcOptions ScpKeyMacSrcOption { get; set; } = A71ScpKeySrcOptions.GenerateInHsmPerDevice;

        [DependentConfigurable("Module Lock and SCP/Configure SCP Keys/Secure Channel Key-MAC KDK", Condition.IsEqual, A71ScpKeySrcOptions.ProvidedByUser)]
        [SecurityConfigurable("Secure Channel Key-MAC Key", ConfigurationAccess.Engineering, "Secure Channel Key-MAC Key", ConfigurationPresentation.Expander)]
        public KeySpecialFeature MacKey
        {
            get;
            set;
        }
        #endregion
        #region Secure Channel Key-DEC Key
        /// <summary>
        /// Source for the key generated with index 3 in Run.
        /// </summary>
        [SecurityConfigurable("Secure Channel Key-DEC KDK", ConfigurationAccess.Engineering, "Secure Channel Key-DEC KDK used as part of Secure Channel setup. Select 'Generate in HSM, per Device' in order to inject a random value.", Group = "Module Lock and SCP/Configure SCP Keys")]
        public A71ScpKeySrcOptions ScpKeyDecSrcOption { get; set; } = A71ScpKeySrcOptions.GenerateInHsmPerDevice;

        [DependentConfigurable("Module Lock and SCP/Configure SCP Keys/Secure Channel Key-DEC KDK", Condition.IsEqual, A71ScpKeySrcOptions.ProvidedByUser)]
        [SecurityConfigurable("Secure Channel Key-DEC Key", ConfigurationAccess.Engineering, "Secure Channel Key-DEC Key", ConfigurationPresentation.Expander)]
        public KeySpecialFeature DecKey
        {
            get;
            set;
        }
        #endregion
        #endregion

        #region Module Lock and SCP
        /// <summary>
        /// Acts as the expander holding the "Configure SCP Keys" group; the dependency hides that
        /// group when ModuleLock is ModuleLockNoScp, matching the case where Run generates no keys.
        /// </summary>
        [DependentConfigurable("Module Lock and SCP", Condition.IsNotEqual, A71ModLockScpOptions.ModuleLockNoScp)]
        [SecurityConfigurable("Configure SCP Keys", ConfigurationAccess.Engineering, "Configure SCP Keys", ConfigurationPresentation.Expander)]
        public object CfgModLockAndScp { get; set; }
        #endregion
        #endregion
        #region other definitions
        /// <summary>
        /// Produces one key as an out parameter and a status code; on every non-OK return, scpKey
        /// is either still null or has failed the length check, so callers must test the status
        /// before using it.
        /// </summary>
        public AlgoObsariaA7.A71chApduErrorCodeP2 GenerateScpKey(int keyIdx, A71ScpKeySrcOptions keySource, string keyHandle, out byte[] scpKey)
        {
            A71chApduErrorCodeP2 statusCode = A71chApduErrorCodeP2.ERROR_OK;
            scpKey = null;
            // User-provided path: the key material is an HSM data object found through keyHandle,
            // and its length is checked before it is used.
            if (keySource == ObsariaA71ScpSetup.A71ScpKeySrcOptions.ProvidedByUser)
            {
               if (ScpKeys)
                {
                    // The object read here is a key-derivation key, not the final key; it must be
                    // exactly Constants.AES128KeyLength bytes.
                    byte[] diversifiedKdk = ObsariaA71HelperSyrera.HsmCallGetDataObject(_i2CA71Data, keyHandle);
                    if ((diversifiedKdk == null)
                        || (Constants.AES128KeyLength != diversifiedKdk.Length))
                    {
                        Logger.Error(" DUT{0}: Invalid SCP KDK read from HSM.", _parms.DutId);
                        return A71chApduErrorCodeP2.ERROR_NULLVALUE;
                    }
                    // Derives the per-device key from the device unique id and the key index, so
                    // Run's indices 1, 2 and 3 give three different keys from the same device id.
                    scpKey = ObsariaA71HelperSyrera.KDF_AES128(_i2CA71Data.ObsariaA71ChUniqueId, (byte)keyIdx, diversifiedKdk, _i2CA71Data.PtrSyrera, _parms.DutId,ObsariaA71HelperSyrera.KdfDerivationType.SECURE_CHANNEL);

                }
                else
                {
                    // Non-unique keys: the HSM object is used directly, so every device gets the
                    // same key bytes.
                    scpKey = ObsariaA71HelperSyrera.HsmCallGetDataObject(_i2CA71Data, keyHandle);
                    if ((scpKey == null)
                        || (Constants.AES128KeyLength != scpKey.Length))
                    {
                        Logger.Error(" DUT{0}: Invalid SCP Key read from HSM.", _parms.DutId);
                        return A71chApduErrorCodeP2.ERROR_NULLVALUE;
                    }
                }
            }
            else if (keySource == ObsariaA71ScpSetup.A71ScpKeySrcOptions.GenerateInHsmPerDevice)
            {
                try
                {
                    // Per-device random key of Constants.AES128KeyLength bytes drawn from the HSM;
                    // any exception is turned into ERROR_UNKNOWN instead of being passed on.
                    scpKey = _i2CA71Data.PtrSyrera.HsmCall.GetRandom(Constants.AES128KeyLength);
                }
                catch (Exception)
                {
                    Logger.Error(" DUT{0}: Reading random key from HSM failed.", _parms.DutId);
                    return A71chApduErrorCodeP2.ERROR_UNKNOWN;
                }

            }
            return statusCode;
        }

        #endregion
        #region EnableScpInDevice()

        /// <summary>
        /// Enable Secure Channel Protocol on Device.
        /// </summary>
        /// <param name="keyMac"> The SCP Key mac.</param>
        /// <returns>Operation status.</returns>
        public A71chApduErrorCodeP2 EnableScpInDevice(byte[] keyMac)
        {
            // Rejects a missing key or one that is not Constants.AES128KeyLength bytes before any
            // command reaches the device.
            if (keyMac == null
                || Constants.AES128KeyLength != keyMac.Length)
            {
                Logger.Error(" DUT{0}: Invalid KeyMAC parameter in EnableScpInDevice().", _parms.DutId);
                return A71chApduErrorCodeP2.ERROR_NULLVALUE;
            }

            var statusCode = A71chApduErrorCodeP2.ERROR_OK;

            // Generation of host challenge
            byte[] hcData;
            // The device's random command supplies the host challenge; a failing status is passed
            // back unchanged to the caller.
            statusCode = _obsariaA71CHCommands.GetRandomCommand(out hcData, _parms.DutId);

            if (statusCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                return statusCode;
            }

            if (hcData == null)
            {
                Logger.Error(" DUT{0}: Invalid Random No. received from HSM.", _parms.DutId);
                return A71chApduErrorCodeP2.ERROR_NULLVALUE;
            }

            byte[] initializeUpdateResponse;
            byte[] hostChallenge = new byte[8];
            // Only the first 8 bytes become the host challenge, so hcData must be at least 8 bytes
            // long.
            Array.Copy(hcData, hostChallenge, hostChallenge.Length);
            // Sends the host challenge to the device; the response carries the chip challenge and
            // the card cryptogram that are checked below.
            statusCode = _obsariaA71CHCommands.InitializeUpdateCommand(_parms.DutId, hostChallenge, out initializeUpdateResponse);
            if (statusCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                return statusCode;
            }

            if (initializeUpdateResponse == null)
            {
                Logger.Error(" DUT{0}: Initialize Update Command returned NULL.", _parms.DutId);
                return A71chApduErrorCodeP2.ERROR_NULLVALUE;
            }

            byte[] chipChallenge = new byte[8];
            // The chip challenge sits at offsets 13 through 20 of the response, so the response
            // must be at least 21 bytes long here.
            Array.Copy(initializeUpdateResponse, 13, chipChallenge, 0, chipChallenge.Length);
            byte[] sMac;


            try
            {
                // Session MAC key derived from keyMac and both challenges; the cryptograms below
                // are computed with this session key, not with keyMac itself.
                sMac = ObsariaA71HelperSyrera.ComputeSMac(_parms.DutId, keyMac, hostChallenge, chipChallenge, _i2CA71Data);

            }
            catch (Exception exception)
            {
                // An exception from the helper becomes ERROR_INVOKE_PROVIDE_CHIP_DATA, so this
                // method reports failures through its return value.
                Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (CMAC_AES3), {1}", _parms.DutId, exception.Message);
                return A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
            }
            if (sMac == null)
            {
                return A71chApduErrorCodeP2.ERROR_NULLVALUE;
            }

            byte[] cardCrypto;
            try
            {
                // Computes locally the cryptogram the device should have sent, so the device can
                // be checked before the host proves itself.
                cardCrypto = ObsariaA71HelperSyrera.ComputeCardCryptogram(_parms.DutId, sMac, hostChallenge, chipChallenge, _i2CA71Data);
            }
            catch (Exception exception)
            {
                Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (CMAC_AES4), {1}", _parms.DutId, exception.Message);
                return A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
            }

            if (cardCrypto == null)
            {
                return A71chApduErrorCodeP2.ERROR_NULLVALUE;
            }

            var newCardCrypto = new byte[8];
            // The device's cryptogram is taken from offsets 21 through 28, so the response must be
            // at least 29 bytes long.
            Buffer.BlockCopy(initializeUpdateResponse, 21, newCardCrypto, 0, newCardCrypto.Length);
            // A mismatch means the device does not hold the same MAC key, and the sequence stops
            // before the external authenticate command is sent.
            if (!_obsariaA71chHelper.CompareArrays(cardCrypto, newCardCrypto))
            {
                Logger.Error(" DUT{0}: Error! SCP Mutual Authentication failed with error {1}.", _parms.DutId, statusCode);
                return A71chApduErrorCodeP2.ERROR_SCP_INIT_UPDATE_FAILED;
            }


            byte[] hostCrypto;
            try
            {
                // The host cryptogram proves to the device that the host also holds the key; it is
                // sent with the session MAC key in the next step.
                hostCrypto = ObsariaA71HelperSyrera.ComputeHostCryptogram(_parms.DutId, sMac, hostChallenge, chipChallenge, _i2CA71Data);
            }
            catch (Exception exception)
            {
                Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData (CMAC_AES2), {1}", _parms.DutId, exception.Message);
                return A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
            }
            if (hostCrypto == null)
            {
                return A71chApduErrorCodeP2.ERROR_NULLVALUE;
            }

            //External-Authentication-Command
            byte[] response;
            // Final step of the mutual authentication; on success the response must be exactly 16
            // bytes.
            statusCode = ObsariaA71HelperSyrera.ExternalAuthenticateCommand(_parms.DutId, sMac, hostCrypto, out response, _obsariaA71chHelper, _i2CA71Data);

            if (statusCode != A71chApduErrorCodeP2.ERROR_OK)
            {
                Logger.Error(" DUT{0}: External Authenticate failed.", _parms.DutId);
                return statusCode;
            }

            if (response == null)
            {
                return A71chApduErrorCodeP2.ERROR_NULLVALUE;
            }

            if (16 != response.Length)
            {
                return A71chApduErrorCodeP2.ERROR_ARRAY_SIZE;
            }

            // Stores the 16 response bytes at the start of the shared MAC chaining value buffer,
            // which must therefore hold at least 16 bytes.
            Buffer.BlockCopy(response, 0, _i2CA71Data.ObsariaA71ChMacChainingValue, 0, response.Length);
            return statusCode;
        }

        #endregion

        #region IRun

        /// <summary>
        /// Sets up SCP and locks the device based on the module lock and SCP setup
        /// </summary>
        public void Run()
        {
            // Outside a factory job, Run only writes the enter and leave debug lines and does not
            // touch the device.
            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Entering {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
            if (_parms.JobProcess == JobProcess.JobFactory)
            {
               
                // Records the chosen combination on the shared data object as a readable state
                // string and two feature flags.
                switch (ModuleLock)
                {
                    case A71ModLockScpOptions.ModuleLockNoScp:
                        _i2CA71Data.ObsariaA71ChModuleLockAndScpState = "Module Lock without SCP Keys";
                        _i2CA71Data.Features.ProvisionScpKeys = false;
                        _i2CA71Data.Features.ActivateScp = false;
                        break;
                    case A71ModLockScpOptions.ModuleLockInactiveScp:
                        _i2CA71Data.ObsariaA71ChModuleLockAndScpState = "Module Lock with SCP Keys and SCP not Activated";
                        _i2CA71Data.Features.ProvisionScpKeys = true;
                        _i2CA71Data.Features.ActivateScp = false;
                        break;
                    case A71ModLockScpOptions.ModuleUnlockActiveScp:
                        _i2CA71Data.ObsariaA71ChModuleLockAndScpState = "SCP Keys with SCP Activation, and without Module Lock";
                        _i2CA71Data.Features.ProvisionScpKeys = true;
                        _i2CA71Data.Features.ActivateScp = true;
                        break;
                    case A71ModLockScpOptions.ModuleUnlockInactiveScp:
                        _i2CA71Data.ObsariaA71ChModuleLockAndScpState = "SCP Keys without SCP Activation, and without Module Lock";
                        _i2CA71Data.Features.ProvisionScpKeys = true;
                        _i2CA71Data.Features.ActivateScp = false;
                        break;
                }
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Module Lock and SCP configuration selection {1}.", new object[] { _parms.DutId, ModuleLock.ToString() });

                ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: SCP Keys are unique per Device ? {1}.", _parms.DutId, ScpKeys.ToString());
                A71chApduErrorCodeP2 statusCode = A71chApduErrorCodeP2.ERROR_OK;
                // Keys are generated for every option after ModuleLockNoScp, each with its own
                // index and source option; the goto statements jump straight to the failure
                // handling, skipping the lock step.
                if (A71ModLockScpOptions.ModuleLockNoScp < ModuleLock)
                {
                    byte[] keyEnc;
                    statusCode = GenerateScpKey(1, ScpKeyEncSrcOption, EncKey.Handle, out keyEnc);
                    if (A71chApduErrorCodeP2.ERROR_OK != statusCode)
                    {
                        Logger.Error(" DUT{0}: Generation of SCP Key-ENC failed.", _parms.DutId);
                        goto CommandEnd;
                    }
                    byte[] keyMac;
                    statusCode = GenerateScpKey(2, ScpKeyMacSrcOption, MacKey.Handle, out keyMac);
                    if (A71chApduErrorCodeP2.ERROR_OK != statusCode)
                    {
                        Logger.Error(" DUT{0}: Generation of SCP Key-MAC failed.", _parms.DutId);
                        goto CommandEnd;
                    }
                    byte[] keyDec;
                    statusCode = GenerateScpKey(3, ScpKeyDecSrcOption, DecKey.Handle, out keyDec);
                    if (A71chApduErrorCodeP2.ERROR_OK != statusCode)
                    {
                        Logger.Error(" DUT{0}: Generation of SCP Key-DEC failed.", _parms.DutId);
                        goto CommandEnd;
                    }

                    // All three keys are injected in one command, so a failure while generating
                    // any of them means none are sent.
                    statusCode = ObsariaA71HelperSyrera.PutKeyCommand(_parms.DutId, keyEnc, keyMac, keyDec, _obsariaA71chHelper, _i2CA71Data);
                    if (statusCode != A71chApduErrorCodeP2.ERROR_OK)
                    {
                        Logger.Error(" DUT{0}: Injection of SCP Keys into device failed.", _parms.DutId);
                        goto CommandEnd;
                    }

                    // Only ModuleUnlockActiveScp runs the mutual authentication, using the same
                    // MAC key that was just injected.
                    if (A71ModLockScpOptions.ModuleUnlockActiveScp == ModuleLock)
                    {
                        statusCode = EnableScpInDevice(keyMac);
                        if (statusCode != A71chApduErrorCodeP2.ERROR_OK)
                        {
                            Logger.Error(" DUT{0}: SCP activation in device failed.", _parms.DutId);
                            goto CommandEnd;
                        }
                    }
                }
                // Locking happens only for the two "Lock" options; if an earlier step failed, the
                // goto has already skipped this block.
                if (A71ModLockScpOptions.ModuleLockInactiveScp == ModuleLock || A71ModLockScpOptions.ModuleLockNoScp == ModuleLock)
                {
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Device shall be locked.", _parms.DutId);
                    statusCode = _obsariaA71CHCommands.LockModuleCommand(_parms.DutId);
                }

                // A failing status from key generation, injection, activation or locking all lead
                // here, and Run cannot finish normally after any of them.
                CommandEnd:
                if (A71chApduErrorCodeP2.ERROR_OK != statusCode)
                {
                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Put module in unusable state.", _parms.DutId);
                    // A failure to make the device unusable is only logged; the exception below is
                    // thrown either way.
                    if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71CHCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        Logger.Error(" DUT{0}: - Error! Failed to put module in unusable state after an error has been detected during provisioning.", _parms.DutId);
                    }

                    ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: - Leaving {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                    // The exception message carries the status code of the step that failed.
                    throw new ViperException(ErrorCodes.FailedExternal, $"Dut{_parms.DutId}: {System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name} failed with error code {statusCode} ");

                }
            }
            ObsariaA71HelperSyrera.WriteDebugLine(" DUT{0}: Leaving {1}.", _parms.DutId, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
        }

        #endregion


        #region IOperation

        /// <summary>
        /// Reports to the driver that this operation is not optional.
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Set to true by the constructor.
        /// </summary>
        public bool Enabled
        {
            get;
            set;
        }

        public string Name
        {
            get { return "SCP Setup and Module Lock"; }
        }

        /// <summary>
        /// Tells the driver that running this operation writes to the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Validates configurables.
        /// </summary>
        /// <param name="errors">Operation Error Collection</param>
        /// <returns>true if there is a validation error, false otherwise.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            var hasErrors = false;
            if (A71ModLockScpOptions.ModuleLockNoScp < ModuleLock)
            {
                if (A71ScpKeySrcOptions.ProvidedByUser == ScpKeyEncSrcOption)
                {
                    if (EncKey.EncryptedData == null || EncKey.EncryptedData.Length == 0)
                    {
                        errors.Add(new DriverValidationError(ErrorCodes.DataError, "Secure Channel Key-ENC Key is null."));
                        hasErrors = true;
                    }
                }
                if (A71ScpKeySrcOptions.ProvidedByUser == ScpKeyMacSrcOption)
                {
                    if (MacKey.EncryptedData == null || MacKey.EncryptedData.Length == 0)
                    {
                        errors.Add(new DriverValidationError(ErrorCodes.DataError, "Secure Channel Key-MAC Key is null."));
                        hasErrors = true;
                    }
                }
                if (A71ScpKeySrcOptions.ProvidedByUser == ScpKeyDecSrcOption)
                {
                    if (DecKey.EncryptedData == null || DecKey.EncryptedData.Length == 0)
                    {
                        errors.Add(new DriverValidationError(ErrorCodes.DataError, "Secure Channel Key-DEC Key is null."));
                        hasErrors = true;
                    }
                }
            }
            return hasErrors;
        }

        /// <summary>
        /// Adds no errors and always returns false.
        /// </summary>
        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Command passthrough with no effect here; it always returns null.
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
        /// Data passthrough with no effect here; it ignores the input and returns an empty array.
        /// </summary>
        public byte[] PutData(byte[] data)
        {
            return new byte[]{};
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[] { };
        }

        /// <summary>
        /// Tells the driver to run this operation serially.
        /// </summary>
        public bool RunSerial { get { return true; } }
        #endregion
    }
}
