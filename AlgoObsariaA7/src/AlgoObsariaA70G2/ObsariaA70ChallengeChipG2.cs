/*
 * Final security step of the post-region sequence, active only in job modes 2 and 3. It reads 32
 * random bytes from the device and logs the status. It then has the device sign a locally drawn
 * 32-byte challenge and sends the challenge, the signature and the stored certificate to the
 * appliance through the driver reference held in ObsariaA70Data. A zero first byte in the reply
 * raises FinalSecurityVerificationFailed. In any other job mode Run returns without touching the
 * device, and the remaining interface members are fixed stubs.
 */
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaA70G2
{
    /// <summary>
    /// Final security step: it has the chip sign a random value that this side produced, and
    /// asks the appliance to check the signature against the certificate.
    /// </summary>
    public class ObsariaA70ChallengeChipG2 : IRun
    {
        #region Member Variables

        #region Private
        /// <summary>
        /// Shared with every other operation built in Init; the driver's Put may set JobProcess to
        /// 0xFF, which turns this step off.
        /// </summary>
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70Data _i2CA7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;
        #endregion

        #region Protected
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion

        #endregion

        public ObsariaA70ChallengeChipG2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            Enabled = true;
        }

        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// The setter discards its value, so the constructor's assignment has no effect and the
        /// step always reports enabled.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
            set { }
        }

        public string Name
        {
            get { return "OBSARIA A70 - Challenge Chip"; }
        }
        public bool ModifiesDevice
        {
            get { return true; }
        }

        public void Run()
        {
            // 2 and 3 are the numeric values of SecureProgrammingVerify and SecureVerifyOnly.
            if (_parms.JobProcess == 2 || _parms.JobProcess == 3 )
            {
                Logger.Info(" ********************************* Challenge The Chip ****************");
                Logger.Info(" ------------------------------- Get a RND ---------------------------");
                // The chip's own random output is read here; the challenge is produced locally.
                // The data below reads 32 bytes of it.
                var apdus = new byte[] { 0x80, 0x1A, 0x01, 0x00, 04, 0x1D, 02, 00, 32 };
                // This reply is only logged: its status words are not checked and its data is not
                // kept.
                _obsariaSmartCard.BlockWrite(apdus, 200);
                var retValue = _obsariaSmartCard.A70BlockRead(200, false);
                Logger.Info(
                    " **** Dut {0}: Get Random Data - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                    _parms.DutId, retValue.Tag, retValue.Length, retValue.Sw1, retValue.Sw2);
                
                Logger.Info(" --------------------------- Challenge The Chip ----------------------");
                var apduChallenge = new byte[] { 0x80, 0x18, 0x01, 0x00, 37, 0x02,0x01, 00, 0x17, 32 };
                // The challenge length also sets the length field in the appliance request; on
                // little-endian hosts 32 is written as 20 00.
                var challenge = new byte[32];
                RandomNumberGenerator.Create().GetBytes(challenge);
                // Locally generated random data is sent to be signed.
                _obsariaSmartCard.BlockWrite(apduChallenge, challenge, 200);
                var retValue2 = _obsariaSmartCard.A70BlockRead(200, false);
                Logger.Info(
                    " **** Dut {0}: Get Signature to 32 Byte Challenge - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
                    _parms.DutId, retValue2.Tag, retValue2.Length, retValue2.Sw1, retValue2.Sw2);
                byte[] sign;
                // The extracted signature must hold at least 64 bytes, because 64 bytes are copied
                // from it below; a shorter one makes Array.Copy throw.
                _obsariaSmartCard.A70ExtractSignature(out sign, retValue2.RetData);
                if (_parms.IsDebug)
                {
                    _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Extracted Signature - Data: ", _parms.DutId),
                        sign);
                }

                Logger.Info(" -------------- Call Host for validation of challenge ----------------");
                // Request layout: bytes 0-1 hold the challenge length, 2-3 the signature length,
                // 4-7 stay zero, 8-39 hold the challenge and 40-103 the signature, with the
                // certificate from offset 104 on. Only the low two bytes of each four-byte int
                // length are copied. With a 64-byte TempCertData the buffer is 168 bytes.
                var dataToSend = new Byte[104 + _i2CA7Data.TempCertData.Length];
                // Challenge Data Size Tag 0081 0200 
                Array.Copy(BitConverter.GetBytes(challenge.Length), 0, dataToSend, 0, 2);
                // Challenge Signature Size Tag 0082 0200
                Array.Copy(BitConverter.GetBytes(sign.Length), 0, dataToSend, 2, 2);
                // Challenge 32 Byte Data
                Array.Copy(challenge, 0, dataToSend, 8, 32);
                // Challenge 64 Byte Signature
                Array.Copy(sign, 0, dataToSend, 40, 64);
                // Now append the certificate to the end
                Array.Copy(_i2CA7Data.TempCertData, 0, dataToSend, 104, _i2CA7Data.TempCertData.Length);

                // The call goes through the driver held in Ref, so the data store must have been
                // built with the driver constructor, not the parameterless one.
                var retData = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId, "ecdsa-verify-hash", "tbd", dataToSend);
                if (_parms.IsDebug)
                {
                    _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Challenge Return - Data: ", _parms.DutId),
                        retData);
                }
                
                // BitConverter.ToBoolean is true for any non-zero first byte; an empty reply
                // throws inside that call instead of reaching this branch.
                if (!BitConverter.ToBoolean(retData, 0))
                {
                    throw new ViperException(ErrorCodes.FinalSecurityVerificationFailed, " Device Challenge Failed ");
                }

                Logger.Info(
                    " ********************************* Challenge passed ******************");
            }
        }

        /// <summary>
        /// Validate and Test add no errors and return false; the string hooks return null and the
        /// data hooks return empty arrays.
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
            // in case a communication with the operations is needed
            return null;
        }

        public string Get(string msg)
        {
            // in case a communication with the operations is needed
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
