/*
 * Checks, in Program jobs only, the certificates held in the device's general purpose storage and
 * that the device holds their keypairs. Run fetches one random challenge, verifies the device
 * certificate (or, without the device certificate feature, an identity and a gateway certificate),
 * verifies any configured keypair 2 to 4 certificates, then freezes certificates whose product
 * properties ask for locking. VerifyCertificate reads a certificate, has a script validate it
 * against the keypair's public key, then has the device sign the challenge and checks that
 * signature; it counts its calls in shared device data to flag the last one. Any failure makes the
 * module unusable and throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using AlgoFoundation;
using AlgoI2CPhy;
using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Keeps no results of its own; counters and recorded storage chunks are written into the
    /// shared device data object.
    /// </summary>
    public class ObsariaA71chVerifyKeyAndCertP2 : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private A7000Parameters _parms;

        private IAlgoI2CApi _api;

        private ObsariaA71DataP2 _i2CA71chData;

        private ObsariaA71CHApduCommandsP2 _obsariaA71chCommands;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        private ObsariaA71CHHelperP2 _obsariaA71chHelper;

        /// <summary>
        /// Sets Enabled to true, so the step runs unless disabled afterwards.
        /// </summary>
        public ObsariaA71chVerifyKeyAndCertP2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataP2 i2CA71chData,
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

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// Returns ERROR_OK only when every stage passes: key read, certificate read, script
        /// verification, signing and signature check. Each failure logs, sets a specific status and
        /// jumps to Exit.
        /// </summary>
        private A71chApduErrorCodeP2 VerifyCertificate(byte keypairIndex, string signingFieldName, UInt16 certOffset, UInt16 certLen, byte[] rnd32Buff)
        {
            // Counted before any device call, so a call that fails early still advances the count
            // that is compared against the expected certificate total below.
            _i2CA71chData.VerCertCnt++;
            // Buffer layout: 4 header bytes, 4 flag bytes, 32 challenge bytes at 8, a 64-byte
            // signature at 40 and the certificate from 104; e.g. a 500-byte certificate gives a
            // 604-byte buffer.
            byte[] inpData = new byte[104 + certLen];

            /*Header H1 defined, TEE Call command*/
            inpData[0] = 0x20;
            inpData[1] = 0x00;
            inpData[2] = 0x40;
            inpData[3] = 0x00;

            /*Flags. Currently unused, set to0*/
            inpData[4] = 0;
            inpData[5] = 0;
            inpData[6] = 0;
            inpData[7] = 0;

            byte[] publicKeyResponse;
            // The keypair index selects whose public half is fetched; the response has one leading
            // byte before the 64 key bytes.
            A71chApduErrorCodeP2 status = _obsariaA71chCommands.GetKeyPairCommand(out publicKeyResponse, _parms.DutId, keypairIndex);
            if (A71chApduErrorCodeP2.ERROR_OK != status)
            {
                Logger.Error(" DUT{0}: Reading public key portion of keypair failed ", _parms.DutId);
                goto Exit;
            }
            // Remove status
            byte[] publicKeyOnly = new byte[64];
            // The response must hold at least 65 bytes for this copy.
            Array.Copy(publicKeyResponse, 1, publicKeyOnly, 0, 64);

            byte[] certificateResponse;
            // Reads certLen bytes from certOffset, the area given by the caller.
            status = _obsariaA71chCommands.GetGpDataCommand(out certificateResponse, _parms.DutId, certOffset, certLen);
            if (A71chApduErrorCodeP2.ERROR_OK != status)
            {
                Logger.Error(" DUT{0}: Reading certificate from Global Purpose storage area offset {1} failed", _parms.DutId, certOffset);
                goto Exit;
            }

            var rpcFormatter = new SentriXScriptRpcFormatter();

            // Script arguments are the certificate and public key as hex strings plus the signing
            // field name passed by the caller, e.g. "Signing" for the device certificate.
            object[] verifyArgs = { rpcFormatter.ConvertByteArrayToHexString(certificateResponse), rpcFormatter.ConvertByteArrayToHexString(publicKeyOnly), signingFieldName };
            byte[] rpcScriptArgs = rpcFormatter.FormatScriptCallArgs("verify", verifyArgs);

            /* The script call 'verify' is the last call being done with guardian-script-call interface.
            Here we identify whether this is the last call and if yes then the script should get restarted to free its context*/

            bool isLastcommand = ((_i2CA71chData.VerCertCnt == _obsariaA71chHelper.GetNumberOfCerts(_i2CA71chData.CertificatesEntries,
                              _i2CA71chData.Features.ProvisionKeypair1AndDevcert)) ? true : false);
            // isLastcommand is true when this call's count equals the total from GetNumberOfCerts;
            // e.g. with a total of 3, the third VerifyCertificate call sets it. The other flags
            // are fixed false and the stored script device context is passed through.
            string rpcScriptFlags = rpcFormatter.FormatScriptCallFlags(false,
                                                                       isLastcommand, false, _i2CA71chData.ScriptDeviceContext);
            byte[] scriptResponse;
            try
            {
                // Exceptions from the script call are caught and turned into a status so they
                // leave through the same exit as other failures.
                scriptResponse = _i2CA71chData.ptr.ObsariaA71ChInvokeProvideChipData(_parms.DutId, "guardian-script-call", rpcScriptFlags, rpcScriptArgs);
            }
            catch (Exception ex)
            {
                Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData for 'verify' script, {1}", _parms.DutId, ex.Message);
                status = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                goto Exit;
            }

            object verifyResp;
            byte verifyStatus = 0;
            Dictionary<string, object> kwargs;
            // A null response, or one without a kwargs entry, is treated as a malformed reply.
            if (null == scriptResponse || !rpcFormatter.FormatScriptResponse(scriptResponse).TryGetValue("kwargs", out verifyResp))
            {
                status = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
                Logger.Error(" DUT{0}: Failed parsing 'kwargs' from 'verify' script response", _parms.DutId);
                goto Exit;
            }

            // The cast expects a string-keyed dictionary; any other type throws
            // InvalidCastException, which is not caught here.
            kwargs = (Dictionary<string, object>)verifyResp;

            object Verified;
            if (kwargs.TryGetValue("Verified", out Verified))
            {
                // Verified must be a bool; true becomes 1 and false becomes 0.
                verifyStatus = Convert.ToByte((bool)Verified);
            }
            else
            {
                status = A71chApduErrorCodeP2.ERROR_INVALID_JSON_PARAM;
                Logger.Error(" DUT{0}: Failed parsing Verified from 'verify' script response", _parms.DutId);
                goto Exit;
            }
            // A false answer from the script fails the certificate before any signing is
            // attempted.
            if (0x00 == verifyStatus)
            {
                status = A71chApduErrorCodeP2.ERROR_CERT_VALIDATION_FAILED;
                Logger.Error(" DUT{0}: Device X.509 certificate validation failed", _parms.DutId);
                goto Exit;
            }

            //prepare data for wolfssl validation
            Array.Copy(certificateResponse, 0, inpData, 104, certificateResponse.Length);
            // The challenge goes at byte 8, after the header and flags; Run passes the same random
            // bytes for every certificate it checks.
            Array.Copy(rnd32Buff, 0, inpData, 8, 32);

            byte[] signResponse;
            // Signs the same 32 random bytes placed in the buffer, using the keypair index whose
            // public key was read above.
            status = _obsariaA71chCommands.EcdsaSignCommand(out signResponse, _parms.DutId, rnd32Buff, keypairIndex);
            if (A71chApduErrorCodeP2.ERROR_OK != status)
            {
                Logger.Error(" DUT{0}: ECDSA Sign failed", _parms.DutId);
                goto Exit;
            }

            byte[] signature;
            if (_obsariaSmartCard.ExtractSignature(out signature, signResponse, _parms.DutId))
            {
                // The signature fills bytes 40 to 103, directly before the certificate.
                Array.Copy(signature, 0, inpData, 104 - 64, 64);
            }
            else
            {
                status = A71chApduErrorCodeP2.ERROR_INVALID_SIGNATURE;
                Logger.Error(" DUT{0}: ExtractSignature failed", _parms.DutId);
                goto Exit;
            }

            byte[] hashResponse;
            try
            {
                // Sends the assembled buffer with flags "none"; the first byte of the reply
                // carries the result.
                hashResponse = _i2CA71chData.ptr.ObsariaA71ChInvokeProvideChipData(_parms.DutId, "ecdsa-verify-hash", "none", inpData);
            }
            catch (Exception ex)
            {
                Logger.Error(" DUT{0}: Error while calling InvokeProvideChipData for 'ecdsa-verify-hash', {1}", _parms.DutId, ex.Message);
                status = A71chApduErrorCodeP2.ERROR_INVOKE_PROVIDE_CHIP_DATA;
                goto Exit;
            }
            // Zero means the signature check failed; any nonzero first byte counts as success.
            if (0 == hashResponse[0])
            {
                status = A71chApduErrorCodeP2.ERROR_HASH_VALIDATION_FAILED;
                Logger.Error(" DUT{0}: Validate challenge failed", _parms.DutId);
                goto Exit;
            }
        // Single exit: every path returns the last status assigned.
        Exit:
            return status;
        }

        /// <summary>
        /// Freezes one keypair certificate only when both its generate and lock product properties
        /// are nonzero; otherwise returns ERROR_OK without touching the device.
        /// </summary>
        private A71chApduErrorCodeP2 FreezeKeypairCertificate(string certName, UInt16 genCertIndex, UInt16 lockCertIndex)
        {
            A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_OK;
            if ((_i2CA71chData.ObsariaA71ChProductProperties[genCertIndex] != 0) &&
                (_i2CA71chData.ObsariaA71ChProductProperties[lockCertIndex] != 0))
            {
                // Find returns the first entry with that name, or null if there is none.
                ObsariaA71DataP2.ObsariaA71ChCertificateEntry certEntry = _i2CA71chData.CertificatesEntries.Find(x => x.Name == certName);
                if (null == certEntry)
                {
                    Logger.Error(" DUT{0}: Could not find certificate {1} in CertificatesEntries list ", _parms.DutId, certName);
                    status = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                    goto Exit;
                }
                status = _obsariaA71chCommands.FreezeGPDataCommand(certEntry.Offset, certEntry.Length, _parms.DutId);
                if (A71chApduErrorCodeP2.ERROR_OK != status)
                {
                    Logger.Error(" DUT{0}: Freezing keypair certificate {1} failed", _parms.DutId, certName);
                    goto Exit;
                }
                // The area is recorded in the chunk list only after the freeze succeeds.
                _i2CA71chData.gpStorageChunksOffsetAndLength.Add(new ObsariaA71DataP2.ObsariaA71ChGpStorageChunksOffsetAndLength
                {
                    offset = certEntry.Offset,
                    length = certEntry.Length
                });
            }
        Exit:
            return status;
        }

        /// <summary>
        /// Verifies one keypair certificate only when its generate property is nonzero; a missing
        /// certificate entry in that case gives ERROR_INVALID_PARAMETER.
        /// </summary>
        private A71chApduErrorCodeP2 VerifyKeypairCertificate(byte keypairIndex, UInt16 genCertIndex, string certName, string signingKeyName, byte[] rnd32Buff)
        {
            A71chApduErrorCodeP2 status = A71chApduErrorCodeP2.ERROR_OK;
            if (_i2CA71chData.ObsariaA71ChProductProperties[genCertIndex] != 0)
            {
                ObsariaA71DataP2.ObsariaA71ChCertificateEntry certEntry = _i2CA71chData.CertificatesEntries.Find(x => x.Name == certName);
                if (null == certEntry)
                {
                    Logger.Error(" DUT{0}: Could not find {1} in CertificatesEntries list ", _parms.DutId, certName);
                    status = A71chApduErrorCodeP2.ERROR_INVALID_PARAMETER;
                    goto Exit;
                }
                // The certificate entry supplies offset and length; the signing key name is the
                // field handed to the script check.
                status = VerifyCertificate(keypairIndex, signingKeyName, certEntry.Offset, certEntry.Length, rnd32Buff);
                if (A71chApduErrorCodeP2.ERROR_OK != status)
                {
                    Logger.Error(" DUT{0}: Verifying certificate {1} failed", _parms.DutId, certName);
                    goto Exit;
                }
            }
        Exit:
            return status;
        }

        /// <summary>
        /// Steps run in order and stop at the first failure: random challenge, device certificate
        /// checks, keypair certificate checks, device certificate freeze, keypair certificate
        /// freezes.
        /// </summary>
        public void Run()
        {
            // Other job types skip the step entirely, including the unusable-state handling.
            if (_parms.JobProcess != ProductionJob.Program)
            {
                return;
            }

            byte[] rnd32Buff;
            // One challenge is fetched here and shared by every VerifyCertificate call in this
            // run.
            A71chApduErrorCodeP2 status = _obsariaA71chCommands.GetRandomCommand(out rnd32Buff, _parms.DutId);
            if (A71chApduErrorCodeP2.ERROR_OK != status)
            {
                Logger.Error(" DUT{0}: Generating 32 random bytes failed", _parms.DutId);
                goto exitRun;
            }


            // Verify X.509 device certificate
            if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert)
            {
                // With the device certificate feature, the certificate sits at offset 0 with
                // length CertSize and is checked with keypair 0 against the Signing field;
                // Convert.ToUInt16 throws OverflowException if CertSize is out of the 16-bit
                // range.
                status = VerifyCertificate(0, "Signing", 0, Convert.ToUInt16(_i2CA71chData.CertSize), rnd32Buff);
                if (A71chApduErrorCodeP2.ERROR_OK != status)
                {
                    Logger.Error(" DUT{0}: Verifying device identity certificate failed", _parms.DutId);
                    goto exitRun;
                }
            }
            else
            {
                // Without that feature two certificates at configured offsets are checked, both
                // with keypair 0 against IntermediateCaCertificate; the offset casts keep only the
                // low 16 bits, while the size conversions throw on out-of-range values.
                status = VerifyCertificate(0, "IntermediateCaCertificate", (ushort)_i2CA71chData.CertOffset,
                                Convert.ToUInt16(_i2CA71chData.CertSize), rnd32Buff);
                if (A71chApduErrorCodeP2.ERROR_OK != status)
                {
                    Logger.Error(" DUT{0}: Verifying device identity certificate failed", _parms.DutId);
                    goto exitRun;
                }
                status = VerifyCertificate(0, "IntermediateCaCertificate", (ushort)_i2CA71chData.GwCertOffset,
                                Convert.ToUInt16(_i2CA71chData.GwCertSize), rnd32Buff);
                if (A71chApduErrorCodeP2.ERROR_OK != status)
                {
                    Logger.Error(" DUT{0}: Verifying gateway certificate failed", _parms.DutId);
                    goto exitRun;
                }

                // Both areas are recorded right after verification; in the other branch the device
                // certificate is recorded only when it is frozen below.
                _i2CA71chData.gpStorageChunksOffsetAndLength.Add(new ObsariaA71DataP2.ObsariaA71ChGpStorageChunksOffsetAndLength
                    {offset = (ushort)_i2CA71chData.CertOffset, length = (ushort)_i2CA71chData.CertSize});
                _i2CA71chData.gpStorageChunksOffsetAndLength.Add(new ObsariaA71DataP2.ObsariaA71ChGpStorageChunksOffsetAndLength
                    {offset = (ushort)_i2CA71chData.GwCertOffset, length = (ushort)_i2CA71chData.GwCertSize});
            }

            // Validate optional keypairs 2, 3 and 4 if present
            // Note: we do not need to lock keypair certificate since it is either locked upon generation
            // or will be locked in BeginWrite if in provision X.509 mode
            if ((A71chApduErrorCodeP2.ERROR_OK != VerifyKeypairCertificate(1, Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_1), "Keypair2Cert1", "SigningK2Cert1", rnd32Buff)) ||
                (A71chApduErrorCodeP2.ERROR_OK != VerifyKeypairCertificate(1, Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_2), "Keypair2Cert2", "SigningK2Cert2", rnd32Buff)) ||
                (A71chApduErrorCodeP2.ERROR_OK != VerifyKeypairCertificate(1, Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_3), "Keypair2Cert3", "SigningK2Cert3", rnd32Buff)) ||
                (A71chApduErrorCodeP2.ERROR_OK != VerifyKeypairCertificate(2, Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_1), "Keypair3Cert1", "SigningK3Cert1", rnd32Buff)) ||
                (A71chApduErrorCodeP2.ERROR_OK != VerifyKeypairCertificate(2, Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_2), "Keypair3Cert2", "SigningK3Cert2", rnd32Buff)) ||
                (A71chApduErrorCodeP2.ERROR_OK != VerifyKeypairCertificate(2, Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_3), "Keypair3Cert3", "SigningK3Cert3", rnd32Buff)) ||
                (A71chApduErrorCodeP2.ERROR_OK != VerifyKeypairCertificate(3, Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_1), "Keypair4Cert1", "SigningK4Cert1", rnd32Buff)) ||
                (A71chApduErrorCodeP2.ERROR_OK != VerifyKeypairCertificate(3, Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_2), "Keypair4Cert2", "SigningK4Cert2", rnd32Buff)) ||
                (A71chApduErrorCodeP2.ERROR_OK != VerifyKeypairCertificate(3, Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_3), "Keypair4Cert3", "SigningK4Cert3", rnd32Buff)))
            {
                // The chain stops at the first failing keypair, and its specific status is
                // replaced by ERROR_CERT_VALIDATION_FAILED, leaving the detail in the log. The
                // index passed is one less than the keypair number in the names, e.g. Keypair3
                // uses 2.
                status = A71chApduErrorCodeP2.ERROR_CERT_VALIDATION_FAILED;
                Logger.Error(" DUT{0}: Verifying keypairs certificate failed", _parms.DutId);
                goto exitRun;
            }

            // Freeze device cert if configured that way
            if (_i2CA71chData.Features.ProvisionKeypair1AndDevcert)
            {
                // The device certificate is frozen only with the device certificate feature and a
                // nonzero LOCK_CERTIFICATE property.
                if (_i2CA71chData.ObsariaA71ChProductProperties[Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_CERTIFICATE)] != 0)
                {
                    // Freezes offset 0 for CertSize bytes, the same area verified above, and
                    // records it once the freeze succeeds.
                    status = _obsariaA71chCommands.FreezeGPDataCommand(0, (UInt16)(_i2CA71chData.CertSize), _parms.DutId);
                    if (A71chApduErrorCodeP2.ERROR_OK != status)
                    {
                        Logger.Error(" DUT{0}: Freezing device certificate failed", _parms.DutId);
                        goto exitRun;
                    }
                    _i2CA71chData.gpStorageChunksOffsetAndLength.Add(new ObsariaA71DataP2.ObsariaA71ChGpStorageChunksOffsetAndLength
                        {offset = 0, length = (ushort)_i2CA71chData.CertSize});
                }
            }

            // Freeze key pair certificates if configured by user
            if ((A71chApduErrorCodeP2.ERROR_OK != FreezeKeypairCertificate("Keypair2Cert1", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_1), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_K2_C1))) ||
                (A71chApduErrorCodeP2.ERROR_OK != FreezeKeypairCertificate("Keypair2Cert2", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_2), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_K2_C2))) ||
                (A71chApduErrorCodeP2.ERROR_OK != FreezeKeypairCertificate("Keypair2Cert3", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_3), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_K2_C3))) ||
                (A71chApduErrorCodeP2.ERROR_OK != FreezeKeypairCertificate("Keypair3Cert1", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_1), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_K3_C1))) ||
                (A71chApduErrorCodeP2.ERROR_OK != FreezeKeypairCertificate("Keypair3Cert2", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_2), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_K3_C2))) ||
                (A71chApduErrorCodeP2.ERROR_OK != FreezeKeypairCertificate("Keypair3Cert3", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_3), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_K3_C3))) ||
                (A71chApduErrorCodeP2.ERROR_OK != FreezeKeypairCertificate("Keypair4Cert1", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_1), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_K4_C1))) ||
                (A71chApduErrorCodeP2.ERROR_OK != FreezeKeypairCertificate("Keypair4Cert2", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_2), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_K4_C2))) ||
                (A71chApduErrorCodeP2.ERROR_OK != FreezeKeypairCertificate("Keypair4Cert3", Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_3), Convert.ToUInt16(ObsariaA71ChProductPropertiesIndexP2.LOCK_K4_C3))))
            {
                // As with verification, the first failing freeze stops the chain and its status is
                // replaced by ERROR_FREEZE_KEYPAIR_CERT; freezes done earlier in the chain are not
                // undone here.
                status = A71chApduErrorCodeP2.ERROR_FREEZE_KEYPAIR_CERT;
                Logger.Error(" DUT{0}: Freezing keypairs certificate failed", _parms.DutId);
                goto exitRun;
            }

        // Reached on every failure and on normal completion; only a non-OK status leads to the
        // unusable-state step and the exception.
        exitRun:
            if (A71chApduErrorCodeP2.ERROR_OK != status)
            {
                // A failure here is only logged, so the thrown error still reports the original
                // status.
                A71chApduErrorCodeP2 exitStatus = _obsariaA71chCommands.PutModuleInUnsableState(_parms.DutId);
                if (A71chApduErrorCodeP2.ERROR_OK != exitStatus)
                {
                    Logger.Error(" DUT{0}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chVerifyKeyAndCertP2.", _parms.DutId);
                }

                throw new ViperException(ErrorCodes.SensorOperationFailed,
                   string.Format("DUT{0}: Validating X.509 cert. failed with error code {1}", _parms.DutId, status));
            }
        }

        #region ============== UNUSED METHODS =================

        /// <summary>
        /// Name, ModifiesDevice and the members below return fixed values and take no part in Run.
        /// </summary>
        public string Name
        {
            get { return "OBSARIA A71CH Verify Key And Certificate"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // true if validation produced errors, false if validation has passed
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

        /// <summary>
        /// PutData and GetData ignore their argument and return an empty array.
        /// </summary>
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// Returns true, so the step reports that it runs serially.
        /// </summary>
        public bool RunSerial { get { return true; } }

        #endregion

    }
}
