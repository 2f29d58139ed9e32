/*
 * Sends the command that switches the device to the operational state, when the job calls for it.
 * Run acts only in job process 2. If the DeviceState given to the constructor is OperateState, it
 * sends a fixed five-byte command and reads the reply, returning on status 144 then 0 and throwing
 * a ViperException otherwise. Any other state only logs that the device stays in its initial
 * state. Other job processes do nothing beyond the first log line.
 */
using AlgoFoundation;
using AlgoObsariaA7;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
namespace AlgoObsariaA70G2
{
	public class ObsariaA70SwitchOperationalStateG2 : IOperation, IRun
	{
		private A7000Parameters _parms;
		private IAlgoI2CApi _api;
		private ObsariaA70Data _i2CA7Data;
		private ObsariaA70SmartCard _obsariaSmartCard;
		/// <summary>
		/// The target state is fixed at construction, and Run only reads it.
		/// </summary>
		private ObsariaA70AlgoG2.DeviceState _state;
		public bool Optional
		{
			get
			{
				return false;
			}
		}
		public bool Enabled
		{
			get
			{
				return true;
			}
			set
			{
			}
		}
		public string Name
		{
			get
			{
				return "OBSARIA A70 -  Switch Operational State";
			}
		}
		public bool ModifiesDevice
		{
			get
			{
				// Reports true because Run can send the state-changing command.
				return true;
			}
		}
		public void Run()
		{
			ObsariaA70SwitchOperationalStateG2.Logger.Info(" **** Dut {0}: Switch Operational State - Process:{1} - State_{2}", new object[]
			{
				this._parms.DutId,
				this._parms.JobProcess,
				this._state
			});
			if (this._parms.JobProcess == 2)
			{
				if (this._state == ObsariaA70AlgoG2.DeviceState.OperateState)
				{
					ObsariaA70SwitchOperationalStateG2.Logger.Info(" -------- Change state to 'Operational' ------------------------------", new object[0]);
					byte[] operateStateCommand = new byte[]
					{
						128,
						2,
						2,
						0,
						0
					};
					this._obsariaSmartCard.BlockWrite(operateStateCommand, 200u);
					// The reply and its status words are logged before the status is judged, so a
					// failed switch still leaves its data in the log.
					ScReturn scReturn = this._obsariaSmartCard.A70BlockRead(200u, false);
					ObsariaA70SwitchOperationalStateG2.Logger.Info(" **** Dut {0}: Change device state - SW1:0x{1:X2} - SW2:0x{2:X2}", new object[]
					{
						this._parms.DutId,
						scReturn.Sw1,
						scReturn.Sw2
					});
					this._obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Change device state - Data: ", this._parms.DutId), scReturn.RetData);
					if ((int)scReturn.Sw1 == 144 && (int)scReturn.Sw2 == 0)
					{
						ObsariaA70SwitchOperationalStateG2.Logger.Info(" **** Dut {0}: Switch Config succeeded ", new object[]
						{
							this._parms.DutId
						});
						// A successful switch returns here; reaching the throw means the status
						// pair was anything but 144 then 0.
						return;
					}
					throw new ViperException(ErrorCodes.ScReadFailed, string.Format(" Switch Config Command Failed: SW1=0x{0:X2} - SW2=0x{1:X2} ", scReturn.Sw1, scReturn.Sw2));
				}
				else
				{
					ObsariaA70SwitchOperationalStateG2.Logger.Info(" -------- Leave state in 'Initial state' -----------------------------", new object[0]);
				}
			}
		}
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
			return null;
		}
		public string Get(string msg)
		{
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
			get
			{
				return true;
			}
		}

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		public ObsariaA70SwitchOperationalStateG2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard, ObsariaA70AlgoG2.DeviceState state)
		{
			this._api = api;
			this._parms = parameters;
			this._i2CA7Data = i2Ca7Data;
			this._obsariaSmartCard = obsariaSmartCard;
			this._state = state;
			this.Enabled = true;
		}
	}
}
