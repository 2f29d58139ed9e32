/*
 * Puts the device into programming mode over the smart-card link and checks each handshake step,
 * throwing a ViperException with ScReadFailed at the first failure. Run sends one byte and
 * performs a soft reset whose two-byte reply must be 1 then 0. It then reads and logs the answer
 * to reset, extracting device info from it in debug mode only. Finally it reads two bytes of a
 * parameter exchange, which must be 1 then 204. Each check runs before the next step is sent, so
 * the sequence stops where it failed.
 */
using AlgoFoundation;
using AlgoObsariaA7;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
namespace AlgoObsariaA70G2
{
	public class ObsariaA70EnterProgModeG2 : IOperation, IRun
	{
		private A7000Parameters _parms;
		private IAlgoI2CApi _api;
		private ObsariaA70Data _i2Ca7Data;
		private ObsariaA70SmartCard _obsariaSmartCard;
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
				return "Smart Card Interface - Enter Programming Mode";
			}
		}
		public bool ModifiesDevice
		{
			get
			{
				return false;
			}
		}
		public void Run()
		{
			this._obsariaSmartCard.SendByte(15, 200u);
			I2CApiResponseFifo i2CApiResponse = this._obsariaSmartCard.SoftReset();
			// ResponseData is indexed before Fail is tested. A reply shorter than two bytes
			// therefore throws IndexOutOfRangeException rather than the ViperException.
			if (i2CApiResponse.ResponseData[0] != 1 || i2CApiResponse.ResponseData[1] != 0 || i2CApiResponse.Fail)
			{
				throw new ViperException(ErrorCodes.ScReadFailed, string.Format(" Soft Reset Failed: Size:{0:X2} - PCB:{1:X2} ", i2CApiResponse.ResponseData[0], i2CApiResponse.ResponseData[1]));
			}
			i2CApiResponse = this._api.ReadFifoData(47u, 65535u, 200u, 0u);
			ObsariaA70EnterProgModeG2.Logger.Info(" #####  Read Answer to Reset() - Length: {0:X2}", new object[]
			{
				i2CApiResponse.ResponseData.Length
			});
			// The answer to reset is logged in full before its Fail flag is tested, so a failed
			// read still leaves its bytes in the log.
			this._obsariaSmartCard.WriteBufferToLogFile(" #####  Read Answer to Reset(): ", i2CApiResponse.ResponseData);
			// The device-info dump runs only in debug mode with more than four bytes and skips the
			// first two. For example, a 10-byte reply passes 8 bytes starting at index 2.
			if (this._parms.IsDebug && i2CApiResponse.ResponseData.Length > 4)
			{
				byte[] deviceInfo = new byte[i2CApiResponse.ResponseData.Length - 2];
				Array.Copy(i2CApiResponse.ResponseData, 2, deviceInfo, 0, i2CApiResponse.ResponseData.Length - 2);
				this._obsariaSmartCard.ExtractDeviceInfoToLogFile(deviceInfo);
			}
			if (i2CApiResponse.Fail)
			{
				throw new ViperException(ErrorCodes.ScReadFailed, string.Format(" Read Answer to Reset: Failed = {0} ", i2CApiResponse.Fail));
			}
			// Both bytes are logged before Fail is tested. After that only the exact pair 1, 204
			// is accepted; any other pair fails the parameter exchange.
			i2CApiResponse = this._api.ReadFifoData(255u, 2u, 200u, 0u);
			ObsariaA70EnterProgModeG2.Logger.Info(" #####  Parameter Exchange(): {0:X2}-{1:X2}", new object[]
			{
				i2CApiResponse.ResponseData[0],
				i2CApiResponse.ResponseData[1]
			});
			if (i2CApiResponse.Fail)
			{
				throw new ViperException(ErrorCodes.ScReadFailed, string.Format(" Read Answer to Reset: Failed = {0} ", i2CApiResponse.Fail));
			}
			if (i2CApiResponse.ResponseData[0] != 1 || i2CApiResponse.ResponseData[1] != 204)
			{
				throw new ViperException(ErrorCodes.ScReadFailed, string.Format(" Parameter Exchange: Failed = {0}-{1} ", i2CApiResponse.ResponseData[0], i2CApiResponse.ResponseData[1]));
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

		public ObsariaA70EnterProgModeG2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
		{
			this._api = api;
			this._parms = parameters;
			this._i2Ca7Data = i2Ca7Data;
			this._obsariaSmartCard = obsariaSmartCard;
			// This assignment has no effect, because the setter is empty and the getter returns
			// true.
			this.Enabled = true;
		}
	}
}
