/*
 * Reads the X.509 certificate back from the device and has the secure appliance check it, in the
 * GetAndWriteCert and ReadFromDevice job modes; in any other mode Run does nothing. The
 * certificate bytes land in _i2CA7Data.TempCertData. In GetAndWriteCert mode they must equal
 * CertData byte for byte, so CertData has to be filled before Run. The bytes then go to the
 * appliance through InvokeProvideChipData with "certificate-verify" and "1". Only after both
 * checks pass is the certificate copied into FinalCertData; any failure throws a ViperException
 * with UploadFailure.
 */
using System;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;
using static AlgoObsariaA7.ObsariaA7Algo;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using System.Linq;


namespace AlgoObsariaA7
{
    public class ObsariaA70VerifyCertificate : IRun, IOperation
    {
        #region private data members
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA7Data _i2CA7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion

        #region constructor
        public ObsariaA70VerifyCertificate(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA7Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            Enabled = true;
        }
        #endregion

        #region Implementation of IOperation

        public bool Optional { get { return false; } }
        /// <summary>
        /// Always reads true; the setter ignores its value.
        /// </summary>
        public bool Enabled { get { return true; } set { } }
        public string Name { get { return "OBSARIA A70 - Verify Certificate"; } }
        public bool ModifiesDevice { get { return true; } }

        public void Run()
        {
            //
            // Read & Verify X.509 Certificate & Root CA
            //
            if (_parms.JobProcess == (int)JobProcessingStates.GetAndWriteCert ||
                _parms.JobProcess == (int)JobProcessingStates.ReadFromDevice)
            {
                Logger.Info(" -------- Verify X.509 Certificate  ----------------------------------");
                // The request is sent with BlockWrite and a 0 argument, and the reply is collected
                // with A70BlockReadMoreData rather than A70BlockRead.
                byte[] requestTempCert = new byte[] { 0x80, 0x0A, 0x01, 0x00, 0x00, 0x00, 0x03, 0x02, 0x01, 0x00 };
                _obsariaSmartCard.BlockWrite(requestTempCert, 0);
                ScReturn temp_response = _obsariaSmartCard.A70BlockReadMoreData(200);

                // TempCertData is replaced by a new array sized to the reply, so a shorter reply
                // never leaves stale bytes from an earlier run.
                _i2CA7Data.TempCertData = new byte[temp_response.RetData.Length];

                Array.Copy(temp_response.RetData, 0, _i2CA7Data.TempCertData, 0, temp_response.RetData.Length);

                // SequenceEqual needs equal length and equal content. In ReadFromDevice mode there
                // is no expected copy to compare, so only the appliance check below applies.
                if (_parms.JobProcess == (int)JobProcessingStates.GetAndWriteCert &&
                    !_i2CA7Data.CertData.SequenceEqual(_i2CA7Data.TempCertData))
                {
                    _obsariaSmartCard.WriteBufferToLogFile($" **** Dut {_parms.DutId}: Get Ecc Public Key - Data: ", _i2CA7Data.TempCertData);
                    throw new ViperException(ErrorCodes.UploadFailure, " Certificate from device is not a match ");
                }

                Console.WriteLine(" Call Script 1 with DevicePublicKey -  Length: {0}",
                    _i2CA7Data.TempCertData.Length);

                byte[] script1_resp = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId,
                    "certificate-verify", "1", _i2CA7Data.TempCertData);

                Console.WriteLine(" #####  Script 1  Length: {0} - Value: {1} ", script1_resp.Length,
                    script1_resp[0]);

                // Only the first byte of the appliance reply counts: zero rejects the certificate
                // and any other value accepts it.
                if (script1_resp[0] == 0)
                {
                    throw new ViperException(ErrorCodes.UploadFailure, " Certificate from device was failed by the Secure Appliance.");
                }

                // FinalCertData is set last, so it holds a certificate only when both the device
                // comparison and the appliance check passed.
                _i2CA7Data.FinalCertData = new byte[_i2CA7Data.TempCertData.Length];

                Array.Copy(_i2CA7Data.TempCertData, 0, _i2CA7Data.FinalCertData, 0, _i2CA7Data.TempCertData.Length);
            }
        }

        #endregion
        #region Implimentation for IDriver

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
            return new byte[] { };
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[] { };
        }

        public bool RunSerial
        {
            get { return true; }
        }
        #endregion
    }
}
