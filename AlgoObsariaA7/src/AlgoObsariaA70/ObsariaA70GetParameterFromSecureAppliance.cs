using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web.Script.Serialization;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using ViperExceptions;

namespace AlgoObsariaA70
{
    /// <summary>
    /// Job step that fetches product keys and settings from the secure appliance's "get_properties"
    /// script. It stores them in the shared ObsariaA70Data for later programming steps. It talks only
    /// to the appliance, never to the chip, so ModifiesDevice is false.
    /// </summary>
    public class ObsariaA70GetParameterFromSecureAppliance : IRun, IOperation
    {
        private readonly AlgoObsariaA7.A7000Parameters _parms;
        private readonly IAlgoI2CApi _api;
        private readonly ObsariaA70Data _i2CA7Data;
        private readonly AlgoObsariaA7.ObsariaA70SmartCard _obsariaSmartCard;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parameters">Algorithm parameters</param>
        /// <param name="api">A7xx I2C API algorithm</param>
        /// <param name="i2Ca7Data">Algorithm Data repository</param>
        /// <param name="obsariaSmartCard">SmartCard abstraction</param>
        public ObsariaA70GetParameterFromSecureAppliance(IAlgoI2CApi api, AlgoObsariaA7.A7000Parameters parameters, ObsariaA70Data i2Ca7Data, AlgoObsariaA7.ObsariaA70SmartCard obsariaSmartCard)
        {
            /* Saving Parameter For Future use */
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            // Enabled has an empty setter and a getter that always returns true, so this
            // assignment has no effect. The step is always enabled.
            Enabled = true;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return true; }
            set { }
        }

        public string Name
        {
            get { return "A70xx Get Parameter from Secure Appliance"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Execute method
        /// </summary>
        public void Run()
        {
            // The shared data is reset on every run, before the job-process check. A run outside
            // program/verify still leaves the repository in its reset state.
            _i2CA7Data.Reset();

            /* Only in Program or Verify Process */
            if ((_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify)) ||
                (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureVerifyOnly)))
            {
                // The script is called only once per data object. After a full pass sets
                // ScriptPropertiesInitialized, later runs skip the appliance call and keep the
                // stored keys. A pass that throws leaves the flag false, so the next run tries
                // again.
                if (_i2CA7Data.ScriptPropertiesInitialized == false)
                {
                    if (_parms.IsDebug)
                    {
                        Console.WriteLine(@" DUT:{0} - Entering {1} ", _parms.DutId, System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name);
                    }
                    // Get Models for script:get
                    var sch = new AlgoObsariaA7.SentriXScriptRpcFormatter();

                    const string scriptName = "get_properties";
                    var scriptArgs = sch.FormatScriptCallArgs(scriptName, null);
                    // The device context from the previous script response is passed back in the
                    // call flags. This lets the appliance relate successive calls for this DUT.
                    var scriptFlag = sch.FormatScriptCallFlags(true, false, true, _i2CA7Data.ScriptDeviceContext);

                    if (_parms.IsDebug)
                    {
                        Console.WriteLine("scriptFlags: {0}",scriptFlag);
                    }
                    byte[] bResp;
                    try
                    {
                        // run the script
                        bResp = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId,
                            "guardian-script-call",
                            scriptFlag, scriptArgs);
                    }
                    catch (Exception e)
                    {
                        // Any failure of the appliance call is rethrown as INVALID_PARAMETER. Only
                        // the inner message is kept, so the original stack trace is lost.
                        throw new ViperException((ErrorCodes)AlgoError.INVALID_PARAMETER,
                            string.Format(" DUT{0}: Error while calling InvokeProvideChipData for '{1}' script, {2}",
                                _parms.DutId,
                                scriptName,
                                e.Message));
                    }
                    object context, kwargs;
                    // A response counts as usable only if it is non-null and has both "context"
                    // and "kwargs". Otherwise the step fails before any property is touched.
                    if ((bResp == null) || (sch.FormatScriptResponse(bResp).TryGetValue("context", out context) == false) ||
                        (sch.FormatScriptResponse(bResp).TryGetValue("kwargs", out kwargs) == false))
                    {
                        throw new ViperException((ErrorCodes)AlgoError.INVALID_PARAMETER,
                            string.Format("Dut {0}: Failed parsing {1} script response.",
                                _parms.DutId,
                                scriptName));
                    }

                    // The context is stored for the next script call. The cast assumes the
                    // formatter yields a boxed uint, and any other boxed type throws
                    // InvalidCastException.
                    _i2CA7Data.ScriptDeviceContext = (uint)context;

                    // kwargs is expected to be a string-keyed dictionary. Every property below is
                    // looked up by name in it.
                    var kwDict = (Dictionary<string, object>)kwargs;

                    // Each length is the largest value accepted for its field. After a successful
                    // SetProductProperties call it holds the number of bytes actually stored,
                    // which may be smaller. Public keys allow 64 bytes, private, AES and wrapping
                    // keys allow 32, and the two flags allow 1.
                    int oemSigLen = 64;
                    int rootCaKeyALen = 64;
                    int rootCaKeyBLen = 64;
                    int adminKeyLen = 64;
                    int TlsPub0Len = 64;
                    int tls0PrivLen = 32;
                    int tls1PubLen = 64;
                    int tls1PrivLen = 32;
                    int aesKey0Len = 32;
                    int aesKey1Len = 32;
                    int aesKey2Len = 32;
                    int aesKey3Len = 32;
                    int aesKey4Len = 32;
                    int aesKey5Len = 32;
                    int aesKey6Len = 32;
                    int aesKey7Len = 32;
                    int aesKey8Len = 32;
                    int aesKey9Len = 32;
                    int wrapKeyLen = 32;
                    int UseFactoryTls0Len = 1;
                    int UseFactoryWrapKeyLen = 1;
                    AlgoObsariaA7.A70ApduErrorCode rCode;

                    // The signing key, root CA key A and admin key are mandatory. If any is
                    // missing or too long, the step fails here. The || chain stops at the first
                    // failure, so later keys are not parsed.
                    if ((AlgoObsariaA7.A70ApduErrorCode.ERROR_OK != SetProductProperties(kwDict, "Signing",
                            typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.OEM_SIGNING_KEY, ref oemSigLen, true)) ||
                        (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK != SetProductProperties(kwDict, "RootCAKeyA",
                            typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.ROOT_CA_PUBLIC_KEY_A, ref rootCaKeyALen,
                            true)) ||
                        (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK != SetProductProperties(kwDict, "AdminKey",
                            typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.ADMIN_PUBLIC_KEY, ref adminKeyLen, true)))
                    {
                        throw new ViperException((ErrorCodes)AlgoError.INVALID_PARAMETER,
                            string.Format("Dut {0}: Failed parsing kwargs keys from '{1}' script response.",
                                _parms.DutId,
                                scriptName));
                    }

                    // Defaults to false so that a missing or null "UseFactoryTls0" field means no
                    // factory TLS key 0. The flag must be known before TlsPub0 is checked below.
                    _i2CA7Data.UseFactoryTls0 = false;
                    rCode = SetProductProperties(kwDict, "UseFactoryTls0",
                        typeof(bool), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.USE_FACTORY_TLS_KEY_0,
                        ref UseFactoryTls0Len, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        // The bool was stored as a single byte (0 or 1) at its property index. It
                        // is read back from there instead of from the JSON.
                        _i2CA7Data.UseFactoryTls0 = (_i2CA7Data.ObsariaA70ProductProperties[Convert.ToUInt16(AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.USE_FACTORY_TLS_KEY_0)] != 0);
                    }

                    // Defaults to false, in the same way as UseFactoryTls0. It must be set before
                    // the "Wrapping" field is checked.
                    _i2CA7Data.UseFactoryWrapKey = false;
                    rCode = SetProductProperties(kwDict, "UseFactoryWrapKey",
                        typeof(bool), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.USE_FACTORY_WRAPPING_KEY,
                        ref UseFactoryWrapKeyLen, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.UseFactoryWrapKey = (_i2CA7Data.ObsariaA70ProductProperties[Convert.ToUInt16(AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.USE_FACTORY_WRAPPING_KEY)] != 0);
                    }

                    // oemSigningKey [64]
                    _i2CA7Data.OemSigKey = new byte[oemSigLen];
                    // Each copy uses the length SetProductProperties returned. A shorter JSON
                    // value gives a shorter array, and the length check further down rejects it.
                    Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.OEM_SIGNING_KEY,
                        _i2CA7Data.OemSigKey, 0, oemSigLen);

                    // rootCaKeyA [64]
                    _i2CA7Data.RootCaKeyA = new byte[rootCaKeyALen];
                    Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.ROOT_CA_PUBLIC_KEY_A,
                        _i2CA7Data.RootCaKeyA, 0, rootCaKeyALen);

                    // Admin Key
                    _i2CA7Data.AdminKey = new byte[adminKeyLen];
                    Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.ADMIN_PUBLIC_KEY,
                        _i2CA7Data.AdminKey, 0, adminKeyLen);

                    // Root CA B
                    rCode = SetProductProperties(kwDict, "RootCAKeyB",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.ROOT_CA_PUBLIC_KEY_B,
                        ref rootCaKeyBLen, true);
                    // Root CA key B is optional. If it is absent or too long, the key is cleared
                    // to null and no error is raised.
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.RootCaKeyBInitialized = true;
                        // rootCaKeyB [64]
                        _i2CA7Data.RootCaKeyB = new byte[rootCaKeyBLen];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties,
                            (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.ROOT_CA_PUBLIC_KEY_B,
                            _i2CA7Data.RootCaKeyB, 0, rootCaKeyBLen);
                    }
                    else
                    {
                        _i2CA7Data.RootCaKeyB = null;
                    }

                    // TLS_PUBLIC_KEY_0
                    rCode = SetProductProperties(kwDict, "TlsPub0",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.TLS_PUBLIC_KEY_0,
                        ref TlsPub0Len, true);
                    // TLS key 0 and the factory TLS 0 flag are mutually exclusive, and exactly one
                    // of them is required. Having both, or neither, throws.
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        if (_i2CA7Data.UseFactoryTls0)
                        {
                            throw new ViperException((ErrorCodes)AlgoError.INVALID_PARAMETER,
                                " TLS Key Pair 0 must not be specified with Use Factory TLS 0 ");
                        }
                        _i2CA7Data.TlsPublicKey0 = new byte[TlsPub0Len];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties,
                            (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.TLS_PUBLIC_KEY_0,
                            _i2CA7Data.TlsPublicKey0, 0, TlsPub0Len);
                    }
                    else
                    {
                        if (_i2CA7Data.UseFactoryTls0 == false)
                        {
                            throw new ViperException((ErrorCodes)AlgoError.INVALID_PARAMETER,
                                " Either Use Factory TLS 0 or TLS Key Pair 0 must be specified ");
                        }
                        _i2CA7Data.TlsPublicKey0 = null;
                    }

                    // tls0PrivateKey [32]
                    rCode = SetProductProperties(kwDict, "TlsPriv0",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.TLS_PRIVATE_KEY_0,
                        ref tls0PrivLen, false);
                    // The TLS 0 private key is optional and is not tied to the factory flag.
                    // Absence only clears it.
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.TlsPrivateKey0 = new byte[tls0PrivLen];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.TLS_PRIVATE_KEY_0,
                            _i2CA7Data.TlsPrivateKey0, 0, tls0PrivLen);
                    }
                    else
                    {
                        _i2CA7Data.TlsPrivateKey0 = null;
                    }

                    // tlsKeyPub1 [64]
                    rCode = SetProductProperties(kwDict, "TlsPub1",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.TLS_PUBLIC_KEY_1,
                        ref tls1PubLen, true);
                    // TLS key pair 1 is optional. Its public and private halves are read
                    // independently, so either one may be null on its own.
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.TlsPublicKey1 = new byte[tls1PubLen];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.TLS_PUBLIC_KEY_1,
                            _i2CA7Data.TlsPublicKey1, 0, tls1PubLen);
                    }
                    else
                    {
                        _i2CA7Data.TlsPublicKey1 = null;
                    }
                    // tlsKeyPriv1 [32]
                    rCode = SetProductProperties(kwDict, "TlsPriv1",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.TLS_PRIVATE_KEY_1,
                        ref tls1PrivLen, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.TlsPrivateKey1 = new byte[tls1PrivLen];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.TLS_PRIVATE_KEY_1,
                            _i2CA7Data.TlsPrivateKey1, 0, tls1PrivLen);
                    }
                    else
                    {
                        _i2CA7Data.TlsPrivateKey1 = null;
                    }

                    // wrappingKey   [32]
                    rCode = SetProductProperties(kwDict, "Wrapping",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.WRAPPING_KEY,
                        ref wrapKeyLen, false);
                    // The wrapping key and the factory wrapping key flag are mutually exclusive,
                    // and exactly one of them is required. This follows the same rule as TLS key
                    // 0.
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        if (_i2CA7Data.UseFactoryWrapKey)
                        {
                            throw new ViperException((ErrorCodes)AlgoError.INVALID_PARAMETER,
                                " 'Wrapping Key' must not be specified with 'Use Factory Wrapping Key' ");
                        }
                        _i2CA7Data.WrappingKey = new byte[wrapKeyLen];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.WRAPPING_KEY,
                            _i2CA7Data.WrappingKey, 0, wrapKeyLen);
                    }
                    else
                    {
                        if (_i2CA7Data.UseFactoryWrapKey == false)
                        {
                            throw new ViperException((ErrorCodes)AlgoError.INVALID_PARAMETER,
                                " Either 'Use Factory Wrapping Key' or 'Wrapping Key' must be specified ");
                        }
                        _i2CA7Data.WrappingKey = null;
                    }

                    // aesKey0       [32]
                    rCode = SetProductProperties(kwDict, "AesKey0",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_0,
                        ref aesKey0Len, false);
                    // AES keys 0-9 are all optional. Each is stored when present and not longer
                    // than 32 bytes, and cleared to null otherwise.
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.AesKey0 = new byte[aesKey0Len];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_0,
                            _i2CA7Data.AesKey0, 0, aesKey0Len);
                    }
                    else
                    {
                        _i2CA7Data.AesKey0 = null;
                    }

                    // aesKey1       [32]
                    rCode = SetProductProperties(kwDict, "AesKey1",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_1,
                        ref aesKey1Len, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.AesKey1 = new byte[aesKey1Len];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_1,
                            _i2CA7Data.AesKey1, 0, aesKey1Len);
                    }
                    else
                    {
                        _i2CA7Data.AesKey1 = null;
                    }

                    // aesKey2       [32]
                    rCode = SetProductProperties(kwDict, "AesKey2",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_2,
                        ref aesKey2Len, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.AesKey2 = new byte[aesKey2Len];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_2,
                            _i2CA7Data.AesKey2, 0, aesKey2Len);
                    }
                    else
                    {
                        _i2CA7Data.AesKey2 = null;
                    }

                    // aesKey3       [32]
                    rCode = SetProductProperties(kwDict, "AesKey3",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_3,
                        ref aesKey3Len, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.AesKey3 = new byte[aesKey3Len];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_3,
                            _i2CA7Data.AesKey3, 0, aesKey3Len);
                    }
                    else
                    {
                        _i2CA7Data.AesKey3 = null;
                    }

                    // aesKey4       [32]
                    rCode = SetProductProperties(kwDict, "AesKey4",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_4,
                        ref aesKey4Len, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.AesKey4 = new byte[aesKey4Len];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_4,
                            _i2CA7Data.AesKey4, 0, aesKey4Len);
                    }
                    else
                    {
                        _i2CA7Data.AesKey4 = null;
                    }

                    // aesKey5       [32]
                    rCode = SetProductProperties(kwDict, "AesKey5",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_5,
                        ref aesKey5Len, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.AesKey5 = new byte[aesKey5Len];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_5,
                            _i2CA7Data.AesKey5, 0, aesKey5Len);
                    }
                    else
                    {
                        _i2CA7Data.AesKey5 = null;
                    }

                    // aesKey6       [32]
                    rCode = SetProductProperties(kwDict, "AesKey6",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_6,
                        ref aesKey6Len, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.AesKey6 = new byte[aesKey6Len];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_6,
                            _i2CA7Data.AesKey6, 0, aesKey6Len);
                    }
                    else
                    {
                        _i2CA7Data.AesKey6 = null;
                    }

                    // aesKey7       [32]
                    rCode = SetProductProperties(kwDict, "AesKey7",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_7,
                        ref aesKey7Len, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.AesKey7 = new byte[aesKey7Len];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_7,
                            _i2CA7Data.AesKey7, 0, aesKey7Len);
                    }
                    else
                    {
                        _i2CA7Data.AesKey7 = null;
                    }

                    // aesKey8       [32]
                    rCode = SetProductProperties(kwDict, "AesKey8",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_8,
                        ref aesKey8Len, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.AesKey8 = new byte[aesKey8Len];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_8,
                            _i2CA7Data.AesKey8, 0, aesKey8Len);
                    }
                    else
                    {
                        _i2CA7Data.AesKey8 = null;
                    }

                    // aesKey9       [32]
                    rCode = SetProductProperties(kwDict, "AesKey9",
                        typeof(byte[]), AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_9,
                        ref aesKey9Len, false);
                    if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
                    {
                        _i2CA7Data.AesKey9 = new byte[aesKey9Len];
                        Array.Copy(_i2CA7Data.ObsariaA70ProductProperties, (int)AlgoObsariaA7.ObsariaA70ProductPropertiesIndex.AES_KEY_9,
                            _i2CA7Data.AesKey9, 0, aesKey9Len);
                    }
                    else
                    {
                        _i2CA7Data.AesKey9 = null;
                    }

                    // Verify that the required script-specified Product Properties have been set.
                    if ((_i2CA7Data.OemSigKey == null) || (_i2CA7Data.OemSigKey.Length != 64))
                    {
                        throw new ViperException((ErrorCodes)AlgoError.INVALID_PARAMETER,
                            " OEM Signing Public Key is required (nistP256) ");
                    }
                    if ((_i2CA7Data.RootCaKeyA == null) ||
                        (_i2CA7Data.RootCaKeyA.Length != 64))
                    {
                        throw new ViperException((ErrorCodes)AlgoError.INVALID_PARAMETER,
                            " Root CA Public Key A is required (nistP256) ");
                    }
                    if ((_i2CA7Data.AdminKey == null) || (_i2CA7Data.AdminKey.Length != 64))
                    {
                        throw new ViperException((ErrorCodes)AlgoError.INVALID_PARAMETER,
                            " Admin Public Key is required (nistP256) ");
                    }

                    // Depending on specified product, there may be some optional script-specified Product Properties.
                    if ((_i2CA7Data.RootCaKeyB != null) && (_i2CA7Data.RootCaKeyB.Length == 64))
                    {
                        _i2CA7Data.RootCaKeyBInitialized = true;
                    }

                    // This is set only after all required checks pass. Any throw above leaves it
                    // false, so the next run retries.
                    _i2CA7Data.ScriptPropertiesInitialized = true;
                }
            }
        }

        /// <summary>
        /// Obtain the field value from the JSON response
        /// </summary>
        /// <param name="kwargs">The JSON response</param>
        /// <param name="fieldName">The specified field for which to obtain the value</param>
        /// <param name="fieldType">The type of numerical value to return</param>
        /// <param name="propertiesIndex">The offset in the Product Properties at which to store the value</param>
        /// <param name="len">The expected value length; updated with the number of bytes copied</param>
        /// <param name="publicKey">Indicates that the value is expected to be a public key</param>
        /// <returns>An error code indicating the result of the operation. ERROR_OK: value found field value found in JSON response</returns>
        private AlgoObsariaA7.A70ApduErrorCode SetProductProperties(Dictionary<string, object> kwargs, string fieldName,
            Type fieldType, AlgoObsariaA7.ObsariaA70ProductPropertiesIndex propertiesIndex, ref int len,
            bool publicKey = false)
        {
            // Looks up a field and writes its bytes into ObsariaA70ProductProperties at
            // propertiesIndex. On success, len is lowered to the number of bytes written. Any
            // result other than ERROR_OK leaves the properties and len unchanged and logs a
            // warning.
            if (_parms.IsDebug)
            {
                Console.WriteLine(@" Json Field Name = {0} ", fieldName);
            }

            byte[] fieldValue;
            var rCode = GetJsonFieldValue(kwargs, fieldName, fieldType, out fieldValue);

            if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK == rCode)
            {
                if (_parms.IsDebug && publicKey)
                {
                    _obsariaSmartCard.WriteBufferToLogFile(" Json Field Value = ",fieldValue);
                }
                var publicKeyIdx = 0;
                // For public keys, a leading 0x04 marker byte is skipped when the total length is
                // 1 more than a multiple of 32. Example: a 65-byte value starting 0x04 gives
                // publicKeyIdx 1, so 64 bytes are stored.
                if (publicKey && (fieldValue[0] == 0x04) && ((fieldValue.Length & 0x1f) == 0x01))
                {
                    publicKeyIdx = 0x01;
                }

                // Values longer than len (after skipping the marker) are rejected. Shorter values
                // are accepted, and len shrinks to match. Example: a 20-byte AES value with len 32
                // stores 20 bytes and sets len to 20.
                if ((fieldValue.Length - publicKeyIdx) <= len)
                {
                    // update the caller with the number of bytes that were generated
                    if ((fieldValue.Length - publicKeyIdx) < len)
                    {
                        len = (fieldValue.Length - publicKeyIdx);
                    }
                    // copy extracted field value to module wide Product Properties
                    Array.Copy(fieldValue, publicKeyIdx, _i2CA7Data.ObsariaA70ProductProperties,
                        (UInt16)propertiesIndex,
                        len);
                }
                else
                {
                    // the size of the buffer was too small
                    rCode = AlgoObsariaA7.A70ApduErrorCode.ERROR_INVALID_JSON_PARAM;
                }
            }

            // Some items are not required (e.g. Root CA Public Key B) - we will log a warning but no further activity will be performed
            if (AlgoObsariaA7.A70ApduErrorCode.ERROR_OK != rCode)
            {
                // The same warning is logged whether the field is missing, null, of an unhandled
                // type or too long.
                Logger.Warn(" DUT{0}: Warning: Field name {1} not found in 'get_properties' script response ",
                    _parms.DutId,
                    fieldName);
            }

            return rCode;
        }

        /// <summary>
        /// Obtain the boolean field value from the JSON response
        /// </summary>
        /// <param name="kwargs">The JSON response</param>
        /// <param name="fieldName">The specified field for which to obtain the value</param>
        /// <param name="fieldValue">The buffer in which to store the value</param>
        /// <returns>An error code indicating the result of the operation. ERROR_OK: value found field value found in JSON response</returns>
        public AlgoObsariaA7.A70ApduErrorCode GetJsonFieldValue(Dictionary<string, object> kwargs, string fieldName, out bool fieldValue)
        {
            // Reads a bool field. It returns ERROR_INVALID_JSON_PARAM and false when the key is
            // absent or the value is null. A non-bool value throws InvalidCastException from the
            // unboxing cast.
            var rCode = AlgoObsariaA7.A70ApduErrorCode.ERROR_INVALID_JSON_PARAM;

            // initialize the caller's buffer
            fieldValue = false;
            // extract specified field from the response
            object tFieldValue;
            if (kwargs.TryGetValue(fieldName, out tFieldValue))
            {
                // we found it; was the value is present
                if (tFieldValue != null)
                {
                    // return the value to the caller
                    fieldValue = (bool)tFieldValue;
                    rCode = AlgoObsariaA7.A70ApduErrorCode.ERROR_OK;
                }
            }
            return rCode;
        }

        /// <summary>
        /// Obtain the integer field value from the JSON response
        /// </summary>
        /// <param name="kwargs">The JSON response</param>
        /// <param name="fieldName">The specified field for which to obtain the value</param>
        /// <param name="fieldValue">The buffer in which to store the value</param>
        /// <returns>An error code indicating the result of the operation. ERROR_OK: value found field value found in JSON response</returns>
        public AlgoObsariaA7.A70ApduErrorCode GetJsonFieldValue(Dictionary<string, object> kwargs, string fieldName, out int fieldValue)
        {
            // Reads an int field. Absent or null values give 0 and ERROR_INVALID_JSON_PARAM. The
            // unboxing cast requires a boxed int exactly, so other numeric types throw.
            var rCode = AlgoObsariaA7.A70ApduErrorCode.ERROR_INVALID_JSON_PARAM;

            // initialize the caller's buffer
            fieldValue = 0;
            // extract specified field from the response
            object tFieldValue;
            if (kwargs.TryGetValue(fieldName, out tFieldValue))
            {
                // we found it; was the value is present
                if (tFieldValue != null)
                {
                    // return the value to the caller
                    fieldValue = (int)tFieldValue;
                    rCode = AlgoObsariaA7.A70ApduErrorCode.ERROR_OK;
                }
            }
            return rCode;
        }

        /// <summary>
        /// Obtain the field value from the JSON response
        /// </summary>
        /// <param name="kwargs">The JSON response</param>
        /// <param name="fieldName">The specified field for which to obtain the value</param>
        /// <param name="fieldValue">The buffer in which to store the value</param>
        /// <returns>An error code indicating the result of the operation. ERROR_OK: value found field value found in JSON response</returns>
        public AlgoObsariaA7.A70ApduErrorCode GetJsonFieldValue(Dictionary<string, object> kwargs, string fieldName, out byte[] fieldValue)
        {
            // Reads a hex-string field as bytes. Absent or null values give an empty array and
            // ERROR_INVALID_JSON_PARAM. A non-string value throws InvalidCastException.
            var rCode = AlgoObsariaA7.A70ApduErrorCode.ERROR_INVALID_JSON_PARAM;

            // initialize the caller's buffer
            fieldValue = new byte[0];
            // extract specified field from the response
            object tFieldValue;
            if (kwargs.TryGetValue(fieldName, out tFieldValue))
            {
                // we found it; was the value is present
                if (tFieldValue != null)
                {
                    var formatter = new AlgoObsariaA7.SentriXScriptRpcFormatter();
                    // return the value to the caller
                    fieldValue = formatter.ConvertHexStringToByteArray((string)tFieldValue, false);
                    rCode = AlgoObsariaA7.A70ApduErrorCode.ERROR_OK;
                }
            }
            return rCode;
        }

        /// <summary>
        /// Obtain the field value from the JSON response
        /// </summary>
        /// <param name="kwargs">The JSON response</param>
        /// <param name="fieldName">The specified field for which to obtain the value</param>
        /// <param name="fieldType">The type of numerical value to return</param>
        /// <param name="fieldValue">The buffer in which to store the value</param>
        /// <returns>An error code indicating the result of the operation. ERROR_OK: value found field value found in JSON response</returns>
        public AlgoObsariaA7.A70ApduErrorCode GetJsonFieldValue(Dictionary<string, object> kwargs, string fieldName,
            Type fieldType, out byte[] fieldValue)
        {
            // Converts a field according to fieldType. byte[] is parsed from a hex string, and
            // bool and Byte each become a single byte. Any other type returns
            // ERROR_INVALID_JSON_PARAM with an empty array, even if the field is present.
            var rCode = AlgoObsariaA7.A70ApduErrorCode.ERROR_INVALID_JSON_PARAM;

            // initialize the caller's buffer
            fieldValue = new byte[0];
            // extract specified field from the response
            object tFieldValue;
            if (kwargs.TryGetValue(fieldName, out tFieldValue))
            {
                // we found it; was the value is present
                if (tFieldValue != null)
                {
                    var formatter = new AlgoObsariaA7.SentriXScriptRpcFormatter();
                    // the convert the returned value to the expected type
                    if (typeof(byte[]) == fieldType)
                    {
                        fieldValue = formatter.ConvertHexStringToByteArray((string)tFieldValue, false);
                        rCode = AlgoObsariaA7.A70ApduErrorCode.ERROR_OK;
                    }

                    else if (typeof(bool) == fieldType)
                    {
                        // return the value to the caller
                        fieldValue = new byte[1];
                        fieldValue[0] = Convert.ToByte((bool)tFieldValue);
                        rCode = AlgoObsariaA7.A70ApduErrorCode.ERROR_OK;
                    }
                    else if (typeof(Byte) == fieldType)
                    {
                        // return the value to the caller
                        fieldValue = new byte[1];
                        // The value must be a boxed int. Convert.ToByte throws OverflowException
                        // outside 0-255.
                        fieldValue[0] = Convert.ToByte((int)tFieldValue);
                        rCode = AlgoObsariaA7.A70ApduErrorCode.ERROR_OK;
                    }
                }
            }
            return rCode;
        }

        /// <summary>
        /// Validate
        /// </summary>
        /// <param name="errors">Parameter </param>
        /// <returns>Parameter </returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Validation is not used by this step and always reports false.
            return false;
        }

        /// <summary>
        /// Test
        /// </summary>
        /// <param name="errors">Parameter </param>
        /// <returns>Parameter </returns>
        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Put
        /// </summary>
        /// <param name="cmd">Parameter</param>
        /// <returns>Parameter</returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Get
        /// </summary>
        /// <param name="msg"></param>
        /// <returns>Parameter</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// PutDataAuto
        /// </summary>
        /// <param name="data">Parameter</param>
        /// <returns>Parameter</returns>
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// GetDataAuto
        /// </summary>
        /// <param name="data">Parameter</param>
        /// <returns>Parameter</returns>
        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// RunSerial
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }
    }
}
