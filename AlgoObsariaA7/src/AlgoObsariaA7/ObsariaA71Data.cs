/*
 * Holds the per-device working state for the A71 provisioning steps: key, certificate and info
 * buffers, the lookup-table and chunk lists, and status flags. The constructors leave every buffer
 * and list null, so Init must run before Reset or any code that reads the arrays. Init allocates
 * everything at fixed or enum-derived sizes, and Reset then clears the per-device parts in place
 * between devices. ConvertByteToString is a standalone formatting helper that turns a byte array
 * into readable hex text.
 */
using System;
using System.Collections.Generic;
using System.Text;

using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoI2CPhy;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another application domain use this object
    /// through a proxy instead of a copy.
    /// </summary>
    public class ObsariaA71Data:MarshalByRefObject
    {
        #region members
        /// <summary>
        /// Holds whatever the second constructor received and is null after the parameterless one;
        /// nothing in this class reads it.
        /// </summary>
        public ObsariaA71chAlgo ptr;
        /// <summary>
        /// Set only by Init, it sizes both certificate buffers there, and Reset uses it as their
        /// clear length.
        /// </summary>
        public int _certSize;

        #endregion

        #region constructors
        public ObsariaA71Data()
        {
            IsInitialized = false;
            ptr = null;
        }
        /// <summary>
        /// Like the parameterless constructor, this leaves all buffers null until Init is called.
        /// </summary>
        public ObsariaA71Data(ObsariaA71chAlgo classPtr) {
            IsInitialized = false;
            ptr = classPtr;
        }
        #endregion
        #region properties

        public ErrorCodes CurrentErrorCode { get; set; }
        public bool IsInitialized { get; set; }
        public bool Script9Initialized { get; set; }
        public bool RootCaKeyBInitialized { get; set; }
        public byte[] OemSigKey { get; set; }
        public byte[] RootCaKeyA { get; set; }
        public byte[] RootCaKeyB { get; set; }
        public byte[] AdminKey { get; set; }
        public byte[] DevicePublicKey { get; set; }
        public byte[] TempCertData { get; set; }
        public byte[] DeviceCertData { get; set; }
        public byte[] ObsariaA71ChProductProperties { get; set; }

        public byte ReliabilityTest { get; set; }

        public List<ObsariaA71chLookupTableEntry> LookupTableEntries { get; set; }
        public List<ObsariaA71ChGpStorageChunksOffsetAndLength> gpStorageChunksOffsetAndLength { get; set; }
        public byte[] ObsariaA71ChOemSigningKey { get; set; }
        public byte[] ObsariaA71ChEccPublicKeyA { get; set; }
        public byte[] ObsariaA71ChEccPublicKeyB { get; set; }
        public byte[] ObsariaA71ChEccPublicKeyC { get; set; }
        public byte[] ObsariaA71ChEccPublicKeyAprovidedByOem { get; set; }
        public byte[] ObsariaA71ChEccPublicKeyBprovidedByOem { get; set; }
        public byte[] ObsariaA71ChEccPublicKeyCprovidedByOem { get; set; }
        public byte[] ObsariaA71ChCredentialInfo { get; set; }
        public byte[] ObsariaA71ChAppletInfo { get; set; }
        public byte[] ObsariaA71ChUniqueId { get; set; }
        #endregion

        #region methods
        /// <summary>
        /// Calling Init again replaces every buffer and list with a new instance, dropping earlier
        /// contents. CurrentErrorCode starts at the initialization-error value, and only code
        /// outside this method moves it away from that.
        /// </summary>
        public void Init(IAlgoI2CApi api, Int32 certSize)
        {
            _certSize           = certSize;
            IsInitialized       = true;
            Script9Initialized  = false;
            RootCaKeyBInitialized = false;
            this.CurrentErrorCode = ErrorCodes.DE_ALGO_ERROR_DUT_INITIALIZATION_ERROR;
            OemSigKey           = new byte[64];
            RootCaKeyA          = new byte[64];
            RootCaKeyB          = new byte[64];
            AdminKey            = new byte[64];
            DevicePublicKey     = new byte[64];
            TempCertData        = new byte[_certSize];
            DeviceCertData      = new byte[_certSize];
            // The three "provided by OEM" arrays hold one flag byte each, at index 0.
            ObsariaA71ChEccPublicKeyAprovidedByOem     = new byte[1];
            ObsariaA71ChEccPublicKeyBprovidedByOem     = new byte[1];
            ObsariaA71ChEccPublicKeyCprovidedByOem     = new byte[1];
            // One byte per enum member name, so adding a member to A71chCredentialStatusMap grows
            // this buffer automatically; the same rule sizes the applet info below.
            ObsariaA71ChCredentialInfo = new byte[Enum.GetNames(typeof(A71chCredentialStatusMap)).Length];
            ObsariaA71ChAppletInfo = new byte[Enum.GetNames(typeof(A71chAppletInfoIndex)).Length];
            ObsariaA71ChUniqueId   = new byte[18];
            ReliabilityTest = 1;

            ObsariaA71ChProductProperties = new byte[282];
            gpStorageChunksOffsetAndLength = new List<ObsariaA71ChGpStorageChunksOffsetAndLength>();
            ObsariaA71ChOemSigningKey = new byte[64];
            ObsariaA71ChEccPublicKeyA = new byte[64];
            ObsariaA71ChEccPublicKeyB = new byte[64];
            ObsariaA71ChEccPublicKeyC = new byte[64];

            LookupTableEntries = new List<ObsariaA71chLookupTableEntry>();
        }


        /// <summary>
        /// Zeroes the per-device buffers and empties the lists in place, so references to them held
        /// elsewhere stay valid. OemSigKey, RootCaKeyA, RootCaKeyB, AdminKey, DevicePublicKey and
        /// the bool flags are left untouched and carry over to the next device. Without a prior
        /// Init, the first Array.Clear throws on a null array.
        /// </summary>
        public void Reset()
        {
            // Clearing by _certSize matches the array length because both certificate arrays were
            // allocated with that size in Init.
            Array.Clear(TempCertData, 0, _certSize);      // reset on new DUT
            Array.Clear(DeviceCertData, 0, _certSize);    // reset on new DUT
            Array.Clear(ObsariaA71ChProductProperties, 0, ObsariaA71ChProductProperties.Length);
            gpStorageChunksOffsetAndLength.Clear();
            Array.Clear(ObsariaA71ChOemSigningKey, 0, ObsariaA71ChOemSigningKey.Length);
            Array.Clear(ObsariaA71ChEccPublicKeyA, 0, ObsariaA71ChEccPublicKeyA.Length);
            Array.Clear(ObsariaA71ChEccPublicKeyB, 0, ObsariaA71ChEccPublicKeyB.Length);
            Array.Clear(ObsariaA71ChEccPublicKeyC, 0, ObsariaA71ChEccPublicKeyC.Length);
            Array.Clear(ObsariaA71ChEccPublicKeyAprovidedByOem, 0, ObsariaA71ChEccPublicKeyAprovidedByOem.Length);
            Array.Clear(ObsariaA71ChEccPublicKeyBprovidedByOem, 0, ObsariaA71ChEccPublicKeyBprovidedByOem.Length);
            Array.Clear(ObsariaA71ChEccPublicKeyCprovidedByOem, 0, ObsariaA71ChEccPublicKeyCprovidedByOem.Length);
            Array.Clear(ObsariaA71ChCredentialInfo, 0, ObsariaA71ChCredentialInfo.Length);
            Array.Clear(ObsariaA71ChAppletInfo, 0, ObsariaA71ChAppletInfo.Length);
            Array.Clear(ObsariaA71ChUniqueId, 0, ObsariaA71ChUniqueId.Length);
            // Restores the same value Init assigns.
            ReliabilityTest = 1;
            LookupTableEntries.Clear();

        }

        /// <summary>
        /// Each byte becomes a space plus two uppercase hex digits, e.g. {0x0A, 0xFF} gives " 0A
        /// FF". An empty array gives an empty string, and a null array throws when foreach starts.
        /// </summary>
        public string ConvertByteToString(byte[] buffer)
        {
            StringBuilder hex = new StringBuilder();
            foreach (byte b in buffer)
            {
                hex.Append(string.Format(" {0:X2}", b));
            }
            return hex.ToString();
        }
        #endregion

        #region helper classes
        /// <summary>
        /// A plain record: the code here only creates and clears the list that holds these entries.
        /// </summary>
        public class ObsariaA71chLookupTableEntry
        {
            public A71chObjectType Type;
            public Byte Index;
            public UInt16 Length;
            public UInt16 Offset;
        }
        public class ObsariaA71ChGpStorageChunksOffsetAndLength
        {
            public UInt16 offset { get; set; }
            public UInt16 length { get; set; }
        }
        #endregion
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
  
}
