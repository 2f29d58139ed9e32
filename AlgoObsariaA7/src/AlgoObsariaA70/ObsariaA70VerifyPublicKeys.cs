/*
 * Reads up to four public keys back from the device and compares each with the expected value held
 * in the shared data object, throwing a ViperException on the first mismatch. Run does work only
 * when the job process is SecureProgramAndVerify or SecureVerifyOnly. Root CA Key A, Root CA Key
 * B, TLS Public Key 0 and TLS Public Key 1 are checked in that order, each only when its expected
 * value is non-null and non-empty, plus a flag for Key B and TLS key 0. For every checked key, a
 * fixed command goes out through BlockWrite, the reply comes back through A70BlockRead, and the
 * bytes are compared. The IOperation members only return fixed values.
 */
using System;
using System.Linq;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using ViperExceptions;

namespace AlgoObsariaA70
{
    /// <summary>
    /// Read-only verification step: it sends read commands and compares replies but writes no key
    /// data and never changes the shared data object.
    /// </summary>
    public class ObsariaA70VerifyPublicKeys : IRun, IOperation
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Supplies the expected keys and the flags that decide which keys are checked; Run only
        /// reads from it.
        /// </summary>
        private ObsariaA70Data _i2CA7Data;
        /// <summary>
        /// Carries every command to the device; each BlockWrite is followed at once by the
        /// A70BlockRead that collects its reply.
        /// </summary>
        private ObsariaA70SmartCard _obsariaSmartCard;

        /// <summary>
        /// Static, so one logger is shared by every instance of this step.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public ObsariaA70VerifyPublicKeys(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;

            Enabled = true;
        }   

        #region IRun Members

        public bool Optional { get { return false; } }

        /// <summary>
        /// The getter always returns true and the setter discards its value, so the assignment in
        /// the constructor changes nothing and the step is always enabled.
        /// </summary>
        public bool Enabled { get { return true; } set { } }

        public string Name { get { return "OBSARIA A70 - Verify Public Keys"; } }

        public bool ModifiesDevice
        {
            // False because Run only reads keys back from the device.
            get { return false; }
        }

        public void Run()
        {
            // Logged before the job process check, so a run that skips all checks still leaves
            // this line.
            Logger.Info(" **** Dut {0}: Verify Public Keys: JobProcess {1}", _parms.DutId, _parms.JobProcess);

            // For any other job process value, Run returns without talking to the device and
            // without throwing.
            if ((_parms.JobProcess == System.Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify)) ||
                (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureVerifyOnly)))
            {
                /* Read the Root CA Key A */
                if (_i2CA7Data.RootCaKeyA != null && _i2CA7Data.RootCaKeyA.Length != 0)                
                {
                    Logger.Info(" -------- Verify Root CA Key A ----------------------------------");    
                              
                    // Lc is 0x06, which matches the six bytes that follow it. In this read
                    // command, the TAG_OBJECT byte 0x04 picks the root CA group and the last byte
                    // picks key A (0x00).
                    byte[] TxBufferRootCA0 = new byte[] 
                    { 
                        0x80, // cla 
                        0x08, // ins 
                        0x01, // P1
                        0x00, // P2
                        0x06, // Lc
                        0x01, // TAG_RANDOM_ID_HIGH
                        0x01, // TAG_RANDOM_ID_LOW
                        0x04, // TAG_OBJECT
                        0x02, // TAG_TYPE
                        0x01, // TAG_Data
                        0x00, // TAG_RootCA_KEY_A
                    };

                    _obsariaSmartCard.BlockWrite(TxBufferRootCA0, 0);
                    // RetData of the reply holds the key bytes that are trimmed and compared
                    // below.
                    var retVal = _obsariaSmartCard.A70BlockRead(200, false);

                    // Ver 1.44 Add support for 65 byte key formatted with the first byte
                    // containing 0x04; in this case strip the first byte before comparing.
                    int indexValue = 0;
                    // Worked case: a 65-byte reply starting with 0x04 gives indexValue 1, so 64
                    // bytes are copied from offset 1. A 64-byte reply, or a 65-byte reply with any
                    // other first byte, is copied whole from offset 0.
                    if (retVal.RetData.Length == 65 && retVal.RetData[0] == 0x04)
                       indexValue = 1;

                    // An empty reply gives an empty array here, and since the guard above requires
                    // a non-empty expected key, the comparison then fails.
                    byte[] TempRootCAkeyA = new byte[retVal.RetData.Length - indexValue]; 
                    System.Array.Copy(retVal.RetData, indexValue, TempRootCAkeyA, 0, TempRootCAkeyA.Length);

                    bool ret;

                    // SequenceEqual needs both the same length and the same bytes, so after
                    // stripping, the expected key must hold exactly the bytes left in the trimmed
                    // reply.
                    ret = _i2CA7Data.RootCaKeyA.SequenceEqual(TempRootCAkeyA);
                    if (!ret)
                    {
                        // The device bytes are dumped only in debug mode; the exception below is
                        // thrown either way.
                        if (_parms.IsDebug)
                        {
                            _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Verify Root CA Key A: ",
                                                                              _parms.DutId), TempRootCAkeyA);
                        }
                        // Throwing ends Run here, so the keys after this one are not checked for
                        // this device.
                        throw new ViperException(ErrorCodes.CertificateInvalid, " Root CA Key A Verification FAILED ");
                    }

                    Logger.Info(" **** Dut {0}: Root CA Key A Verification Succeeded", _parms.DutId);
                }
                else
                {
                    // A missing expected key is logged, not treated as an error, and the remaining
                    // keys are still checked.
                    Logger.Info(" **** Dut {0}: Root CA Key A not present for Verification", _parms.DutId);
                }


                /* Read the Root CA Key B */
                if (_i2CA7Data.RootCaKeyBInitialized && _i2CA7Data.RootCaKeyB != null && _i2CA7Data.RootCaKeyB.Length != 0)
                {
                    // Key B is checked only when RootCaKeyBInitialized is set and a non-empty
                    // expected value exists.
                    Logger.Info(" -------- Verify Root CA Key B ----------------------------------");
                    
                    // Same command as for key A except the last byte, 0x01, which selects key B.
                    byte[] TxBufferRootCA1 = new byte[] 
                    { 
                        0x80, // cla 
                        0x08, // ins 
                        0x01, // P1
                        0x00, // P2
                        0x06, // Lc
                        0x01, // TAG_RANDOM_ID_HIGH
                        0x01, // TAG_RANDOM_ID_LOW
                        0x04, // TAG_OBJECT
                        0x02, // TAG_TYPE
                        0x01, // TAG_Data
                        0x01, // TAG_RootCA_KEY_B
                    };

                    _obsariaSmartCard.BlockWrite(TxBufferRootCA1, 0);
                    var retVal = _obsariaSmartCard.A70BlockRead(200, false);

                    // Ver 1.44 Add support for 65 byte key formatted with the first byte
                    // containing 0x04; in this case strip the first byte before comparing.
                    int indexValue = 0;
                    // Same 65-byte, 0x04-prefix trimming as for key A.
                    if (retVal.RetData.Length == 65 && retVal.RetData[0] == 0x04)
                       indexValue = 1;

                    byte[] TempRootCAkeyB = new byte[retVal.RetData.Length - indexValue]; 
                    System.Array.Copy(retVal.RetData, indexValue, TempRootCAkeyB, 0, TempRootCAkeyB.Length);

                    bool ret;

                    ret = _i2CA7Data.RootCaKeyB.SequenceEqual(TempRootCAkeyB);
                    if (!ret)
                    {
                        if (_parms.IsDebug)
                        {
                            _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Verify Root CA Key B: ",
                                                                              _parms.DutId), TempRootCAkeyB);
                        }
                        // A mismatch on key B stops Run before either TLS key is checked.
                        throw new ViperException(ErrorCodes.CertificateInvalid, " Root CA Key B Verification FAILED ");
                    }

                    Logger.Info(" **** Dut {0}: Root CA Key B Verification Succeeded", _parms.DutId);
                }
                else
                {
                    // Logged whether the flag was clear or the expected value was null or empty.
                    Logger.Info(" **** Dut {0}: Root CA Key B not provisioned; No Verification", _parms.DutId);
                }

                // No command is sent for the admin key; this only records in the log that it is
                // left out.
                Logger.Info(" -------- Admin Key is not permitted to be read for verification ----------------------------------");
                
                /* Read the TLS Public Key 0 */
                if (!_i2CA7Data.UseFactoryTls0 && _i2CA7Data.TlsPublicKey0 != null && _i2CA7Data.TlsPublicKey0.Length != 0)
                {
                    // TLS key 0 is skipped whenever UseFactoryTls0 is set, even if an expected
                    // value is present.
                    Logger.Info(" -------- Verify TLS Public Key 0 ----------------------------------");                

                    // TAG_OBJECT is 0x01 here rather than 0x04, picking the TLS key group, and the
                    // last byte 0x00 picks key 0.
                    byte[] TxBufferTLSPublicKey0 = new byte[] 
                    { 
                        0x80, // cla 
                        0x08, // ins 
                        0x01, // P1
                        0x00, // P2
                        0x06, // Lc
                        0x01, // TAG_RANDOM_ID_HIGH
                        0x01, // TAG_RANDOM_ID_LOW
                        0x01, // TAG_OBJECT
                        0x02, // TAG_TYPE
                        0x01, // TAG_Data
                        0x00, // TAG_TLSPublicKey0
                    };

                    _obsariaSmartCard.BlockWrite(TxBufferTLSPublicKey0, 0);
                    var retVal = _obsariaSmartCard.A70BlockRead(200, false);

                    // Ver 1.44 Add support for 65 byte key formatted with the first byte
                    // containing 0x04; in this case strip the first byte before comparing.
                    int indexValue = 0;
                    // Same 65-byte, 0x04-prefix trimming as for the root CA keys.
                    if (retVal.RetData.Length == 65 && retVal.RetData[0] == 0x04)
                       indexValue = 1;

                    byte[] TempTLSPublicKey0 = new byte[retVal.RetData.Length - indexValue]; 
                    System.Array.Copy(retVal.RetData, indexValue, TempTLSPublicKey0, 0, TempTLSPublicKey0.Length);

                    bool ret;

                    ret = _i2CA7Data.TlsPublicKey0.SequenceEqual(TempTLSPublicKey0);
                    if (!ret)
                    {
                        if (_parms.IsDebug)
                        {
                            _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Verify TLS Public Key 0: ",
                                                                              _parms.DutId), TempTLSPublicKey0);
                        }
                        // Thrown with the same CertificateInvalid code as the root CA key checks.
                        throw new ViperException(ErrorCodes.CertificateInvalid, " TLS Public Key 0 Verification FAILED ");
                    }

                    Logger.Info(" **** Dut {0}: TLS Public Key 0 Verification Succeeded", _parms.DutId);
                }
                else
                {
                    Logger.Info(" **** Dut {0}: TLS Public Key 0 not provisioned; No Verification", _parms.DutId);
                }


                /* Read the TLS Public Key 1 */
                if (_i2CA7Data.TlsPublicKey1 != null && _i2CA7Data.TlsPublicKey1.Length != 0)
                {
                    // Unlike TLS key 0, this key depends on no extra flag, only on a non-null,
                    // non-empty expected value.
                    Logger.Info(" -------- Verify TLS Public Key 1 ----------------------------------");                

                    // Same as the TLS key 0 command except the last byte, 0x01, which selects key
                    // 1.
                    byte[] TxBufferTLSPublicKey1 = new byte[] 
                    { 
                        0x80, // cla 
                        0x08, // ins 
                        0x01, // P1
                        0x00, // P2
                        0x06, // Lc
                        0x01, // TAG_RANDOM_ID_HIGH
                        0x01, // TAG_RANDOM_ID_LOW
                        0x01, // TAG_OBJECT
                        0x02, // TAG_TYPE
                        0x01, // TAG_Data
                        0x01, // TAG_TLSPublicKey1
                    };

                    _obsariaSmartCard.BlockWrite(TxBufferTLSPublicKey1, 0);
                    var retVal = _obsariaSmartCard.A70BlockRead(200, false);

                    // Ver 1.44 Add support for 65 byte key formatted with the first byte
                    // containing 0x04; in this case strip the first byte before comparing.
                    int indexValue = 0;
                    // Same 65-byte, 0x04-prefix trimming as for the other keys.
                    if (retVal.RetData.Length == 65 && retVal.RetData[0] == 0x04)
                       indexValue = 1;

                    byte[] TempTLSPublicKey1 = new byte[retVal.RetData.Length - indexValue]; 
                    System.Array.Copy(retVal.RetData, indexValue, TempTLSPublicKey1, 0, TempTLSPublicKey1.Length);

                    bool ret;

                    ret = _i2CA7Data.TlsPublicKey1.SequenceEqual(TempTLSPublicKey1);
                    if (!ret)
                    {
                        if (_parms.IsDebug)
                        {
                            _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Verify TLS Public Key 1: ",
                                                                              _parms.DutId), TempTLSPublicKey1);
                        }
                        // This is the last check, so passing it means every key whose expected
                        // value was present has matched.
                        throw new ViperException(ErrorCodes.CertificateInvalid, " TLS Public Key 1 Verification FAILED ");
                    }

                    Logger.Info(" **** Dut {0}: TLS Public Key 1 Verification Succeeded", _parms.DutId);
                }
                else
                {
                    Logger.Info(" **** Dut {0}: TLS Public Key 1 not present; No Verification", _parms.DutId);
                }
            }
        }
        

        #endregion

        #region IOperation Members
        /// <summary>
        /// Returns false without adding anything to errors.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Returns false without adding anything to errors.
        /// </summary>
        public bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Ignores cmd and returns null.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Ignores msg and returns null.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Ignores data and returns a new empty array.
        /// </summary>
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// Ignores data and returns a new empty array.
        /// </summary>
        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// Always true for this step.
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }
        #endregion
    }
}
