// Stand-in for the persistent memory of the A71CH secure element on the programmer's socket: what
// the chip keeps across power-off (keys, general-purpose storage, lock and mode states), kept in a
// JSON file so that a later run, in another process too, sees the same chip.
using System;
using System.IO;
using Newtonsoft.Json;

namespace EmulatedChip
{
    /// <summary>
    /// One credential of the chip: its value, null while absent, and its lock.
    /// </summary>
    internal sealed class CredentialSlot
    {
        /// <summary>
        /// The stored bytes; null when the credential is absent.
        /// </summary>
        public byte[] Value { get; set; }

        /// <summary>
        /// True once the credential is frozen; a frozen credential cannot be changed or erased.
        /// </summary>
        public bool Locked { get; set; }

        /// <summary>
        /// The credential's byte in the credential map: presence in the high nibble (5 initialized,
        /// A absent), lock in the low nibble (5 unlocked, F locked).
        /// </summary>
        [JsonIgnore]
        public byte MapByte
        {
            get { return (byte)((Value != null ? 0x50 : 0xA0) | (Locked ? 0x0F : 0x05)); }
        }
    }

    /// <summary>
    /// The persistent state of the chip and its file.
    /// </summary>
    internal sealed class A71chState
    {
        /// <summary>Size of the general-purpose storage in bytes.</summary>
        public const int GpSize = 4096;

        /// <summary>Size of one lockable chunk of the general-purpose storage.</summary>
        public const int GpChunkSize = 32;

        /// <summary>Transport lock: module locked.</summary>
        public const byte TransportLocked = 1;

        /// <summary>Transport lock: module unlocked after a lock.</summary>
        public const byte TransportUnlocked = 2;

        /// <summary>Transport lock: never locked, locking allowed.</summary>
        public const byte TransportAllowLock = 3;

        /// <summary>Secure channel mandatory (after an SCP03 handshake).</summary>
        public const byte ScpMandatory = 1;

        /// <summary>Secure channel not required.</summary>
        public const byte ScpNotRequired = 2;

        /// <summary>Secure channel keys set, channel not required.</summary>
        public const byte ScpKeysSet = 3;

        /// <summary>Applet version, major part (first byte of the select answer).</summary>
        public byte VersionMajor { get; set; }

        /// <summary>Applet version, minor part (high nibble of the second byte of the select answer).</summary>
        public byte VersionMinor { get; set; }

        /// <summary>The chip's 18-byte unique id, drawn once at the factory.</summary>
        public byte[] UniqueId { get; set; }

        /// <summary>Debug mode; on at the factory, off for good after "disable debug mode".</summary>
        public bool DebugMode { get; set; }

        /// <summary>Transport lock state: 1 locked, 2 unlocked, 3 allow lock.</summary>
        public byte TransportLock { get; set; }

        /// <summary>Secure channel state: 1 mandatory, 2 not required, 3 keys set.</summary>
        public byte ScpState { get; set; }

        /// <summary>True once the injection of plain credentials is locked.</summary>
        public bool InjectionLocked { get; set; }

        /// <summary>Four ECC key pairs; a value is the 32-byte private key followed by the 65-byte public key 04‖X‖Y.</summary>
        public CredentialSlot[] KeyPairs { get; set; }

        /// <summary>Three ECC public keys of 65 bytes (04‖X‖Y).</summary>
        public CredentialSlot[] PublicKeys { get; set; }

        /// <summary>Three 16-byte config keys: 0 module lock, 1 private-key wrap, 2 public-key wrap.</summary>
        public CredentialSlot[] ConfigKeys { get; set; }

        /// <summary>Eight 16-byte symmetric secrets.</summary>
        public CredentialSlot[] SymmetricSecrets { get; set; }

        /// <summary>The SCP03 keys ENC, MAC and DEK (16 bytes each); null until set.</summary>
        public byte[][] ScpKeys { get; set; }

        /// <summary>The general-purpose storage, GpSize bytes.</summary>
        public byte[] Gp { get; set; }

        /// <summary>Lock of each 32-byte chunk of the general-purpose storage.</summary>
        public bool[] GpChunkLocked { get; set; }

        /// <summary>
        /// A chip as it leaves the factory: debug on, transport lock "allow lock", secure channel not
        /// required, injection unlocked, no credential, storage erased.
        /// </summary>
        public static A71chState Factory(byte[] uniqueId)
        {
            var state = new A71chState { VersionMajor = 1, VersionMinor = 3, UniqueId = uniqueId, DebugMode = true };
            state.Erase();
            return state;
        }

        /// <summary>
        /// Reads the state from file; a missing file gives a factory-fresh chip with a new random
        /// unique id, which is saved at once so the id stays the same from then on.
        /// </summary>
        public static A71chState Load(string file, Func<int, byte[]> random)
        {
            if (File.Exists(file))
            {
                return JsonConvert.DeserializeObject<A71chState>(File.ReadAllText(file));
            }

            A71chState state = Factory(random(18));
            state.Save(file);
            return state;
        }

        /// <summary>
        /// Writes the state to file.
        /// </summary>
        public void Save(string file)
        {
            File.WriteAllText(file, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Returns credentials, storage, locks and channel state to the factory values; the unique
        /// id, the version and the debug mode stay.
        /// </summary>
        public void Erase()
        {
            TransportLock = TransportAllowLock;
            ScpState = ScpNotRequired;
            InjectionLocked = false;
            ScpKeys = null;
            KeyPairs = NewSlots(4);
            PublicKeys = NewSlots(3);
            ConfigKeys = NewSlots(3);
            SymmetricSecrets = NewSlots(8);
            Gp = new byte[GpSize];
            GpChunkLocked = new bool[GpSize / GpChunkSize];
        }

        private static CredentialSlot[] NewSlots(int count)
        {
            var slots = new CredentialSlot[count];
            for (int i = 0; i < count; i++)
            {
                slots[i] = new CredentialSlot();
            }

            return slots;
        }
    }
}
