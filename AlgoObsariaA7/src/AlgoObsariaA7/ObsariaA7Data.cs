/*
 * Holds the key and certificate byte buffers shared by the algorithm and its operations, together
 * with status flags and the current error code. Init allocates every buffer as 64 zero bytes,
 * Reset zeroes only the three certificate buffers, and CheckStatusBytes turns a non-success
 * smart-card status into a ViperException.
 */
using System;
using AlgoI2CPhy;
using ViperExceptions;
using AlgoFoundation;
using System.Text;


using DataIO.Logger;


namespace AlgoObsariaA7
{
    public class ObsariaA7Data : MarshalByRefObject
    {
        /// <summary>
        /// Back reference to the owning algorithm; it is null when the parameterless constructor is
        /// used.
        /// </summary>
        public ObsariaA7Algo Ref;
        private int _certSize;

        public ObsariaA7Data()
        {
            IsInitialized = false;
            Ref = null;
        }
        public ObsariaA7Data(ObsariaA7Algo classRef)
        {
            IsInitialized = false;
            Ref = classRef;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
#region Member variables

        public ErrorCodes CurrentErrorCode { get; set; }

        public bool IsInitialized { get; set; } // this is set through the device specific init function call
        public bool Script9Initialized { get; set; }
        public bool RootCaKeyBInitialized { get; set; }

        public byte[] OemSigKey { get; set; }
        public byte[] RootCaKeyA { get; set; }
        public byte[] RootCaKeyB { get; set; }
        public byte[] AdminKey { get; set; }
        public byte[] DevicePublicKey { get; set; }
        public byte[] CertData { get; set; }
        public byte[] TempCertData { get; set; }
        public byte[] FinalCertData { get; set; }
        #endregion

        #region Member Functions
        /// <summary>
        /// Must run before Reset or CollectDeviceInfo, because it allocates the buffers they read.
        /// </summary>
        public void Init(IAlgoI2CApi api, int certSize)
        {
            _certSize = certSize;
            IsInitialized = true;
            Script9Initialized = false;
            RootCaKeyBInitialized = false;
            CurrentErrorCode = ErrorCodes.AlgoSuffPageBufferSuccess;

            // Each buffer is 64 bytes and starts zero-filled.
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
        /// Lengths are kept, and the key buffers are left untouched.
        /// </summary>
        public void Reset()
        {
            Array.Clear(CertData, 0, CertData.Length);
            Array.Clear(TempCertData, 0, TempCertData.Length);
            Array.Clear(FinalCertData, 0, FinalCertData.Length);
        }

        /// <summary>
        /// Each byte becomes a space plus two uppercase hex digits, so {0x0A, 0xFF} gives " 0A FF"
        /// and an empty array gives "".
        /// </summary>
        public string ConvertByteToString(byte[] buffer)
        {
            StringBuilder strBuilder = new StringBuilder();
            foreach (byte b in buffer)
                strBuilder.Append(string.Format(" {0:X2}", b));
            return strBuilder.ToString();
        }


        public void CheckStatusBytes(Enum errorCode, string currentOperation, ScReturn retValue)
        {
            // Only SW1 0x90 with SW2 0x00 passes. For example, 0x90 0x01 throws with "<operation>
            // - Failed: SW1:0x90, SW2:0x01".
            if ((retValue.Sw1 != 0x90) || (retValue.Sw2 != 0x00))
            {
                throw new ViperException(errorCode, String.Format("{0} - Failed: SW1:0x{1:X2}, SW2:0x{2:X2}", currentOperation, retValue.Sw1, retValue.Sw2));
            }
        }

        #endregion
    }
}
