/*
 * Holds the configuration and per-device state that a provisioning algorithm reads and writes
 * while it programs a module. The parameterless or pointer constructor leaves every buffer null,
 * so Init must run before Reset or any array use. Init allocates each buffer at a fixed size and
 * loads the default feature set and state strings. Reset then zeroes the same buffers in place, so
 * array lengths stay as Init set them. The Script9Initialized flag decides whether Reset also
 * restores the configuration-level data or keeps it for the next device.
 */
using DataIO.Logger;
using DataIO.LogHelpers;
using DataIO.Viper.DriverCommon;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Contexts;
using System.Threading;
using DataIO.Viper.DriverBase.SmartCard;
using ViperExceptions;
using ErrorCodes = AlgoFoundation.ErrorCodes;
using AlgoI2CPhy;
using AlgoFoundation;
using System.Text;
using System.Linq;

namespace AlgoObsariaA7
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets another application domain use an instance through a
    /// proxy to this one object rather than through a serialized copy.
    /// </summary>
    public class ObsariaA71DataP2 : MarshalByRefObject
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// One offset and length pair. Both are ushort, so each is limited to 0..65535. Entries
        /// gather in MemoryRangeEntries, which Reset empties.
        /// </summary>
        public class ObsariaA71chMemoryRangeEntry
        {
            public ushort Offset;
            public ushort Length;
        }

        /// <summary>
        /// Describes one certificate by name, position, length and lookup-table length, with its
        /// bytes in Data. Entries gather in CertificatesEntries, which Reset empties.
        /// </summary>
        public class ObsariaA71ChCertificateEntry
        {
            public string Name;
            public ushort Offset;
            public ushort Length;
            public ushort LookupTblLen;
            public byte[] Data;
        }

        //Cert Manager Input Parmeters not coming from Config File
        public ObsariaA71chAlgoP2 ptr;
        /// <summary>
        /// Init sets this to 0xFFFF. Reset never touches it, so it keeps its value from one device
        /// to the next.
        /// </summary>
        public uint ScriptDeviceContext;
        /// <summary>
        /// Init uses this to size DeviceCertData. Changing it later does not resize that buffer,
        /// because Reset only zeroes the existing array.
        /// </summary>
        public int CertSize;
        public int CertOffset;
        public int GwCertSize;
        public int GwCertOffset;
        public int initialCertNumEntries;
        public int initialDataNumEntries;

        /// <summary>
        /// One offset and length pair held in gpStorageChunksOffsetAndLength, which Reset empties
        /// on every call.
        /// </summary>
        public class ObsariaA71ChGpStorageChunksOffsetAndLength
        {
            public UInt16 offset { get; set; }
            public UInt16 length { get; set; }
        }

        /// <summary>
        /// Switches that choose which provisioning steps apply. Init sets the defaults, and Reset
        /// sets the same defaults again only while Script9Initialized is false.
        /// </summary>
        public class ObsariaA71chFeatures
        {
            public bool GenKeyPairByModule { get; set; }
            public A71chEccKeyPairSource EccKeyPair2Source { get; set; }
            public A71chEccKeyPairSource EccKeyPair3Source { get; set; }
            public A71chEccKeyPairSource EccKeyPair4Source { get; set; }
            public bool Tls { get; set; }
            public bool RndSymKeys { get; set; }
            public bool IsModuleLockedWithTranspKey { get; set; }
            public bool ProvisionScpKeys { get; set; }
            public bool ActivateScp { get; set; }
            public bool LockModule { get; set; }
            public bool CertificateId { get; set; }
            public Byte SharedSecretSlots { get; set; }
            public bool ProvisionKeypair1AndDevcert { get; set; }
            public bool LogAndReadDevice { get; set; }
        }

        /// <summary>
        /// Leaves IsInitialized false and all buffers and lists null until Init runs.
        /// </summary>
        public ObsariaA71DataP2()
        {
            IsInitialized = false;
            ptr = null;
        }
        /// <summary>
        /// Keeps the given algorithm object in ptr. As with the other constructor, the buffers stay
        /// null until Init.
        /// </summary>
        public ObsariaA71DataP2(ObsariaA71chAlgoP2 classPtr)
        {
            IsInitialized = false;
            ptr = classPtr;
        }

        /// <summary>
        /// Init sets this to SMARTCARD_INITIALIZATION_FAILED, and Reset does not change it.
        /// </summary>
        public ErrorCodes CurrentErrorCode { get; set; }
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Init clears this flag. When it is true, Reset keeps product properties, keys, state
        /// strings, the transport key, DevCertMaxSize and Features.
        /// </summary>
        public bool Script9Initialized { get; set; }

        public bool RootCaKeyBInitialized { get; set; }

        public byte[] RootCaKeyA { get; set; }
        public byte[] RootCaKeyB { get; set; }
        public byte[] AdminKey { get; set; }
        public byte[] DeviceCertData { get; set; }
        public byte[] ObsariaFactoryDevCertData { get; set; }
        public byte[] ObsariaFactoryGwCertData { get; set; }
        public byte[] ObsariaFactoryDevPublicKey { get; set; }
        public byte[] InitialLookupTable { get; set; }
        public UInt16 initialLookupTableNumEntries { get; set; }
        public byte[] ObsariaA71ChProductProperties { get; set; }
        public byte ReliabilityTest { get; set; }
        public List<ObsariaA71chMemoryRangeEntry> MemoryRangeEntries { get; set; }
        public List<ObsariaA71ChCertificateEntry> CertificatesEntries { get; set; }

        public List<ObsariaA71ChGpStorageChunksOffsetAndLength> gpStorageChunksOffsetAndLength { get; set; }
        public ObsariaA71chFeatures Features { get; set; }
        public byte[] ObsariaA71ChOemPublicSigningKey { get; set; }
        public byte[] ObsariaA71ChOemPubSigningKeyK2C1 { get; set; }
        public byte[] ObsariaA71ChOemPubSigningKeyK2C2 { get; set; }
        public byte[] ObsariaA71ChOemPubSigningKeyK2C3 { get; set; }
        public byte[] ObsariaA71ChOemPubSigningKeyK3C1 { get; set; }
        public byte[] ObsariaA71ChOemPubSigningKeyK3C2 { get; set; }
        public byte[] ObsariaA71ChOemPubSigningKeyK3C3 { get; set; }
        public byte[] ObsariaA71ChOemPubSigningKeyK4C1 { get; set; }
        public byte[] ObsariaA71ChOemPubSigningKeyK4C2 { get; set; }
        public byte[] ObsariaA71ChOemPubSigningKeyK4C3 { get; set; }
        public byte[] ObsariaA71ChEccPublicKeyA { get; set; }
        public byte[] ObsariaA71ChEccPublicKeyB { get; set; }
        public byte[] ObsariaA71ChEccPublicKeyC { get; set; }
        public byte[] ObsariaA71ChCredentialInfo { get; set; }
        public byte[] ObsariaA71ChAppletInfo { get; set; }
        public byte[] ObsariaA71ChUniqueId { get; set; }
        public byte[] ObsariaA71ChMacChainingValue { get; set; }
        public string ObsariaA71ChModuleLockAndScpState { get; set; }
        public string ObsariaA71ChLookupTableLockState { get; set; }
        public string ObsariaA71ChSourceOfDeviceIdentity { get; set; }
        public string ObsariaA71ChTlsAndSharedSecrets { get; set; }
        public byte[] ObsariaA71ChNumOfSharedSecretsForEntity1 { get; set; }
        public byte[] ObsariaA71ChNumOfSharedSecretsForEntity2 { get; set; }
        public string ObsariaA71ChSourceOfDeviceCertificateId { get; set; }
        /// <summary>
        /// Init and Reset both set this to 640, so the two values must be changed together.
        /// </summary>
        public int DevCertMaxSize;
        public byte[] ObsariaA71ChSharedSecretKey1 { get; set; }
        public byte[] ObsariaA71ChSharedSecretKey2 { get; set; }
        public byte[] ObsariaA71ChSharedSecretKey3 { get; set; }
        public byte[] ObsariaA71ChSharedSecretKey4 { get; set; }
        public byte[] ObsariaA71ChSharedSecretKey5 { get; set; }
        public byte[] ObsariaA71ChSharedSecretKey6 { get; set; }
        public byte[] ObsariaA71ChSharedSecretKey7 { get; set; }
        public byte[] ObsariaA71ChSharedSecretKey8 { get; set; }
        public byte[] ObsariaA71ChSecureChannelKey1 { get; set; }
        public byte[] ObsariaA71ChSecureChannelKey2 { get; set; }
        public byte[] ObsariaA71ChSecureChannelKey3 { get; set; }
        public byte[] ObsariaA71ChSecureKeyUpdateKey1 { get; set; }
        public byte[] ObsariaA71ChSecureKeyUpdateKey2 { get; set; }
        public byte[] ObsariaA71ChSecureKeyUpdateKey3 { get; set; }
        /// <summary>
        /// An outer array with one slot per A71chKeyPairIndexP2 name, indexed by the enum value
        /// cast to int. Init gives each public key 64 bytes and each private key 32 bytes.
        /// </summary>
        public byte[][] ObsariaA71ChDevicePublicKey { get; set; }
        public byte[][] ObsariaA71ChDevicePrivateKey { get; set; }
        public byte[] ObsariaA71ChTransportKey { get; set; }
        public int VerCertCnt;

        /// <summary>
        /// Allocates every buffer and list and sets all counters and flags to their starting
        /// values. certSize becomes the length of DeviceCertData; a negative value makes the array
        /// creation throw OverflowException. Calling Init again replaces every array and list with
        /// new, zeroed objects.
        /// </summary>
        public void Init(IAlgoI2CApi api, int certSize)
        {
            ScriptDeviceContext = 0xFFFF;
            CertSize = certSize;
            CertOffset = 0;
            GwCertSize = 0;
            GwCertOffset = 0;
            initialLookupTableNumEntries = 0;
            initialCertNumEntries = 0;
            initialDataNumEntries = 0;
            InitialLookupTable = null;
            IsInitialized = true;
            Script9Initialized = false;
            RootCaKeyBInitialized = false;
            // Starts at a failure code, so a caller that reads it before any later step sets it
            // sees a failure.
            CurrentErrorCode = ErrorCodes.SMARTCARD_INITIALIZATION_FAILED;
            RootCaKeyA = new byte[64];
            RootCaKeyB = new byte[64];
            AdminKey = new byte[64];
            // Only this buffer takes its size from the caller. Every other buffer has a fixed
            // length.
            DeviceCertData = new byte[CertSize];
            ObsariaFactoryGwCertData = null;
            ObsariaFactoryDevCertData = null;
            ObsariaFactoryDevPublicKey = null;
            // A fixed 329-byte buffer. Reset zeroes it without reallocating, so its length stays
            // 329.
            ObsariaA71ChProductProperties = new byte[329];
            gpStorageChunksOffsetAndLength = new List<ObsariaA71ChGpStorageChunksOffsetAndLength>();
            ObsariaA71ChOemPublicSigningKey = new byte[64];
            ObsariaA71ChOemPubSigningKeyK2C1 = new byte[64];
            ObsariaA71ChOemPubSigningKeyK2C2 = new byte[64];
            ObsariaA71ChOemPubSigningKeyK2C3 = new byte[64];
            ObsariaA71ChOemPubSigningKeyK3C1 = new byte[64];
            ObsariaA71ChOemPubSigningKeyK3C2 = new byte[64];
            ObsariaA71ChOemPubSigningKeyK3C3 = new byte[64];
            ObsariaA71ChOemPubSigningKeyK4C1 = new byte[64];
            ObsariaA71ChOemPubSigningKeyK4C2 = new byte[64];
            ObsariaA71ChOemPubSigningKeyK4C3 = new byte[64];
            ObsariaA71ChEccPublicKeyA = new byte[64];
            ObsariaA71ChEccPublicKeyB = new byte[64];
            ObsariaA71ChEccPublicKeyC = new byte[64];
            // One byte per name in A71chCredentialStatusMapP2, so the length follows the enum. If
            // the enum gains a member, this buffer grows with it.
            ObsariaA71ChCredentialInfo = new byte[Enum.GetNames(typeof(A71chCredentialStatusMapP2)).Length];
            // One byte per name in A71chAppletInfoIndexP2, following the same rule as the
            // credential buffer.
            ObsariaA71ChAppletInfo = new byte[Enum.GetNames(typeof(A71chAppletInfoIndexP2)).Length];
            ObsariaA71ChUniqueId = new byte[18];
            ObsariaA71ChMacChainingValue = new byte[16];
            ObsariaA71ChModuleLockAndScpState = "Module Lock without SCP Keys";
            ObsariaA71ChLookupTableLockState = "Provisioned and Unlocked";
            ObsariaA71ChSourceOfDeviceIdentity = "Generated by Sentrix HSM and then Injected into Module";
            ObsariaA71ChTlsAndSharedSecrets = "Not Provisioned";
            ObsariaA71ChNumOfSharedSecretsForEntity1 = new byte[1];      // NUMOFSS_STATIC - FIXED byte
            ObsariaA71ChNumOfSharedSecretsForEntity2 = new byte[1];      // NUMOFSS_STATIC - FIXED byte
            ObsariaA71ChSourceOfDeviceCertificateId = "Serial Number File";
            ReliabilityTest = 1;        // Disable reliability test by default
            MemoryRangeEntries = new List<ObsariaA71chMemoryRangeEntry>();
            CertificatesEntries = new List<ObsariaA71ChCertificateEntry>();
            VerCertCnt = 0;
            ObsariaA71ChSharedSecretKey1 = new byte[16];
            ObsariaA71ChSharedSecretKey2 = new byte[16];
            ObsariaA71ChSharedSecretKey3 = new byte[16];
            ObsariaA71ChSharedSecretKey4 = new byte[16];
            ObsariaA71ChSharedSecretKey5 = new byte[16];
            ObsariaA71ChSharedSecretKey6 = new byte[16];
            ObsariaA71ChSharedSecretKey7 = new byte[16];
            ObsariaA71ChSharedSecretKey8 = new byte[16];
            ObsariaA71ChSecureChannelKey1 = new byte[16];
            ObsariaA71ChSecureChannelKey2 = new byte[16];
            ObsariaA71ChSecureChannelKey3 = new byte[16];
            ObsariaA71ChSecureKeyUpdateKey1 = new byte[16];
            ObsariaA71ChSecureKeyUpdateKey2 = new byte[16];
            ObsariaA71ChSecureKeyUpdateKey3 = new byte[16];
            // The loop below indexes by (int)kp, so the enum values must run 0 to count-1. A value
            // outside that range would throw IndexOutOfRangeException.
            ObsariaA71ChDevicePublicKey = new byte[Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length][];
            ObsariaA71ChDevicePrivateKey = new byte[Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length][];
            foreach (A71chKeyPairIndexP2 kp in (A71chKeyPairIndexP2[])Enum.GetValues(typeof(A71chKeyPairIndexP2)))
            {
                ObsariaA71ChDevicePublicKey[(int)kp] = new byte[64];
                ObsariaA71ChDevicePrivateKey[(int)kp] = new byte[32];
            }
            ObsariaA71ChTransportKey = new byte[16];
            // 1024 - 384 = 640, the same value Reset writes.
            DevCertMaxSize = 1024 - 384;
            Features = new ObsariaA71chFeatures();
            Features.GenKeyPairByModule = false;
            Features.EccKeyPair2Source = A71chEccKeyPairSource.KEYPAIR_UNUSED;
            Features.EccKeyPair3Source = A71chEccKeyPairSource.KEYPAIR_UNUSED;
            Features.EccKeyPair4Source = A71chEccKeyPairSource.KEYPAIR_UNUSED;
            Features.LockModule = false;
            Features.ProvisionScpKeys = true;
            Features.ActivateScp = true;
            Features.Tls = true;
            Features.RndSymKeys = false;
            Features.IsModuleLockedWithTranspKey = false;
            Features.CertificateId = false;
            Features.ProvisionKeypair1AndDevcert = true;
            Features.LogAndReadDevice = false;
        }                               // end - Init

        /// <summary>
        /// Prepares the object for the next device. The Script9Initialized branch restores
        /// configuration-level data. The remaining steps always zero per-device buffers, lists and
        /// counters in place. Reset needs Init to have run first: on null arrays, Array.Clear
        /// throws and the Features access fails.
        /// </summary>
        public void Reset()
        {
            // When Script9Initialized is true, this whole block is skipped, so configuration
            // already loaded survives from device to device.
            if (!Script9Initialized)
            {
                Array.Clear(ObsariaA71ChProductProperties, 0, ObsariaA71ChProductProperties.Length);
                Array.Clear(ObsariaA71ChOemPublicSigningKey, 0, ObsariaA71ChOemPublicSigningKey.Length);
                Array.Clear(ObsariaA71ChOemPubSigningKeyK2C1, 0, ObsariaA71ChOemPubSigningKeyK2C1.Length);
                Array.Clear(ObsariaA71ChOemPubSigningKeyK2C2, 0, ObsariaA71ChOemPubSigningKeyK2C2.Length);
                Array.Clear(ObsariaA71ChOemPubSigningKeyK2C3, 0, ObsariaA71ChOemPubSigningKeyK2C3.Length);
                Array.Clear(ObsariaA71ChOemPubSigningKeyK3C1, 0, ObsariaA71ChOemPubSigningKeyK3C1.Length);
                Array.Clear(ObsariaA71ChOemPubSigningKeyK3C2, 0, ObsariaA71ChOemPubSigningKeyK3C2.Length);
                Array.Clear(ObsariaA71ChOemPubSigningKeyK3C3, 0, ObsariaA71ChOemPubSigningKeyK3C3.Length);
                Array.Clear(ObsariaA71ChOemPubSigningKeyK4C1, 0, ObsariaA71ChOemPubSigningKeyK4C1.Length);
                Array.Clear(ObsariaA71ChOemPubSigningKeyK4C2, 0, ObsariaA71ChOemPubSigningKeyK4C2.Length);
                Array.Clear(ObsariaA71ChOemPubSigningKeyK4C3, 0, ObsariaA71ChOemPubSigningKeyK4C3.Length);
                Array.Clear(ObsariaA71ChEccPublicKeyA, 0, ObsariaA71ChEccPublicKeyA.Length);
                Array.Clear(ObsariaA71ChEccPublicKeyB, 0, ObsariaA71ChEccPublicKeyB.Length);
                Array.Clear(ObsariaA71ChEccPublicKeyC, 0, ObsariaA71ChEccPublicKeyC.Length);
                ObsariaA71ChSourceOfDeviceIdentity = "Generated by Sentrix HSM and then Injected into Module";
                ObsariaA71ChModuleLockAndScpState = "Module Lock without SCP Keys";
                ObsariaA71ChLookupTableLockState = "Provisioned and Unlocked";
                ObsariaA71ChSourceOfDeviceCertificateId = "Serial Number File";
                ObsariaA71ChTlsAndSharedSecrets = "Not Provisioned";
                Array.Clear(ObsariaA71ChNumOfSharedSecretsForEntity1, 0, ObsariaA71ChNumOfSharedSecretsForEntity1.Length);
                Array.Clear(ObsariaA71ChNumOfSharedSecretsForEntity2, 0, ObsariaA71ChNumOfSharedSecretsForEntity2.Length);
                Array.Clear(ObsariaA71ChTransportKey, 0, ObsariaA71ChTransportKey.Length);
                DevCertMaxSize = 640;
                Features.GenKeyPairByModule = false;
                Features.EccKeyPair2Source = A71chEccKeyPairSource.KEYPAIR_UNUSED;
                Features.EccKeyPair3Source = A71chEccKeyPairSource.KEYPAIR_UNUSED;
                Features.EccKeyPair4Source = A71chEccKeyPairSource.KEYPAIR_UNUSED;
                Features.LockModule = false;
                Features.ProvisionScpKeys = true;
                Features.ActivateScp = true;
                Features.Tls = true;
                Features.RndSymKeys = false;
                Features.IsModuleLockedWithTranspKey = false;
                Features.CertificateId = false;
                Features.ProvisionKeypair1AndDevcert = true;
                Features.LogAndReadDevice = false;
            }
            // Everything from here runs on every call. DeviceCertData is zeroed rather than
            // reallocated, so it keeps the length it got from CertSize in Init.
            Array.Clear(DeviceCertData, 0, DeviceCertData.Length);
            // Factory data and the lookup table go back to null, not to empty arrays. Code reading
            // them after Reset must allow for null.
            ObsariaFactoryGwCertData = null;
            ObsariaFactoryDevCertData = null;
            ObsariaFactoryDevPublicKey = null;
            InitialLookupTable = null;
            CertOffset = 0;
            GwCertSize = 0;
            GwCertOffset = 0;
            initialLookupTableNumEntries = 0;
            initialCertNumEntries = 0;
            initialDataNumEntries = 0;
            gpStorageChunksOffsetAndLength.Clear();
            Array.Clear(ObsariaA71ChCredentialInfo, 0, ObsariaA71ChCredentialInfo.Length);
            Array.Clear(ObsariaA71ChAppletInfo, 0, ObsariaA71ChAppletInfo.Length);
            Array.Clear(ObsariaA71ChUniqueId, 0, ObsariaA71ChUniqueId.Length);
            Array.Clear(ObsariaA71ChMacChainingValue, 0, ObsariaA71ChMacChainingValue.Length);
            ReliabilityTest = 1;  // Disable reliability test by default
            MemoryRangeEntries.Clear();
            CertificatesEntries.Clear();
            VerCertCnt = 0;
            // The clear lengths are fixed at 16 to match the sizes Init allocates. If a setter has
            // replaced one of these arrays with a shorter one, Array.Clear throws
            // IndexOutOfRangeException.
            Array.Clear(ObsariaA71ChSharedSecretKey1, 0, 16);
            Array.Clear(ObsariaA71ChSharedSecretKey2, 0, 16);
            Array.Clear(ObsariaA71ChSharedSecretKey3, 0, 16);
            Array.Clear(ObsariaA71ChSharedSecretKey4, 0, 16);
            Array.Clear(ObsariaA71ChSharedSecretKey5, 0, 16);
            Array.Clear(ObsariaA71ChSharedSecretKey6, 0, 16);
            Array.Clear(ObsariaA71ChSharedSecretKey7, 0, 16);
            Array.Clear(ObsariaA71ChSharedSecretKey8, 0, 16);
            Array.Clear(ObsariaA71ChSecureChannelKey1, 0, 16);
            Array.Clear(ObsariaA71ChSecureChannelKey2, 0, 16);
            Array.Clear(ObsariaA71ChSecureChannelKey3, 0, 16);
            Array.Clear(ObsariaA71ChSecureKeyUpdateKey1, 0, 16);
            Array.Clear(ObsariaA71ChSecureKeyUpdateKey2, 0, 16);
            Array.Clear(ObsariaA71ChSecureKeyUpdateKey3, 0, 16);
            // Clears 64 and 32 bytes for each key-pair index, relying on each inner array still
            // having the length Init gave it.
            foreach (A71chKeyPairIndexP2 kp in (A71chKeyPairIndexP2[])Enum.GetValues(typeof(A71chKeyPairIndexP2)))
            {
                Array.Clear(ObsariaA71ChDevicePublicKey[(int)kp], 0, 64);
                Array.Clear(ObsariaA71ChDevicePrivateKey[(int)kp], 0, 32);
            }
        }                               // end - Reset

        /// <summary>
        /// Turns each byte into a space followed by two uppercase hex digits. For example, {0x0A,
        /// 0xFF} gives " 0A FF". An empty array gives an empty string, and a null buffer throws
        /// NullReferenceException in the foreach.
        /// </summary>
        public string ConvertByteToString(Byte[] buffer)
        {
            StringBuilder hexString = new StringBuilder();
            foreach (Byte b in buffer)
            {
                hexString.Append(string.Format(" {0:X2}", b));
            }
            return hexString.ToString();
        }
    }                                   // end - public class ObsariaA71DataP2
}                                       // end - namespace AlgoObsariaA7
