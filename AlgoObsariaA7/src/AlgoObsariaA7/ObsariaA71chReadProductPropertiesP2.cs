/*
 * Asks the device driver to run a 'get_properties' script for one DUT, parses the reply's kwargs
 * dictionary and copies each named field into the shared ObsariaA71DataP2 object. That object
 * receives a product-properties byte table, root CA and per-certificate signing keys, a transport
 * key, and feature flags and status strings derived from the table. Three private helpers each
 * fetch one field through the helper class, check its byte length, copy it into a fixed buffer and
 * log on failure; Run turns any non-OK code into a ViperException. Flags read early decide which
 * later fields are required. Work runs only for provisioning jobs while Script9Initialized is
 * unset, and that flag is set only after a full successful pass.
 */
using System;
using System.Collections.Generic;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using ViperExceptions;
using AlgoI2CPhy;

namespace AlgoObsariaA7
{
    /// <summary>
    /// One operation in a sequence. It reports itself as required and as not modifying the device,
    /// and its IDriver members are fixed stubs, so Run is where all the work happens.
    /// </summary>
    public class ObsariaA71chReadProductPropertiesP2 : IRun, IOperation
    {
        /// <summary>
        /// One static logger shared by every instance. The helpers below use it to record which
        /// field failed before Run throws, because Run's exception text does not name the field.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Supplies DutId for every log and exception text, and JobProcess, which decides whether
        /// Run does anything.
        /// </summary>
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Data object passed in through the constructor and filled in place by Run; its
        /// Script9Initialized flag is what stops repeated script calls.
        /// </summary>
        private ObsariaA71DataP2 _i2CA71chData;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        /// <summary>
        /// Supplies JSON field extraction, keypair validation and chunk alignment; callers here act
        /// only on its returned error codes.
        /// </summary>
        private ObsariaA71CHHelperP2 _obsariaA71chHelper;


        /// <summary>
        /// Copies one kwargs field into ObsariaA71ChProductProperties, starting at the byte offset
        /// given by propertiesIndex. fieldType tells the helper how to read the JSON value, and the
        /// result must come back as exactly len bytes. For example a bool flag read with len 1
        /// writes one byte at its index, while RootCAKeyA with len 64 fills 64 bytes; a 63-byte key
        /// yields ERROR_INVALID_JSON_PARAM and nothing is copied. Any non-OK code is logged with
        /// the field name and returned, leaving the throw to Run.
        /// </summary>
        private A71chApduErrorCodeP2 SetProductProperties(Dictionary<string, object> kwargs, string fieldName, Type fieldType,
            ObsariaA71ChProductPropertiesIndexP2 propertiesIndex, int len)
        {
            byte[] data;
            // Only on ERROR_OK is data inspected; on any other code the out value is ignored.
            var retVal = _obsariaA71chHelper.GetJsonFieldValue(kwargs, fieldName, fieldType, out data);
            if (A71chApduErrorCodeP2.ERROR_OK == retVal)
            {
                // Exact length required: a longer value is rejected rather than truncated, so the
                // table never receives a partial or overlapping field.
                if (data.Length == len)
                {
                    // The table must have room for index plus len bytes, otherwise Array.Copy
                    // throws instead of returning an error code.
                    Array.Copy(data, 0, _i2CA71chData.ObsariaA71ChProductProperties, (int) propertiesIndex, len);
                }
                else
                {
                    // A wrong length is reported with the same code as malformed JSON, so callers
                    // cannot tell the two apart from the return value.
                    retVal = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
                }
            }
            // One log line covers both a failed lookup and a length mismatch.
            if (A71chApduErrorCodeP2.ERROR_OK != retVal)
            {
                Logger.Error(
                    (" DUT{0}: Error! Failed to retrieve field name {1} " + "'get_properties' script response "),
                    _parms.DutId, fieldName);
            }
            // Returned unchanged so Run can chain calls with || and stop at the first failure.
            return retVal;
        }

        /// <summary>
        /// Reads a 64-byte signing key into signKeyData, a buffer supplied by the caller, but only
        /// when the property byte at genCertIndex is nonzero. When that byte is 0 the field is not
        /// looked up at all, so kwargs may omit it. signKeyData needs at least 64 bytes or
        /// Array.Copy throws. Returns ERROR_OK, the helper's code, or ERROR_INVALID_JSON_PARAM for
        /// a key of any length other than 64.
        /// </summary>
        private A71chApduErrorCodeP2 SetPubSignKeyCert(Dictionary<string, object> kwargs, string signKeyName, byte[] signKeyData,
            ObsariaA71ChProductPropertiesIndexP2 genCertIndex)
        {
            // Depends on Run having already copied the GenerateKeypairNCertM flags into the table;
            // called before that, it would read whatever the table held then.
            if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(genCertIndex)] == 0)
            {
                return A71chApduErrorCodeP2.ERROR_OK;
            }
            A71chApduErrorCodeP2 retVal = A71chApduErrorCodeP2.ERROR_OK;

            byte[] tempSignKeyData;
            // The key is read as a byte array; the caller's buffer is only written after the
            // length check below passes.
            retVal = _obsariaA71chHelper.GetJsonFieldValue(kwargs, signKeyName, typeof(byte[]), out tempSignKeyData);
            if (A71chApduErrorCodeP2.ERROR_OK == retVal)
            {
                // Example: a 64-byte value is copied whole into signKeyData; a 32-byte value
                // leaves the buffer untouched and returns ERROR_INVALID_JSON_PARAM.
                if (tempSignKeyData.Length == 64)
                {
                    Array.Copy(tempSignKeyData, 0, signKeyData, 0, 64);
                }
                else
                {
                    retVal = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
                }
            }
            // Logs the key field name so the failing certificate can be identified, since Run's
            // exception covers all nine keys at once.
            if (A71chApduErrorCodeP2.ERROR_OK != retVal)
            {
                Logger.Error(
                    (" DUT{0}: Error! Failed to retrieve field name {1} from" +
                     " 'get_properties' script response "),
                    _parms.DutId, signKeyName);
            }
            return retVal;
        }

        /// <summary>
        /// Reads the fixed TransportKey field through the helper overload that takes no type
        /// argument, requires exactly 16 bytes, and copies them into ObsariaA71ChTransportKey from
        /// offset 0. Failures are logged and returned for Run to turn into an exception.
        /// </summary>
        private A71chApduErrorCodeP2 SetTransportKey(Dictionary<string, object> kwargs)
        {
            byte[] transportKey;
            A71chApduErrorCodeP2 error = _obsariaA71chHelper.GetJsonFieldValue(kwargs, "TransportKey", out transportKey);
            if (A71chApduErrorCodeP2.ERROR_OK == error)
            {
                // ObsariaA71ChTransportKey must hold at least 16 bytes for this copy; any other
                // length from the reply is rejected without copying.
                if (transportKey.Length == 16)
                {
                    Array.Copy(transportKey, 0, _i2CA71chData.ObsariaA71ChTransportKey, 0, 16);
                }
                else
                {
                    error = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
                }
            }
            if (A71chApduErrorCodeP2.ERROR_OK != error)
            {
                // The field name is fixed, so it is written into the text rather than passed as a
                // parameter.
                Logger.Error(
                    " DUT{0}: Error! Failed to retrieve field name TransportKey from" +
                    " 'get_properties' script response ", _parms.DutId);
            }
            return error;
        }

        /// <summary>
        /// Only stores the collaborators; no driver call or data change happens until Run.
        /// </summary>
        public ObsariaA71chReadProductPropertiesP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData,
            ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHHelperP2 ObsariaA71chHelper)
        {   
            _i2CA71chData = i2CA71chData;
            _parms = parameters;
            _api = api;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71chHelper = ObsariaA71chHelper;
        }

        //#############################################################################
        // IOperation Implementation
        //#############################################################################

        public bool Optional
        {
            // Always false, so the operation is reported as required.
            get { return false; }
        }

        public bool Enabled
        {
            // Always reports true; values assigned through the setter are discarded.
            get { return true; }
            set { }
        }

        public string Name
        {
            // Fixed display name for this operation.
            get { return "OBSARIA A71CH Read Product Properties"; }
        }

        public bool ModifiesDevice
        {
            // Always false; Run's own writes go to the in-memory data object.
            get { return false; }
        }

        /// <summary>
        /// Fills the shared data object from the 'get_properties' reply in a fixed order: fetch and
        /// parse the reply, copy the base set of one-byte flags, load the fields those flags make
        /// required, validate combinations, then derive Features and status strings. Every failure
        /// throws a ViperException with BadDriverResponse. Because Script9Initialized is set only
        /// at the very end, a failed pass leaves it unset and the next call repeats the whole read.
        /// </summary>
        public void Run()
        {
            // Reset runs on every call, including calls where the guarded block below is skipped.
            _i2CA71chData.Reset();

            // Only provisioning jobs read properties, and only while Script9Initialized is still
            // false.
            if (_parms.JobProcess == (int)AlgoObsariaA7_JobProcess.ProvisioningJob &&
                !_i2CA71chData.Script9Initialized)
            {
                //Retrieve all the product properties and device data

                var formatter = new SentriXScriptRpcFormatter();
                //String file entry that will be passed to the 'InvokeProvideChipData'
                byte[] kwargBytes = formatter.FormatScriptCallArgs("get_properties", null);
                //Convert the ScriptFlags into string and pass as scriptFlags params in 'InvokeProvideChipData'
                string scriptFlags = formatter.FormatScriptCallFlags(false, false, false, 65535u);
               
                // The catch below always throws, so result is definitely assigned whenever
                // execution passes the try.
                byte[] result;
                try
                {
                    // Sent as a 'guardian-script-call' for this DUT, with the flags and argument
                    // bytes built above.
                    result = _i2CA71chData.ptr.ObsariaA71ChInvokeProvideChipData(
                        _parms.DutId, "guardian-script-call", scriptFlags, kwargBytes);
                }
                catch (Exception ex)
                {
                    // Any driver exception is rethrown as BadDriverResponse with the original
                    // message folded into the text, so callers see one exception type.
                    throw new ViperException(ErrorCodes.BadDriverResponse,
                        string.Format(" DUT{0}: Error while calling InvokeProvideChipData for 'get_properties' script, {1}",
                            _parms.DutId, ex.Message));
                }
                object kwargObjs;
                // A null reply and a reply without a kwargs entry both end here; || stops before
                // parsing when result is null.
                if (result == null || !formatter.FormatScriptResponse(result).TryGetValue("kwargs", out kwargObjs))
                {
                    throw new ViperException(ErrorCodes.BadDriverResponse,
                        string.Format("Dut {0}: Failed parsing get_properties script response.", _parms.DutId));
                }

                // A kwargs value of any other type makes this cast throw InvalidCastException
                // rather than a ViperException.
                var kwargs = (Dictionary<string, object>) kwargObjs;

                // || short-circuits, so the first failing field stops the chain: only that field
                // is logged, and later fields are not copied. This batch must include
                // ProvisionKeypair1AndDevCert, the three RootCAKey options and the
                // GenerateKeypairNCertM flags, because the steps below read those bytes to decide
                // what else to load. Every entry here is one byte, whether read as byte or bool,
                // and every one is required.
                if ((A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "RootCAKeyAOption", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_A_OPTION, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "RootCAKeyBOption", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_B_OPTION, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "RootCAKeyCOption", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_C_OPTION, 1)

                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "ECCKeyPair1Lock", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "ECCKeyPair2Lock", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "ECCKeyPair3Lock", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_3, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "ECCKeyPair4Lock", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_KEYPAIR_4, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "ECCPublicKey1Lock",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_PUBLICKEY_0, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "ECCPublicKey2Lock",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_PUBLICKEY_1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "ECCPublicKey3Lock",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.LOCK_ECC_PUBLICKEY_2, 1)

                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LookupTableLock", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_LOOKUP_TABLE, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "ProvisionKeypair1AndDevCert",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.PROVISION_KEYPAIR1_AND_DEVCERT, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "ModuleLock", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.MODULE_LOCK_SCP_SETTINGS, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "SCPkeys", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.SCP_KEYS_UNIQUE_FOR_DEVICE, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "TlsFlag", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.TLS_AND_SHARED_SECRETS, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "NumberOfSharedSecretA",
                         typeof(byte), ObsariaA71ChProductPropertiesIndexP2.NUM_SHARED_SECRETS_FOR_ENTITY_1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "NumberOfSharedSecretB",
                         typeof(byte), ObsariaA71ChProductPropertiesIndexP2.NUM_SHARED_SECRETS_FOR_ENTITY_2, 1)

                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "KeyPair2Source", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "KeyPair3Source", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR3, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "KeyPair4Source", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR4, 1)

                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "GenerateKeypair2Cert1",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "GenerateKeypair2Cert2",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "GenerateKeypair2Cert3",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_3, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "GenerateKeypair3Cert1",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "GenerateKeypair3Cert2",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "GenerateKeypair3Cert3",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_3, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "GenerateKeypair4Cert1",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "GenerateKeypair4Cert2",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "GenerateKeypair4Cert3",
                         typeof(bool), ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_3, 1)

                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "GenLkpTbl", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.GEN_LOOKUP_TABLE, 1)

                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LkpTblLenK2C1", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K2_C1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LkpTblLenK2C2", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K2_C2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LkpTblLenK2C3", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K2_C3, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LkpTblLenK3C1", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K3_C1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LkpTblLenK3C2", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K3_C2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LkpTblLenK3C3", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K3_C3, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LkpTblLenK4C1", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K4_C1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LkpTblLenK4C2", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K4_C2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LkpTblLenK4C3", typeof(byte),
                         ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K4_C3, 1)

                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LockK2C1", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_K2_C1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LockK2C2", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_K2_C2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LockK2C3", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_K2_C3, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LockK3C1", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_K3_C1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LockK3C2", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_K3_C2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LockK3C3", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_K3_C3, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LockK4C1", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_K4_C1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LockK4C2", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_K4_C2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LockK4C3", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.LOCK_K4_C3, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "SharedSecretSlots",
                         typeof(byte), ObsariaA71ChProductPropertiesIndexP2.SHARED_SECRET_SLOTS, 1)

                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "UniqueDevIdK2C1", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K2_C1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "UniqueDevIdK2C2", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K2_C2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "UniqueDevIdK2C3", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K2_C3, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "UniqueDevIdK3C1", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K3_C1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "UniqueDevIdK3C2", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K3_C2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "UniqueDevIdK3C3", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K3_C3, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "UniqueDevIdK4C1", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K4_C1, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "UniqueDevIdK4C2", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K4_C2, 1)
                     || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "UniqueDevIdK4C3", typeof(bool),
                         ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K4_C3, 1)
                    )
                )
                {
                    // Generic message; the name of the failing field is only in the log written by
                    // SetProductProperties.
                    throw new ViperException(ErrorCodes.BadDriverResponse,
                        string.Format(
                            "Dut {0}: Failed parsing kwargs keys from 'get_properties' script response.", _parms.DutId));
                }

                // Any nonzero byte counts as true, not just 1; ProvisionKeypair1AndDevcert is set
                // on both branches so it never keeps a value from before.
                if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.
                    PROVISION_KEYPAIR1_AND_DEVCERT)] != 0)
                {
                    _i2CA71chData.Features.ProvisionKeypair1AndDevcert = true;
                }
                else
                {
                    _i2CA71chData.Features.ProvisionKeypair1AndDevcert = false;
                }

                // These five fields are required only when keypair 1 and its device certificate
                // are provisioned; otherwise kwargs may omit them and their table bytes are not
                // written here.
                if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert)
                {
                    // The OEM signing key is the only multi-byte field in this group and must be
                    // exactly 64 bytes.
                    if (A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "Signing", typeof(byte[]),
                            ObsariaA71ChProductPropertiesIndexP2.OEM_SIGNING_KEY, 64)
                        || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "X509CertificateLock",
                            typeof(bool), ObsariaA71ChProductPropertiesIndexP2.LOCK_CERTIFICATE, 1)
                        || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "UseUniqueDeviceId",
                            typeof(bool), ObsariaA71ChProductPropertiesIndexP2.UNIQUE_ID_OR_SERIAL_NUMBER, 1)
                        || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "DevGenIdKey",
                            typeof(bool), ObsariaA71ChProductPropertiesIndexP2.DEVICE_GENERATED_IDENTITY_KEY, 1)
                        || A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "LkpTblLenDevCert",
                            typeof(byte), ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_DEV_CERT, 1)
                       )
                    {
                        throw new ViperException(ErrorCodes.BadDriverResponse,
                            string.Format(
                                "Dut {0}: Failed parsing kwargs keys from 'get_properties' script response.",
                                _parms.DutId));
                    }
                }

                // Unlike the boolean checks, only the exact value 1 loads the 64-byte root CA key.
                // Example: option 1 requires RootCAKeyA; option 0 or 2 skips it without error and
                // leaves its table bytes unwritten here.
                if (1 == _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.
                    ROOT_CA_PUBLICKEY_A_OPTION)])
                {
                    if (A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "RootCAKeyA", typeof(byte[]),
                            ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_A, 64))
                    {
                        throw new ViperException(ErrorCodes.BadDriverResponse,
                            string.Format("Dut {0}: Failed reading RootCAKeyA from" +
                                          " 'get_properties' script response.", _parms.DutId));
                    }
                }

                // Same rule for key B: only an option byte of exactly 1 makes RootCAKeyB required.
                if (1 == _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.
                    ROOT_CA_PUBLICKEY_B_OPTION)])
                {
                    if (A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "RootCAKeyB", typeof(byte[]),
                            ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_B, 64))
                    {
                        throw new ViperException(ErrorCodes.BadDriverResponse,
                            string.Format("Dut {0}: Failed reading RootCAKeyB from" +
                                          " 'get_properties' script response.", _parms.DutId));
                    }
                }

                // Same rule for key C: only an option byte of exactly 1 makes RootCAKeyC required.
                if (1 == _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.
                    ROOT_CA_PUBLICKEY_C_OPTION)])
                {
                    if (A71chApduErrorCodeP2.ERROR_OK != SetProductProperties(kwargs, "RootCAKeyC", typeof(byte[]),
                            ObsariaA71ChProductPropertiesIndexP2.ROOT_CA_PUBLICKEY_C, 64))
                    {
                        throw new ViperException(ErrorCodes.BadDriverResponse,
                            string.Format("Dut {0}: Failed reading RootCAKeyC from" +
                                          " 'get_properties' script response.", _parms.DutId));
                    }
                }

                // The first certificate flag of keypair 2 acts as the master switch for the range
                // checked below.
                var genKeypair = _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.
                    GEN_KEYPAIR2_CERT_1)];
                // Walks every table index from GEN_KEYPAIR2_CERT_2 to GEN_KEYPAIR4_CERT_3
                // inclusive, so the check covers whatever enum values fall in that range.
                for (var index = Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_2);
                    index <= Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_3);
                    index++)
                {
                    var genKeyProp = _i2CA71chData.ObsariaA71ChProductProperties[index];
                    // && binds tighter than ||, so this throws when a value is outside 0 to 2, or
                    // when the master byte is 0 and this byte is not. Example: master 0 and K3C1 1
                    // throws; master 1 and K3C1 2 passes; a value of 3 throws whatever the master
                    // holds.
                    if ((genKeyProp != 0) && (genKeyProp != 1) && (genKeyProp != 2) ||
                        ((genKeypair == 0) && (genKeyProp != 0)))
                    {
                        throw new ViperException(ErrorCodes.BadDriverResponse,
                            string.Format("Dut {0}: Invalid dynamic lookup table configuration.",
                                _parms.DutId));
                    }
                }

                Array.Copy(_i2CA71chData.ObsariaA71ChProductProperties, _i2CA71chData.ObsariaA71ChOemPublicSigningKey,
                    _i2CA71chData.ObsariaA71ChOemPublicSigningKey.Length);

                // Each call returns ERROR_OK without reading kwargs when its GenerateKeypairNCertM
                // byte is 0, so only enabled certificates need a SigningKey field. The chain stops
                // at the first failure, leaving later buffers unwritten.
                if (A71chApduErrorCodeP2.ERROR_OK != SetPubSignKeyCert(kwargs, "SigningKeyK2Cert1",
                        _i2CA71chData.ObsariaA71ChOemPubSigningKeyK2C1,
                        ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_1)
                    || A71chApduErrorCodeP2.ERROR_OK != SetPubSignKeyCert(kwargs, "SigningKeyK2Cert2",
                        _i2CA71chData.ObsariaA71ChOemPubSigningKeyK2C2,
                        ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_2)
                    || A71chApduErrorCodeP2.ERROR_OK != SetPubSignKeyCert(kwargs, "SigningKeyK2Cert3",
                        _i2CA71chData.ObsariaA71ChOemPubSigningKeyK2C3,
                        ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_3)
                    || A71chApduErrorCodeP2.ERROR_OK != SetPubSignKeyCert(kwargs, "SigningKeyK3Cert1",
                        _i2CA71chData.ObsariaA71ChOemPubSigningKeyK3C1,
                        ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_1)
                    || A71chApduErrorCodeP2.ERROR_OK != SetPubSignKeyCert(kwargs, "SigningKeyK3Cert2",
                        _i2CA71chData.ObsariaA71ChOemPubSigningKeyK3C2,
                        ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_2)
                    || A71chApduErrorCodeP2.ERROR_OK != SetPubSignKeyCert(kwargs, "SigningKeyK3Cert3",
                        _i2CA71chData.ObsariaA71ChOemPubSigningKeyK3C3,
                        ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_3)
                    || A71chApduErrorCodeP2.ERROR_OK != SetPubSignKeyCert(kwargs, "SigningKeyK4Cert1",
                        _i2CA71chData.ObsariaA71ChOemPubSigningKeyK4C1,
                        ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_1)
                    || A71chApduErrorCodeP2.ERROR_OK != SetPubSignKeyCert(kwargs, "SigningKeyK4Cert2",
                        _i2CA71chData.ObsariaA71ChOemPubSigningKeyK4C2,
                        ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_2)
                    || A71chApduErrorCodeP2.ERROR_OK != SetPubSignKeyCert(kwargs, "SigningKeyK4Cert3",
                        _i2CA71chData.ObsariaA71ChOemPubSigningKeyK4C3,
                        ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_3))
                {
                    throw new ViperException(ErrorCodes.BadDriverResponse,
                        string.Format("Dut {0}: Invalid signing keys for cetificates of Keypair index 1, 2 , 3.",
                            _parms.DutId));
                }

                // Defaults to false; only a nonzero ECC_KEY_PRIVATE_OR_PUBLIC_KEY byte turns it on
                // and also sets the identity source text.
                _i2CA71chData.Features.GenKeyPairByModule = false;
                if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.
                    ECC_KEY_PRIVATE_OR_PUBLIC_KEY)] != 0)
                {
                    _i2CA71chData.Features.GenKeyPairByModule = true;
                    _i2CA71chData.ObsariaA71ChSourceOfDeviceIdentity = "Generated by Device";
                }

                // Runs after the flags above are in the table and before the key-pair source
                // values are copied into Features, so it sees Features only as set up to this
                // point.
                if (! _obsariaA71chHelper.IsKeypairConfigurationValid(_i2CA71chData))
                {
                    throw new ViperException(ErrorCodes.BadDriverResponse,
                        string.Format("Dut {0}: Keypair configuration is invalid.", _parms.DutId));
                }

                // Raw table bytes are cast straight to A71chEccKeyPairSource; a C# enum cast
                // accepts any byte value, even one with no named member.
                _i2CA71chData.Features.EccKeyPair2Source =
                    (A71chEccKeyPairSource) _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(
                        ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR2)];
                _i2CA71chData.Features.EccKeyPair3Source =
                    (A71chEccKeyPairSource) _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(
                        ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR3)];
                _i2CA71chData.Features.EccKeyPair4Source =
                    (A71chEccKeyPairSource) _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(
                        ObsariaA71ChProductPropertiesIndexP2.ECC_KEY_PAIR4)];

                // Nonzero means locked; the status string is set on both branches.
                if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.
                    LOCK_LOOKUP_TABLE)] != 0)
                {
                    _i2CA71chData.ObsariaA71ChLookupTableLockState = "Provisioned and Locked";
                }
                else
                {
                    _i2CA71chData.ObsariaA71ChLookupTableLockState = "Provisioned and Unlocked";
                }

                // Exactly four byte values are accepted. Each sets LockModule, ProvisionScpKeys
                // and ActivateScp together with a status string, so the three flags always change
                // as a set. Example: ProvisionScpKeysAndLockSCP gives LockModule false,
                // ProvisionScpKeys true and ActivateScp true.
                switch (_i2CA71chData.ObsariaA71ChProductProperties[
                    Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.MODULE_LOCK_SCP_SETTINGS)])
                {
                    case (byte) ObsariaA71ChScpSettings.ProvisionScpKeysOnlyAndLockModule:
                        _i2CA71chData.Features.LockModule = true;
                        _i2CA71chData.Features.ProvisionScpKeys = true;
                        _i2CA71chData.Features.ActivateScp = false;
                        _i2CA71chData.ObsariaA71ChModuleLockAndScpState =
                            "Module Lock with SCP Keys and SCP not Activated";
                        break;

                    case (byte) ObsariaA71ChScpSettings.ProvisionScpKeysOnlyAndDoNotLockModule:
                        _i2CA71chData.Features.LockModule = false;
                        _i2CA71chData.Features.ProvisionScpKeys = true;
                        _i2CA71chData.Features.ActivateScp = false;
                        _i2CA71chData.ObsariaA71ChModuleLockAndScpState =
                            "SCP Keys without SCP Activation, and without Module Lock";
                        break;

                    case (byte) ObsariaA71ChScpSettings.ProvisionScpKeysAndLockSCP:
                        _i2CA71chData.Features.LockModule = false;
                        _i2CA71chData.Features.ProvisionScpKeys = true;
                        _i2CA71chData.Features.ActivateScp = true;
                        _i2CA71chData.ObsariaA71ChModuleLockAndScpState =
                            "SCP Keys with SCP Activation, and without Module Lock";
                        break;

                    // The only accepted setting in which SCP keys are not provisioned.
                    case (byte) ObsariaA71ChScpSettings.DoNotProvisionScpKeysAndLockModule:
                        _i2CA71chData.Features.LockModule = true;
                        _i2CA71chData.Features.ProvisionScpKeys = false;
                        _i2CA71chData.Features.ActivateScp = false;
                        _i2CA71chData.ObsariaA71ChModuleLockAndScpState = "Module Lock without SCP Keys";
                        break;

                    // An unknown setting is fatal rather than defaulted, so Features never holds a
                    // partial SCP combination.
                    default:
                        throw new ViperException(ErrorCodes.BadDriverResponse,
                            string.Format("Dut {0}: Invalid Module Lock Scp setting.", _parms.DutId));
                }

                // Tls defaults to false. The shared-secret counts are copied into byte 0 of their
                // arrays only when TLS is on, and are not written otherwise.
                _i2CA71chData.Features.Tls = false;
                if (_i2CA71chData.ObsariaA71ChProductProperties[
                    Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.TLS_AND_SHARED_SECRETS)] != 0)
                {
                    _i2CA71chData.Features.Tls = true;
                    _i2CA71chData.ObsariaA71ChTlsAndSharedSecrets = "Provisioned";
                    _i2CA71chData.ObsariaA71ChNumOfSharedSecretsForEntity1[0] =
                        _i2CA71chData.ObsariaA71ChProductProperties[
                            Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.NUM_SHARED_SECRETS_FOR_ENTITY_1)];
                    _i2CA71chData.ObsariaA71ChNumOfSharedSecretsForEntity2[0] =
                        _i2CA71chData.ObsariaA71ChProductProperties[
                            Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.NUM_SHARED_SECRETS_FOR_ENTITY_2)];
                }

                // Read whether or not TLS is on, so a nonzero slot count with TLS off is accepted.
                _i2CA71chData.Features.SharedSecretSlots =
                    _i2CA71chData.ObsariaA71ChProductProperties[
                        Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.SHARED_SECRET_SLOTS)];

                // TLS without any shared secret slot is rejected. Example: TlsFlag 1 with
                // SharedSecretSlots 0 throws; TlsFlag 0 with 0 slots passes.
                if (_i2CA71chData.Features.Tls && (_i2CA71chData.Features.SharedSecretSlots == 0))
                {
                    throw new ViperException(ErrorCodes.BadDriverResponse,
                        string.Format("Dut {0}: At least 1 SharedSecretSlot must be Used if TlsFlag=YES",
                            _parms.DutId));
                }

                // CertificateId follows UNIQUE_ID_OR_SERIAL_NUMBER, which is only loaded from
                // kwargs when keypair 1 is provisioned.
                _i2CA71chData.Features.CertificateId = false;
                if (_i2CA71chData.ObsariaA71ChProductProperties[
                    Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.UNIQUE_ID_OR_SERIAL_NUMBER)] != 0)
                {
                    _i2CA71chData.Features.CertificateId = true;
                    _i2CA71chData.ObsariaA71ChSourceOfDeviceCertificateId = "Device ID";
                }

                // Overrides any 'Device ID' text set above when keypair 1 and its certificate are
                // not provisioned.
                if (!_i2CA71chData.Features.ProvisionKeypair1AndDevcert)
                {
                    _i2CA71chData.ObsariaA71ChSourceOfDeviceCertificateId = "Unused";
                }

                // DevCertMaxSize is required only with keypair 1 provisioning. The size passes
                // through GetChunkAlignedAddr, and the certificate buffer is allocated at that
                // returned size, so DevCertMaxSize and DeviceCertData.Length match.
                if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert)
                {
                    int devCertMaxSize;
                    if (A71chApduErrorCodeP2.ERROR_OK !=
                        _obsariaA71chHelper.GetJsonFieldValue(kwargs, "DevCertMaxSize", out devCertMaxSize))
                    {
                        throw new ViperException(ErrorCodes.BadDriverResponse,
                            string.Format(
                                "Dut {0}: Failed reading DevCertMaxSize from 'get_properties' script response. ",
                                _parms.DutId));
                    }
                    _i2CA71chData.DevCertMaxSize = _obsariaA71chHelper.GetChunkAlignedAddr(devCertMaxSize);
                    _i2CA71chData.DeviceCertData = new byte[_i2CA71chData.DevCertMaxSize];
                }

                // RndSymKeys and IsModuleLocked are required on every provisioning pass and are
                // read with the helper's bool overload.
                bool rndSymKeys;
                if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71chHelper.GetJsonFieldValue(kwargs, "RndSymKeys",
                        out rndSymKeys))
                {
                    throw new ViperException(ErrorCodes.BadDriverResponse,
                        string.Format("Dut {0}: Failed reading RndSymKeys from 'get_properties' script response. ",
                            _parms.DutId));
                }
                _i2CA71chData.Features.RndSymKeys = rndSymKeys;

                // Replaces the TLS status text, including the 'Provisioned' text set above, and is
                // applied even when TLS is off.
                if (_i2CA71chData.Features.RndSymKeys)
                {
                    _i2CA71chData.ObsariaA71ChTlsAndSharedSecrets = "Provisioned with random values";
                }

                bool isModuleLocked;
                if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71chHelper.GetJsonFieldValue(kwargs, "IsModuleLocked",
                        out isModuleLocked))
                {
                    throw new ViperException(ErrorCodes.BadDriverResponse,
                        string.Format("Dut {0}: Failed reading IsModuleLocked from 'get_properties' script response. ",
                            _parms.DutId));
                }
                // Decides whether the transport key below is required.
                _i2CA71chData.Features.IsModuleLockedWithTranspKey = isModuleLocked;

                // The 16-byte transport key is only required when the reply reports the module as
                // locked.
                if (_i2CA71chData.Features.IsModuleLockedWithTranspKey)
                {
                    if (A71chApduErrorCodeP2.ERROR_OK != SetTransportKey(kwargs))
                    {
                        throw new ViperException(ErrorCodes.BadDriverResponse,
                            string.Format(
                                "Dut {0}: Failed reading TransportKey from 'get_properties' script response. ",
                                _parms.DutId));
                    }
                }

                // Set only after every check passes; any throw above leaves it false, so the next
                // Run repeats the script call.
                _i2CA71chData.Script9Initialized = true;
            }
        }

        //#############################################################################
        // IDriver Implementation
        //#############################################################################

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // The IDriver members are fixed stubs: validation always reports false and records no
            // errors.
            return false;
        }

        public bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Always false, with nothing added to errors.
            return false;
        }

        public string Put( string cmd )
        {
            // Always null; no command is handled.
            return null;
        }

        public string Get( string msg )
        {
            // Always null; no message is handled.
            return null;
        }

        public byte[] PutData( byte[] data )
        {
            // Always a new empty array; the input is ignored.
            return new byte[] {};
        }

        public byte[] GetData( byte[] data )
        {
            // Always a new empty array; the input is ignored.
            return new byte[] {};
        }

        /// <summary>
        /// Always true, reporting that the operation runs serially.
        /// </summary>
        public bool RunSerial { get { return true; } }
    }
}
