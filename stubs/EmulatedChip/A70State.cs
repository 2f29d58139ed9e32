// Stand-in for the persistent memory of the A70 secure element on the programmer's socket: what the
// chip keeps across power-off (life cycle, keys, certificates, general-purpose memory), kept in a
// JSON file so that a later run, in another process too, sees the same chip.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EmulatedChip
{
    /// <summary>
    /// The life cycle of an A70: Initial from the factory, Configure once set up, Operate at the end.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    internal enum A70Lifecycle
    {
        Initial = 0,
        Configure = 1,
        Operate = 3,
    }

    /// <summary>
    /// The persistent state of the chip and its file.
    /// </summary>
    internal sealed class A70State
    {
        /// <summary>Size of the general-purpose memory in bytes.</summary>
        public const int GpSize = 6211;

        /// <summary>Number of key pairs (object type 01) and of certificates.</summary>
        public const int KeyPairCount = 2;

        /// <summary>Number of AES key slots.</summary>
        public const int AesKeyCount = 10;

        /// <summary>Length of the card production life-cycle data (CPLC).</summary>
        public const int CplcSize = 42;

        /// <summary>Length of the wrapping key set at the factory.</summary>
        public const int FactoryWrappingKeySize = 16;

        public A70Lifecycle Lifecycle { get; set; }

        /// <summary>
        /// Public keys 04‖X‖Y by "type/index": 01/0 and 01/1 the key pairs' public parts, 04/0 and
        /// 04/1 the root-CA keys, 05/0 the admin key.
        /// </summary>
        public Dictionary<string, byte[]> PublicKeys { get; set; }

        /// <summary>The 32-byte private keys of key pairs 0 and 1; null while absent.</summary>
        public byte[][] PrivateKeys { get; set; }

        /// <summary>Certificates 0 and 1 exactly as written; null while absent.</summary>
        public byte[][] Certificates { get; set; }

        /// <summary>The general-purpose memory, GpSize bytes.</summary>
        public byte[] Gp { get; set; }

        /// <summary>AES keys 0-9; null while absent.</summary>
        public byte[][] AesKeys { get; set; }

        /// <summary>The wrapping key; a random one from the factory until one is written.</summary>
        public byte[] WrappingKey { get; set; }

        /// <summary>The part's CPLC data, drawn once at the factory.</summary>
        public byte[] Cplc { get; set; }

        /// <summary>
        /// Reads the state from file; a missing file gives a part as it leaves the factory (Initial,
        /// no keys or certificates, memory erased, its own CPLC data and wrapping key), which is
        /// saved at once so these stay the same from then on.
        /// </summary>
        public static A70State Load(string file, Func<int, byte[]> random)
        {
            if (File.Exists(file))
            {
                return JsonConvert.DeserializeObject<A70State>(File.ReadAllText(file));
            }

            var state = new A70State
            {
                Lifecycle = A70Lifecycle.Initial,
                PublicKeys = new Dictionary<string, byte[]>(),
                PrivateKeys = new byte[KeyPairCount][],
                Certificates = new byte[KeyPairCount][],
                Gp = new byte[GpSize],
                AesKeys = new byte[AesKeyCount][],
                WrappingKey = random(FactoryWrappingKeySize),
                Cplc = random(CplcSize),
            };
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
    }
}
