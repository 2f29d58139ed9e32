/*
 * Runs a challenge-response check on the chip, and only when JobProcess is SecureProgramAndVerify
 * or SecureVerifyOnly. Run asks the device for 32 random bytes and XORs them with 32 random bytes
 * made on the host. It sends the result to the chip for signing, extracts the signature, and packs
 * the challenge, the signature and FinalCert0Data into one buffer for Ref.InvokeProvideChipData.
 * Any status word other than 90 00, or a reply whose first byte is zero, throws ViperException
 * with PRODUCT_CHID_L2_AUTH_FAILED. The shared ObsariaA70Data must have Ref and FinalCert0Data set
 * before Run is called.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoObsariaA7;

namespace AlgoObsariaA70
{
	public class ObsariaA70ChallengeChip : IRun, IOperation
	{
		private A7000Parameters _parms;
		private IAlgoI2CApi _api;
		private ObsariaA70Data _i2CA7Data;
		private ObsariaA70SmartCard _obsariaSmartCard;
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		public ObsariaA70ChallengeChip(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
		{
			_api = api;
			_parms = parameters;
			_i2CA7Data = i2Ca7Data;
			_obsariaSmartCard = obsariaSmartCard;
			// The Enabled setter ignores its value and the getter returns true, so this assignment
			// changes nothing.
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
			get { return "OBSARIA A70 - Challenge Chip"; }
		}

		public bool ModifiesDevice
		{
			get { return true; }
		}

		public void Run()
		{
			// Any other JobProcess value makes Run return without sending anything to the device.
			if ((_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureProgramAndVerify)) ||
			    (_parms.JobProcess == Convert.ToInt32(ObsariaA70Algo.JobProgVerifyProcessA70.SecureVerifyOnly)))
			{
				Logger.Info(" ---------------- Prepare a random challenge -----------------------");

				byte dataLen = 32;
				// The last byte is dataLen, so this command asks the device for exactly 32 bytes.
				byte[] cmd = { 0x80, 0x1A, 0x01, 0x00, 0x04, 0x1D, 0x02, 0x00, dataLen };
				_obsariaSmartCard.BlockWrite(cmd, 200);
				ScReturn sc = _obsariaSmartCard.A70BlockRead(200);
				if (_parms.IsDebug)
				{
					Logger.Info(
						" **** Dut {0}: Get 32 random bytes - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
						_parms.DutId, sc.Tag, sc.Length, sc.Sw1, sc.Sw2);
				}
				// The length check guarantees RetData holds exactly 32 bytes. The XOR loop and the
				// fixed 32-byte slot in valueArray both rely on that size.
				if (sc.Sw1 != 0x90 || sc.Sw2 != 0x00 || sc.RetData.Length != dataLen)
				{
					throw new ViperException(ErrorCodes.PRODUCT_CHID_L2_AUTH_FAILED,
						string.Format(
							" Get 32 random bytes failed: Length:0x{0:X2} - SW1:0x{1:X2} - SW2:0x{2:X2} ",
							sc.RetData.Length, sc.Sw1, sc.Sw2));
				}

				if (_parms.IsDebug)
				{
					_obsariaSmartCard.WriteBufferToLogFile(
						string.Format(" **** Dut {0}: Get 32 random bytes - Data: ", _parms.DutId), sc.RetData);
				}
				Logger.Info(" **** Dut {0}: Get 32 random bytes - Succeeded", _parms.DutId);
				// These host bytes are mixed in so that the final challenge depends on randomness
				// from both the host and the device.
				byte[] local = new byte[dataLen];
				RandomNumberGenerator r = RandomNumberGenerator.Create();
				r.GetBytes(local);

				if (_parms.IsDebug)
				{
					_obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Local random bytes: ", _parms.DutId),
						local);
				}
				// The XOR is done in place, so sc.RetData becomes the challenge used both for the
				// chip and for the host check. For example, device byte 0xA5 XOR local byte 0x0F
				// gives 0xAA.
				for (int n = 0; n < local.Length; n++)
				{
					sc.RetData[n] ^= local[n];
				}
				Logger.Info(" ---------------- Challenge the chip ----------------------");
				byte[] chipChallenge = new byte[10];
				chipChallenge[0x00] = 0x80;
				chipChallenge[0x01] = 0x18;
				chipChallenge[0x02] = 0x01;
				chipChallenge[0x03] = 0x00;
				// Byte 4 counts the five bytes that follow in this header (indices 5 to 9) plus
				// the data. With 32 data bytes that is 37, or 0x25.
				chipChallenge[0x04] = (byte)(sc.RetData.Length + 5);
				chipChallenge[0x05] = 0x02;
				chipChallenge[0x06] = 0x01;
				chipChallenge[0x07] = 0x00;
				chipChallenge[0x08] = 0x17;
				// Byte 9 is the challenge length alone, 32 (0x20).
				chipChallenge[0x09] = (byte)sc.RetData.Length;

				_obsariaSmartCard.BlockWrite(chipChallenge, sc.RetData, 200);
				ScReturn scReturn = _obsariaSmartCard.A70BlockRead(200);
				if (_parms.IsDebug)
				{
					Logger.Info(
						" **** Dut {0}: Get Signature of Challenge - Tag:0x{1:X2}, Length:0x{2:X2} - SW1:0x{3:X2} - SW2:0x{4:X2}",
						_parms.DutId, scReturn.Tag, scReturn.Length, scReturn.Sw1, scReturn.Sw2);
				}
				if (scReturn.Sw1 != 0x90 || scReturn.Sw2 != 0x00)
				{
					throw new ViperException(ErrorCodes.PRODUCT_CHID_L2_AUTH_FAILED,
						string.Format(" Get Signature of Challenge failed: SW1:0x{0:X2} - SW2:0x{1:X2} ", scReturn.Sw1,
							scReturn.Sw2));
				}
				Logger.Info(" **** Dut {0}: Get Signature of Challenge - Succeeded", _parms.DutId);
				byte[] ecdsaSig;
				// ecdsaSig is parsed out of the chip's response and is later copied as exactly 64
				// bytes.
				_obsariaSmartCard.A70ExtractSignature(out ecdsaSig, scReturn.RetData);
				if (_parms.IsDebug)
				{
					_obsariaSmartCard.WriteBufferToLogFile(
						string.Format(" **** Dut {0}: Extracted Signature - Data: ", _parms.DutId), ecdsaSig);
				}
				Logger.Info(" -------------- Call Host for validation of challenge ----------------");

				//Package data for use by DeviceSpecificApi (including any required keys)
				byte[] valueArray = new byte[104 + _i2CA7Data.FinalCert0Data.Length];

				// valueArray layout: bytes 0-1 hold the challenge length, bytes 2-3 the signature
				// length, bytes 4-7 stay zero, bytes 8-39 the challenge, bytes 40-103 the
				// signature, and bytes 104 onward the certificate. BitConverter.GetBytes uses
				// machine byte order, so on little-endian hosts a length of 32 is stored as 0x20
				// 0x00.
				int tgt = 0;
				Array.Copy(BitConverter.GetBytes(sc.RetData.Length), 0, valueArray, tgt, 2);
				var s = BitConverter.GetBytes(ecdsaSig.Length);
				tgt += 2;
				Array.Copy(s, 0, valueArray, tgt, 2);
				// tgt jumps from 2 to 8, which leaves bytes 4-7 at zero.
				tgt = 8;
				Array.Copy(sc.RetData, 0, valueArray, tgt, sc.RetData.Length);
				tgt += 32;
				// Exactly 64 bytes are copied whatever ecdsaSig.Length is. If the signature has
				// fewer bytes, Array.Copy throws.
				Array.Copy(ecdsaSig, 0, valueArray, tgt, 64);
				tgt += 64;
				Array.Copy(_i2CA7Data.FinalCert0Data, 0, valueArray, tgt, _i2CA7Data.FinalCert0Data.Length);

				// The host's verdict comes back as a byte array. Its contents decide pass or fail
				// below.
				byte[] ret = _i2CA7Data.Ref.InvokeProvideChipData(_parms.DutId, "ecdsa-verify-hash", "tbd",
					valueArray);
				if (_parms.IsDebug)
				{
					_obsariaSmartCard.WriteBufferToLogFile(
						string.Format(" **** Dut {0}: Challenge Return - Data: ", _parms.DutId), ret);
				}
				// Only the first byte is read, and zero means failure. A null or empty ret makes
				// BitConverter.ToBoolean throw before this check.
				if (!BitConverter.ToBoolean(ret, 0) == true)
					throw new ViperException(ErrorCodes.PRODUCT_CHID_L2_AUTH_FAILED,
						" Device Challenge Failed ");
				Logger.Info(" ********************************* Challenge passed ******************");
			}
		}

		/// <summary>
		/// Validate and Test return false, Put and Get return null, and PutData and GetData return
		/// an empty array. None of them touch the device.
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
