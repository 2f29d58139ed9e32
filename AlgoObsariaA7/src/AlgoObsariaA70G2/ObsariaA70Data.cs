/*
 * Per-driver store shared by every operation. It holds the keys, the device public key and the
 * certificate buffers that the steps fill and read, plus helpers for hex formatting and
 * status-word checks. Init must run before use, because it allocates every buffer. Reset later
 * zeros the certificate buffers, keeps their sizes and leaves the keys alone. Deriving from
 * MarshalByRefObject means callers in another application domain reach it through a proxy.
 */
using System;
using System.Text;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoObsariaA70G2
{
    public class ObsariaA70Data : MarshalByRefObject
    {
        /// <summary>
        /// Back-reference to the owning driver, null when the parameterless constructor is used;
        /// the challenge step calls the appliance through it.
        /// </summary>
        public ObsariaA70AlgoG2 Ref;

        // Change based on the Certificate size from OBSARIA

        private int _certSize;

        public uint ScriptDeviceContext; // save the value here.
        public byte[] ScriptProductProperties { get; set; }

        #region Protected

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion

        public ObsariaA70Data()
        {
            IsInitialized = false;
            Ref = null;
        }

        public ObsariaA70Data(ObsariaA70AlgoG2 classRef)
        {
            IsInitialized = false;
            Ref = classRef;
        }

        public ErrorCodes CurrentErrorCode { get; set; }
        public bool IsInitialized { get; set; }
        public bool Script9Initialized { get; set; }           // used to indicate GetParameter was successful
        public bool RootCaKeyBInitialized { get; set; }        // Used to check if the 2nd Root CA Key should be written
        public byte[] OemSigKey { get; set; }
        public byte[] RootCaKeyA { get; set; }
        public byte[] RootCaKeyB { get; set; }
        public byte[] AdminKey { get; set; }
        public byte[] DevicePublicKey { get; set; }

        public byte[] CertData { get; set; }        // Must contain the certificate data to be written to the device(Script File)
        public byte[] TempCertData { get; set; }    // Holds the certificate for verifying and challenging the chip (Script File)
        public byte[] FinalCertData { get; set; }   // The received certificate from the Secure Appliance (Verfiy Chip)


        /// <summary>
        /// Allocates fresh 64-byte buffers for all keys and certificates, discarding earlier
        /// contents, clears both flags and sets the default error code.
        /// </summary>
        public void Init(IAlgoI2CApi api, int certSize)
        {
            _certSize = certSize;
            IsInitialized = true;
            Script9Initialized = false;
            RootCaKeyBInitialized = false;
            CurrentErrorCode = ErrorCodes.PlatformValidationFailed;

            OemSigKey = new byte[64];
            RootCaKeyA = new byte[64];
            RootCaKeyB = new byte[64];
            AdminKey = new byte[64];

            DevicePublicKey = new byte[64];
            
            CertData = new byte[64];
            TempCertData = new byte[64];
            FinalCertData = new byte[64];
        }

        /// <summary>
        /// Zeros the three certificate buffers in place; their lengths and all key buffers stay as
        /// they are. Called before Init it throws, because the buffers are still null.
        /// </summary>
        public void Reset()
        {
            System.Array.Clear(CertData, 0, CertData.Length);
            System.Array.Clear(TempCertData, 0, TempCertData.Length);
            System.Array.Clear(FinalCertData, 0, FinalCertData.Length);
        }

        /// <summary>
        /// Each byte is written as a space plus two upper-case hex digits, so {0x0A, 0xFF} gives "
        /// 0A FF"; an empty buffer gives an empty string.
        /// </summary>
        public string ConvertByteToString(byte[] buffer)
        {
            var returnString = new StringBuilder();

            foreach (var data in buffer)
            {
                returnString.Append(string.Format(" {0:X2}", data));
            }
            return returnString.ToString();
        }

        /// <summary>
        /// Throws with the given code unless the status is exactly 90 00. For example, 6A 80 with
        /// "Write" gives "Write - Failed: SW1:0x6A, SW2:0x80".
        /// </summary>
        public void CheckStatusBytes(Enum errorCode, string currentOperation, ScReturn retValue)
        {
            if ((retValue.Sw1 != 0x90) || (retValue.Sw2 != 0x00))
            {
                throw new ViperException(errorCode, string.Format("{0} - Failed: SW1:0x{1:X2}, SW2:0x{2:X2}", currentOperation, retValue.Sw1, retValue.Sw2));
            }
        }
    }
}
