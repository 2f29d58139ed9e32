/*
 * Puts the smart card interface into programming mode as one operation step. Run sends one byte,
 * soft-resets the card, reads and logs the answer to reset, then reads a two-byte
 * parameter-exchange reply. Every check in that sequence throws ViperException with
 * SMARTCARD_INITIALIZATION_FAILED when it fails. The other interface members return fixed values.
 */
using AlgoI2CPhy;
using System;
using DataIO.Viper.DriverCommon;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;


using AlgoFoundation;

using ViperExceptions;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Implements IRun and IOperation so it can be run as one step of an operation list.
    /// </summary>
    public class ObsariaA7EnterProgMode : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA70SmartCard _obsariaSmartCard;

        public ObsariaA7EnterProgMode(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70SmartCard obsariaSmartCard)
        {
            _api = api;
            _parms = parameters;
            _obsariaSmartCard = obsariaSmartCard;
            // The Enabled setter discards its value and the getter always returns true, so this
            // assignment has no effect.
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
            get { return "Smart Card Interface - Enter Programming Mode"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Each step depends on the previous one: the soft reset follows the byte send, and the
        /// parameter exchange follows the answer to reset.
        /// </summary>
        public void Run()
        {
            _obsariaSmartCard.SendByte((byte)0x0f, 200);
            I2CApiResponseFifo wrksp = _obsariaSmartCard.SoftReset();
            // Accepts the soft-reset reply only if its first two bytes are 1 and 0 and the Fail
            // flag is clear.
            if ((wrksp.ResponseData[0] != 1) || (wrksp.ResponseData[1] != 0) || (wrksp.Fail))
            {
                throw new ViperException(ErrorCodes.SMARTCARD_INITIALIZATION_FAILED, String.Format(" Soft Reset Failed: Size:{0:X2} - PCB:{1:X2} ", wrksp.ResponseData[0], wrksp.ResponseData[1]));
            }
            // The answer to reset is logged before Fail is checked, so a failed read is still
            // recorded in the log.
            wrksp = _api.ReadFifoData(0x2f, 0xFFFF, 200, 0);
            Logger.Info(" #####  Read Answer to Reset() - Length: {0:X2}", wrksp.ResponseData.Length);
            _obsariaSmartCard.WriteBufferToLogFile(" #####  Read Answer to Reset(): ", wrksp.ResponseData);
            // In debug mode, the first two response bytes are dropped before the device info is
            // extracted. A 10-byte answer, for example, yields an 8-byte context copied from index
            // 2. Answers of 4 bytes or fewer are not passed on.
            if ((_parms.IsDebug) && (wrksp.ResponseData.Length > 4))
            {
                var context = new byte[wrksp.ResponseData.Length - 2];
                Array.Copy(wrksp.ResponseData, 2, context, 0, (wrksp.ResponseData.Length - 2));
                _obsariaSmartCard.ExtractDeviceInfoToLogFile(context);
            }
            if (wrksp.Fail)
            {
                throw new ViperException(ErrorCodes.SMARTCARD_INITIALIZATION_FAILED, String.Format(" Read Answer to Reset: Failed = {0} ", wrksp.Fail));
            }
            // Reads exactly two bytes. Only the pair 01 CC counts as success, and any other pair
            // throws.
            wrksp = _api.ReadFifoData(0xFF, 02, 200, 0);
            Logger.Info(" #####  Parameter Exchange(): {0:X2}-{1:X2}", wrksp.ResponseData[0], wrksp.ResponseData[1]);
            if (wrksp.Fail)
            {
                throw new ViperException(ErrorCodes.SMARTCARD_INITIALIZATION_FAILED, String.Format(" Read Answer to Reset: Failed = {0} ", wrksp.Fail));
            }
            if ((wrksp.ResponseData[0] != 1) || (wrksp.ResponseData[1] != 0xcc))
            {
                throw new ViperException(ErrorCodes.SMARTCARD_INITIALIZATION_FAILED, String.Format(" Parameter Exchange: Failed = {0}-{1} ", wrksp.ResponseData[0], wrksp.ResponseData[1]));
            }
        }

        /// <summary>
        /// Validate and Test always return false, and Put, Get, PutData and GetData return null or
        /// an empty array, so callers get no data from this step.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(System.Collections.ObjectModel.Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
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
            return (new byte[0]);
        }

        public byte[] GetData(byte[] data)
        {
            return (new byte[0]);
        }

        /// <summary>
        /// Returns true, so this step reports that it runs serially.
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }
    }
}
