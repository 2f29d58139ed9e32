/*
 * Switches the device from its initial state to the operational state as one step of a
 * provisioning job. Run acts only when the job is GetAndWriteCert and the DeviceState given to the
 * constructor is OperateState. It then writes a fixed five-byte command through
 * ObsariaA70SmartCard, reads the reply, and logs the status bytes and data. It throws a
 * ViperException with ScCommandError unless both status bytes equal the OK values. In
 * GetAndWriteCert with any other state it only logs that the device stays in its initial state,
 * and in other job modes Run writes only its opening log line.
 */
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;
using static AlgoObsariaA7.ObsariaA7Algo;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace AlgoObsariaA7
{
    public class ObsariaA70SwitchOperationalState : IRun, IOperation
    {
        #region private data members
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        private ObsariaA7Data _i2CA7Data;
        private ObsariaA70SmartCard _obsariaSmartCard;
        /// <summary>
        /// Fixed at construction; in GetAndWriteCert mode it alone decides whether the state-change
        /// command is sent.
        /// </summary>
        private DeviceState _state;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion

        #region constructor
        public ObsariaA70SwitchOperationalState(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA7Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard, DeviceState state)
        {
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            _state = state;
            Enabled = true;
        }
        #endregion

        #region Implementation of IOperation

        public bool Optional { get { return false; } }
        /// <summary>
        /// Always reads true; the setter discards its value, so the assignment in the constructor
        /// has no effect.
        /// </summary>
        public bool Enabled { get { return true; } set { } }
        public string Name { get { return "OBSARIA A70 -  Switch Operational State"; } }
        public bool ModifiesDevice { get { return true; } }

        public void Run()
        {
            Logger.Info(" **** Dut {0}: Switch Operational State - Process:{1} - State_{2}", _parms.DutId, _parms.JobProcess, _state);

            //
            // Go from Initial Mode to Operational Mode
            //
            if (_parms.JobProcess == (int)JobProcessingStates.GetAndWriteCert)
            {

                if (_state == DeviceState.OperateState)
                {
                    Logger.Info(" -------- Change state to 'Operational' ------------------------------");
                    byte[] operateStateCommand = new byte[] { 0x80, 0x02, 0x02, 0x00, 0x00 };
                    _obsariaSmartCard.BlockWrite(operateStateCommand, 200);

                    ScReturn operateStateResponse = _obsariaSmartCard.A70BlockRead(200);

                    Logger.Info(" **** Dut {0}: Change device state - SW1:0x{1:X2} - SW2:0x{2:X2}", _parms.DutId, operateStateResponse.Sw1, operateStateResponse.Sw2);
                    // The reply data is logged before the status check, so it is on record even
                    // when the command fails.
                    _obsariaSmartCard.WriteBufferToLogFile($" **** Dut {_parms.DutId}: Change device state - Data: ", operateStateResponse.RetData);

                    // Success needs both status bytes to match; any other pair, for example SW1 OK
                    // with a different SW2, throws.
                    if (operateStateResponse.Sw1 == (byte)ScStatus.SwOk1 && operateStateResponse.Sw2 == (byte)ScStatus.SwOk2)
                    {
                        Logger.Info(" **** Dut {0}: Switch Config succeeded ", _parms.DutId);
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.ScCommandError, $" Switch Config Command Failed: SW1=0x{operateStateResponse.Sw1:X2} - SW2=0x{operateStateResponse.Sw2:X2} ");
                    }
                }
                else
                {
                    Logger.Info(" -------- Leave state in 'Initial state' -----------------------------");
                }
            }
        }

        #endregion
        #region Implimentation for IDriver

        /// <summary>
        /// The IDriver members return fixed values and touch no device: Validate and Test return
        /// false, Put and Get return null, and PutData and GetData return an empty array.
        /// </summary>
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
