/*
 * Writes a certificate and three public keys into the secure element, then reads them back and
 * checks them. It shares state with ObsariaA70ChangeState through ObsariaA7Data. With JobProcess
 * 2, Run sends DevicePublicKey to the "certificate-create" script and keeps the result in
 * CertData. It may fill RootCaKeyB from a key pair generated on the device, then writes the
 * certificate, RootCaKeyA, RootCaKeyB when it is set, and AdminKey, throwing on any status other
 * than 0x90/0x00. With JobProcess 2 or 3 it then reads the certificate and root keys back,
 * compares them with the stored copies and passes the certificate to the "certificate-verify"
 * script. Other JobProcess values do nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoI2CPhy;
using ViperExceptions;

namespace AlgoObsariaA7
{
    public class ObsariaA70WriteCertificate : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA7Data _i2CA7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;
        /// <summary>
        /// When true and RootCaKeyBInitialized is false, JobProcess 2 generates a key pair on the
        /// device and uses its returned bytes as RootCaKeyB, so a second root key is still written
        /// and later read back.
        /// </summary>
        private bool _enableFillRootCaKeyWithRandom;

        public ObsariaA70WriteCertificate(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA7Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard, bool EnableFillRootCaKeyWithRandom)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            Enabled = true;
            _enableFillRootCaKeyWithRandom = EnableFillRootCaKeyWithRandom;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return true; }
            set
            {
            }
        }

        public string Name
        {
            get { return "OBSARIA A70 - Get and Write Certificate"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Runs on the data that ObsariaA70ChangeState left in the shared ObsariaA7Data. DevicePublicKey
        /// must already hold the 64 key bytes, so that step has to run first for the same DUT.
        /// </summary>
        public void Run()
        {
            Logger.Info(" **** Dut {0}: Get and Write Certificate: {1}", _parms.DutId, _parms.JobProcess);
            if (_parms.JobProcess == 2)
            {
                Logger.Info(" -------- Get X.509 Certificate from Secure Appliance ----------------");
                if (_parms.IsDebug)
                    Console.WriteLine(" Call Script 0 with DevicePublicKey -  Length: {0}", _i2CA7Data.DevicePublicKey.Length);
                if (_parms.IsDebug)
                    _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Get Public Key - Data: ", _parms.DutId),
                        _i2CA7Data.DevicePublicKey);

                const string script0 = "certificate-create";
                // The script receives the DUT id, the script name, the string "0" and the device
                // key. A null result throws DataMismatch before anything is written to the device.
                byte[] certData = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId, script0, "0", _i2CA7Data.DevicePublicKey);
                if (certData != null)
                    Console.WriteLine(" #####  Script 0  Length: {0}", certData.Length);

                if (certData == null)
                    throw new ViperException(ErrorCodes.DataMismatch,
                        " Empty data - Expected Certificate from Firmware ");

                // A separate copy is kept in CertData because the read-back later in this method
                // compares the device certificate against it. certData itself is still used below
                // to build the write command.
                _i2CA7Data.CertData = new byte[certData.Length];
                Array.Copy(certData, 0, _i2CA7Data.CertData, 0, certData.Length);
                if (_parms.IsDebug)
                    _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Certificate from Guardian: ", _parms.DutId), certData);                

                // The device key is generated only when no second root key was supplied and the
                // random fill is enabled. Its status is checked before RootCaKeyB is overwritten.
                if (_i2CA7Data.RootCaKeyBInitialized == false && _enableFillRootCaKeyWithRandom)
                {
                    Logger.Info(" -------- Generate random Public Key for Root CA Public Key B --------");
                    byte[] cmdGenKey = new byte[] {0x80, 0x19, 0x01, 0x00, 0x00};
                    _obsariaSmartCard.BlockWrite(cmdGenKey, 200);
                    ScReturn scGenKey = _obsariaSmartCard.A70BlockRead(200, debug: false);
                    Logger.Info(
                        " **** Dut {0}: Status if generation a new key pair - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                        _parms.DutId, scGenKey.Tag, scGenKey.Length, scGenKey.Sw1, scGenKey.Sw2);
                    if (scGenKey.Sw1 != 0x90 || scGenKey.Sw2 != 0x00)
                        throw new ViperException(ErrorCodes.DataMismatch,
                            String.Format(" Unable to generate Temporary Key Pair - SW1:0x{0:X2} - SW2:0x{1:X2} ",
                                scGenKey.Sw1, scGenKey.Sw2));
                    if (_parms.IsDebug)
                        _obsariaSmartCard.WriteBufferToLogFile(
                            String.Format(" **** Dut {0}: Ephemeral Key Pair - Length:0x{1:X} - Data: ", _parms.DutId,
                                scGenKey.RetData.Length), scGenKey.RetData);

                    // Takes 64 bytes from the reply, starting after the first byte when the reply
                    // is 65 bytes long and at index 0 otherwise. A 65-byte reply yields bytes
                    // 1..64, and a 64-byte reply yields bytes 0..63.
                    Array.Copy(scGenKey.RetData, scGenKey.RetData.Length == 65 ? 1 : 0, _i2CA7Data.RootCaKeyB, 0, 64);
                }

                Logger.Info(" -------- Write X.509 Certificate  -----------------------------------");
                // The length goes in twice, each time split by SecondByte and LowByte. The first
                // value is certData.Length + 7, where 7 matches the count of header bytes after
                // that pair; the second is certData.Length itself. A 500-byte certificate gives
                // 507 and 500.
                byte[] cmdWriteCert = new byte[]
                {
                    0x80, 0x05, 0x01, 0x00, 0x00,
                    _obsariaSmartCard.SecondByte(certData.Length + 7), _obsariaSmartCard.LowByte(certData.Length + 7),
                    0x02, 0x01, 0x00, 0x1B, 0x82, _obsariaSmartCard.SecondByte(certData.Length), _obsariaSmartCard.LowByte(certData.Length)
                };

                // The certificate body is sent after the header through BlockWriteMoreData rather
                // than BlockWrite.
                _obsariaSmartCard.BlockWriteMoreData(cmdWriteCert, certData, certData.Length, 0);
                ScReturn scWriteCert = _obsariaSmartCard.A70BlockRead(200, debug: false);
                Logger.Info(
                    " **** Dut {0}: Get Ecc Public Key - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                    _parms.DutId, scWriteCert.Tag, scWriteCert.Length, scWriteCert.Sw1, scWriteCert.Sw2);
                // Every write below follows the same pattern: any status pair other than 0x90/0x00
                // throws DataMismatch, so a failure stops the sequence before the remaining keys
                // are written.
                if (scWriteCert.Sw1 != 0x90 || scWriteCert.Sw2 != 0x00)
                    throw new ViperException(ErrorCodes.DataMismatch,
                        String.Format(" Failed to Write X.509 Certificate - Status: {0:X2}-{1:X2} ", scWriteCert.Sw1,
                            scWriteCert.Sw2));

                Logger.Info(" -------- Write Root CA Key #1  --------------------------------------");
                if (_parms.IsDebug)
                    _obsariaSmartCard.WriteBufferToLogFile(" **** Root CA Key #1: ", _i2CA7Data.RootCaKeyA);
                
                // 0x49 is 73, which matches the nine header bytes after it plus a 64-byte key, so
                // RootCaKeyA is expected to be 64 bytes. The key #2 and admin commands each differ
                // from this one in a single header byte.
                byte[] cmdWritePublicKeyA = new byte[]
                {
                    0x80, 0x03, 0x01, 0x00, 0x49,
                    0x01, 0x01, 0x04, 0x02, 0x01, 0x00, 0x04, 0x41, 0x04
                };
                _obsariaSmartCard.BlockWrite(cmdWritePublicKeyA, _i2CA7Data.RootCaKeyA, 0);
                ScReturn scWriteCaKeyA = _obsariaSmartCard.A70BlockRead(200, debug: false);
                Logger.Info(
                    " **** Dut {0}: Write Root CA Key #1 - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                    _parms.DutId, scWriteCaKeyA.Tag, scWriteCaKeyA.Length, scWriteCaKeyA.Sw1, scWriteCaKeyA.Sw2);
                if (scWriteCaKeyA.Sw1 != 0x90 || scWriteCaKeyA.Sw2 != 0x00)
                    throw new ViperException(ErrorCodes.DataMismatch,
                        String.Format(" Failed to Write Root CA Key #1 - Status: {0:X2}-{1:X2} ", scWriteCaKeyA.Sw1,
                            scWriteCaKeyA.Sw2));

                // Key #2 is written when it was supplied (RootCaKeyBInitialized) or was just
                // filled from the device-generated key pair. With neither, that write is skipped.
                if (_i2CA7Data.RootCaKeyBInitialized || _enableFillRootCaKeyWithRandom)
                {
                    Logger.Info(" -------- Write Root CA Key #2  --------------------------------------");
                    if (_parms.IsDebug)
                        _obsariaSmartCard.WriteBufferToLogFile(" **** Root CA Key #2: ", _i2CA7Data.RootCaKeyB);
                    
                    byte[] cmdWritePublicKeyB = new byte[]
                    {
                        0x80, 0x03, 0x01, 0x00, 0x49,
                        0x01, 0x01, 0x04, 0x02, 0x01, 0x01, 0x04, 0x41, 0x04
                    };
                    _obsariaSmartCard.BlockWrite(cmdWritePublicKeyB, _i2CA7Data.RootCaKeyB, 0);
                    ScReturn scWriteCaKeyB = _obsariaSmartCard.A70BlockRead(200, debug: false);
                    Logger.Info(
                        " **** Dut {0}: Write Root CA Key #2 - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                        _parms.DutId, scWriteCaKeyB.Tag, scWriteCaKeyB.Length, scWriteCaKeyB.Sw1, scWriteCaKeyB.Sw2);
                    if (scWriteCaKeyB.Sw1 != 0x90 || scWriteCaKeyB.Sw2 != 0x00)
                        throw new ViperException(ErrorCodes.DataMismatch,
                            String.Format(" Failed to Write Root CA Key #2 - Status: {0:X2}-{1:X2} ", scWriteCaKeyB.Sw1,
                                scWriteCaKeyB.Sw2));
                }

                Logger.Info(" -------- Write Admin Public Key  ------------------------------------");
                if (_parms.IsDebug)
                    _obsariaSmartCard.WriteBufferToLogFile(" **** Admin Public Key: ", _i2CA7Data.AdminKey);
                
                byte[] cmdWriteAdminPublicKey = new byte[]
                {
                    0x80, 0x03, 0x01, 0x00, 0x49,
                    0x01, 0x01, 0x05, 0x02, 0x01, 0x00, 0x04, 0x41, 0x04
                };
                // AdminKey is written on every JobProcess 2 run, with no flag controlling it.
                _obsariaSmartCard.BlockWrite(cmdWriteAdminPublicKey, _i2CA7Data.AdminKey, 0);
                ScReturn scWriteAdminKey = _obsariaSmartCard.A70BlockRead(200, debug: false);
                Logger.Info(
                    " **** Dut {0}: Write Admin Public Key - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                    _parms.DutId, scWriteAdminKey.Tag, scWriteAdminKey.Length, scWriteAdminKey.Sw1,
                    scWriteAdminKey.Sw2);
                if (scWriteAdminKey.Sw1 != 0x90 || scWriteAdminKey.Sw2 != 0x00)
                    throw new ViperException(ErrorCodes.DataMismatch,
                        String.Format(" Failed to Write Admin Public Key - Status: {0:X2}-{1:X2} ", scWriteAdminKey.Sw1,
                            scWriteAdminKey.Sw2));
            }

            // The read-back runs for both processes, so JobProcess 3 checks what is already on the
            // device without writing anything first.
            if (_parms.JobProcess == 2 || _parms.JobProcess == 3)
            {
                // Read back certificate from device and verify against Guardian + Secure Appliance
                byte[] rootCaKeyAtmp = new byte[64];
                Logger.Info(" -------- Read & Verify X.509 Certificate  ---------------------------");
                byte[] cmdRdCert = new byte[]
                {
                    0x80, 0x0A, 0x01, 0x00, 0x00, 0x00, 0x03, 0x02, 0x01, 0x00
                };
                _obsariaSmartCard.BlockWrite(cmdRdCert, 0);

                // The certificate is read with A70BlockReadMoreData, whose reply reports
                // ExtLength. RetData is copied into TempCertData, which is what the comparison and
                // the verify script use.
                ScReturn scReadCert = _obsariaSmartCard.A70BlockReadMoreData(200);
                Logger.Info(
                    " **** Dut {0}: Read X.509 Certificate - Tag:0x{1:X2}, Length:0x{2:X} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                    _parms.DutId, scReadCert.Tag, scReadCert.ExtLength, scReadCert.Sw1, scReadCert.Sw2);
                Logger.Info(" **** Dut {0}: Extended Length: 0x{1:X} - Data Length: 0x{2:X}", _parms.DutId,
                    scReadCert.ExtLength, scReadCert.RetData.Length);
                _i2CA7Data.TempCertData = new byte[scReadCert.RetData.Length];
                Array.Copy(scReadCert.RetData, 0, _i2CA7Data.TempCertData, 0, scReadCert.RetData.Length);

                // The byte comparison with CertData happens only in JobProcess 2, where CertData
                // was just filled from the create script. In JobProcess 3 the device certificate
                // goes straight to the verify script. On a mismatch both buffers are logged before
                // OutOfRange is thrown.
                if (_parms.JobProcess == 2 && !_i2CA7Data.CertData.SequenceEqual(_i2CA7Data.TempCertData))
                {
                    _obsariaSmartCard.WriteBufferToLogFile(
                        String.Format(" **** Dut {0}: Read X509 Certificate - Data: ", _parms.DutId),
                        _i2CA7Data.TempCertData);
                    _obsariaSmartCard.WriteBufferToLogFile(
                        String.Format(" **** Dut {0}: Exp. X509 Certificate - Data: ", _parms.DutId),
                        _i2CA7Data.CertData);
                    throw new ViperException(ErrorCodes.OutOfRange, " Certificate from device is not a match ");
                }

                Logger.Info(" **** Dut {0}: Read X.509 Certificate - Comparison passed ", _parms.DutId);

                const string script1 = "certificate-verify";
                Console.WriteLine(" Call Script 1 with DevicePublicKey -  Length: {0}", _i2CA7Data.TempCertData.Length);
                // The verify script gets the certificate read from the device. A first reply byte
                // of 0 fails the run with OutOfRange; any other value passes.
                byte[] comparisonRetValue = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId, script1, "1", _i2CA7Data.TempCertData);
                Console.WriteLine(" #####  Script 1  Length: {0} - Value: {1} ", comparisonRetValue.Length, comparisonRetValue[0]);
                if (comparisonRetValue[0] == 0)
                    throw new ViperException(ErrorCodes.OutOfRange, " Certificate from device was failed by the Secure Appliance.");
                
                Logger.Info(" **** Dut {0}: Read X.509 Certificate - Comparison by the Secure Appliance passed ", _parms.DutId);

                // Read back root CA key  and verify
                Logger.Info(" -------- Read & Verify: Root CA Key #1 ------------------------------");
                byte[] cmdRdRootCaKeyA = new byte[]
                {
                    0x80, 0x08, 0x01, 0x00, 0x06, 0x01, 0x01, 0x04, 0x02, 0x01, 0x00
                };
                _obsariaSmartCard.BlockWrite(cmdRdRootCaKeyA, 0);
                ScReturn scRdRootCaKeyA = _obsariaSmartCard.A70BlockRead(200, debug: false);
                if (_parms.IsDebug)
                    _obsariaSmartCard.WriteBufferToLogFile(
                        String.Format(" **** Dut {0}: Read Root CA Key #1 - Data: ", _parms.DutId), scRdRootCaKeyA.RetData);
                // Skips the first reply byte and copies the next 64 into rootCaKeyAtmp, which is
                // then compared byte for byte with RootCaKeyA.
                Array.Copy(scRdRootCaKeyA.RetData, 1, rootCaKeyAtmp, 0, 64);

                if (!_i2CA7Data.RootCaKeyA.SequenceEqual(rootCaKeyAtmp))
                {
                    _obsariaSmartCard.WriteBufferToLogFile(
                        String.Format(" **** Dut {0}: Form Root CA Key #1 - Data: ", _parms.DutId), rootCaKeyAtmp);
                    _obsariaSmartCard.WriteBufferToLogFile(
                        String.Format(" **** Dut {0}: Exp. Root CA Key #2 - Data: ", _parms.DutId), _i2CA7Data.RootCaKeyA);
                    throw new ViperException(ErrorCodes.OutOfRange,
                        " Root CA Key #1 is not a match to the data from the Secure Appliance. ");
                }

                Logger.Info(" **** Dut {0}: Root CA Key #1 - Comparison passed ", _parms.DutId);

                // Mirrors the write condition. In JobProcess 2, key #2 is checked when it was
                // supplied or random-filled; in JobProcess 3, only when RootCaKeyBInitialized is
                // set, since no random fill happens there.
                if (_i2CA7Data.RootCaKeyBInitialized || (_parms.JobProcess == 2 && _enableFillRootCaKeyWithRandom))
                {
                    Logger.Info(" -------- Read & Verify: Root CA Key #2 ------------------------------");
                    byte[] cmdRdRootCaKeyB = new byte[]
                    {
                        0x80, 0x08, 0x01, 0x00, 0x06, 0x01, 0x01, 0x04, 0x02, 0x01, 0x01
                    };

                    _obsariaSmartCard.BlockWrite(cmdRdRootCaKeyB, 0);
                    ScReturn scRdRootCaKeyB = _obsariaSmartCard.A70BlockRead(200, debug: false);
                    Logger.Info(
                        " **** Dut {0}: Read Root CA Key #2 - Tag:0x{1:X2}, Length:0x{2:X} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                        _parms.DutId, scRdRootCaKeyB.Tag, scRdRootCaKeyB.Length, scRdRootCaKeyB.Sw1, scRdRootCaKeyB.Sw2);
                    // Reuses rootCaKeyAtmp for key #2. Its key #1 contents were already compared
                    // and are no longer needed.
                    Array.Copy(scRdRootCaKeyB.RetData, 1, rootCaKeyAtmp, 0, 64);

                    if (!_i2CA7Data.RootCaKeyB.SequenceEqual(rootCaKeyAtmp))
                    {
                        _obsariaSmartCard.WriteBufferToLogFile(
                            String.Format(" **** Dut {0}: Read Root CA Key #2 - Data: ", _parms.DutId), rootCaKeyAtmp);
                        _obsariaSmartCard.WriteBufferToLogFile(
                            String.Format(" **** Dut {0}: Exp. Root CA Key #2 - Data: ", _parms.DutId),
                            _i2CA7Data.RootCaKeyB);
                        throw new ViperException(ErrorCodes.OutOfRange, " Root CA Key #2 is not a match. ");
                    }

                    Logger.Info(" **** Dut {0}: Root CA Key #2 - Comparison passed ", _parms.DutId);
                }

                Logger.Info(" ---------------------------------------------------------------------");
            }
        }

        /// <summary>
        /// Validate and Test return false without examining errors. The Put, Get, PutData and
        /// GetData members return null or an empty array without touching the device.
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

        public bool RunSerial
        {
            get { return true; }
        }
    }
}
