/*
 * Holds the state for one device that the A70 operations share: keys, certificates, flags, and the
 * Ref back-reference used to call the host. Init has to run before Reset and before anything reads
 * the certificate arrays. The constructors leave them null, and Init replaces them with empty
 * arrays and sets the defaults. The class also offers a hex formatter and a status-word check. It
 * derives from MarshalByRefObject, so it is passed by reference across application domain
 * boundaries.
 */
using System;
using System.Text;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoObsariaA70
{
	public class ObsariaA70Data : MarshalByRefObject
	{
		/// <summary>
		/// Ref is null unless a constructor or a caller sets it. ObsariaA70ChallengeChip calls
		/// through it.
		/// </summary>
		public ObsariaA70Algo Ref = null;
		private int _certSize;
		public uint ScriptDeviceContext;
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		public ObsariaA70Data()
		{
			IsInitialized = false;
			Ref = null;
		}
		public ObsariaA70Data(ObsariaA70Algo classRef)
		{
			IsInitialized = false;
			Ref = classRef;
		}

		public Byte[] ScriptProductProperties { get; set; }

		public ErrorCodes CurrentErrorCode { get; set; }
		public bool IsInitialized { get; set; }
		public bool ScriptPropertiesInitialized { get; set; }
		public bool RootCaKeyBInitialized { get; set; }

		public Byte[] OemSigKey { get; set; }
		public Byte[] RootCaKeyA { get; set; }
		public Byte[] RootCaKeyB { get; set; }
		public Byte[] AdminKey { get; set; }

		public Byte[] DevicePublicKey { get; set; }
		public Byte[] Cert0Data { get; set; }
		public Byte[] Cert1Data { get; set; }
		public Byte[] FinalCert0Data { get; set; }
		public Byte[] FinalCert1Data { get; set; }

		public Byte[] UniqueId { get; set; }

		public Byte[] TlsPublicKey0 { get; set; }
		public Byte[] TlsPrivateKey0 { get; set; }
		public Byte[] TlsPublicKey1 { get; set; }
		public Byte[] TlsPrivateKey1 { get; set; }
		public Byte[] AesKey0 { get; set; }
		public Byte[] AesKey1 { get; set; }
		public Byte[] AesKey2 { get; set; }
		public Byte[] AesKey3 { get; set; }
		public Byte[] AesKey4 { get; set; }
		public Byte[] AesKey5 { get; set; }
		public Byte[] AesKey6 { get; set; }
		public Byte[] AesKey7 { get; set; }
		public Byte[] AesKey8 { get; set; }
		public Byte[] AesKey9 { get; set; }

		public Byte[] WrappingKey { get; set; }
		public bool UseFactoryTls0 { get; set; }
		public bool UseFactoryWrapKey { get; set; }
		public Byte[] ObsariaA70ProductProperties { get; set; }

		public void Init(IAlgoI2CApi api, int certSize)
		{
			_certSize = certSize;
			ScriptDeviceContext = 0xFFFF;
			IsInitialized = true;
			ScriptPropertiesInitialized = false;
			RootCaKeyBInitialized = false;
			CurrentErrorCode = ErrorCodes.PRODUCT_SECURE_PROGVERIFY_ERROR;
			// Empty arrays rather than null let Reset and length-based code run safely right after
			// Init.
			Cert0Data = new byte[0];
			Cert1Data = new byte[0];
			FinalCert0Data = new byte[0];
			FinalCert1Data = new byte[0];
			// These are fixed-size buffers that start zero-filled.
			UniqueId = new byte[20];
			UseFactoryTls0 = false;
			UseFactoryWrapKey = false;
			ObsariaA70ProductProperties = new byte[802];
		}

		public void Reset()
		{
			// Reset zeroes the array contents but keeps their lengths. Right after Init the arrays
			// are empty, so it has no effect, and before Init the null arrays make Array.Clear
			// throw.
			Array.Clear(Cert0Data, 0, Cert0Data.Length);
			Array.Clear(Cert1Data, 0, Cert1Data.Length);
			Array.Clear(FinalCert0Data, 0, FinalCert0Data.Length);
			Array.Clear(FinalCert1Data, 0, FinalCert1Data.Length);
		}

		public string ConvertByteToString(byte[] buffer)
		{
			// Each byte becomes a space followed by two uppercase hex digits. For example {0x0A,
			// 0xFF} gives " 0A FF", and an empty buffer gives "".
			StringBuilder hex = new StringBuilder();
			foreach (byte b in buffer)
			{
				hex.Append(String.Format(" {0:X2}", b));
			}
			return hex.ToString();
		}

		public void CheckStatusBytes(Enum errorCode, string currentOperation, ScReturn retValue)
		{
			// Only 90 00 passes. For example, status 6A 82 with operation "Read" throws "Read -
			// Failed: SW1:0x6A, SW2:0x82" under the errorCode passed in.
			if (retValue.Sw1 != 0x90 || retValue.Sw2 != 0x00)
			{
				throw new ViperException(errorCode,
					string.Format("{0} - Failed: SW1:0x{1:X2}, SW2:0x{2:X2}", currentOperation, retValue.Sw1,
						retValue.Sw2));
			}
		}
	}
}
