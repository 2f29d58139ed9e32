/*
 * Gets the device's TLS key 0 ready for later use. In SecureProgramAndVerify jobs Run first sends
 * a switch-to-Configure command, accepting status 90 00 and 69 82 and throwing on anything else.
 * For verify-only jobs, or program jobs with UseFactoryTls0 set, it then reads public key 0 and
 * drops an optional leading 0x04 byte. It stores the remaining 64 bytes in both DevicePublicKey
 * and TlsPublicKey0 of the shared ObsariaA70Data. Other JobProcess values do nothing, and the
 * members other than Run are fixed stubs.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoObsariaA7;

namespace AlgoObsariaA70
{
	public class ObsariaA70ConfigureECC : IRun, IOperation
	{
		private A7000Parameters _parms;
		private IAlgoI2CApi _api;
		private ObsariaA70Data _i2CA7Data;
		private ObsariaA70SmartCard _obsariaSmartCard;
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		public ObsariaA70ConfigureECC(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
		{
			_api = api;
			_parms = parameters;
			_i2CA7Data = i2Ca7Data;
			_obsariaSmartCard = obsariaSmartCard;
			// The setter is empty and the getter returns true, so Enabled stays true whatever is
			// assigned.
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
			get { return "OBSARIA A70 - Change device to Configure state with support for ECC NIST_P256 "; }
		}

		public bool ModifiesDevice
		{
			get { return true; }
		}

		public void Run()
		{
			// 1. Switch a device to Configure state with additional support ECC). 
			Logger.Info(" **** Dut {0}: Change device to Configure state: JobProcess {1}", _parms.DutId,
				_parms.JobProcess);

			// sc is reused for the response of both stages.
			ScReturn sc;
			if (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify))
			{
				// This is sent only in program-and-verify jobs. In a verify-only job the device
				// state is left as it is.
				byte[] cmdSwitchConfigureECC = { 0x80, 0x02, 0x01, 0x00, 0x06, 0x01, 0x01, 0x02, 0x02, 0x01, 0x03 };
				_obsariaSmartCard.BlockWrite(cmdSwitchConfigureECC, 200);
				sc = _obsariaSmartCard.A70BlockRead(200);

				if (_parms.IsDebug)
				{
					Logger.Info(" **** Dut {0}: Switch device to Configure state - SW1: 0x{1:X2} - SW2: 0x{2:X2}",
						_parms.DutId, sc.Sw1, sc.Sw2);
					_obsariaSmartCard.WriteBufferToLogFile(
						string.Format(" **** Dut {0}: Switch device to Configure state - Data: ", _parms.DutId),
						sc.RetData);
				}
				// 69 82 is treated as "already in Configure state", so running this again on a
				// configured device carries on instead of failing.
				if (sc.Sw1 == 0x69 && sc.Sw2 == 0x82)
				{
					Logger.Info(" **** Dut {0}: Device already 'switched' to Configure state", _parms.DutId);
				}
				else if (sc.Sw1 == 0x90 && sc.Sw2 == 0x00)
				{
					Logger.Info(" **** Dut {0}: Switch_Configure command succeeded ", _parms.DutId);
				}
				else
				{
					throw new ViperException(ErrorCodes.PRODUCT_SECURE_PROGVERIFY_ERROR,
						string.Format(
							" Switch_Configure command Failed: SW1: 0x{0:X2} - SW2: 0x{1:X2} ", sc.Sw1, sc.Sw2));
				}
			}

			// Because of the parentheses, verify-only jobs always read the key. Program jobs read
			// it only when UseFactoryTls0 is true.
			if ((_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify) &&
			     _i2CA7Data.UseFactoryTls0 == true) ||
			    (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureVerifyOnly)))
			{
				Logger.Info(" -------------------------------Read TLS Public Key 0---------------------------------------------");
				byte[] cmdReadTlsPublicKey0 = { 0x80, 0x08, 0x01, 0x00, 0x06, 0x01, 0x01, 0x01, 0x02, 0x01, 0x00 };
				_obsariaSmartCard.BlockWrite(cmdReadTlsPublicKey0, 0);
				sc = _obsariaSmartCard.A70BlockRead(200);
				if (_parms.IsDebug)
				{
					Logger.Info(" **** Dut {0}: Get Public Key - SW1: 0x{1:X2} - SW2: 0x{2:X2}",
						_parms.DutId, sc.Sw1, sc.Sw2);
				}
				if (sc.Sw1 != 0x90 || sc.Sw2 != 0x00)
					throw new ViperException(ErrorCodes.PRODUCT_PROG_READBACK_PROGRAM,
						string.Format(" Unable to read TLS public key 0 - SW1: 0x{0:X2} - SW2: 0x{1:X2} ",
							sc.Sw1, sc.Sw2));
				Logger.Info(" **** Dut {0}: Get Public Key - Succeeded", _parms.DutId);
				int offset = 0;
				// A 65-byte reply that starts with 0x04 has the uncompressed EC point prefix. That
				// byte is skipped, leaving the 64 bytes of X and Y.
				if (sc.RetData.Length == 65 && sc.RetData[0x00] == 0x04) offset = 1;
				// A 65-byte reply with 0x04 gives offset 1 and 64 bytes left, so it passes. A
				// plain 64-byte reply passes with offset 0. A 65-byte reply that starts with any
				// other byte leaves 65, so it throws. An empty reply throws
				// IndexOutOfRangeException while the message is built from RetData[0].
				if (sc.RetData.Length - offset != 64)
					throw new ViperException(ErrorCodes.PRODUCT_SECURE_PROGVERIFY_ERROR,
						string.Format(
							" Unexpected format of public key: First Byte: 0x{0:X2} - Length: 0x{1:X2} ",
							sc.RetData[0], sc.RetData.Length));
				// The same 64 bytes go into two separate arrays, so writing to one key does not
				// change the other.
				_i2CA7Data.DevicePublicKey = new byte[64];
				Array.Copy(sc.RetData, offset, _i2CA7Data.DevicePublicKey, 0, _i2CA7Data.DevicePublicKey.Length);

				_i2CA7Data.TlsPublicKey0 = new byte[64];
				Array.Copy(sc.RetData, offset, _i2CA7Data.TlsPublicKey0, 0, _i2CA7Data.TlsPublicKey0.Length);

				if (_parms.IsDebug)
				{
					_obsariaSmartCard.WriteBufferToLogFile(
						string.Format(" **** Dut {0}: Read device public key - Data: ", _parms.DutId), sc.RetData);
				}
			}
		}

		/// <summary>
		/// Validate and Test return false, Put and Get return null, and the data methods return
		/// empty arrays.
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
	}
}
