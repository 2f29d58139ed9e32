/*
 * Provisions a secure-element module over I2C in one pass: it makes key pairs on the device, sends
 * their public keys, serial numbers and the unique ID to a "program" script, then stores the
 * returned keys and certificates on the device and in the shared data record. Run drives
 * everything. GetCertificateSerialNo and the device key commands prepare the script arguments;
 * SetDeviceData, SetSharedSecret, ReadAndInjectKeypair and HandleCertificate consume the script's
 * kwargs in a fixed order. The _i2CA71chData record supplies the feature flags and product
 * properties and receives keys, certificates and the script context. Any failure jumps to a single
 * exit that marks the module unusable and throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaA7
{
    public class ObsariaA71chGenKeyAndWriteCertP2 : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Shared device record. Run reads feature flags, product properties and memory layout from
        /// it, and writes key buffers, the device certificate, CertSize, ScriptDeviceContext and
        /// CertificatesEntries back into it.
        /// </summary>
        private ObsariaA71DataP2 _i2CA71chData;
        /// <summary>
        /// Sends the device commands (key pair set/get, GP data write, unusable state), all
        /// addressed by _parms.DutId.
        /// </summary>
        private ObsariaA71CHApduCommandsP2 _obsariaA71chCommands;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        private ObsariaA71CHHelperP2 _obsariaA71chHelper;

        /// <summary>
        /// Only stores the collaborators; no device access happens until Run. Enabled starts true.
        /// </summary>
        public ObsariaA71chGenKeyAndWriteCertP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData,
            ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 ObsariaA71chCommands, ObsariaA71CHHelperP2 ObsariaA71chHelper)
        {
            _parms = parameters;
            _api = api;
            _i2CA71chData = i2CA71chData;
            Enabled = true;
            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71chCommands = ObsariaA71chCommands;
            _obsariaA71chHelper = ObsariaA71chHelper;
        }

        /// <summary>
        /// Reads a byte[] field from the script kwargs and copies it into deviceData at offset. The
        /// field must be exactly len bytes: for "ScsEncKey" with len 16, a 15- or 17-byte value
        /// returns ERROR_INVALID_JSON_PARAM and leaves deviceData untouched. Every non-OK result,
        /// including one from GetJsonFieldValue, is logged with the field name.
        /// </summary>
        private A71chApduErrorCodeP2 SetDeviceData(Dictionary<string, object> kwargs, string fieldName, int offset, int len, byte[] deviceData)
        {
            var deviceDataKwargs = new byte[0];
            var result = _obsariaA71chHelper.GetJsonFieldValue(kwargs, fieldName, typeof(byte[]), out deviceDataKwargs);

            if (A71chApduErrorCodeP2.ERROR_OK == result)
            {
                // An exact match is required, so a short value is rejected rather than
                // zero-padded.
                if (deviceDataKwargs.Length == len)
                {
                    Array.Copy(deviceDataKwargs, 0, deviceData, offset, len);
                }
                else
                {
                    result = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
                }
            }

            if (A71chApduErrorCodeP2.ERROR_OK != result)
            {
                Logger.Error(" DUT{0}: Error! Failed to retrieve field name {1} 'program' script response ", _parms.DutId, fieldName);
            }

            return result;
        }

        /// <summary>
        /// Reads shared-secret field fieldName only when bit index of Features.SharedSecretSlots is
        /// set. Otherwise it returns OK without touching deviceData.
        /// </summary>
        private A71chApduErrorCodeP2 SetSharedSecret(Dictionary<string, object> kwargs, string fieldName, int offset,
            int len, byte[] deviceData, int index)
        {
            // Example: with SharedSecretSlots = 0b101, indexes 0 and 2 are read from kwargs, and
            // index 1 returns OK at once, so a missing "SsKey2" is not an error.
            if (0 == (_i2CA71chData.Features.SharedSecretSlots & (1 << index)))
            {
                return A71chApduErrorCodeP2.ERROR_OK;
            }

            return SetDeviceData(kwargs, fieldName, offset, len, deviceData);
        }

        /// <summary>
        /// Looks up key in kwargs and converts its hex string to bytes. It returns
        /// ERROR_CERT_NOT_FOUND when the key is absent or null, ERROR_INVALID_CERT_SIZE above 4096
        /// bytes, and ERROR_OK otherwise. The (string) cast throws if the value is some other
        /// non-null type.
        /// </summary>
        private A71chApduErrorCodeP2 ParseCertificate(Dictionary<string, object> kwargs, string key, out ushort certLen, out byte[] certData)
        {
            var result = A71chApduErrorCodeP2.ERROR_CERT_NOT_FOUND;
            var formatter = new SentriXScriptRpcFormatter();

            certLen = 0;
            // The out values are set before any early path, so callers always get a zero length
            // and an empty array on failure.
            certData = new byte[certLen];

            if (kwargs.TryGetValue(key, out var value) && value != null)
            {
                certData = formatter.ConvertHexStringToByteArray((string)value, false);
                certLen = (ushort)certData.Length;

                // 4096 bytes is the upper bound; a 4096-byte certificate is accepted and 4097 is
                // rejected.
                if (certLen <= 4096)
                {
                    result = A71chApduErrorCodeP2.ERROR_OK;
                }
                else
                {
                    result = A71chApduErrorCodeP2.ERROR_INVALID_CERT_SIZE;
                    Logger.Error(" DUT{0}: Certificate size too big for {1}", _parms.DutId, key);
                }
            }
            return result;
        }

        /// <summary>
        /// Handles key pair keypairIndex in up to two steps. When isKeypairProvisioned is set, it
        /// copies the 64-byte public key field pubKey into
        /// ObsariaA71ChDevicePublicKey[keypairIndex]. When isKeyInjected is set, it also reads the
        /// 32-byte private key and injects both into the module. Steps whose flag is false are
        /// skipped and still return OK.
        /// </summary>
        private A71chApduErrorCodeP2 ReadAndInjectKeypair(bool isKeypairProvisioned, bool isKeyInjected, byte keypairIndex,
            Dictionary<string, object> kwargs, string privKey, string pubKey)
        {
            var result = A71chApduErrorCodeP2.ERROR_OK;

            // keypairIndex is bounded by the number of names in A71chKeyPairIndexP2, which
            // protects the per-index key arrays and the device command from an out-of-range slot.
            if (keypairIndex >= Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length)
            {
                Logger.Error(" DUT{0}: Invalid keypair index {1}", _parms.DutId, keypairIndex);
                result = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
            }
            else if (isKeypairProvisioned && A71chApduErrorCodeP2.ERROR_OK != SetDeviceData(kwargs, pubKey, 0, 64, _i2CA71chData.ObsariaA71ChDevicePublicKey[keypairIndex]))
            {
                Logger.Error(" DUT{0}: Error while retrieving field names {1} from 'program' script response",
                    _parms.DutId, pubKey);
                result = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
            }
            else if (isKeyInjected)
            {
                if (A71chApduErrorCodeP2.ERROR_OK != SetDeviceData(kwargs, privKey, 0, 32, _i2CA71chData.ObsariaA71ChDevicePrivateKey[keypairIndex]))
                {
                    Logger.Error(" DUT{0}: Error while retrieving field names {1} and {2} from 'program' script response",
                        _parms.DutId, privKey, pubKey);
                    result = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
                }
                else
                {
                    // The inject buffer is laid out as private key then public key: bytes 0–31
                    // hold the private key and bytes 32–95 the public key, 96 bytes in total.
                    var keyPair = new byte[96];

                    Array.Copy(_i2CA71chData.ObsariaA71ChDevicePrivateKey[keypairIndex], 0, keyPair, 0, 32);
                    Array.Copy(_i2CA71chData.ObsariaA71ChDevicePublicKey[keypairIndex], 0, keyPair, 32, 64);

                    // INJECT_PLAIN_KEYPAIR sends the 96-byte buffer as-is. Its result becomes the
                    // method's return value.
                    result = _obsariaA71chCommands.SetKeyPairCommand(_parms.DutId, keypairIndex, A71chSetKeyPairMode.INJECT_PLAIN_KEYPAIR, keyPair);
                    if (A71chApduErrorCodeP2.ERROR_OK != result)
                    {
                        Logger.Error(" DUT{0}: SetKeyPairCommand failed with error code {1}", _parms.DutId, result);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes one optional key pair certificate into GP memory. It is skipped (returns OK) when
        /// product property indexGenCert is 0. The certificate goes directly after the device
        /// certificate region and all certificates already recorded in CertificatesEntries. A
        /// matching entry is then appended, so the next call places its certificate further on.
        /// </summary>
        private A71chApduErrorCodeP2 HandleCertificate(Dictionary<string, object> kwargs, string certName, int indexGenCert, int indexLkpTblLen)
        {
            var result = A71chApduErrorCodeP2.ERROR_OK;

            if (_i2CA71chData.ObsariaA71ChProductProperties[indexGenCert] != 0)
            {
                result = ParseCertificate(kwargs, certName, out var certLength, out var cert);
                if (A71chApduErrorCodeP2.ERROR_OK != result)
                {
                    Logger.Error(" DUT{0}: Parsing certificate {1} failed with error {2}", _parms.DutId, certName, result);
                }
                else
                {
                    // The start address depends on MemoryRangeEntries and DevCertMaxSize. The
                    // region size is recomputed from CertificatesEntries on each call, which is
                    // why the calls in Run must run in order.
                    var startAddrKeypairCert = _obsariaA71chHelper.GetKeypairCertRegionStartAddr(_i2CA71chData.MemoryRangeEntries, _i2CA71chData.DevCertMaxSize);
                    var keypairCertRegionSize = _obsariaA71chHelper.GetKeypairCertRegionSize(_i2CA71chData.CertificatesEntries);
                    // The sum is narrowed to ushort before the boundary check below.
                    var offset = (ushort)(startAddrKeypairCert + keypairCertRegionSize);

                    // The GP area is treated as 4096 bytes. Example: offset 3900 with a 300-byte
                    // certificate gives 4200, so it is rejected with ERROR_INVALID_PARAMETER and
                    // nothing is written.
                    if (offset + certLength > 4096)
                    {
                        result = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                        Logger.Error(" DUT{0}: Certificate {1} size is out of GP memory boundary", _parms.DutId, certName);
                    }
                    else
                    {
                        result = _obsariaA71chCommands.SetGpDataCommand(_parms.DutId, cert, offset, certLength);
                        if (A71chApduErrorCodeP2.ERROR_OK != result)//LGTM[cs/constant-comparison]
                        {
                            Logger.Error(" DUT{0}: Writing certificate {1} into GP data failed", _parms.DutId, certName);
                        }
                        else
                        {
                            // When lookup-table property indexLkpTblLen equals 1, the length
                            // recorded for the lookup table is the helper's reserved length for
                            // certLength. For any other value it is the exact certificate length.
                            var lookupTableLength = _i2CA71chData.ObsariaA71ChProductProperties[indexLkpTblLen];
                            var reservedLength = certLength;
                            if (1 == lookupTableLength)
                            {
                                reservedLength = (ushort)_obsariaA71chHelper.GetReservedCertLen(certLength);
                            }
                            // The entry is appended only after a successful GP write, so a failed
                            // write leaves the layout used by later certificates unchanged.
                            _i2CA71chData.CertificatesEntries.Add(
                                new ObsariaA71DataP2.ObsariaA71ChCertificateEntry
                                {
                                    Offset = offset,
                                    Length = certLength,
                                    LookupTblLen = reservedLength,
                                    Name = certName,
                                    Data = cert
                                });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Supplies a certificate serial number for one key pair. When isCertSerialNo is false, it
        /// returns 20 zero bytes and OK without calling the chip data provider. Otherwise it asks
        /// the provider for "get-certificate-serial-number". Any exception yields
        /// ERROR_INVOKE_PROVIDE_CHIP_DATA with a 20-byte zero array.
        /// </summary>
        private A71chApduErrorCodeP2 GetCertificateSerialNo(bool isCertSerialNo, out byte[] certSerialNo)
        {
            if (isCertSerialNo)
            {
                try
                {
                    // Flags and arguments are null for this request; only the DUT id and the
                    // request name are passed.
                    certSerialNo = _i2CA71chData.ptr.ObsariaA71ChInvokeProvideChipData(_parms.DutId,
                        "get-certificate-serial-number", null, null);
                }
                catch (Exception ex)
                {
                    certSerialNo = new byte[20];
                    Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData to get serial number from file, {1}",
                        _parms.DutId, ex.Message);
                    return A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                }

                // Serial Number must be at most 20 bytes. A serial number of 19 bytes is an error case
                if (certSerialNo == null || certSerialNo.Length > 20 || certSerialNo.Length == 19)
                {
                    return A71chApduErrorCodeP2.ERROR_INVALID_SERIAL_NUMBER;
                }
            }
            else
            {
                // The 20-byte zero default matches the maximum accepted serial length, so the
                // script always receives an argument in that position.
                certSerialNo = new byte[20];
            }
            return A71chApduErrorCodeP2.ERROR_OK;
        }

        /// <summary>
        /// Runs the whole flow: serial numbers, on-device key generation, public key readback, the
        /// "program" script call, then storing keys and certificates from its kwargs. Every failure
        /// sets aeRc and reaches EXIT, which marks the module unusable and throws ViperException.
        /// Success returns without a value.
        /// </summary>
        public void Run()
        {
            // Nothing happens unless JobProcess is 2; for any other value Run returns without
            // touching the device.
            if (2 == _parms.JobProcess)
            {
                var aeRc = A71chApduErrorCodeP2.ERROR_OK;
                // Script argument positions: 0 is the keypair 1 serial, 1 the keypair 1 public
                // key, 2 the unique ID, 3–5 the public keys of keypairs 2–4, and 6–8 the serials
                // of keypairs 2–4.
                var sendArgs = new object[9];
                var rpcFormatter = new SentriXScriptRpcFormatter();

                // Keypair 1 needs a serial only when it is provisioned and Features.CertificateId
                // is false.
                var isKeyPair1SerialNum = false;
                if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert)
                {
                    isKeyPair1SerialNum = !_i2CA71chData.Features.CertificateId;
                }

                // Keypairs 2–4 need a serial when their first certificate is enabled
                // (GEN_KEYPAIRn_CERT_1 nonzero) and DEV_ID_KEY_Kn_C1 is 0.
                var isKeyPair2SerialNum = (0 != _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_1)]) &&
                    (0 == _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K2_C1)]);

                var isKeyPair3SerialNum = (0 != _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_1)]) &&
                    (0 == _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K3_C1)]);

                var isKeyPair4SerialNum = (0 != _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_1)]) &&
                    (0 == _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.DEV_ID_KEY_K4_C1)]);

                // The || chain stops at the first failure, so later serials are not requested. The
                // else branch runs only when all four calls returned OK, which is why all four out
                // arrays are assigned there.
                if (A71chApduErrorCodeP2.ERROR_OK != GetCertificateSerialNo(isKeyPair1SerialNum, out byte[] certSerialNo0) ||
                    A71chApduErrorCodeP2.ERROR_OK != GetCertificateSerialNo(isKeyPair2SerialNum, out byte[] certSerialNo1) ||
                    A71chApduErrorCodeP2.ERROR_OK != GetCertificateSerialNo(isKeyPair3SerialNum, out byte[] certSerialNo2) ||
                    A71chApduErrorCodeP2.ERROR_OK != GetCertificateSerialNo(isKeyPair4SerialNum, out byte[] certSerialNo3))
                {
                    aeRc = A71chApduErrorCodeP2.ERROR_INVALID_SERIAL_NUMBER;
                    Logger.Error(" DUT{0}: Error while reading certificate serial numbers from file", _parms.DutId);
                }
                else
                {
                    // Each serial goes in as a hex string at the position the script expects.
                    sendArgs[0] = rpcFormatter.ConvertByteArrayToHexString(certSerialNo0);
                    sendArgs[6] = rpcFormatter.ConvertByteArrayToHexString(certSerialNo1);
                    sendArgs[7] = rpcFormatter.ConvertByteArrayToHexString(certSerialNo2);
                    sendArgs[8] = rpcFormatter.ConvertByteArrayToHexString(certSerialNo3);

                    // Generate Key Pair
                    if (_i2CA71chData.Features.GenKeyPairByModule && _i2CA71chData.Features.ProvisionKeypair1AndDevcert)
                    {
                        // Generate the ECC key pair in module
                        aeRc = _obsariaA71chCommands.SetKeyPairCommand(_parms.DutId, 0,
                            A71chSetKeyPairMode.GENERATE_KEYPAIR, null);
                        if (A71chApduErrorCodeP2.ERROR_OK != aeRc)
                        {
                            Logger.Error(" DUT{0}: Generating keypair index 0 failed", _parms.DutId);
                            goto EXIT;
                        }
                    }
                    // Key pairs 2–4 are generated in the module only when their source is
                    // KEYPAIR_GENERATE_IN_DEVICE. Index n-1 is used for keypair n. The null key
                    // data is sent because GENERATE_KEYPAIR takes none.
                    if (A71chEccKeyPairSource.KEYPAIR_GENERATE_IN_DEVICE == _i2CA71chData.Features.EccKeyPair2Source)
                    {
                        aeRc = _obsariaA71chCommands.SetKeyPairCommand(_parms.DutId, 1,
                            A71chSetKeyPairMode.GENERATE_KEYPAIR, null);
                        if (A71chApduErrorCodeP2.ERROR_OK != aeRc)
                        {
                            Logger.Error(" DUT{0}: Generating keypair index 1 failed", _parms.DutId);
                            goto EXIT;
                        }
                    }
                    if (A71chEccKeyPairSource.KEYPAIR_GENERATE_IN_DEVICE == _i2CA71chData.Features.EccKeyPair3Source)
                    {
                        aeRc = _obsariaA71chCommands.SetKeyPairCommand(_parms.DutId, 2,
                            A71chSetKeyPairMode.GENERATE_KEYPAIR, null);
                        if (A71chApduErrorCodeP2.ERROR_OK != aeRc)
                        {
                            Logger.Error(" DUT{0}: Generating keypair index 2 failed", _parms.DutId);
                            goto EXIT;
                        }
                    }
                    if (A71chEccKeyPairSource.KEYPAIR_GENERATE_IN_DEVICE == _i2CA71chData.Features.EccKeyPair4Source)
                    {
                        aeRc = _obsariaA71chCommands.SetKeyPairCommand(_parms.DutId, 3,
                            A71chSetKeyPairMode.GENERATE_KEYPAIR, null);
                        if (A71chApduErrorCodeP2.ERROR_OK != aeRc)
                        {
                            Logger.Error(" DUT{0}: Generating keypair index 3 failed", _parms.DutId);
                            goto EXIT;
                        }
                    }

                    // Send zero public keys in sendArgs 1, 3, 4 and 5
                    var devicePubKey = new byte[64];
                    // Every public key slot starts as a 64-byte zero value. A slot keeps it when
                    // its key pair was not generated in the module, so the script always receives
                    // nine arguments.
                    var zeroArgument = new byte[64];
                    sendArgs[1] = rpcFormatter.ConvertByteArrayToHexString(zeroArgument);
                    sendArgs[3] = rpcFormatter.ConvertByteArrayToHexString(zeroArgument);
                    sendArgs[4] = rpcFormatter.ConvertByteArrayToHexString(zeroArgument);
                    sendArgs[5] = rpcFormatter.ConvertByteArrayToHexString(zeroArgument);
                    if (_i2CA71chData.Features.GenKeyPairByModule && _i2CA71chData.Features.ProvisionKeypair1AndDevcert)
                    {
                        // Reads back the key pair made in the module at index 0, under the same
                        // feature condition used to generate it.
                        aeRc = _obsariaA71chCommands.GetKeyPairCommand(out byte[] apduRsp, _parms.DutId, 0);
                        if (A71chApduErrorCodeP2.ERROR_OK != aeRc)
                        {
                            Logger.Error(" DUT{0}: Reading public key portion of keypair failed ", _parms.DutId);
                            goto EXIT;
                        }
                        // The first response byte is skipped and the next 64 bytes are taken as
                        // the public key. The devicePubKey buffer is reused, and each key is
                        // converted to hex before the next copy overwrites it.
                        Array.Copy(apduRsp, 1, devicePubKey, 0, devicePubKey.Length);
                        sendArgs[1] = rpcFormatter.ConvertByteArrayToHexString(devicePubKey);
                    }
                    // Position 2 carries the module unique ID, independent of any feature flag.
                    sendArgs[2] = rpcFormatter.ConvertByteArrayToHexString(_i2CA71chData.ObsariaA71ChUniqueId);
                    if (A71chEccKeyPairSource.KEYPAIR_GENERATE_IN_DEVICE == _i2CA71chData.Features.EccKeyPair2Source)
                    {
                        aeRc = _obsariaA71chCommands.GetKeyPairCommand(out byte[] apduRsp, _parms.DutId, 1);
                        if (A71chApduErrorCodeP2.ERROR_OK != aeRc)
                        {
                            Logger.Error(" DUT{0}: Reading public key portion of keypair #2 failed ", _parms.DutId);
                            goto EXIT;
                        }
                        Array.Copy(apduRsp, 1, devicePubKey, 0, devicePubKey.Length);
                        sendArgs[3] = rpcFormatter.ConvertByteArrayToHexString(devicePubKey);
                    }
                    if (A71chEccKeyPairSource.KEYPAIR_GENERATE_IN_DEVICE == _i2CA71chData.Features.EccKeyPair3Source)
                    {
                        aeRc = _obsariaA71chCommands.GetKeyPairCommand(out byte[] apduRsp, _parms.DutId, 2);
                        if (A71chApduErrorCodeP2.ERROR_OK != aeRc)
                        {
                            Logger.Error(" DUT{0}: Reading public key portion of keypair #3 failed ", _parms.DutId);
                            goto EXIT;
                        }
                        Array.Copy(apduRsp, 1, devicePubKey, 0, devicePubKey.Length);
                        sendArgs[4] = rpcFormatter.ConvertByteArrayToHexString(devicePubKey);
                    }
                    if (A71chEccKeyPairSource.KEYPAIR_GENERATE_IN_DEVICE == _i2CA71chData.Features.EccKeyPair4Source)
                    {
                        aeRc = _obsariaA71chCommands.GetKeyPairCommand(out byte[] apduRsp, _parms.DutId, 3);
                        if (A71chApduErrorCodeP2.ERROR_OK != aeRc)
                        {
                            Logger.Error(" DUT{0}: Reading public key portion of keypair #4 failed ", _parms.DutId);
                            goto EXIT;
                        }
                        Array.Copy(apduRsp, 1, devicePubKey, 0, devicePubKey.Length);
                        sendArgs[5] = rpcFormatter.ConvertByteArrayToHexString(devicePubKey);
                    }

                    // The nine-element sendArgs array is sent as the arguments of the "program"
                    // script.
                    var rpcArgs = rpcFormatter.FormatScriptCallArgs("program", sendArgs);
                    // The current ScriptDeviceContext goes with the call, and the value returned
                    // in "context" replaces it below, carrying the script's device context between
                    // calls.
                    var rpcFlags = rpcFormatter.FormatScriptCallFlags(true, false, true, _i2CA71chData.ScriptDeviceContext);

                    byte[] scriptRsp;

                    try
                    {
                        // Provider exceptions are caught and turned into
                        // ERROR_INVOKE_PROVIDE_CHIP_DATA, so they reach EXIT as a result code and
                        // not as the raw exception.
                        scriptRsp = _i2CA71chData.ptr.ObsariaA71ChInvokeProvideChipData(_parms.DutId,
                                                            "guardian-script-call", rpcFlags, rpcArgs);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData for 'program' script, {1}",
                            _parms.DutId, ex.Message);
                        aeRc = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                        goto EXIT;
                    }         

                    // Check and get script results
                    if (!(null != scriptRsp &&
                          rpcFormatter.FormatScriptResponse(scriptRsp).TryGetValue("kwargs", out var pKwargs) &&
                          rpcFormatter.FormatScriptResponse(scriptRsp).TryGetValue("context", out var pContext)))
                    {
                        // A null response, or one missing either "kwargs" or "context", stops
                        // processing here. The end of this branch leads directly to EXIT.
                        aeRc = A71chApduErrorCodeP2.ERROR_KWARGS_NOT_FOUND;
                        Logger.Error(" DUT{0}: Failed parsing 'kwargs' or 'context' from 'program' script response",
                            _parms.DutId);
                    }
                    else
                    {
                        // The unboxing cast needs the context value to be a boxed uint; any other
                        // type throws InvalidCastException instead of setting aeRc.
                        _i2CA71chData.ScriptDeviceContext = (uint)pContext;
                        var kwargs = (Dictionary<string, object>)pKwargs;

                        // Stays 0 when keypair 1 and the device certificate are not provisioned.
                        // It is used only by the GP write guarded by the same flag.
                        var certLength = (ushort)0;
                        // Parse device identity certificate
                        if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert)
                        {
                            aeRc = _obsariaA71chHelper.GetJsonFieldValue(kwargs, "Cert", typeof(byte[]), out byte[] deviceIdCert);

                            if (A71chApduErrorCodeP2.ERROR_OK != aeRc)
                            {
                                Logger.Error(" DUT{0}: Failed parsing device identity certificate from 'program' script response",
                                    _parms.DutId);
                                goto EXIT;
                            }
                            else
                            {
                                certLength = (ushort)deviceIdCert.Length;
                                // The device certificate must fit the DevCertMaxSize reserved by
                                // the product definition; a larger one fails with
                                // ERROR_CREATE_CERT_FAILED before any copy.
                                if (certLength > _i2CA71chData.DevCertMaxSize)
                                {
                                    aeRc = A71chApduErrorCodeP2.ERROR_CREATE_CERT_FAILED;
                                    Logger.Error(" DUT{0}: Device identity certificate size is bigger than the maximum size defined at Product Definition",
                                        _parms.DutId);
                                    goto EXIT;
                                }

                                // Copies only certLength bytes into DeviceCertData; bytes beyond
                                // it keep their previous content.
                                Array.Copy(deviceIdCert, 0, _i2CA71chData.DeviceCertData, 0, certLength);

                                // Set CertSize to only the size of the certificate received
                                _i2CA71chData.CertSize = certLength;
                            }
                        }

                        // Read the SCS keys from 'program' script response unless plain keying is used
                        if (1 != _i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.MODULE_LOCK_SCP_SETTINGS)])
                        {
                            // Each SCS key must be exactly 16 bytes. The chain stops at the first
                            // bad field.
                            if (A71chApduErrorCodeP2.ERROR_OK != SetDeviceData(kwargs, "ScsEncKey", 0, 16, _i2CA71chData.ObsariaA71ChSecureChannelKey1) ||
                                A71chApduErrorCodeP2.ERROR_OK != SetDeviceData(kwargs, "ScsMacKey", 0, 16, _i2CA71chData.ObsariaA71ChSecureChannelKey2) ||
                                A71chApduErrorCodeP2.ERROR_OK != SetDeviceData(kwargs, "ScsDecKey", 0, 16, _i2CA71chData.ObsariaA71ChSecureChannelKey3))
                            {
                                aeRc = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
                                Logger.Error(" DUT{0}: Error while retrieving Scs Enc/Mac/Dec Keys keys from 'program' script response", _parms.DutId);
                                goto EXIT;
                            }
                        }

                        // Read the Key Update Key(s) from 'program' script response
                        if (A71chApduErrorCodeP2.ERROR_OK != SetDeviceData(kwargs, "CfgKeyModLock", 0, 16, _i2CA71chData.ObsariaA71ChSecureKeyUpdateKey1) ||
                            A71chApduErrorCodeP2.ERROR_OK != SetDeviceData(kwargs, "CfgKeyPrivKeys", 0, 16, _i2CA71chData.ObsariaA71ChSecureKeyUpdateKey2) ||
                            A71chApduErrorCodeP2.ERROR_OK != SetDeviceData(kwargs, "CfgKeyPubKeys", 0, 16, _i2CA71chData.ObsariaA71ChSecureKeyUpdateKey3))
                        {
                            // Unlike most failures, this branch has no goto. Skipping the else
                            // block reaches EXIT just the same.
                            aeRc = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
                            Logger.Error(" DUT{0}: Error while retrieving CfgKeyModLock/PrivKeys/PubKeys from 'program' script response", _parms.DutId);
                        }
                        else
                        {
                            // Read shared secrets from 'program' script response
                            if (_i2CA71chData.Features.Tls || _i2CA71chData.Features.RndSymKeys)
                            {
                                // Shared secrets are read only when TLS or random symmetric keys
                                // are enabled. SetSharedSecret then filters each of the eight by
                                // its slot bit, so disabled slots may be missing from kwargs.
                                if (A71chApduErrorCodeP2.ERROR_OK != SetSharedSecret(kwargs, "SsKey1", 0, 16, _i2CA71chData.ObsariaA71ChSharedSecretKey1, 0) ||
                                    A71chApduErrorCodeP2.ERROR_OK != SetSharedSecret(kwargs, "SsKey2", 0, 16, _i2CA71chData.ObsariaA71ChSharedSecretKey2, 1) ||
                                    A71chApduErrorCodeP2.ERROR_OK != SetSharedSecret(kwargs, "SsKey3", 0, 16, _i2CA71chData.ObsariaA71ChSharedSecretKey3, 2) ||
                                    A71chApduErrorCodeP2.ERROR_OK != SetSharedSecret(kwargs, "SsKey4", 0, 16, _i2CA71chData.ObsariaA71ChSharedSecretKey4, 3) ||
                                    A71chApduErrorCodeP2.ERROR_OK != SetSharedSecret(kwargs, "SsKey5", 0, 16, _i2CA71chData.ObsariaA71ChSharedSecretKey5, 4) ||
                                    A71chApduErrorCodeP2.ERROR_OK != SetSharedSecret(kwargs, "SsKey6", 0, 16, _i2CA71chData.ObsariaA71ChSharedSecretKey6, 5) ||
                                    A71chApduErrorCodeP2.ERROR_OK != SetSharedSecret(kwargs, "SsKey7", 0, 16, _i2CA71chData.ObsariaA71ChSharedSecretKey7, 6) ||
                                    A71chApduErrorCodeP2.ERROR_OK != SetSharedSecret(kwargs, "SsKey8", 0, 16, _i2CA71chData.ObsariaA71ChSharedSecretKey8, 7))
                                {
                                    aeRc = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
                                    Logger.Error(" DUT{0}: Error while retrieving SsKeyx keys from 'program' script response", _parms.DutId);
                                    goto EXIT;
                                }
                            }

                            // The device certificate is written to GP data at offset 0.
                            // HandleCertificate later places key pair certificates after the
                            // region starting at the helper's computed start address.
                            if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert)
                            {
                                // Write the device cert to the GP region
                                aeRc = _obsariaA71chCommands.SetGpDataCommand(_parms.DutId, _i2CA71chData.DeviceCertData, 0, certLength);//LGTM[cs/constant-comparison]
                                if (A71chApduErrorCodeP2.ERROR_OK != aeRc)
                                {
                                    Logger.Error($" DUT{_parms.DutId}: Writing cert into GP data failed");
                                    goto EXIT;
                                }
                            }

                            // A key pair counts as provisioned when its source is anything other
                            // than the enum's default value, and its public key is then read from
                            // kwargs.
                            var isECP2Provisioned = default(A71chEccKeyPairSource) != _i2CA71chData.Features.EccKeyPair2Source;
                            var isECP3Provisioned = default(A71chEccKeyPairSource) != _i2CA71chData.Features.EccKeyPair3Source;
                            var isECP4Provisioned = default(A71chEccKeyPairSource) != _i2CA71chData.Features.EccKeyPair4Source;
                            // Only KEYPAIR_GENERATE_IN_HSM_PER_DEVICE makes ReadAndInjectKeypair
                            // also read a private key and inject the pair into the module.
                            var generateECP2InHsmPD = A71chEccKeyPairSource.KEYPAIR_GENERATE_IN_HSM_PER_DEVICE == _i2CA71chData.Features.EccKeyPair2Source;
                            var generateECP3InHsmPD = A71chEccKeyPairSource.KEYPAIR_GENERATE_IN_HSM_PER_DEVICE == _i2CA71chData.Features.EccKeyPair3Source;
                            var generateECP4InHsmPD = A71chEccKeyPairSource.KEYPAIR_GENERATE_IN_HSM_PER_DEVICE == _i2CA71chData.Features.EccKeyPair4Source;

                            // Read keypair from script response then inject in module
                            if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert &&
                                A71chApduErrorCodeP2.ERROR_OK != ReadAndInjectKeypair(true, false == _i2CA71chData.Features.GenKeyPairByModule, 0,
                                 kwargs, "DevPrivKey", "DevPubKey"))
                            {
                                // For index 0 the public key "DevPubKey" is always read when
                                // keypair 1 is provisioned. The private key "DevPrivKey" is
                                // injected only when the module did not generate the pair itself.
                                // Any failure becomes ERROR_INJECT_KEYPAIR.
                                aeRc = A71chApduErrorCodeP2.ERROR_INJECT_KEYPAIR;
                                Logger.Error(" DUT{0}: Failed to read and inject Keypair for index 0.", _parms.DutId);
                            }
                            else if (A71chApduErrorCodeP2.ERROR_OK != ReadAndInjectKeypair(isECP2Provisioned, generateECP2InHsmPD, 1, kwargs, "PrivKeyK2", "PubKeyK2") ||
                                A71chApduErrorCodeP2.ERROR_OK != ReadAndInjectKeypair(isECP3Provisioned, generateECP3InHsmPD, 2, kwargs, "PrivKeyK3", "PubKeyK3") ||
                                A71chApduErrorCodeP2.ERROR_OK != ReadAndInjectKeypair(isECP4Provisioned, generateECP4InHsmPD, 3, kwargs, "PrivKeyK4", "PubKeyK4"))
                            {
                                // Key pairs 2–4 are handled in index order, stopping at the first
                                // failure. Earlier indexes may already be injected by then.
                                aeRc = A71chApduErrorCodeP2.ERROR_INJECT_KEYPAIR;
                                Logger.Error(" DUT{0}: Failed to read and inject Keypair for index 1, 2 or 3.", _parms.DutId);
                            }
                            else
                            {
                                // Parse keypair certificates and write them into GP data
                                if (A71chApduErrorCodeP2.ERROR_OK != HandleCertificate(kwargs, "Keypair2Cert1", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_1), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K2_C1)) ||
                                    A71chApduErrorCodeP2.ERROR_OK != HandleCertificate(kwargs, "Keypair2Cert2", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_2), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K2_C2)) ||
                                    A71chApduErrorCodeP2.ERROR_OK != HandleCertificate(kwargs, "Keypair2Cert3", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_3), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K2_C3)) ||
                                    A71chApduErrorCodeP2.ERROR_OK != HandleCertificate(kwargs, "Keypair3Cert1", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_1), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K3_C1)) ||
                                    A71chApduErrorCodeP2.ERROR_OK != HandleCertificate(kwargs, "Keypair3Cert2", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_2), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K3_C2)) ||
                                    A71chApduErrorCodeP2.ERROR_OK != HandleCertificate(kwargs, "Keypair3Cert3", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_3), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K3_C3)) ||
                                    A71chApduErrorCodeP2.ERROR_OK != HandleCertificate(kwargs, "Keypair4Cert1", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_1), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K4_C1)) ||
                                    A71chApduErrorCodeP2.ERROR_OK != HandleCertificate(kwargs, "Keypair4Cert2", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_2), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K4_C2)) ||
                                    A71chApduErrorCodeP2.ERROR_OK != HandleCertificate(kwargs, "Keypair4Cert3", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_3), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LKP_TBL_LEN_K4_C3)))
                                {
                                    // Nine certificates, three per key pair 2–4, are written in
                                    // this order. Their GP offsets depend on it, because each
                                    // successful one is appended to CertificatesEntries before the
                                    // next.
                                    aeRc = A71chApduErrorCodeP2.ERROR_CREATE_CERT_FAILED;
                                    Logger.Error(" DUT{0}: Error! Failed provisioning certificates of Keypair 2, 3, 4", _parms.DutId);
                                }
                            }
                        }
                    }
                }

                // Single exit for success and failure; aeRc holds the first error that stopped the
                // flow.
                EXIT:
                if (A71chApduErrorCodeP2.ERROR_OK != aeRc)
                {
                    // On any error the module is put into an unusable state. If that command fails
                    // too, it is only logged and the exception below is still thrown.
                    if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71chCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been " +
                            "detected during ObsariaA71chReadGPMemoryRegionP2.", _parms.DutId);
                    }
                    // The failure surfaces as ViperException with CONFIG_ERROR, and the message
                    // carries the A71ch error code.
                    throw new ViperException(ErrorCodes.CONFIG_ERROR, string.Format(
                        " DUT{0}: Generating keypair and writing certificate failed with error {1} ", _parms.DutId, aeRc));
                }
            }
        }

        /// <summary>
        /// Fixed flags: the step is never optional, it changes the device, and it runs serially
        /// (RunSerial).
        /// </summary>
        public bool Optional => false;
        public bool Enabled { get; set; }
        public string Name => "OBSARIA A71CH Generate Key And Write Certificate";
        public bool ModifiesDevice => true;

        /// <summary>
        /// Validation, testing and the string and data exchange members do no work here. They
        /// return false, null or an empty array without touching the device.
        /// </summary>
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

        public bool RunSerial => true;
    }
}
