/*
 * Fills the shared ObsariaA70Data with four keys fetched from the secure appliance. Run first
 * resets that shared data. When the condition below holds, it calls the "get_properties" script
 * through InvokeProvideChipData and keeps the raw reply as ScriptProductProperties. It then walks
 * the kwargs dictionary of the parsed reply. Signing, RootCAKeyA, RootCAKeyB and AdminKey are each
 * decoded from hex into 64 bytes of their matching buffer, and a null value zeroes that buffer.
 * Any other key is printed and ignored.
 */
using AlgoFoundation;
using AlgoObsariaA7;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoObsariaA70G2
{
	public class ObsariaA70GetParameterFromSecureApplianceG2 : IOperation, IRun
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
				return "A70xx Get Parameter from Secure Appliance";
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
			// Reset runs before the condition, so every run starts from the reset values whether
			// or not the fetch happens.
			this._i2CA7Data.Reset();
			Console.WriteLine("Scripting DUT:{0}, JobProcess:{1}", this._parms.DutId, this._parms.JobProcess);
			// The fetch runs in job processes 2 and 3 (whose verify steps compare the keys), and
			// only while Script9Initialized is false; every other case just keeps the values left
			// by the reset.
			if ((this._parms.JobProcess == 2 || this._parms.JobProcess == 3) && !this._i2CA7Data.Script9Initialized)
			{
				// The script is called with no arguments. The flags string is built once here and
				// passed unchanged to the appliance call.
				SentriXScriptRpcFormatter sentriXScriptRpcFormatter = new SentriXScriptRpcFormatter();
				byte[] scriptArgsBytes = sentriXScriptRpcFormatter.FormatScriptCallArgs("get_properties", null);
				Console.WriteLine("jsonByteArray: {0}", BitConverter.ToString(scriptArgsBytes));
				string scriptFlags = sentriXScriptRpcFormatter.FormatScriptCallFlags(false, false, false, 65535u);
				Console.WriteLine("scriptFlags: {0}", scriptFlags);
				this._i2CA7Data.ScriptProductProperties = this._i2CA7Data.Ref.InvokeProvideChipData(this._parms.DutId, "guardian-script-call", scriptFlags, scriptArgsBytes);
				// A null reply aborts with a ViperException before any parsing, and it is also
				// left stored in ScriptProductProperties.
				if (this._i2CA7Data.ScriptProductProperties == null)
				{
					throw new ViperException(ErrorCodes.DataWriteFailed, string.Format("Dut {0}: Failed reading Product Properties ", this._parms.DutId));
				}
				object kwargs;
				// A missing kwargs entry is only logged; kwargs then stays null, and the cast and
				// enumeration below throw a NullReferenceException.
				if (!sentriXScriptRpcFormatter.FormatScriptResponse(this._i2CA7Data.ScriptProductProperties).TryGetValue("kwargs", out kwargs))
				{
					Console.WriteLine(" kwargs does not exist. Error! ");
				}
				else
				{
					Console.WriteLine(" kwargs exist. ");
				}
				Dictionary<string, object> properties = (Dictionary<string, object>)kwargs;
				// Keys match only by exact, case-sensitive text. A key absent from the reply
				// leaves its buffer at the value Reset gave it.
				foreach (string key in properties.Keys)
				{
					Console.WriteLine(" Key = {0} ", key);
					object propertyValue;
					switch (key)
					{
					case "Signing":
						if (properties.TryGetValue(key, out propertyValue))
						{
							// Casting the value to string throws InvalidCastException if the
							// appliance sent any other type.
							if ((string)propertyValue != null)
							{
								// Exactly 64 bytes are copied. A decoded key shorter than 64 bytes
								// makes Array.Copy throw, and bytes past index 63 are dropped; for
								// example, a 70-byte key keeps only bytes 0 to 63.
								byte[] signingKey = sentriXScriptRpcFormatter.ConvertHexStringToByteArray((string)propertyValue, false);
								this._obsariaSmartCard.WriteBufferToLogFile("Signing: ", signingKey);
								Array.Copy(signingKey, 0, this._i2CA7Data.OemSigKey, 0, 64);
							}
							else
							{
								Console.WriteLine(" Signing is null ");
								// A null value overwrites the buffer with 64 zero bytes instead of
								// keeping the reset value.
								Array.Copy(new byte[64], 0, this._i2CA7Data.OemSigKey, 0, 64);
							}
						}
						else
						{
							Console.WriteLine(" Signing does not exist! ");
						}
						break;
					case "RootCAKeyA":
						if (properties.TryGetValue(key, out propertyValue))
						{
							if ((string)propertyValue != null)
							{
								byte[] rootCaKeyA = sentriXScriptRpcFormatter.ConvertHexStringToByteArray((string)propertyValue, false);
								this._obsariaSmartCard.WriteBufferToLogFile("RootCAKeyA: ", rootCaKeyA);
								Array.Copy(rootCaKeyA, 0, this._i2CA7Data.RootCaKeyA, 0, 64);
							}
							else
							{
								Console.WriteLine(" RootCAKeyA is null ");
								Array.Copy(new byte[64], 0, this._i2CA7Data.RootCaKeyA, 0, 64);
							}
						}
						else
						{
							Console.WriteLine(" RootCAKeyA does not exist! ");
						}
						break;
					case "RootCAKeyB":
						if (properties.TryGetValue(key, out propertyValue))
						{
							if ((string)propertyValue != null)
							{
								byte[] rootCaKeyB = sentriXScriptRpcFormatter.ConvertHexStringToByteArray((string)propertyValue, false);
								this._obsariaSmartCard.WriteBufferToLogFile("RootCAKeyB: ", rootCaKeyB);
								Array.Copy(rootCaKeyB, 0, this._i2CA7Data.RootCaKeyB, 0, 64);
								// RootCaKeyBInitialized is set only for a non-null value. The
								// check below then clears the buffer whenever the flag is still
								// false at that point.
								this._i2CA7Data.RootCaKeyBInitialized = true;
							}
							else
							{
								Console.WriteLine(" RootCAKeyB is null ");
								Array.Copy(new byte[64], 0, this._i2CA7Data.RootCaKeyB, 0, 64);
							}
							if (!this._i2CA7Data.RootCaKeyBInitialized)
							{
								Array.Clear(this._i2CA7Data.RootCaKeyB, 0, 64);
							}
						}
						else
						{
							Console.WriteLine(" RootCAKeyB does not exist! ");
						}
						break;
					case "AdminKey":
						if (properties.TryGetValue(key, out propertyValue))
						{
							if ((string)propertyValue != null)
							{
								// AdminKey follows the same rules as the other keys: at least 64
								// decoded bytes are required, and a null value means zeros.
								byte[] adminKey = sentriXScriptRpcFormatter.ConvertHexStringToByteArray((string)propertyValue, false);
								this._obsariaSmartCard.WriteBufferToLogFile("AdminKey: ", adminKey);
								Array.Copy(adminKey, 0, this._i2CA7Data.AdminKey, 0, 64);
							}
							else
							{
								Console.WriteLine(" AdminKey is null ");
								Array.Copy(new byte[64], 0, this._i2CA7Data.AdminKey, 0, 64);
							}
						}
						else
						{
							Console.WriteLine(" RootCAKeyB does not exist! ");
						}
						break;
					}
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

		/// <summary>
		/// The constructor only stores its arguments. The Enabled assignment has no effect, because
		/// the setter is empty.
		/// </summary>
		public ObsariaA70GetParameterFromSecureApplianceG2(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA70Data i2Ca7Data, ObsariaA70SmartCard obsariaSmartCard)
		{
			this._api = api;
			this._parms = parameters;
			this._i2CA7Data = i2Ca7Data;
			this._obsariaSmartCard = obsariaSmartCard;
			this.Enabled = true;
		}
	}
}
