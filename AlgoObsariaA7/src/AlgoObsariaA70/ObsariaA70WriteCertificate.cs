/*
 * During the secure program-and-verify job process, builds a 20-byte certificate serial from the
 * chip-data provider or from UniqueId, and sends it with the device public key as hex arguments to
 * the security appliance's 'program' script through the guardian-script-call callback. It then
 * stores any script context the appliance returns and pulls Certificate0 and Certificate1 from the
 * response kwargs. Each certificate is written to the A70 with a block write, and a 90 00 status
 * is required after each one. Certificate 0 is mandatory and certificate 1 is optional. Any other
 * job process only logs.
 */
using AlgoFoundation;
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using AlgoObsariaA7;
using ViperExceptions;

namespace AlgoObsariaA70
{
    /// <summary>
    /// Only Run does work here. The other IRun members return fixed values: always enabled, not
    /// optional, modifies the device, runs serially.
    /// </summary>
    public class ObsariaA70WriteCertificate : IRun
    {
        /// <summary>
        /// Per-DUT settings. DutId, JobProcess and IsDebug are what this step reads.
        /// </summary>
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Shared data object. It is read for DevicePublicKey, UniqueId and the chip-data callback,
        /// and written with ScriptDeviceContext, Cert0Data and Cert1Data.
        /// </summary>
        private ObsariaA70Data _i2CA7Data;
        /// <summary>
        /// Supplies the APDU block write and read calls plus the debug buffer logging used for both
        /// certificate writes.
        /// </summary>
        private ObsariaA70SmartCard _obsariaSmartCard;
        private bool _enableFillRootCaKeyBWithRandom;

        public ObsariaA70WriteCertificate(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard, bool enableFillRootCaKeyBWithRandom)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            // The Enabled setter discards the value, so this assignment changes nothing and the
            // getter still returns true.
            Enabled = true;
            _enableFillRootCaKeyBWithRandom = enableFillRootCaKeyBWithRandom;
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
            get { return "OBSARIA A70 - Get and Write Certificates"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public void Run()
        {
            Logger.Info(" **** Dut {0}: Get and Write Certificates: JobProcess {1}", _parms.DutId, _parms.JobProcess);
            // Every step below is gated on this job process. For any other value Run only logs the
            // first line and returns.
            if (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify))
            {
                Logger.Info(" -------- Get Certificates from Secure Appliance ----------------");
                if (_parms.IsDebug) { Console.WriteLine(" Call 'program' Script with DevicePublicKey -  Length: {0}", _i2CA7Data.DevicePublicKey.Length); } // for debug

                if (_parms.IsDebug) { _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Get Public Key - Data: ", _parms.DutId), _i2CA7Data.DevicePublicKey); }

                // Call the 'program' script with device public key and any other required params (serial number)
                var progArguments = new Object[2];
                var argFormatter = new SentriXScriptRpcFormatter();

                /* ############  READ Certificate Serial Number from file Data ############## */
                if (_parms.IsDebug) 
                    Console.WriteLine(" Check for Serial Number from file ");

                /* Look for a certficate serial number in the assembled data from the A70 Data Driver. However,
                 * if the callback for that info returns null, then there was no sernum data in the file 
                 * oroperator input. In that case, fall back to the UniqueID that was tossed to us from the 
                 * shell. 
                 */
                byte[] certSerialNumber = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId, "get-certificate-serial-number", (string) null, (byte[]) null);
                // Fallback path: UniqueId must be 1 to 20 bytes, otherwise the step fails before
                // anything is sent to the appliance.
                if (certSerialNumber == null)
                {
                    if (_i2CA7Data.UniqueId == null || _i2CA7Data.UniqueId.Length == 0)
                        throw new ViperException(ErrorCodes.FailParameterValidation, " No Cert serial number found (file or UniqueId) "); //failure: no serial number found
                    if (_parms.IsDebug)
                        Console.WriteLine(String.Format("UniqueId length: {0}", _i2CA7Data.UniqueId.Length));
                    if (_i2CA7Data.UniqueId.Length > 20)
                        throw new ViperException(ErrorCodes.FailParameterValidation, $" UniqueId too long for cert serial: {_i2CA7Data.UniqueId.Length} (max 20 bytes) ");

                    if (_parms.IsDebug)
                        Console.WriteLine(" Using Unique ID as Certificate Serial Number");

                    // Left-aligns UniqueId in a zeroed 20-byte buffer. For example, an 8-byte
                    // UniqueId fills bytes 0 to 7 and leaves 12 trailing zeros.
                    certSerialNumber = new byte[20];
                    Array.Copy(_i2CA7Data.UniqueId, 0, certSerialNumber, 0, _i2CA7Data.UniqueId.Length);

                    // This hex text is only used for the debug log, not for the script arguments.
                    string uniqueid = BitConverter.ToString(_i2CA7Data.UniqueId).Replace("-", "");
                    if (_parms.IsDebug)
                        Logger.Info("UniqueID: " + uniqueid);
                }

                // Applies to a serial from the provider. Anything up to 20 bytes is right-padded
                // with zeros, so 16 bytes gets 4 zero bytes at the end. The UniqueId path already
                // produced exactly 20 bytes and skips this block.
                if (certSerialNumber.Length != 20)
                {
                    if (certSerialNumber.Length > 20)
                        throw new ViperException(ErrorCodes.FailParameterValidation, $" Serial number from file is too long: {certSerialNumber.Length} (max 20 bytes) ");

                    // else handle serial number of less than 20 bytes by right padding
                    byte[] data = new byte[20];
                    Array.Copy(certSerialNumber, data, certSerialNumber.Length);
                    certSerialNumber = data;
                }
                // Argument order is fixed for the 'program' script call: index 0 is the padded
                // serial and index 1 is the device public key, both as hex strings.
                progArguments[0] = argFormatter.ConvertByteArrayToHexString(certSerialNumber);
                if (_parms.IsDebug) 
                    Console.WriteLine("Certificate Serial Number: {0}", progArguments[0]);
                /* ########################### END SERIAL NUMBER STUFF ##################### */


                progArguments[1] = argFormatter.ConvertByteArrayToHexString(_i2CA7Data.DevicePublicKey);  // Dev pub key
                if (_parms.IsDebug) Console.WriteLine("DevicePublicKey: {0}", progArguments[1]);
                // Packs the script name and both hex arguments into the request passed as the last
                // argument of the guardian-script-call callback.
                var scriptArgs = argFormatter.FormatScriptCallArgs("program", progArguments);

                var useCtx = false; // use true to force establish a script context
                // A ScriptDeviceContext of 0xFFFF means no appliance context is held yet, so this
                // call forces one. Once a context is stored, later runs on the same data pass it
                // instead.
                if (_i2CA7Data.ScriptDeviceContext == 0xFFFF)
                    useCtx = true;

                // verifyCtx is always requested and continueCtx never. Only forceEstContext
                // varies, following useCtx.
                var scriptFlags = argFormatter.FormatScriptCallFlags(useCtx, false, true, _i2CA7Data.ScriptDeviceContext); // (forceEstContext, continueCtx, verifyCtx, ctx)
                if (_parms.IsDebug) Console.WriteLine("scriptFlags: {0}", scriptFlags);
                // The chip-data callback serves as the link to the security appliance. The flags
                // and args go out, and the raw bytes that come back are parsed by
                // FormatScriptResponse into a keyed dictionary.
                var responseBytes = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId, "guardian-script-call", scriptFlags, scriptArgs);
                var responseArgs = argFormatter.FormatScriptResponse(responseBytes);

                if (useCtx)
                {
                    object scriptContext;
                    // A forced context must come back in the response. It is stored on the shared
                    // data so the next call reuses it. The unboxing cast requires the value to be
                    // boxed as a UInt32.
                    if (!responseArgs.TryGetValue("context", out scriptContext))
                    {
                        throw new ViperException(ErrorCodes.FailParameterValidation, " No context returned from Security Appliance ");//No context returned from Security Appliance
                    }
                    _i2CA7Data.ScriptDeviceContext = (UInt32) scriptContext;
                }

                object kwargs;
                // kwargs carries the script's named results. Without it no certificate can be
                // read, so the step fails before any chip write.
                if (!responseArgs.TryGetValue("kwargs", out kwargs))
                { //Invalid response from Security Appliance
                    throw new ViperException(ErrorCodes.FailParameterValidation, " Invalid response from Security Appliance "); 
                }
                if (_parms.IsDebug) Console.WriteLine(" kwargs found. ");

                byte[] Cert0 = null;
                byte[] Cert1 = null;
                // Only the Certificate0 and Certificate1 keys are used; any other key is ignored.
                // Each value is a hex string decoded into raw certificate bytes.
                var responsekwargs = (Dictionary<string, object>) kwargs;
                foreach (var key in responsekwargs.Keys)
                {
                    if (_parms.IsDebug) Console.WriteLine("Script 1 Key = {0} ", key);

                    object response;
                    switch (key)
                    {
                        case "Certificate0":
                            if (responsekwargs.TryGetValue(key, out response))
                            {
                                Cert0 = argFormatter.ConvertHexStringToByteArray((string) response, false);
                                if (_parms.IsDebug) Console.WriteLine(" Found Device Certificate 0 ");
                            }
                            else
                            {//Device Certificate 0 NOT FOUND!
                                throw new ViperException(ErrorCodes.FailParameterValidation, " Device Certificate 0 NOT FOUND! "); 
                            }
                            break;
                        case "Certificate1":
                            if (responsekwargs.TryGetValue(key, out response))
                            {
                                Cert1 = argFormatter.ConvertHexStringToByteArray((string) response, false);
                                if (_parms.IsDebug) Console.WriteLine(" Found Device Certificate 1 ");
                            }
                            else
                            {// Device Certificate 1 NOT FOUND!
                                throw new ViperException(ErrorCodes.FailParameterValidation, " Device Certificate 1 NOT FOUND! "); 
                            }
                            break;
                        default:
                            // Ignore any others
                            break;
                    }
                }

                // Certificate 0 is required. Certificate 1 is checked only after certificate 0 has
                // been written to the chip.
                if (Cert0 == null)
                {//Empty data - Expected Certificate 0 from Firmware 
                    throw new ViperException(ErrorCodes.FailParameterValidation, " Empty data - Expected Certificate 0 from Firmware "); 
                }

                if (_parms.IsDebug) Console.WriteLine(" ##### Certificate 0 Length: {0}", Cert0.Length);
                // A separate copy is kept on the shared data. The local Cert0 array is what gets
                // sent below.
                _i2CA7Data.Cert0Data = new byte[Cert0.Length];
                Array.Copy(Cert0, 0, _i2CA7Data.Cert0Data, 0, Cert0.Length);
                if (_parms.IsDebug) _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Certificate 0 from Guardian: ", _parms.DutId), Cert0);

                /* ##################################################################################### */
                /*             Write X.509 Certificate 0                                                 */
                /* ##################################################################################### */
                Logger.Info(" -------- Write Certificate 0 -----------------------------------");

                // Header 80 05 01 00, then 00 and a two-byte length (ISO 7816 extended-length
                // form). That length counts the 7 bytes from 0x02 through the inner length, plus
                // the certificate. 0x82 is the BER marker for a two-byte length. Example: a
                // 500-byte certificate gives an outer length of 507 and an inner length of 500.
                byte[] writeCertificateCmd = {(byte) 0x80, (byte) 0x05, (byte) 0x01, (byte)0x00, (byte) 0x00,
                                        _obsariaSmartCard.SecondByte(Cert0.Length + 7), _obsariaSmartCard.LowByte(Cert0.Length + 7), // Length
                                        (byte) 0x02, // X.509 certificate
                                        (byte) 0x01, // Key Index - Certificate 0
                                        (byte) 0x00, // Certificate Type 0
                                        (byte) 0x1B,
                                        (byte) 0x82, _obsariaSmartCard.SecondByte(Cert0.Length), _obsariaSmartCard.LowByte(Cert0.Length)}; // Length

                // Sends the header followed by the whole certificate as trailing data, with its
                // length given explicitly.
                _obsariaSmartCard.BlockWriteMoreData(writeCertificateCmd, Cert0, Cert0.Length, (UInt32) 0x0);

                // SW1 SW2 of 90 00 is the ISO 7816 success status. Any other status throws before
                // certificate 1 is attempted.
                ScReturn statusWriteCertificate = _obsariaSmartCard.A70BlockRead(200, false);
                if (_parms.IsDebug) Logger.Info(" **** Dut {0}: Write Certificate 0 - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId, statusWriteCertificate.Tag, statusWriteCertificate.Length, statusWriteCertificate.Sw1, statusWriteCertificate.Sw2);

                if (statusWriteCertificate.Sw1 != 0x90 || statusWriteCertificate.Sw2 != 0x00)
                {
                    throw new ViperException(ErrorCodes.FailParameterValidation, $" Failed to Write X.509 Certificate 0 - Status: {statusWriteCertificate.Sw1:X2}-{statusWriteCertificate.Sw2:X2} "); // Unable to write Certificate
                }
                Logger.Info(" **** Dut {0}: Write Certificate 0 - Succeeded", _parms.DutId);



                // A missing Certificate 1 ends the step normally, leaving only certificate 0 on
                // the chip.
                if (Cert1 == null)
                {
                    Logger.Info(" Certificate 1  was null; No certificate to write."); 
                    return;
                }
                if (_parms.IsDebug) Logger.Info(" Certificate 1  Length: {0}", Cert1.Length);
                // As with certificate 0, a copy goes to the shared data and the local array is
                // what gets written.
                _i2CA7Data.Cert1Data = new byte[Cert1.Length];
                Array.Copy(Cert1, 0, _i2CA7Data.Cert1Data, 0, Cert1.Length);
                if (_parms.IsDebug) _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Certificate 1 from Guardian: ", _parms.DutId), Cert1);


                /* ##################################################################################### */
                /*             Write X.509 Certificate 1                                                 */
                /* ##################################################################################### */
                Logger.Info(" -------- Write X.509 Certificate 1 -----------------------------------");

                // Same layout as the certificate 0 command. The two differ only in the certificate
                // type byte, 0x01 here against 0x00, with lengths derived from Cert1.
                byte[] writeCertificate1Cmd = {(byte) 0x80, (byte) 0x05, (byte) 0x01, (byte)0x00, (byte) 0x00,
                                        _obsariaSmartCard.SecondByte(Cert1.Length + 7), _obsariaSmartCard.LowByte(Cert1.Length + 7), // Length
                                        (byte) 0x02, // X.509 certificate
                                        (byte) 0x01, // Key Index - Certificate 1
                                        (byte) 0x01, // Certificate Type 1
                                        (byte) 0x1B,
                                        (byte) 0x82, _obsariaSmartCard.SecondByte(Cert1.Length), _obsariaSmartCard.LowByte(Cert1.Length)}; // Length

                _obsariaSmartCard.BlockWriteMoreData(writeCertificate1Cmd, Cert1, Cert1.Length, (UInt32) 0x0);

                // A failure here throws after certificate 0 is already stored; nothing undoes that
                // earlier write.
                ScReturn statusWriteCertificate1 = _obsariaSmartCard.A70BlockRead(200, false);
                if (_parms.IsDebug) Logger.Info(" **** Dut {0}: Write Certificate 1 - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId, statusWriteCertificate1.Tag, statusWriteCertificate1.Length, statusWriteCertificate1.Sw1, statusWriteCertificate1.Sw2);

                if (statusWriteCertificate1.Sw1 != 0x90 || statusWriteCertificate1.Sw2 != 0x00)
                {
                    throw new ViperException(ErrorCodes.FailParameterValidation, $" Failed to Write X.509 Certificate 1 - Status: {statusWriteCertificate1.Sw1:X2}-{statusWriteCertificate1.Sw2:X2} "); // Unable to write Certificate
                }

                Logger.Info(" **** Dut {0}: Write Certificate 1 - Succeeded", _parms.DutId);
            }
        }

        /// <summary>
        /// Returns false without adding anything to errors. Test below behaves the same.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }


        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Put, Get, PutData and GetData ignore their input. The string calls return null and the
        /// byte calls return an empty array.
        /// </summary>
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

        public bool RunSerial
        {
            get { return true; }
        }
    }
}
