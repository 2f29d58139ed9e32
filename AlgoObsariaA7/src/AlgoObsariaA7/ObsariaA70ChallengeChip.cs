using System;
using System.Security.Cryptography;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoI2CPhy;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Asks the chip to sign a random challenge, its own random bytes mixed with the host's, then
    /// has the host verify that signature before the chip is accepted.
    /// </summary>
    public class ObsariaA70ChallengeChip : IRun
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA7Data _i2CA7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public ObsariaA70ChallengeChip(IAlgoI2CApi api,
                                   A7000Parameters parameters,
                                   ObsariaA7Data i2Ca7Data,
                                   ObsariaA70SmartCard obsariaSmartCard)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            this.Enabled = true;
        }

        #region IRun

        public bool Optional
        {
            get { return false; }
        }
        public bool Enabled { get { return true; } set { } }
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
            // Script [9.2] VDAG
            if (_parms.JobProcess == 2 || _parms.JobProcess == 3)
            {
                Logger.Info(" ********************************* Challenge The Chip ****************");

                Logger.Info(" ------------------------------- Get a RND ---------------------------");
                // This requests 32 random bytes from the chip, and these bytes, mixed with the
                // host's, become the challenge signed in the next step.
                byte[] RndBytes = new byte[9] {0x80, // Global instruction CLA
                                               0x1A, // Get a RND
                                               0x01, // Response: Smart Card - 0x01, I2C - 0x04, does not work with 0x02
                                               0x00, // Normal Mode
                                               0x04, // Header Size
                                               0x1D, // Tag: Get Host Crypto Request Data Object
                                               0x02, // Length
                                               0x00,0x20 }; // The requested lenght of RND, 0x20 is 32 Bytes

                _obsariaSmartCard.BlockWrite(RndBytes, 200);
                ScReturn sw = _obsariaSmartCard.A70BlockRead( 200, false );
                Logger.Info(" **** Dut {0}: Get Random Data - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId,
                                                                                                              sw.Tag, sw.Length, sw.Sw1, sw.Sw2);
                // Host-side random bytes are mixed in, so the challenge does not depend only on
                // the chip's own generator.
                byte[] hostRandom = new byte[sw.RetData.Length];
                RandomNumberGenerator.Create().GetBytes(hostRandom);
                for (int n = 0; n < hostRandom.Length; n++)
                {
                    sw.RetData[n] ^= hostRandom[n];
                }

                Logger.Info(" --------------------------- Challenge The Chip ----------------------");
                byte[] ChallengeBytes = new byte[10] {0x80, // Global instruction CLA - I2C
                                                      0x18, // INS - Get Chip Response
                                                      0x01, // P1 Response via Smart Card.
                                                      0x00, // P2 Normal Mode
                                                      0x25, // Tag: Get Host Crypto Operation Data Object
                                                      0x02, // Length
                                                      0x01, // Sign
                                                      0x00, // P-256
                                                      0x17, // Tag: Get Host Crypto Context Data Object
                                                      0x20 }; // Context

                // The mixed random bytes are appended after the challenge header, so the chip
                // signs data it did not choose alone.
                _obsariaSmartCard.BlockWrite(ChallengeBytes, sw.RetData, 200);
                ScReturn sigSw = _obsariaSmartCard.A70BlockRead( 200, false );
                Logger.Info(" **** Dut {0}: Get Signature to 32 Byte Challenge - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}", _parms.DutId,
                                                                                                              sigSw.Tag, sigSw.Length, sigSw.Sw1, sigSw.Sw2);

                byte[] signature;
                // A70ExtractSignature pulls the signature out of the chip response, and the code
                // below expects at least 64 bytes.
                _obsariaSmartCard.A70ExtractSignature( out signature, sigSw.RetData);

                if (_parms.IsDebug)
                    _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Extracted Signature - Data: ", _parms.DutId), signature);

                Logger.Info(" -------------- Call Host for validation of challenge ----------------");
                // Layout: bytes 0-1 hold the challenge length, 2-3 the signature length, 4-7 are
                // left zero, 8-39 the 32-byte challenge, 40-103 the 64-byte signature, and
                // certificate data from 104 onward.
                byte[] dataToSend = new byte[104 + _i2CA7Data.TempCertData.Length];

                // BitConverter is little-endian on the usual platforms, so a length of 32 is
                // stored as 0x20 0x00.
                Array.Copy(BitConverter.GetBytes(sw.RetData.Length), 0, dataToSend, 0, 2);
                Array.Copy(BitConverter.GetBytes(signature.Length), 0, dataToSend, 2, 2);
                // Exactly 32 challenge bytes are copied, so a shorter RetData makes Array.Copy
                // throw.
                Array.Copy(sw.RetData, 0, dataToSend, 8, 32);
                Array.Copy(signature, 0, dataToSend, 40, 64);

                Array.Copy(_i2CA7Data.TempCertData, 0, dataToSend, 104, _i2CA7Data.TempCertData.Length);

                byte[] retVal = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId,"ecdsa-verify-hash", "tbd", dataToSend);
                if (_parms.IsDebug)
                    _obsariaSmartCard.WriteBufferToLogFile(String.Format(" **** Dut {0}: Challenge Return - Data: ", _parms.DutId), retVal);

                // Only the first byte of the host reply is read, and any nonzero value counts as a
                // pass.
                if (!BitConverter.ToBoolean(retVal,0))
                {
                    throw new ViperException(ErrorCodes.VerifyFail, " Device Challenge Failed ");
                }

                Logger.Info(" ********************************* Challenge passed ******************");
            }
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        public bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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
            byte[] rv = new byte[0];
            return rv;
        }


        public byte[] GetData(byte[] data)
        {
            byte[] rv = new byte[0];
            return rv;
        }

        public bool RunSerial
        {
            get { return true; }
        }

        #endregion
    }
}
