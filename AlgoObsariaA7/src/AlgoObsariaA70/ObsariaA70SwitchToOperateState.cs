/*
 * Moves the device into its operate state at the end of a secure programming job, when the caller
 * asks for it. The target state is fixed at construction. Run sends the switch command only when
 * the job process is secure program-and-verify and that state is OperateState; otherwise it only
 * logs that nothing changes. The command goes out as a BlockWrite followed by an A70BlockRead
 * through the smart card abstraction. Any status other than 0x90 0x00 ends the step with an
 * INVALID_STATE exception.
 */
using System;
using DataIO.Viper.DriverInterface.Driver;
using AlgoI2CPhy;
using ViperExceptions;
using DataIO.Logger;
using AlgoFoundation;
using System.Collections.ObjectModel;

namespace AlgoObsariaA70
{
    public class ObsariaA70SwitchToOperateState : IRun, IOperation
    {
        private readonly AlgoObsariaA7.A7000Parameters _parms;
        private readonly IAlgoI2CApi _api;
        private readonly ObsariaA70Data _i2CA7Data;
        private readonly AlgoObsariaA7.ObsariaA70SmartCard _obsariaSmartCard;
        /// <summary>
        /// Requested state from the caller; set once in the constructor and only compared in Run,
        /// so one instance always makes the same decision.
        /// </summary>
        private ObsariaA70Algo.DeviceState _state;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parameters">Algorithm parameters</param>
        /// <param name="api">A7xx I2C API algorithm</param>
        /// <param name="i2Ca7Data">Algorithm Data repository</param>
        /// <param name="obsariaSmartCard">SmartCatrd abstraction</param>
        /// <param name="state">Return state from call caller, bootloader or operate</param>
        public ObsariaA70SwitchToOperateState(IAlgoI2CApi api, AlgoObsariaA7.A7000Parameters parameters, ObsariaA70Data i2Ca7Data,
                                            AlgoObsariaA7.ObsariaA70SmartCard obsariaSmartCard, ObsariaA70Algo.DeviceState state)
        {
            /* Saving Parameter For Future use */
            _api = api;
            _parms = parameters;
            _i2CA7Data = i2Ca7Data;
            _obsariaSmartCard = obsariaSmartCard;
            _state = state;
            // Enabled ignores writes and always reads true, so this assignment changes nothing.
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
            get { return "OBSARIA A70 -  Switch to Operate State"; }
        }

        public bool ModifiesDevice
        {
            // True because Run can change the device's state.
            get { return true; }
        }

        /// <summary>
        /// Execute method
        /// </summary>
        public void Run()
        {
            // Logged on every run, so the log shows the process and the requested state even when
            // no command is sent.
            Logger.Info(" **** Dut {0}: Switch to Operate State - Process:{1} - State_{2}",_parms.DutId, _parms.JobProcess, _state);
            if (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify))
            {
                // Any requested state other than OperateState sends nothing and only logs that the
                // state is left as it is.
                if (_state == ObsariaA70Algo.DeviceState.OperateState)
                {
                    Logger.Info(" -------- Switch to Operate State ------------------------------");
                    byte[] cmdSwitchOperate = {0x80, 0x02, 0x02, 0x00, 0x00};
                    _obsariaSmartCard.BlockWrite(cmdSwitchOperate, 200u);
                    // The read must follow the write so that the status bytes checked below belong
                    // to this command.
                    var ret = _obsariaSmartCard.A70BlockRead(200u, false);

                    // Debug mode logs the status bytes and the returned data before they are
                    // checked, so a failing reply is still recorded before the exception.
                    if (_parms.IsDebug)
                    {
                        Logger.Info(" **** Dut {0}: Switch to Operate State - SW1:0x{1:X2} - SW2:0x{2:X2}",_parms.DutId, ret.Sw1,ret.Sw2);
                        _obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Switch to Operate State - Data: ",_parms.DutId), ret.RetData);
                    }
                    // Only the pair 0x90 0x00 counts as success. Any other pair, for example 0x6A
                    // 0x80, throws with both bytes shown in hex in the message.
                    if ((ret.Sw1 == 0x90) &&
                        (ret.Sw2 == 0x00))
                    {
                        Logger.Info(@" **** Dut {0}: Switch to Operate State ", _parms.DutId);
                    }
                    else
                    {
                        throw new ViperException((ErrorCodes)AlgoError.INVALID_STATE, string.Format(
                            " Switch to Operate State Failed: SW1=0x{0:X2} - SW2=0x{1:X2} ",
                            ret.Sw1, ret.Sw2));
                    }
                }
                else
                {
                    Logger.Info(" -------- Leave state unchanged -----------------------------");
                }
            }
            else
            {
                // Reached for every job process other than secure program-and-verify; no command
                // is sent.
                Logger.Info(" -------- Verify only; No state change -----------------------------");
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
