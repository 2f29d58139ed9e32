/*
 * Provisions a device with a certificate and keys, then reads them back to check them. In
 * GetAndWriteCert mode Run gets a certificate from the secure appliance through a
 * "guardian-script-call" to "program", built from a serial number and _i2CA7Data.DevicePublicKey.
 * It then writes the certificate, Root CA key #1, optionally Root CA key #2, and the admin key to
 * the device, checking the status bytes after each command. In GetAndWriteCert and ReadFromDevice
 * modes it reads the certificate and root keys back, compares them with _i2CA7Data, and has the
 * appliance confirm the certificate through "verify". The first failed step throws a
 * ViperException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;
using static AlgoObsariaA7.ObsariaA7Algo;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using System.Collections.ObjectModel;

namespace AlgoObsariaA70G2
{
    public class ObsariaA70WriteCertificateG2 : IRun, IOperation
    {
        #region private data members
        private AlgoObsariaA7.A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Shared job record: Run reads DevicePublicKey, RootCaKeyA, RootCaKeyB, AdminKey,
        /// ScriptDeviceContext and Ref from it. It writes CertData, TempCertData and, when it
        /// generates one, RootCaKeyB.
        /// </summary>
        private ObsariaA70Data _i2CA7Data;
        private AlgoObsariaA7.ObsariaA70SmartCard _obsariaSmartCard;
        /// <summary>
        /// Together with RootCaKeyBInitialized, this decides three things: whether RootCaKeyB is
        /// filled from the device, whether Root CA key #2 is written, and whether it is read back.
        /// </summary>
        private bool _enableFillRootCaKeyWithRandom;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion

        #region constructor

        public ObsariaA70WriteCertificateG2(IAlgoI2CApi api, AlgoObsariaA7.A7000Parameters parameters, ObsariaA70Data i2Ca7Data,
            AlgoObsariaA7.ObsariaA70SmartCard obsariaSmartCard, bool enableFillRootCaKeyWithRandom)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            Enabled = true;
            _enableFillRootCaKeyWithRandom = enableFillRootCaKeyWithRandom;
        }
        #endregion

        #region Implementation of IOperation

        public bool Optional { get { return false; } }
        /// <summary>
        /// Always reads true; the setter discards its value, so the assignment in the constructor
        /// has no effect.
        /// </summary>
        public bool Enabled { get { return true; } set { } }
        public string Name { get { return "OBSARIA A70 - Get and Write Certificate"; } }
        public bool ModifiesDevice { get { return true; } }

        /// <summary>
        /// Steps run strictly in order with no rollback: when a later command fails, everything
        /// already written to the device stays written. With a JobProcess other than the two
        /// handled modes, Run does nothing beyond its first log line.
        /// </summary>
        public void Run()
        {
            Logger.Info(" **** Dut {0}: Get and Write Certificate: {1}", _parms.DutId,
                _parms.JobProcess);

            //
            // Get Certificate from Secure Appliance
            //
            if (_parms.JobProcess == (int)JobProcessingStates.GetAndWriteCert)
            {
                // The write section runs only in GetAndWriteCert mode; the CertData it stores is
                // what the read-back section compares against later in this same call.
                Logger.Info(
                    " -------- Get X.509 Certificate from Secure Appliance ----------------");

                // The public key length and bytes are printed only in debug mode.
                if (_parms.IsDebug)
                {
                    Console.WriteLine(" Call Script 0 with DevicePublicKey -  Length: {0}",
                        _i2CA7Data.DevicePublicKey.Length);
                }

                if (_parms.IsDebug)
                {
                    _obsariaSmartCard.WriteBufferToLogFile(
                        $" **** Dut {_parms.DutId}: Get Public Key - Data: ",
                        _i2CA7Data.DevicePublicKey);
                }

                // Positional arguments for the "program" call: index 0 holds the certificate
                // serial number and index 1 the device public key, each as a hex string.
                object[] scriptArgs = new object[2];

                AlgoObsariaA7.SentriXScriptRpcFormatter sentriXScriptRpcFormatter =
                    new AlgoObsariaA7.SentriXScriptRpcFormatter();

                //Get Serial Number in hex string

                Console.WriteLine(" Adding Serial Number from file ");
                // The serial number comes from the appliance, requested with only the DUT id and
                // the command name.
                byte[] certSerialNumber =
                    _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId,
                        "get-certificate-serial-number");

                // A wrong length, or no value at all, is only reported on the console; the run
                // continues with whatever came back.
                if (certSerialNumber == null || certSerialNumber.Length != 20)
                {
                    Console.WriteLine(" Certificate Serial Number length is not 20! ");
                }

                scriptArgs[0] =
                    sentriXScriptRpcFormatter.ConvertByteArrayToHexString(certSerialNumber);
                Console.WriteLine("Certificate Serial Number: {0}", scriptArgs[0]);

                scriptArgs[1] =
                    sentriXScriptRpcFormatter.ConvertByteArrayToHexString(
                        _i2CA7Data.DevicePublicKey);

                Console.WriteLine("DevicePublicKey: {0}", scriptArgs[1]);

                byte[] scriptArgsBytes = sentriXScriptRpcFormatter.FormatScriptCallArgs("program",
                    scriptArgs);

                // Three flags plus the device context; the verify call further down uses the same
                // context with all three flags false.
                string scriptFlags = sentriXScriptRpcFormatter.FormatScriptCallFlags(true, false,
                    true, _i2CA7Data.ScriptDeviceContext);

                Console.WriteLine("scriptFlags: {0}", scriptFlags);

                // The flags string and the packed arguments go to the appliance in one call; the
                // raw byte reply is parsed on the next line.
                byte[] script_resp =
                    _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId, "guardian-script-call",
                        scriptFlags, scriptArgsBytes);

                // The parsed reply keeps the script's named outputs under "kwargs", as a nested
                // Dictionary<string, object>.
                Dictionary<string, object>
                    script_return_dictionary = sentriXScriptRpcFormatter.FormatScriptResponse(
                        script_resp);

                if (!script_return_dictionary.TryGetValue("kwargs", out object all_outputs))
                {
                    Console.WriteLine(" kwargs does not exist. Error! ");
                }
                else
                {
                    Console.WriteLine(" kwargs exist. ");
                }

                // Process script call return

                byte[]
                    certificate = null;

                // This is a direct cast, so a "kwargs" value of any other type throws
                // InvalidCastException here.
                Dictionary<string, object>
                    scriptOutputs = (Dictionary<string, object>)all_outputs;

                //Get device cert 
                foreach (string key in scriptOutputs.Keys)
                {
                    Console.WriteLine("Script 1 Key = {0} ", key);

                    if (key == "Cert")
                    {
                        if (scriptOutputs.TryGetValue(key, out object certificateValue))
                        {
                            certificate =
                                sentriXScriptRpcFormatter.ConvertHexStringToByteArray(
                                    (string)certificateValue, false);
                            Console.WriteLine(" Found Device Cert! ");
                        }
                        else
                        {
                            Console.WriteLine(" Device Cert does not exist! ");
                        }
                    }
                }
                if (certificate != null)
                {
                    Console.WriteLine(" #####  Cert  Length: {0}", certificate.Length);
                }

                // Without a "Cert" output the run stops here, before any command has reached the
                // device, so this operation has not yet changed the device.
                if (certificate == null)
                {
                    throw new ViperException(ErrorCodes.AlgoSeq,
                        " Empty data - Expected Certificate from Firmware "
                    );
                }

                // A separate copy is kept in CertData so the read-back step can compare the
                // device's certificate with exactly these bytes.
                _i2CA7Data.CertData = new byte[certificate.Length];
                Array.Copy(certificate, 0, _i2CA7Data.CertData, 0, certificate.Length);

                if (_parms.IsDebug)
                {
                    _obsariaSmartCard.WriteBufferToLogFile(
                        $" **** Dut {_parms.DutId}: Certificate from Guardian: ", certificate);
                }

                //
                // Generate an Ephemeral Key
                //
                if (!_i2CA7Data.RootCaKeyBInitialized && _enableFillRootCaKeyWithRandom)
                {
                    // This block runs only when no Root CA key B was supplied and filling is
                    // enabled. The device's reply then becomes RootCaKeyB, so the key #2 write
                    // below has data to send.
                    Logger.Info(
                        " -------- Generate random Public Key for Root CA Public Key B --------");

                    byte[] tempFuncData = new byte[] {0x80, 0x19, 0x01, 0x00, 0x00};
                    _obsariaSmartCard.BlockWrite(tempFuncData, 200);

                    ScReturn scReturn = _obsariaSmartCard.A70BlockRead(200);

                    Logger.Info(
                        " **** Dut {0}: Status if generation a new key pair - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                        _parms.DutId, scReturn.Tag, scReturn.Length, scReturn.Sw1, scReturn.Sw2);

                    // Both status bytes must match the OK values; otherwise the run stops before
                    // the certificate is written.
                    if (scReturn.Sw1 != (byte)ScStatus.SwOk1 ||
                        scReturn.Sw2 != (byte)ScStatus.SwOk2)
                    {
                        throw new ViperException(ErrorCodes.AlgoSeq,
                            $" Unable to generate Temporary Key Pair - SW1:0x{scReturn.Sw1:X2} - SW2:0x{scReturn.Sw2:X2} ");
                    }

                    if (_parms.IsDebug)
                    {
                        _obsariaSmartCard.WriteBufferToLogFile(
                            $" **** Dut {_parms.DutId}: Ephemeral Key Pair - Length:0x{scReturn.RetData.Length:X} - Data: ",
                            scReturn.RetData);
                    }
                    // A 65-byte reply skips its first byte and copies bytes 1 to 64; a reply of
                    // any other length copies its first 64 bytes. Array.Copy throws
                    // ArgumentException if the reply is too short or RootCaKeyB is shorter than 64
                    // bytes.
                    Array.Copy(scReturn.RetData, scReturn.RetData.Length == 65 ? 1 : 0,
                        _i2CA7Data.RootCaKeyB, 0, 64);
                }

                //
                // Write Certificate 
                //
                Logger.Info(" -------- Write X.509 Certificate  -----------------------------------"
                );

                // Two byte pairs are derived from the certificate length: for a 500-byte
                // certificate, SecondByte and LowByte receive 507 and then 500. The 7 equals the
                // number of header bytes from 0x02 to the end, so certificate.Length + 7 counts
                // those bytes plus the certificate.
                byte[] a50805 = new byte[]
                {
                    0x80, 0x05, 0x01, 0x00, 0x00,
                    _obsariaSmartCard.SecondByte(certificate.Length + 7),
                    _obsariaSmartCard.LowByte(certificate.Length + 7), 0x02, 0x01, 0x00, 0x1B, 0x82,
                    _obsariaSmartCard.SecondByte(certificate.Length),
                    _obsariaSmartCard.LowByte(certificate.Length)
                };

                // The header and the whole certificate are sent together in one BlockWriteMoreData
                // call, with the certificate length given separately.
                _obsariaSmartCard.BlockWriteMoreData(a50805, certificate, certificate.Length, 0x00);
                ScReturn srCh = _obsariaSmartCard.A70BlockRead(200);


                Logger.Info(
                    " **** Dut {0}: Get Ecc Public Key - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                    _parms.DutId, srCh.Tag, srCh.Length, srCh.Sw1, srCh.Sw2);

                // A failed certificate write stops the run before any key is written.
                if (srCh.Sw1 != (byte)ScStatus.SwOk1 || srCh.Sw2 != (byte)ScStatus.SwOk2)
                {
                    throw new ViperException(ErrorCodes.AlgoSeq,
                        $" Failed to Write X.509 Certificate - Status: {srCh.Sw1:X2}-{srCh.Sw2:X2} ");
                }

                //
                // Write Root CA Key #1
                //
                Logger.Info(" -------- Write Root CA Key #1  --------------------------------------");
                if (_parms.IsDebug)
                {
                    _obsariaSmartCard.WriteBufferToLogFile(" **** Root CA Key #1: ",
                        _i2CA7Data.RootCaKeyA);
                }

                // The key header is passed to BlockWrite together with RootCaKeyA, which is sent
                // after it. The headers for key #2 and the admin key each differ from this one in
                // a single byte.
                byte[] x50803 = new byte[]
                {
                    0x80, 0x03, 0x01, 0x00, 0x49,
                    0x01, 0x01, 0x04, 0x02, 0x01, 0x00, 0x04, 0x41, 0x04
                };

                _obsariaSmartCard.BlockWrite(x50803, _i2CA7Data.RootCaKeyA);

                ScReturn sr50803 = _obsariaSmartCard.A70BlockRead(200);

                Logger.Info(
                    " **** Dut {0}: Write Root CA Key #1 - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                    _parms.DutId, sr50803.Tag, sr50803.Length, sr50803.Sw1, sr50803.Sw2);

                if (sr50803.Sw1 != (byte)ScStatus.SwOk1 || sr50803.Sw2 != (byte)ScStatus.SwOk2)
                {
                    throw new ViperException(ErrorCodes.AlgoSeq,
                        $" Failed to Write Root CA Key #1 - Status: {sr50803.Sw1:X2}-{sr50803.Sw2:X2} ");
                }

                //
                // Write Root CA Key #2
                //
                if (_i2CA7Data.RootCaKeyBInitialized || _enableFillRootCaKeyWithRandom)
                {
                    // Key #2 is written whenever a key was supplied, whatever the flag. When none
                    // was supplied but filling is enabled, the generated key from above is
                    // written. With neither, this block is skipped.
                    Logger.Info(
                        " -------- Write Root CA Key #2  --------------------------------------");

                    if (_parms.IsDebug)
                    {
                        _obsariaSmartCard.WriteBufferToLogFile(" **** Root CA Key #2: ",
                            _i2CA7Data.RootCaKeyB);
                    }

                    // Differs from the key #1 header only at index 10, which is 0x01 instead of
                    // 0x00.
                    byte[] x50803A = new byte[]
                    {
                        0x80, 0x03, 0x01, 0x00, 0x49,
                        0x01, 0x01, 0x04, 0x02, 0x01, 0x01, 0x04, 0x41, 0x04
                    };

                    _obsariaSmartCard.BlockWrite(x50803A, _i2CA7Data.RootCaKeyB);

                    ScReturn sr50803A = _obsariaSmartCard.A70BlockRead(200);

                    Logger.Info(
                        " **** Dut {0}: Write Root CA Key #2 - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                        _parms.DutId, sr50803A.Tag, sr50803A.Length, sr50803A.Sw1, sr50803A.Sw2);

                    if (sr50803A.Sw1 != (byte)ScStatus.SwOk1 ||
                        sr50803A.Sw2 != (byte)ScStatus.SwOk2)
                    {
                        throw new ViperException(ErrorCodes.AlgoSeq,
                            $" Failed to Write Root CA Key #2 - Status: {sr50803A.Sw1:X2}-{sr50803A.Sw2:X2} ");
                    }
                }

                //
                // Write Admin Public Key 
                //
                Logger.Info(" -------- Write Admin Public Key  ------------------------------------"
                );
                if (_parms.IsDebug)
                {
                    _obsariaSmartCard.WriteBufferToLogFile(" **** Admin Public Key: ",
                        _i2CA7Data.AdminKey);
                }

                // Differs from the key #1 header only at index 7, which is 0x05 instead of 0x04,
                // and sends AdminKey.
                byte[] x50803B = new byte[]
                {
                    0x80, 0x03, 0x01, 0x00, 0x49,
                    0x01, 0x01, 0x05, 0x02, 0x01, 0x00, 0x04, 0x41, 0x04
                };

                _obsariaSmartCard.BlockWrite(x50803B, _i2CA7Data.AdminKey);

                ScReturn sr50803B = _obsariaSmartCard.A70BlockRead(200);

                Logger.Info(
                    " **** Dut {0}: Write Admin Public Key - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                    _parms.DutId, sr50803B.Tag, sr50803B.Length, sr50803B.Sw1, sr50803B.Sw2);

                // This is the last write; passing it ends the write section, and the read-back
                // checks follow.
                if (sr50803B.Sw1 != (byte)ScStatus.SwOk1 || sr50803B.Sw2 != (byte)ScStatus.SwOk2)
                {
                    throw new ViperException(ErrorCodes.AlgoSeq,
                        $" Failed to Write Admin Public Key - Status: {sr50803B.Sw1:X2}-{sr50803B.Sw2:X2} ");
                }
            } //!Get and Write Cert
                //
                // Read & Verify X.509 Certificate & Root CA
                //
            if (_parms.JobProcess == (int)JobProcessingStates.GetAndWriteCert ||
                _parms.JobProcess == (int)JobProcessingStates.ReadFromDevice)
            {
                // In GetAndWriteCert mode this read-back section checks what was just written; in
                // ReadFromDevice mode it is all that Run does. keyReadFromDevice is reused for
                // both root keys, so each comparison sees only the latest read.
                byte[] keyReadFromDevice = new byte[64];

                Logger.Info(
                    " -------- Read & Verify X.509 Certificate  ---------------------------");
                // Same bytes as the certificate request in ObsariaA70VerifyCertificate; the reply
                // comes through A70BlockReadMoreData.
                byte[] certReadRequest = new byte[]
                {
                    0x80, 0x0A, 0x01, 0x00, 0x00,
                    0x00, 0x03, 0x02, 0x01, 0x00
                };

                _obsariaSmartCard.BlockWrite(certReadRequest, 0);

                ScReturn sr80_0A_00 = _obsariaSmartCard.A70BlockReadMoreData(200);

                Logger.Info(
                    " **** Dut {0}: Read X.509 Certificate - Tag:0x{1:X2}, Length:0x{2:X} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                    _parms.DutId, sr80_0A_00.Tag, sr80_0A_00.ExtLength, sr80_0A_00.Sw1,
                    sr80_0A_00.Sw2);
                Logger.Info(
                    " **** Dut {0}: Extended Length: 0x{1:X} - Data Length: 0x{2:X}",
                    _parms.DutId, sr80_0A_00.ExtLength, sr80_0A_00.RetData.Length);

                // TempCertData is replaced by a new array sized to the reply rather than filled in
                // place.
                _i2CA7Data.TempCertData = new byte[sr80_0A_00.RetData.Length];
                Array.Copy(sr80_0A_00.RetData, 0, _i2CA7Data.TempCertData, 0,
                    sr80_0A_00.RetData.Length);

                // The byte comparison happens only in GetAndWriteCert mode, where CertData was set
                // earlier in this call; in ReadFromDevice mode only the appliance check below
                // applies. On a mismatch both buffers are logged before the throw.
                if (_parms.JobProcess == (int)JobProcessingStates.GetAndWriteCert &&
                    !_i2CA7Data.CertData.SequenceEqual(_i2CA7Data.TempCertData))
                {
                    _obsariaSmartCard.WriteBufferToLogFile(
                        $" **** Dut {_parms.DutId}: Read X509 Certificate - Data: ",
                        _i2CA7Data.TempCertData);

                    _obsariaSmartCard.WriteBufferToLogFile(
                        $" **** Dut {_parms.DutId}: Exp. X509 Certificate - Data: ",
                        _i2CA7Data.CertData);

                    throw new ViperException(ErrorCodes.UploadFailure,
                        " Certificate from device is not a match ");
                }

                Logger.Info(
                    " **** Dut {0}: Read X.509 Certificate - Comparison passed ",
                    _parms.DutId);


                object[] scriptArgs = new object[1];

                AlgoObsariaA7.SentriXScriptRpcFormatter sentriXScriptRpcFormatter =
                    new AlgoObsariaA7.SentriXScriptRpcFormatter();

                Console.WriteLine(" Adding Serial Number from file ");

                // The only argument to "verify" is the certificate read from the device, as a hex
                // string.
                scriptArgs[0] =
                    sentriXScriptRpcFormatter.ConvertByteArrayToHexString(
                        _i2CA7Data.TempCertData);

                Console.WriteLine("TempCertData: {0}", scriptArgs[0]);

                byte[] scriptArgsBytes = sentriXScriptRpcFormatter.FormatScriptCallArgs("verify",
                    scriptArgs);

                // All three flags are false here, unlike the true, false, true of the "program"
                // call; the device context is the same.
                string scriptFlags = sentriXScriptRpcFormatter.FormatScriptCallFlags(false, false,
                    false, _i2CA7Data.ScriptDeviceContext);

                Console.WriteLine("scriptFlags: {0}", scriptFlags);

                byte[] script_resp =
                    _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId, "guardian-script-call",
                        scriptFlags, scriptArgsBytes);

                Dictionary<string, object>
                    script_return_dictionary = sentriXScriptRpcFormatter.FormatScriptResponse(
                        script_resp);

                if (!script_return_dictionary.TryGetValue("kwargs", out object all_outputs))
                {
                    Console.WriteLine(" kwargs does not exist. Error! ");
                }
                else
                {
                    Console.WriteLine(" kwargs exist. ");
                }

                // Process the script return
                byte[] scriptVerify = new byte[1];
                // scriptVerify starts as zero, so a reply without a "Verified" output leaves it at
                // zero and the check below rejects the certificate.
                Dictionary<string, object>
                    scriptOutputs = (Dictionary<string, object>)all_outputs;

                //Process the verify 
                foreach (string key in scriptOutputs.Keys)
                {
                    Console.WriteLine("Script 1 Key = {0} ", key);

                    if (key == "Verified")
                    {
                        if (scriptOutputs.TryGetValue(key, out object verified))
                        {
                            // The value must be a bool, or the cast throws InvalidCastException;
                            // Convert.ToByte turns true into 1 and false into 0.
                            bool verified_status = (bool)verified;
                            Console.WriteLine(" Verified:{0} ", verified_status);
                            scriptVerify[0] = Convert.ToByte(verified_status);
                        }
                        else
                        {
                            Console.WriteLine(" Verified does not exist! ");
                        }
                    }
                }

                Console.WriteLine(" #####  Verify Script Length: {0} - Value: {1} ",
                    scriptVerify.Length, scriptVerify[0]);

                if (scriptVerify[0] == 0)
                {
                    throw new ViperException(ErrorCodes.UploadFailure,
                        " Certificate from device was failed by the Secure Appliance.");
                }

                Logger.Info(
                    " **** Dut {0}: Read X.509 Certificate - Comparison by the Secure Appliance passed ",
                    _parms.DutId);


                // Read Root CA Key #1
                //
                Logger.Info(
                    " -------- Read & Verify: Root CA Key #1 ------------------------------");

                // Read request for Root CA key #1; the key #2 request differs only in its last
                // byte.
                byte[] x50608R = new byte[]
                {
                    0x80, 0x08, 0x01, 0x00, 0x06,
                    0x01, 0x01, 0x04, 0x02, 0x01, 0x00
                };

                _obsariaSmartCard.BlockWrite(x50608R);
                ScReturn sr50608R = _obsariaSmartCard.A70BlockRead(200);

                if (_parms.IsDebug)
                {
                    _obsariaSmartCard.WriteBufferToLogFile(
                        $" **** Dut {_parms.DutId}: Read Root CA Key #1 - Data: ",
                        sr50608R.RetData);
                }

                // The first byte of the reply is skipped and the next 64 are compared, so the
                // reply needs at least 65 bytes or Array.Copy throws ArgumentException.
                Array.Copy(sr50608R.RetData, 1, keyReadFromDevice, 0, 64);
                // SequenceEqual needs equal length as well as equal content, so RootCaKeyA must be
                // exactly 64 bytes for this check to pass.
                if (!_i2CA7Data.RootCaKeyA.SequenceEqual(keyReadFromDevice))
                {
                    _obsariaSmartCard.WriteBufferToLogFile(
                        $" **** Dut {_parms.DutId}: Form Root CA Key #1 - Data: ",
                        keyReadFromDevice);

                    _obsariaSmartCard.WriteBufferToLogFile(
                        $" **** Dut {_parms.DutId}: Exp. Root CA Key #2 - Data: ",
                        _i2CA7Data.RootCaKeyA);

                    throw new ViperException(ErrorCodes.UploadFailure,
                        " Root CA Key #1 is not a match to the data from the Secure Appliance. "
                    );
                }

                Logger.Info(" **** Dut {0}: Root CA Key #1 - Comparison passed ",
                    _parms.DutId);

                //
                // Read Root CA Key #2
                //
                if (_i2CA7Data.RootCaKeyBInitialized ||
                    (_parms.JobProcess == (int)JobProcessingStates.GetAndWriteCert &&
                     _enableFillRootCaKeyWithRandom))
                {
                    // In ReadFromDevice mode key #2 is checked only if a key was supplied. The
                    // device-generated key is fetched only in GetAndWriteCert mode, so otherwise
                    // RootCaKeyB would hold nothing from this run.
                    Logger.Info(
                        " -------- Read & Verify: Root CA Key #2 ------------------------------"
                    );

                    byte[] x50608RB = new byte[]
                    {
                        0x80, 0x08, 0x01, 0x00, 0x06,
                        0x01, 0x01, 0x04, 0x02, 0x01, 0x01
                    };

                    _obsariaSmartCard.BlockWrite(x50608RB);
                    ScReturn sr50608RB = _obsariaSmartCard.A70BlockRead(200);

                    Logger.Info(
                        " **** Dut {0}: Read Root CA Key #2 - Tag:0x{1:X2}, Length:0x{2:X} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                        _parms.DutId, sr50608RB.Tag, sr50608RB.Length, sr50608RB.Sw1,
                        sr50608RB.Sw2);

                    // Same layout as key #1: the first byte is skipped, 64 bytes are compared, and
                    // RootCaKeyB must be exactly 64 bytes to match.
                    Array.Copy(sr50608RB.RetData, 1, keyReadFromDevice, 0, 64);
                    if (!_i2CA7Data.RootCaKeyB.SequenceEqual(keyReadFromDevice))
                    {
                        _obsariaSmartCard.WriteBufferToLogFile(
                            $" **** Dut {_parms.DutId}: Read Root CA Key #2 - Data: ",
                            keyReadFromDevice);

                        _obsariaSmartCard.WriteBufferToLogFile(
                            $" **** Dut {_parms.DutId}: Exp. Root CA Key #2 - Data: ",
                            _i2CA7Data.RootCaKeyB);

                        throw new ViperException(ErrorCodes.UploadFailure,
                            " Root CA Key #2 is not a match. "
                        );
                    }

                    Logger.Info(" **** Dut {0}: Root CA Key #2 - Comparison passed ",
                        _parms.DutId);
                }

                Logger.Info(
                    " ---------------------------------------------------------------------");
            } //!Read and Verify

        }

        #endregion
        #region Implimentation for IDriver

        /// <summary>
        /// The IDriver members return fixed values and touch no device: Validate and Test return
        /// false, Put and Get return null, and PutData and GetData return an empty array.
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
            return new byte[]
            {
            };
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[]
            {
            };
        }

        /// <summary>
        /// Always true, so this operation always reports that it runs serially.
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }
        #endregion
    }
}
