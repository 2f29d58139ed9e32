using System;
using DataIO.Logger;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using AlgoI2CPhy;
using AlgoFoundation;
using AlgoObsariaA7;
using ViperExceptions;

namespace AlgoObsariaA70
{
    /// <summary>
    /// Puts the chip into programming mode. Run must complete before any memory operation that
    /// expects the chip to answer smart-card commands.
    /// </summary>
    public class ObsariaA70EnterProgMode : IRun
    {
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70Data _i2Ca7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;

        /// <summary>
        /// class constructor.
        /// </summary>
        public ObsariaA70EnterProgMode(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
        {
            // Fill in class members
            _api = api;
            _parms = parameters;
            _i2Ca7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            // Has no effect, because the Enabled setter ignores its value and the getter always
            // returns true.
            Enabled = true;
        }

        /// <summary>
        /// Gets a value indication that the operation is optional, meaning it will be included in an ExecutionPlan.
        /// </summary>
        public bool Optional { get { return false; } }

        /// <summary>
        /// Gets/Sets a flag indicating whether or not an operation is enabled for an ExecutionPlan.
        /// </summary>
        public bool Enabled { get { return true; } set { } }

        /// <summary>
        /// Name of the operation.
        /// </summary>
        public string Name { get { return "Smart Card Interface - Enter Programming Mode"; } }

        /// <summary>
        /// Meta data flag to indicate if an operation modifies the device.
        /// </summary>
        public bool ModifiesDevice { get { return false; } }

        /// <summary>
        ///   Execute the operation
        /// </summary>
        public void Run()
        {
            // This single byte is sent before the soft reset so that the reset exchange starts
            // from a known state.
            _obsariaSmartCard.SendByte(0x0f, 200);

            // Soft Reset Response
            I2CApiResponseFifo response = _obsariaSmartCard.SoftReset();
            // A good reset answer is exactly 01 then 00. The first two response bytes are indexed
            // before Fail is checked, so a reply shorter than two bytes throws an index exception
            // instead of the device exception.
            if (response.ResponseData[0] != 0x01 || response.ResponseData[1] != 0x00 || response.Fail)
            {
                throw new ViperException(ErrorCodes.A7000CardReaderCommandSendFailed,
                    string.Format(" Soft Reset Failed: Size:{0:X2} - PCB:{1:X2} ", response.ResponseData[0],
                        response.ResponseData[1]));
            }

            // Read Answer to Reset
            response = _api.ReadFifoData(0x2F, 0xFFFF, 200, 0);
            Logger.Info(" #####  Read Answer to Reset() - Length: {0:X2}", response.ResponseData.Length);
            _obsariaSmartCard.WriteBufferToLogFile(" #####  Read Answer to Reset(): ", response.ResponseData);
            // Device info is logged only in debug mode and only when the answer is longer than 4
            // bytes. The two leading bytes are dropped first.
            if (_parms.IsDebug && (response.ResponseData.Length > 4))
            {
                // For example, a 20-byte answer gives 18 bytes of device info, starting at index
                // 2.
                var devinfo = new byte[response.ResponseData.Length - 2];
                Array.Copy(response.ResponseData, 2, devinfo, 0, response.ResponseData.Length - 2);
                _obsariaSmartCard.ExtractDeviceInfoToLogFile(devinfo);
            }

            // A failed answer-to-reset read is still logged in full before this check throws.
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.A7000CardReaderCommandSendFailed,
                    string.Format(" Read Answer to Reset: Failed = {0} ", response.Fail));
            }

            // Read Parameter Exchange Answer
            response = _api.ReadFifoData(0xFF, 2, 200, 0);
            // The two bytes are logged before Fail is checked, so a short failed reply throws an
            // index exception here.
            Logger.Info(" #####  Parameter Exchange(): {0:X2}-{1:X2}", response.ResponseData[0], response.ResponseData[1]);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.A7000CardReaderCommandSendFailed,
                    string.Format(" Read Answer to Reset: Failed = {0} ", response.Fail));
            }
            // The parameter exchange is accepted only when the answer is exactly 01 CC.
            if (response.ResponseData[0] != 0x01 || response.ResponseData[1] != 0xCC)
            {
                throw new ViperException(ErrorCodes.A7000CardReaderCommandSendFailed,
                    string.Format(" Parameter Exchange: Failed = {0}-{1} ", response.ResponseData[0],
                        response.ResponseData[1]));
            }
        }

        /// <summary>
        /// Check for validation errors.
        /// </summary>
        /// <param name="errors">Collection of validation Errors.</param>
        /// <returns>true if errors otherwise no errors false.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Always reports that there are no validation errors.
            return false;
        }

        /// <summary>
        /// Provides self test for operation.
        /// </summary>
        /// <param name="errors">Provides access to errors</param>
        /// <returns>true if test passed; otherwise false.</returns>
        public bool Test(Collection<DriverValidationError> errors)
        {
            // Always reports that the self test failed.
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
        /// Places data onto Request Queue.
        /// </summary>
        /// <param name="data">Data requested for the queue.</param>
        /// <returns>Returns data</returns>
        public byte[] PutData(byte[] data)
        {
            // Returns a new empty array each call and does not use the input.
            return new byte[0];
        }

        /// <summary>
        /// Gets Data from queue.
        /// </summary>
        /// <param name="data">dummy data</param>
        /// <returns>returns the queue data</returns>
        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }


        /// <summary>
        /// Get Run Serialize flag.
        /// </summary>
        public bool RunSerial { get { return true; } }

        /// <summary>
        /// Gets The class logger.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
