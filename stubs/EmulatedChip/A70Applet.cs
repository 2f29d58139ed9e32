// Stand-in for the applet of the A70 secure element on the programmer's socket: it takes one
// command APDU, acts on the chip's persistent state and gives the response data (the raw value
// bytes, with no tag or length in front) and status word.
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Security;

namespace EmulatedChip
{
    /// <summary>
    /// The A70 applet. Commands sit in a table keyed by CLA, INS and P1; their data is a list of
    /// TLV objects (tag, length 1 byte or 81 xx / 82 xx xx, value): 01 object type, 02 index, 03
    /// private key, 04 public key, 0C secret key, 11 memory data, 16 key slot, 17 challenge, 1B
    /// certificate, 1C memory offset, 1D length.
    /// </summary>
    internal sealed class A70Applet
    {
        private const ushort SwOk = 0x9000;
        private const ushort SwWrongLength = 0x6700;
        private const ushort SwSecurityStatus = 0x6982;
        private const ushort SwNotAllowed = 0x6985;
        private const ushort SwWrongData = 0x6A80;
        private const ushort SwWrongP1P2 = 0x6A86;
        private const ushort SwNotFound = 0x6A88;
        private const ushort SwInsNotSupported = 0x6D00;

        private const byte TagType = 0x01;
        private const byte TagIndex = 0x02;
        private const byte TagPrivateKey = 0x03;
        private const byte TagPublicKey = 0x04;
        private const byte TagSecretKey = 0x0C;
        private const byte TagData = 0x11;
        private const byte TagSlot = 0x16;
        private const byte TagChallenge = 0x17;
        private const byte TagCertificate = 0x1B;
        private const byte TagOffset = 0x1C;
        private const byte TagLength = 0x1D;

        /// <summary>Object types of public keys: key pair, root-CA key, admin key.</summary>
        private const byte TypeKeyPair = 0x01;
        private const byte TypeRootCa = 0x04;
        private const byte TypeAdmin = 0x05;

        private const int PublicKeySize = 65;
        private const int DigestSize = 32;
        private const int MaxAesKeySize = 32;
        private const int MaxRandomSize = 0x400;

        private readonly Dictionary<int, Func<byte[], Dictionary<byte, byte[]>, ApduReply>> _commands =
            new Dictionary<int, Func<byte[], Dictionary<byte, byte[]>, ApduReply>>();

        /// <summary>Commands that change the persistent state, which is saved after they succeed.</summary>
        private readonly HashSet<int> _writes = new HashSet<int>();

        private readonly string _stateFile;
        private readonly SecureRandom _random = new SecureRandom();
        private readonly A70State _state;

        /// <summary>
        /// Loads the chip's state from stateFile (a missing file is a part as it leaves the
        /// factory) and builds the command table.
        /// </summary>
        public A70Applet(string stateFile)
        {
            _stateFile = stateFile;
            _state = A70State.Load(stateFile, RandomBytes);

            Register(0x00, 0xA4, 0x04, false, (h, t) => Ok());
            Register(0x80, 0xCA, 0x9F, false, (h, t) => h[3] == 0x7F ? Ok(_state.Cplc) : Status(SwWrongP1P2));
            Register(0x80, 0x02, 0x01, true, SwitchToConfigure);
            Register(0x80, 0x02, 0x02, true, SwitchToOperate);
            Register(0x80, 0x08, 0x01, false, ReadPublicKey);
            Register(0x80, 0x03, 0x01, true, WritePublicKey);
            Register(0x80, 0x03, 0x02, true, WritePrivateKey);
            Register(0x80, 0x19, 0x01, false, (h, t) => Ok(P256.GenerateKeyPair(_random).Skip(P256.PrivateKeySize).ToArray()));
            Register(0x80, 0x05, 0x01, true, WriteCertificate);
            Register(0x80, 0x0A, 0x01, false, ReadCertificate);
            Register(0x80, 0x07, 0x01, true, WriteMemory);
            Register(0x80, 0x0C, 0x01, false, ReadMemory);
            Register(0x80, 0x1A, 0x01, false, GetRandom);
            Register(0x80, 0x18, 0x01, false, Sign);
            Register(0x80, 0x06, 0x02, true, WriteWrappingKey);
            Register(0x80, 0x0B, 0x02, false, (h, t) => Value(t, TagSlot, 1) == 1 ? Ok(_state.WrappingKey) : Status(SwWrongData));
            Register(0x80, 0x06, 0x01, true, WriteAesKey);
        }

        /// <summary>
        /// Runs one command APDU: CLA INS P1 P2, then no data (4 bytes, or 5 with Lc 0), an
        /// extended Lc 00 hi lo and its data, or a short Lc and its data.
        /// </summary>
        public ApduReply Process(byte[] apdu)
        {
            if (apdu.Length < 4)
            {
                return Status(SwWrongLength);
            }

            byte[] data;
            if (apdu.Length == 4 || (apdu.Length == 5 && apdu[4] == 0))
            {
                data = new byte[0];
            }
            else if (apdu[4] == 0 && apdu.Length >= 7)
            {
                data = apdu.Skip(7).ToArray();
                if (data.Length != ((apdu[5] << 8) | apdu[6]))
                {
                    return Status(SwWrongLength);
                }
            }
            else
            {
                data = apdu.Skip(5).ToArray();
                if (data.Length != apdu[4])
                {
                    return Status(SwWrongLength);
                }
            }

            Func<byte[], Dictionary<byte, byte[]>, ApduReply> command;
            int key = Key(apdu[0], apdu[1], apdu[2]);
            if (!_commands.TryGetValue(key, out command))
            {
                return Status(_commands.Keys.Any(k => k >> 8 == key >> 8) ? SwWrongP1P2 : SwInsNotSupported);
            }

            Dictionary<byte, byte[]> tlv = apdu[0] == 0x80 ? Tlv(data) : new Dictionary<byte, byte[]>();
            if (tlv == null)
            {
                return Status(SwWrongData);
            }

            ApduReply reply = command(apdu, tlv);
            if (_writes.Contains(key) && reply.Sw == SwOk)
            {
                _state.Save(_stateFile);
            }

            return reply;
        }

        private void Register(byte cla, byte ins, byte p1, bool write, Func<byte[], Dictionary<byte, byte[]>, ApduReply> run)
        {
            _commands.Add(Key(cla, ins, p1), run);
            if (write)
            {
                _writes.Add(Key(cla, ins, p1));
            }
        }

        private static int Key(byte cla, byte ins, byte p1)
        {
            return (cla << 16) | (ins << 8) | p1;
        }

        #region Life cycle

        /// <summary>
        /// 80 02 01 00: Initial to Configure (ECC P-256); the first time, key pair 0 is generated.
        /// A part already configured answers 6982.
        /// </summary>
        private ApduReply SwitchToConfigure(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            if (_state.Lifecycle != A70Lifecycle.Initial)
            {
                return Status(SwSecurityStatus);
            }

            _state.Lifecycle = A70Lifecycle.Configure;
            if (_state.PrivateKeys[0] == null)
            {
                byte[] pair = P256.GenerateKeyPair(_random);
                _state.PrivateKeys[0] = pair.Take(P256.PrivateKeySize).ToArray();
                _state.PublicKeys[PublicKeyName(TypeKeyPair, 0)] = pair.Skip(P256.PrivateKeySize).ToArray();
            }

            return Ok();
        }

        /// <summary>
        /// 80 02 02 00: Configure to Operate; not from Initial.
        /// </summary>
        private ApduReply SwitchToOperate(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            if (_state.Lifecycle == A70Lifecycle.Initial)
            {
                return Status(SwNotAllowed);
            }

            _state.Lifecycle = A70Lifecycle.Operate;
            return Ok();
        }

        #endregion

        #region Keys

        /// <summary>
        /// 80 08 01 00 [01 type][02 index]: the public key 04‖X‖Y of that type and index.
        /// </summary>
        private ApduReply ReadPublicKey(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            string name = PublicKeyName(tlv);
            if (name == null)
            {
                return Status(SwWrongData);
            }

            byte[] key;
            return _state.PublicKeys.TryGetValue(name, out key) ? Ok(key) : Status(SwNotFound);
        }

        /// <summary>
        /// 80 03 01 00 [01 type][02 index][04 public key 04‖X‖Y]: stores the public key.
        /// </summary>
        private ApduReply WritePublicKey(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            string name = PublicKeyName(tlv);
            byte[] key;
            if (name == null || !tlv.TryGetValue(TagPublicKey, out key) || key.Length != PublicKeySize || key[0] != 0x04)
            {
                return Status(SwWrongData);
            }

            _state.PublicKeys[name] = key;
            return Ok();
        }

        /// <summary>
        /// 80 03 02 00 [02 index][03 private key]: stores the private key of key pair index.
        /// </summary>
        private ApduReply WritePrivateKey(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            int index = Value(tlv, TagIndex, 1);
            byte[] key;
            if (index < 0 || index >= A70State.KeyPairCount || !tlv.TryGetValue(TagPrivateKey, out key) || key.Length != P256.PrivateKeySize)
            {
                return Status(SwWrongData);
            }

            _state.PrivateKeys[index] = key;
            return Ok();
        }

        /// <summary>
        /// 80 18 01 00 [02 index][17 challenge]: the DER ECDSA signature of the 32-byte challenge,
        /// as given, with the private key of key pair index.
        /// </summary>
        private ApduReply Sign(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            int index = Value(tlv, TagIndex, 1);
            byte[] challenge;
            if (index < 0 || index >= A70State.KeyPairCount || !tlv.TryGetValue(TagChallenge, out challenge) || challenge.Length != DigestSize)
            {
                return Status(SwWrongData);
            }

            return _state.PrivateKeys[index] == null ? Status(SwNotFound) : Ok(P256.Sign(_state.PrivateKeys[index], challenge, _random));
        }

        /// <summary>
        /// 80 06 02 00 [16 slot 1][0C key]: stores the wrapping key (16 or 32 bytes).
        /// </summary>
        private ApduReply WriteWrappingKey(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            byte[] key;
            if (Value(tlv, TagSlot, 1) != 1 || !tlv.TryGetValue(TagSecretKey, out key) || (key.Length != 16 && key.Length != 32))
            {
                return Status(SwWrongData);
            }

            _state.WrappingKey = key;
            return Ok();
        }

        /// <summary>
        /// 80 06 01 00 [02 index][16 slot 1][0C key]: stores AES key index (0-9, up to 32 bytes).
        /// </summary>
        private ApduReply WriteAesKey(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            int index = Value(tlv, TagIndex, 1);
            byte[] key;
            if (index < 0 || index >= A70State.AesKeyCount || Value(tlv, TagSlot, 1) != 1 ||
                !tlv.TryGetValue(TagSecretKey, out key) || key.Length == 0 || key.Length > MaxAesKeySize)
            {
                return Status(SwWrongData);
            }

            _state.AesKeys[index] = key;
            return Ok();
        }

        private static string PublicKeyName(Dictionary<byte, byte[]> tlv)
        {
            int type = Value(tlv, TagType, 1);
            int index = Value(tlv, TagIndex, 1);
            bool known = ((type == TypeKeyPair || type == TypeRootCa) && (index == 0 || index == 1)) || (type == TypeAdmin && index == 0);
            return known ? PublicKeyName((byte)type, index) : null;
        }

        private static string PublicKeyName(byte type, int index)
        {
            return string.Format("{0:X2}/{1}", type, index);
        }

        #endregion

        #region Certificates and memory

        /// <summary>
        /// 80 05 01 00 [02 index][1B certificate]: stores certificate index as written.
        /// </summary>
        private ApduReply WriteCertificate(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            int index = Value(tlv, TagIndex, 1);
            byte[] certificate;
            if (index < 0 || index >= A70State.KeyPairCount || !tlv.TryGetValue(TagCertificate, out certificate) || certificate.Length == 0)
            {
                return Status(SwWrongData);
            }

            _state.Certificates[index] = certificate;
            return Ok();
        }

        /// <summary>
        /// 80 0A 01 00 [02 index]: certificate index exactly as written.
        /// </summary>
        private ApduReply ReadCertificate(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            int index = Value(tlv, TagIndex, 1);
            if (index < 0 || index >= A70State.KeyPairCount)
            {
                return Status(SwWrongData);
            }

            return _state.Certificates[index] == null ? Status(SwNotFound) : Ok(_state.Certificates[index]);
        }

        /// <summary>
        /// 80 07 01 00 [1C offset][11 data]: writes the data into the general-purpose memory.
        /// </summary>
        private ApduReply WriteMemory(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            int offset = Value(tlv, TagOffset, 2);
            byte[] data;
            if (offset < 0 || !tlv.TryGetValue(TagData, out data) || data.Length == 0 || offset + data.Length > A70State.GpSize)
            {
                return Status(SwWrongData);
            }

            Array.Copy(data, 0, _state.Gp, offset, data.Length);
            return Ok();
        }

        /// <summary>
        /// 80 0C 01 00 [1C offset][1D length]: that many bytes of the general-purpose memory.
        /// </summary>
        private ApduReply ReadMemory(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            int offset = Value(tlv, TagOffset, 2);
            int length = Value(tlv, TagLength, 2);
            if (offset < 0 || length <= 0 || offset + length > A70State.GpSize)
            {
                return Status(SwWrongData);
            }

            return Ok(_state.Gp.Skip(offset).Take(length).ToArray());
        }

        /// <summary>
        /// 80 1A 01 00 [1D count]: count random bytes.
        /// </summary>
        private ApduReply GetRandom(byte[] apdu, Dictionary<byte, byte[]> tlv)
        {
            int count = Value(tlv, TagLength, 2);
            return count <= 0 || count > MaxRandomSize ? Status(SwWrongData) : Ok(RandomBytes(count));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The TLV objects of command data by tag (the first of each tag), or null when a length
        /// runs past the data.
        /// </summary>
        private static Dictionary<byte, byte[]> Tlv(byte[] data)
        {
            var objects = new Dictionary<byte, byte[]>();
            int i = 0;
            while (i < data.Length)
            {
                if (i + 2 > data.Length)
                {
                    return null;
                }

                byte tag = data[i++];
                int length = data[i++];
                if (length == 0x81 || length == 0x82)
                {
                    int size = length & 0x03;
                    if (i + size > data.Length)
                    {
                        return null;
                    }

                    length = size == 1 ? data[i] : (data[i] << 8) | data[i + 1];
                    i += size;
                }

                if (i + length > data.Length)
                {
                    return null;
                }

                if (!objects.ContainsKey(tag))
                {
                    objects.Add(tag, data.Skip(i).Take(length).ToArray());
                }

                i += length;
            }

            return objects;
        }

        /// <summary>
        /// The big-endian number of a TLV object of the given size, or -1 when it is missing or of
        /// another size.
        /// </summary>
        private static int Value(Dictionary<byte, byte[]> tlv, byte tag, int size)
        {
            byte[] value;
            if (!tlv.TryGetValue(tag, out value) || value.Length != size)
            {
                return -1;
            }

            return value.Aggregate(0, (number, b) => (number << 8) | b);
        }

        private byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            _random.NextBytes(bytes);
            return bytes;
        }

        private static ApduReply Ok(byte[] data = null)
        {
            return new ApduReply(data ?? new byte[0], SwOk);
        }

        private static ApduReply Status(ushort sw)
        {
            return new ApduReply(new byte[0], sw);
        }

        #endregion
    }
}
