/*
 * Builds a 20-byte unique ID for the device from a card response and stores it in the shared
 * ObsariaA70Data. Run acts only when the job process is secure program-and-verify; every other
 * process leaves UniqueId untouched. It sends two commands through the smart card abstraction,
 * each written with BlockWrite and answered with A70BlockRead, then copies slices of the second
 * answer into UniqueId. Later steps that read UniqueId therefore rely on this step having run
 * first.
 */
using System;
using System.Collections.ObjectModel;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;

namespace AlgoObsariaA70
{
    public class ObsariaA70GetUniqueId : IRun, IOperation
    {
        private readonly AlgoObsariaA7.A7000Parameters _parms;
        private readonly IAlgoI2CApi _api;
        private readonly ObsariaA70Data _i2CA7Data;
        /// <summary>
        /// Carries both command exchanges to the device; the other injected members are kept but
        /// not used by Run.
        /// </summary>
        private readonly AlgoObsariaA7.ObsariaA70SmartCard _obsariaSmartCard;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parameters">Algorithm parameters</param>
        /// <param name="api">A7xx I2C API algorithm</param>
        /// <param name="i2Ca7Data">Algorithm Data repository</param>
        /// <param name="obsariaSmartCard">SmartCard abstraction</param>
        public ObsariaA70GetUniqueId(IAlgoI2CApi api, AlgoObsariaA7.A7000Parameters parameters, ObsariaA70Data i2Ca7Data, AlgoObsariaA7.ObsariaA70SmartCard obsariaSmartCard)
        {
            /* Saving Parameter For Future use */
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            // Enabled has an empty setter and always reads true, so this assignment has no effect.
            Enabled = true;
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
            get { return "OBSARIA A70 - Change device state"; }
        }

        public bool ModifiesDevice
        {
            // Reports true because Run sends commands to the device.
            get { return true; }
        }

        /// <summary>
        /// Execute method
        /// </summary>
        public void Run()
        {
            if (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify))
            {
                Logger.Info(
                    " ---------------------- Read CPLC for Unique ID---------------------------");
                byte[] selectCmd = {0x00, 0xA4, 0x04, 0x00, 0x08, 0xA0, 0x00, 0x00, 0x00, 0x03, 0x00, 0x00, 0x00, 0x00};
                // Each BlockWrite is paired with an A70BlockRead using the same 200 value; the
                // reply to this first command is read, but its content is not used.
                _obsariaSmartCard.BlockWrite(selectCmd, 200u);
                _obsariaSmartCard.A70BlockRead(200u, false);
                byte[] getCplcCmd = {0x80, 0xCA, 0x9F, 0x7F, 0x00};
                _obsariaSmartCard.BlockWrite(getCplcCmd, 200u);
                var ret = _obsariaSmartCard.A70BlockRead(200u, false);
                // After these lines UniqueId holds 1 at byte 0, RetData[1..4] at bytes 1..4,
                // RetData[11..22] at bytes 5..16, RetData[29..30] at bytes 17..18, and 0 at byte
                // 19. RetData must hold at least 31 bytes and UniqueId at least 20, or the copy or
                // index throws.
                _i2CA7Data.UniqueId[0] = 0x1;
                _i2CA7Data.UniqueId[19] = 0x0;
                Array.Copy(ret.RetData, 1, _i2CA7Data.UniqueId, 1, (4));
                Array.Copy(ret.RetData, 11, _i2CA7Data.UniqueId, 5, (12));
                Array.Copy(ret.RetData, 29, _i2CA7Data.UniqueId, 17, (2));

                // For a 20-byte UniqueId, removing the dashes from BitConverter output leaves 40
                // hex digits (bytes 01 AB become "01AB"). The string is logged only in debug mode.
                var uid = BitConverter.ToString(_i2CA7Data.UniqueId).Replace("-", "");
                if (_parms.IsDebug)
                { 
                    Logger.Info("UniqueID: " + uid);
                }
            }
        }
        /// <summary>
        /// Validate
        /// </summary>
        /// <param name="errors">Parameter </param>
        /// <returns>Parameter </returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Test
        /// </summary>
        /// <param name="errors">Parameter </param>
        /// <returns>Parameter </returns>
        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Put
        /// </summary>
        /// <param name="cmd">Parameter</param>
        /// <returns>Parameter</returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Get
        /// </summary>
        /// <param name="msg"></param>
        /// <returns>Parameter</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// PutDataAuto
        /// </summary>
        /// <param name="data">Parameter</param>
        /// <returns>Parameter</returns>
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// GetDataAuto
        /// </summary>
        /// <param name="data">Parameter</param>
        /// <returns>Parameter</returns>
        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// RunSerial
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }
    }
}
