/*
 * Provisions TLS key pairs and a wrapping key on a device as a single IRun step. Run acts only
 * when the job process is SecureProgramAndVerify. It then handles TLS key pair 0, then TLS key
 * pair 1, then the wrapping key, each time passing command bytes to BlockWrite and taking the
 * reply from A70BlockRead(200). For key pair 0 and the wrapping key, a flag in ObsariaA70Data
 * chooses between reading the device's value into that shared object and writing a value taken
 * from it; key pair 1 is only ever written. A bad reply or a bad key length throws ViperException
 * and skips all later steps.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoObsariaA7;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoI2CPhy;

namespace AlgoObsariaA70
{
    /// <summary>
    /// Keeps no state of its own beyond the references given to the constructor; every result of
    /// Run lands in the shared ObsariaA70Data or in a thrown ViperException.
    /// </summary>
    public class ObsariaA70WriteTlsAndWrappingKeys : IRun
    {
        /// <summary>
        /// One logger for the class, shared by every instance.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// All fields are set in the constructor and only read afterwards. `_obsariaA70Commands` is
        /// never assigned in this class.
        /// </summary>
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70Data _i2CA7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;
        private ObsariaA70ApduCommands _obsariaA70Commands;

        /// <summary>
        /// ObsariaA70WriteTlsAndWrappingKeys constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parameters"></param>
        public ObsariaA70WriteTlsAndWrappingKeys(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
        {
            // Save 
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            // References are stored as given rather than copied, so Run reads and updates the
            // caller's ObsariaA70Data and drives the caller's smart card object.
            _obsariaSmartCard = obsariaSmartCard;
            // Set Enabled
            Enabled = true;
        }

        /// <summary>
        /// Is this test optional
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Is this test enabled
        /// </summary>
        public bool Enabled { get { return true; } set { } }

        /// <summary>
        /// Test name accessor
        /// </summary>
        public string Name
        {
            get { return "OBSARIA A70 - Get and Write TLS and Wrapping Keys"; }
        }

        /// <summary>
        /// True because every non-read branch of Run writes key material to the device.
        /// </summary>
        public bool ModifiesDevice { get { return true; } }

        /// <summary>
        /// ObsariaA70WriteTlsAndWrappingKeys Writes TLS and Wrapping Keys
        /// </summary>
        public void Run()
        {
            // Logged on every call, including calls where the job process check below fails and
            // nothing else happens.
            Logger.Info(" **** Dut {0}: Get and Write TLS and Wrapping Keys: JobProcess {1}",
                _parms.DutId, _parms.JobProcess);

            // Compares JobProcess with the integer value of the enum member; for any other process
            // Run returns without sending a command.
            if (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify))
            {
                // Reused as the required length for each key: 0x40 (64) for public keys, 0x20 (32)
                // for private keys and 0x10 (16) for the wrapping key.
                int expectedLength = 0;

                // TLS Key pairs 
                if (_i2CA7Data.UseFactoryTls0)
                {
                    //**************************************************************
                    // Get and Save Device's TLS Public Key 0 if UseFactoryTls0 is True

                    Logger.Info(
                        " -------------------------------Read TLS Public Key 0---------------------------------------------");

                    // Read path, taken when UseFactoryTls0 is true. Byte 4 is 6, which counts the
                    // six bytes that follow it in this array. Only the public key is read here; no
                    // private key command is sent on this path.
                    byte[] readPublicKey0Cmd = new byte[]
                    {
                        0x80, 0x08, 0x01, 0x00, 0x06, 0x01, 0x01,
                        0x01, 0x02,
                        0x01, 0x00
                    };
                    _obsariaSmartCard.BlockWrite(readPublicKey0Cmd);
                    // The reply's status words are logged below but not tested; only RetData
                    // decides success.
                    ScReturn sc1 = _obsariaSmartCard.A70BlockRead(200);

                    if (_parms.IsDebug)
                        Logger.Info(" **** Dut {0}: Read TLS Public Key 0 - SW1:0x{1:X2} - SW2:0x{2:X2}",
                            _parms.DutId, sc1.Sw1, sc1.Sw2);

                    // Accepts only the 65-byte uncompressed elliptic-curve point form that starts
                    // with 0x04. RetData[0] is evaluated before the length check, so an empty
                    // RetData throws IndexOutOfRangeException rather than the ViperException
                    // below.
                    if (sc1.RetData[0] == 0x04 && sc1.RetData.Length == 65)
                    {
                        // Copies bytes 1 to 64 (64 bytes) into DevicePublicKey, dropping the 0x04
                        // prefix. Nothing is allocated here, unlike the write path, so
                        // DevicePublicKey must already exist with at least 64 bytes or Array.Copy
                        // throws.
                        Array.Copy(sc1.RetData, 1, _i2CA7Data.DevicePublicKey, 0, sc1.RetData.Length - 1);
                        // TlsPublicKey0 must also already hold at least 64 bytes; after this copy
                        // it has the same 64 raw bytes as DevicePublicKey.
                        Array.Copy(_i2CA7Data.DevicePublicKey, _i2CA7Data.TlsPublicKey0,
                            sc1.RetData.Length - 1);
                        if (_parms.IsDebug)
                            _obsariaSmartCard.WriteBufferToLogFile(
                                string.Format(" **** Dut {0}: Read TLS Public Key 0 - Data: ", _parms.DutId),
                                sc1.RetData);
                        Logger.Info(" **** Dut {0}: Read TLS Public Key 0 - Succeeded", _parms.DutId);
                    }
                    else
                        throw new ViperException(ErrorCodes.InvokeFailed,
                            string.Format(
                                " Unexpected Format of TLS Public Key 0: First Byte =0x{0:X2} - Length=0x{1:X2} ",
                                sc1.RetData[0], sc1.RetData.Length));
                }
                else if (_i2CA7Data.TlsPublicKey0 != null && _i2CA7Data.TlsPublicKey0.Length != 0 &&
                         _i2CA7Data.TlsPrivateKey0 != null &&
                         _i2CA7Data.TlsPrivateKey0.Length != 0)
                {
                    #region Write TLS Public Key 0

                    // Reached only when UseFactoryTls0 is false and both key 0 arrays are non-null
                    // and non-empty; otherwise key pair 0 is left alone without error.
                    Logger.Info(" -------- Write TLS Public Key 0  --------------------------------------");
                    if (_parms.IsDebug)
                        _obsariaSmartCard.WriteBufferToLogFile(" **** TLS Public Key 0: ", _i2CA7Data.TlsPublicKey0);
                    expectedLength = 0x40;
                    byte[] tkData0 = _i2CA7Data.TlsPublicKey0;
                    // Accepts either raw 64 bytes or 65 bytes with a leading 0x04, which is
                    // stripped into a new array. For example, 65 bytes starting with 0x04 become
                    // bytes 1 to 64, while 65 bytes starting with any other value stay 65 long and
                    // fail the check below.
                    if (_i2CA7Data.TlsPublicKey0.Length == expectedLength + 1 && _i2CA7Data.TlsPublicKey0[0] == 0x04)
                    {
                        tkData0 = new byte[expectedLength];
                        Array.Copy(_i2CA7Data.TlsPublicKey0, 1, tkData0, 0, expectedLength);
                    }

                    if (tkData0.Length != expectedLength)
                        throw new ViperException(ErrorCodes.FileLoadError,
                            string.Format(" Invalid length for TLS Public Key 0 - Length 0x{0:X4} (Expected 0x{1:x4}) ",
                                tkData0.Length, expectedLength));

                    // Byte 4 is 64 + 9 = 73: the nine bytes after it in this array plus the 64 key
                    // bytes passed with it to BlockWrite. Byte 12 is 65, the trailing 0x04 plus
                    // the 64 key bytes.
                    byte[] writePublicKey0Cmd = new byte[]
                    {
                        0x80, 0x03, 0x01, 0x00, (byte) (tkData0.Length + 9), 0x01, 0x01, 0x01,
                        0x02, 0x01, 0x00, 0x04, (byte)(tkData0.Length+1), 0x04
                    };
                    _obsariaSmartCard.BlockWrite(writePublicKey0Cmd, tkData0);
                    ScReturn sc1 = _obsariaSmartCard.A70BlockRead(200);
                    if (_parms.IsDebug)
                        Logger.Info(
                            " **** Dut {0}: Write TLS Public Key 0 - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                            _parms.DutId, sc1.Tag, sc1.Length, sc1.Sw1, sc1.Sw2);

                    // 0x90 0x00 is the ISO 7816 success status word; any other pair aborts Run
                    // before the private key is written.
                    if (sc1.Sw1 == 0x90 && sc1.Sw2 == 0x00)
                    {
                        // Allocated only when null; an existing array shorter than 64 bytes makes
                        // Array.Copy throw, and a longer one keeps its extra trailing bytes.
                        if (_i2CA7Data.DevicePublicKey == null)
                            _i2CA7Data.DevicePublicKey = new byte[tkData0.Length];
                        // DevicePublicKey ends up with the same unprefixed 64-byte form that the
                        // read path stores.
                        Array.Copy(tkData0, _i2CA7Data.DevicePublicKey, tkData0.Length);
                        Logger.Info(" **** Dut {0}: Write TLS Public Key 0 - Succeeded", _parms.DutId);
                    }
                    else
                        throw new ViperException(ErrorCodes.FileLoadError,
                            string.Format(" Failed to Write TLS Public Key 0 - Status: {0:X2}-{1:X2} ",
                                sc1.Sw1, sc1.Sw2));

                    #endregion

                    #region Write TLS Private Key 0

                    Logger.Info(" -------- Write TLS Private Key 0  --------------------------------------");
                    // Private keys get no prefix handling; the array must be exactly 32 bytes.
                    expectedLength = 0x20;
                    if (_i2CA7Data.TlsPrivateKey0.Length != expectedLength)
                        throw new ViperException(ErrorCodes.FileLoadError,
                            string.Format(
                                " Invalid length for TLS Private Key 0 - Length 0x{0:X4} (Expected 0x{1:x4}) ",
                                _i2CA7Data.TlsPrivateKey0.Length, expectedLength));

                    // Byte 4 is 32 + 5 = 37, covering the five bytes after it plus the 32 key
                    // bytes; the last byte repeats the key length, 32.
                    byte[] writePrivateKey0Cmd = new byte[]
                    {
                        0x80, 0x03, 0x02, 0x00, (byte) (_i2CA7Data.TlsPrivateKey0.Length + 5), 0x02, 0x01, 0x00,
                        0x03,               (byte) _i2CA7Data.TlsPrivateKey0.Length
                    };
                    _obsariaSmartCard.BlockWrite(writePrivateKey0Cmd, _i2CA7Data.TlsPrivateKey0);
                    ScReturn sc2 = _obsariaSmartCard.A70BlockRead(200);
                    if (_parms.IsDebug)
                        Logger.Info(
                            " **** Dut {0}: Write TLS Private Key 0 - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                            _parms.DutId, sc2.Tag, sc2.Length, sc2.Sw1, sc2.Sw2);

                    if (sc2.Sw1 == 0x90 && sc2.Sw2 == 0x00)
                    {
                        Logger.Info(" **** Dut {0}: Write TLS Private Key 0 - Succeeded", _parms.DutId);
                    }
                    else
                        throw new ViperException(ErrorCodes.FileLoadError,
                            string.Format(" Failed to Write TLS Private Key 0 - Status: {0:X2}-{1:X2} ",
                                sc2.Sw1, sc2.Sw2));

                    #endregion
                }

                // Does not depend on UseFactoryTls0. Key pair 1 is written after key pair 0 is
                // handled, whenever both of its arrays are non-empty, and it has no read
                // alternative.
                if (_i2CA7Data.TlsPublicKey1 != null && _i2CA7Data.TlsPublicKey1.Length != 0 &&
                    _i2CA7Data.TlsPrivateKey1 != null &&
                    _i2CA7Data.TlsPrivateKey1.Length != 0)
                {
                    #region Write TLS Public Key 1

                    Logger.Info(" -------- Write TLS Public Key 1  --------------------------------------");
                    if (_parms.IsDebug)
                        _obsariaSmartCard.WriteBufferToLogFile(" **** TLS Public Key 1: ", _i2CA7Data.TlsPublicKey1);
                    expectedLength = 0x40;
                    byte[] tkData1 = _i2CA7Data.TlsPublicKey1;
                    if (_i2CA7Data.TlsPublicKey1.Length == expectedLength + 1 && _i2CA7Data.TlsPublicKey1[0] == 0x04)
                    {
                        tkData1 = new byte[expectedLength];
                        Array.Copy(_i2CA7Data.TlsPublicKey1, 1, tkData1, 0, expectedLength);
                    }
                   
                    if (tkData1.Length != expectedLength)
                        throw new ViperException(ErrorCodes.FileLoadError,
                            string.Format(" Invalid length for TLS Public Key 1 - Length 0x{0:X4} (Expected 0x{1:x4}) ",
                                _i2CA7Data.TlsPublicKey1.Length, expectedLength));

                    // Identical to the key 0 command except byte 10, which is 0x01 instead of
                    // 0x00.
                    byte[] writePublicKey1Cmd = new byte[]
                    {
                        0x80, 0x03, 0x01, 0x00, (byte) (tkData1.Length + 9), 0x01, 0x01, 0x01,
                        0x02, 0x01, 0x01, 0x04, (byte)(tkData1.Length+1), 0x04
                    };

                    _obsariaSmartCard.BlockWrite(writePublicKey1Cmd, tkData1);
                    ScReturn sc1 = _obsariaSmartCard.A70BlockRead(200);
                    if (_parms.IsDebug)
                        Logger.Info(
                            " **** Dut {0}: Write TLS Public Key 1 - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                            _parms.DutId, sc1.Tag, sc1.Length, sc1.Sw1, sc1.Sw2);
                    // Logged whether or not IsDebug is set, so debug runs show this line twice.
                    Logger.Info(
                        " **** Dut {0}: Write TLS Public Key 1 - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                        _parms.DutId, sc1.Tag, sc1.Length, sc1.Sw1, sc1.Sw2);

                    // Unlike key 0, success does not touch DevicePublicKey, which keeps whatever
                    // key 0 handling left in it.
                    if (sc1.Sw1 == 0x90 && sc1.Sw2 == 0x00)
                    {
                        Logger.Info(" **** Dut {0}: Write TLS Public Key 1 - Succeeded", _parms.DutId);
                    }
                    else
                        throw new ViperException(ErrorCodes.FileLoadError,
                            string.Format(" Failed to Write TLS Public Key 1 - Status: {0:X2}-{1:X2} ",
                                sc1.Sw1, sc1.Sw2));

                    #endregion

                    #region Write TLS Private Key 1

                    Logger.Info(" -------- Write TLS Private Key 1  --------------------------------------");
                    expectedLength = 0x20;
                    if (_i2CA7Data.TlsPrivateKey1.Length != expectedLength)
                        throw new ViperException(ErrorCodes.FileLoadError,
                            string.Format(
                                " Invalid length for TLS Private Key 1 - Length 0x{0:X4} (Expected 0x{1:x4}) ",
                                _i2CA7Data.TlsPrivateKey1.Length, expectedLength));

                    // Identical to the key 0 private command except byte 7, which is 0x01 instead
                    // of 0x00.
                    byte[] writePrivateKey1Cmd = new byte[]
                    {
                        0x80, 0x03, 0x02, 0x00, (byte) (_i2CA7Data.TlsPrivateKey1.Length + 5), 0x02, 0x01, 0x01,
                        0x03,               (byte) _i2CA7Data.TlsPrivateKey1.Length
                    };

                    _obsariaSmartCard.BlockWrite(writePrivateKey1Cmd, _i2CA7Data.TlsPrivateKey1);
                    ScReturn sc2 = _obsariaSmartCard.A70BlockRead(200);
                    if (_parms.IsDebug)
                        Logger.Info(
                            " **** Dut {0}: Write TLS Private Key 1 - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                            _parms.DutId, sc2.Tag, sc2.Length, sc2.Sw1, sc2.Sw2);

                    if (sc2.Sw1 == 0x90 && sc2.Sw2 == 0x00)
                    {
                        Logger.Info(" **** Dut {0}: Write TLS Private Key 1 - Succeeded", _parms.DutId);
                    }
                    else
                        throw new ViperException(ErrorCodes.FileLoadError,
                            string.Format(" Failed to Write TLS Private Key 1 - Status: {0:X2}-{1:X2} ",
                                sc2.Sw1, sc2.Sw2));

                    #endregion
                }

                // Wrapping Key 
                if (_i2CA7Data.UseFactoryWrapKey)
                {
                    //**************************************************************
                    // Get and Save Device's Wrapping Key if UseFactoryWrapKey is True 

                    Logger.Info(
                        " -------------------------------Read Wrapping Key---------------------------------------------");

                    // Read path, taken when UseFactoryWrapKey is true; byte 4 is 3, counting the
                    // three bytes after it.
                    byte[] readWrapKeyCmd = new byte[]
                    {
                        0x80, 0x0B, 0X02, 0x00, 0x03, 0x16, 0x01, 0x01
                    };
                    _obsariaSmartCard.BlockWrite(readWrapKeyCmd);
                    ScReturn scCmdWrapRead = _obsariaSmartCard.A70BlockRead(200);

                    if (_parms.IsDebug)
                        Logger.Info(" **** Dut {0}: Read Wrapping Key - SW1:0x{1:X2} - SW2:0x{2:X2}",
                            _parms.DutId, scCmdWrapRead.Sw1, scCmdWrapRead.Sw2);

                    // Only the reply length is tested, not the status words: 16 or 32 bytes pass.
                    // An empty reply makes the exception message's RetData[0] throw
                    // IndexOutOfRangeException instead.
                    if (scCmdWrapRead.RetData.Length == 16 || scCmdWrapRead.RetData.Length == 32)
                    {
                        // Assigns the reply array itself, so WrappingKey shares storage with the
                        // ScReturn result.
                        _i2CA7Data.WrappingKey = scCmdWrapRead.RetData;
                        Logger.Info(" **** Dut {0}: Read Wrapping Key - Succeeded", _parms.DutId);
                    }
                    else
                        throw new ViperException(ErrorCodes.InvokeFailed,
                            string.Format(
                                " Unexpected Format of Wrapping Key: First Byte =0x{0:X2} - Length=0x{1:X2} ",
                                scCmdWrapRead.RetData[0], scCmdWrapRead.RetData.Length));
                }
                else if (_i2CA7Data.WrappingKey != null && _i2CA7Data.WrappingKey.Length != 0)
                {
                    #region Write Wrapping Key

                    // Reached only when UseFactoryWrapKey is false and WrappingKey is non-null and
                    // non-empty; otherwise no wrapping key command is sent.
                    Logger.Info(" -------- Write Wrapping Key  --------------------------------------");
                    if (_parms.IsDebug)
                        Logger.Info(" **** Dut {0}: Wrapping Key - Length 0x{1:X2}", _parms.DutId,
                            _i2CA7Data.WrappingKey.Length);
                    // The write path accepts only 16 bytes, although the read path above also
                    // accepts 32.
                    expectedLength = 0x10;
                    if (_i2CA7Data.WrappingKey.Length != expectedLength)
                        throw new ViperException(ErrorCodes.FileLoadError,
                            string.Format(" Invalid length for Wrapping Key - Length 0x{0:X4} (Expected 0x{1:x4}) ",
                                _i2CA7Data.WrappingKey.Length, expectedLength));

                    // Byte 4 is 16 + 5 = 21, covering the five bytes after it plus the 16 key
                    // bytes; the last byte is the key length, 16.
                    byte[] writeWrapKeyCmd = new byte[]
                    {
                        0x80, 0x06, 0x02, 0x00, (byte) (_i2CA7Data.WrappingKey.Length + 5), 0x16, 0x01, 0x01,
                        0x0c,               (byte) _i2CA7Data.WrappingKey.Length
                    };
                    _obsariaSmartCard.BlockWrite(writeWrapKeyCmd, _i2CA7Data.WrappingKey);
                    ScReturn sc1 = _obsariaSmartCard.A70BlockRead(200);

                    if (_parms.IsDebug)
                        Logger.Info(
                            " **** Dut {0}: Write Wrapping Key - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                            _parms.DutId, sc1.Tag, sc1.Length, sc1.Sw1, sc1.Sw2);

                    if (sc1.Sw1 == 0x90 && sc1.Sw2 == 0x00)
                        Logger.Info(" **** Dut {0}: Write Wrapping Key - Succeeded", _parms.DutId);
                    else
                        throw new ViperException(ErrorCodes.FileLoadError,
                            string.Format(" Failed to Write Wrapping Key - Status: {0:X2}-{1:X2} ",
                                sc1.Sw1, sc1.Sw2));

                    #endregion
                }
            }
        }

        /// <summary>
        /// Validate the test.  This includes validating operations and parameters. This test is not verified.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns false without adding to errors.
            return false;
        }

        /// <summary>
        /// Test method used to run the test independently - not supported.
        /// </summary>
        public bool Test(Collection<DriverValidationError> errors)
        {
            // Returns false without adding to errors.
            return false;
        }

        /// <summary>
        /// Put command
        /// </summary>
        public string Put(string cmd)
        {
            // No command handling: the input is ignored and null is returned.
            return null;
        }

        /// <summary>
        /// Get command
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Put Data
        /// </summary>
        public byte[] PutData(byte[] data)
        {
            // The input is ignored and a new empty array is returned on each call.
            return new byte[0];
        }

        /// <summary>
        /// Get Data
        /// </summary>
        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// If true, indicates the run method is not threadable
        /// </summary>
        public bool RunSerial
        {
            // True, so this step is not to be run concurrently with others.
            get { return true; }
        }
    }
}
