/*
 * Reads the certificate from the device and has the secure appliance check it, in job processes 2
 * and 3 only. Run sends a fixed read request and copies the reply into TempCertData. In process 2
 * that copy must first equal the expected CertData. The certificate is then sent as a hex string
 * to the "verify" script, with ScriptDeviceContext in the flags. Run throws unless the reply's
 * kwargs holds a "Verified" entry that is true; on success the certificate is copied into
 * FinalCertData.
 */
using AlgoFoundation;
using AlgoObsariaA7;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
namespace AlgoObsariaA70G2
{
	public class ObsariaA70VerifyCertificateG2 : IOperation, IRun
	{
		private A7000Parameters _parms;
		private IAlgoI2CApi _api;
		private ObsariaA70Data _i2CA7Data;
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
				return "OBSARIA A70 - Verify Certificate";
			}
		}
		public bool ModifiesDevice
		{
			get
			{
				return true;
			}
		}
		public void Run()
		{
			if (this._parms.JobProcess == 2 || this._parms.JobProcess == 3)
			{
				ObsariaA70VerifyCertificateG2.Logger.Info(" -------- Verify X.509 Certificate  ----------------------------------", new object[0]);
				byte[] certReadRequest = new byte[]
				{
					128,
					10,
					1,
					0,
					0,
					0,
					3,
					2,
					1,
					0
				};
				this._obsariaSmartCard.BlockWrite(certReadRequest, 0u);
				ScReturn scReturn = this._obsariaSmartCard.A70BlockReadMoreData(200u);
				// TempCertData gets a new array sized to the reply, so it no longer depends on the
				// ScReturn buffer.
				this._i2CA7Data.TempCertData = new byte[scReturn.RetData.Length];
				Array.Copy(scReturn.RetData, 0, this._i2CA7Data.TempCertData, 0, scReturn.RetData.Length);
				// The arrays are compared by content, so this is true when the device certificate
				// differs from the expected one.
				if (this._parms.JobProcess == 2 && !this._i2CA7Data.CertData.SequenceEqual(this._i2CA7Data.TempCertData))
				{
					this._obsariaSmartCard.WriteBufferToLogFile(string.Format(" **** Dut {0}: Get Ecc Public Key - Data: ", this._parms.DutId), this._i2CA7Data.TempCertData);
					throw new ViperException(ErrorCodes.DataVerifyFailed, " Certificate from device is not a match ");
				}
				// Process 3 skips the comparison with CertData but still sends the device
				// certificate for verification.
				object[] scriptArgs = new object[1];
				SentriXScriptRpcFormatter sentriXScriptRpcFormatter = new SentriXScriptRpcFormatter();
				Console.WriteLine(" Adding Serial Number from file ");
				// The single script argument is the whole certificate from the device, as one hex
				// string.
				scriptArgs[0] = sentriXScriptRpcFormatter.ConvertByteArrayToHexString(this._i2CA7Data.TempCertData);
				Console.WriteLine("TempCertData: {0}", scriptArgs[0]);
				byte[] scriptArgsBytes = sentriXScriptRpcFormatter.FormatScriptCallArgs("verify", scriptArgs);
				string scriptFlags = sentriXScriptRpcFormatter.FormatScriptCallFlags(false, true, false, this._i2CA7Data.ScriptDeviceContext);
				Console.WriteLine("scriptFlags: {0}", scriptFlags);
				byte[] scriptResponse = this._i2CA7Data.Ref.InvokeProvideChipData(this._parms.DutId, "guardian-script-call", scriptFlags, scriptArgsBytes);
				object kwargs;
				if (!sentriXScriptRpcFormatter.FormatScriptResponse(scriptResponse).TryGetValue("kwargs", out kwargs))
				{
					Console.WriteLine(" kwargs does not exist. Error! ");
				}
				else
				{
					Console.WriteLine(" kwargs exist. ");
				}
				// scriptVerify starts at 0, so the step fails unless a "Verified" entry is found
				// and is true. For example, a reply without that key and a reply with Verified
				// false both throw DataVerifyFailed.
				byte[] scriptVerify = new byte[1];
				Dictionary<string, object> scriptOutputs = (Dictionary<string, object>)kwargs;
				foreach (string key in scriptOutputs.Keys)
				{
					Console.WriteLine("Script 1 Key = {0} ", key);
					if (key == "Verified")
					{
						object verified;
						if (scriptOutputs.TryGetValue(key, out verified))
						{
							// The cast requires a boolean; any other type for Verified throws
							// InvalidCastException.
							bool verifiedStatus = (bool)verified;
							Console.WriteLine(" Verified:{0} ", verifiedStatus);
							scriptVerify[0] = Convert.ToByte(verifiedStatus);
						}
						else
						{
							Console.WriteLine(" Verified does not exist! ");
						}
					}
				}
				if (scriptVerify[0] == 0)
				{
					throw new ViperException(ErrorCodes.DataVerifyFailed, " Certificate from device was failed by the Secure Appliance.");
				}
				// FinalCertData is replaced only after every check has passed, so a failure leaves
				// its earlier value in place.
				this._i2CA7Data.FinalCertData = new byte[this._i2CA7Data.TempCertData.Length];
				Array.Copy(this._i2CA7Data.TempCertData, 0, this._i2CA7Data.FinalCertData, 0, this._i2CA7Data.TempCertData.Length);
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

		public ObsariaA70VerifyCertificateG2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
		{
			this._api = api;
			this._parms = parameters;
			this._i2CA7Data = i2Ca7Data;
			this._obsariaSmartCard = obsariaSmartCard;
			this.Enabled = true;
		}
	}
}
