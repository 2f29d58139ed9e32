// Stand-in for the applet of the A71CH secure element on the programmer's socket: it takes one
// command APDU, acts on the chip's persistent state and gives the response data and status word.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace EmulatedChip
{
    /// <summary>
    /// The applet's answer to one APDU: response data (possibly empty) and status word.
    /// </summary>
    internal sealed class ApduReply
    {
        public ApduReply(byte[] data, ushort sw)
        {
            Data = data;
            Sw = sw;
        }

        public byte[] Data { get; }

        public ushort Sw { get; }
    }

    /// <summary>
    /// The applet. Commands sit in a table keyed by CLA, INS and P2 (or any P2); each entry says
    /// whether it changes the persistent state, which decides both whether a transport-locked chip
    /// refuses it and whether the state file is written after it.
    /// </summary>
    internal sealed partial class A71chApplet
    {
        private const ushort SwOk = 0x9000;
        private const ushort SwWrongLength = 0x6700;
        private const ushort SwSecurityStatus = 0x6982;
        private const ushort SwNotAllowed = 0x6985;
        private const ushort SwWrongData = 0x6A80;
        private const ushort SwWrongP1P2 = 0x6A86;
        private const ushort SwNotFound = 0x6A88;
        private const ushort SwInsNotSupported = 0x6D00;
        private const ushort SwClaNotSupported = 0x6E00;

        /// <summary>Table key part that matches every P2.</summary>
        private const int AnyP2 = 0x100;

        /// <summary>Largest response data that fits one frame: LEN = PCB + data + SW1 SW2 ≤ 255.</summary>
        private const int MaxResponseData = 252;

        private const int PrivateKeySize = 32;
        private const int PublicKeySize = 65;
        private const int SymmetricKeySize = 16;
        private const int DigestSize = 32;

        /// <summary>No key-pair restriction: the high nibble of applet-info byte 2.</summary>
        private const byte NoRestriction = 0x0F;

        private static readonly byte[] AppletId = Encoding.ASCII.GetBytes("a71ch");

        private enum Access
        {
            /// <summary>Reads only; served in every state.</summary>
            Read,

            /// <summary>Changes the persistent state; refused while transport-locked, saved after success.</summary>
            Write,

            /// <summary>Changes the persistent state; served in every state, saved after success.</summary>
            Unlock,
        }

        private sealed class Command
        {
            public Access Access;
            public Func<Apdu, ApduReply> Run;
        }

        private readonly Dictionary<int, Command> _commands = new Dictionary<int, Command>();
        private readonly string _stateFile;
        private readonly SecureRandom _random = new SecureRandom();
        private readonly ECDomainParameters _curve;
        private A71chState _state;

        /// <summary>
        /// Loads the chip's state from stateFile (a missing file is a factory-fresh chip) and builds
        /// the command table.
        /// </summary>
        public A71chApplet(string stateFile)
        {
            _stateFile = stateFile;
            _state = A71chState.Load(stateFile, RandomBytes);
            _curve = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));

            Register(0x00, 0xA4, 0x00, Access.Read, Select);
            Register(0x80, 0x91, 0x01, Access.Read, a => Info(a, _state.UniqueId));
            Register(0x80, 0x91, 0x03, Access.Read, a => Info(a, AppletInfo()));
            Register(0x80, 0x91, 0x04, Access.Read, a => Info(a, CredentialMap()));
            Register(0x80, 0x91, 0x05, Access.Read, GetChallenge);
            Register(0x80, 0x92, 0x01, Access.Write, LockPlainInjection);
            Register(0x80, 0x92, 0x02, Access.Write, LockModule);
            Register(0x80, 0x92, 0x03, Access.Unlock, UnlockModule);
            Register(0x80, 0x93, 0xDD, Access.Write, DisableDebugMode);
            Register(0x80, 0x94, 0xEA, Access.Write, EraseModule);
            Register(0x80, 0x95, AnyP2, Access.Read, GetRandom);
            Register(0x80, 0x11, AnyP2, Access.Read, a => GetPublic(a, _state.KeyPairs, PrivateKeySize));
            Register(0x80, 0x12, AnyP2, Access.Write, GenerateKeyPair);
            Register(0x80, 0x13, AnyP2, Access.Write, a => Freeze(a, _state.KeyPairs));
            Register(0x80, 0x14, AnyP2, Access.Write, a => Erase(a, _state.KeyPairs));
            Register(0x80, 0x15, AnyP2, Access.Read, Sign);
            Register(0x80, 0x21, AnyP2, Access.Read, a => GetPublic(a, _state.PublicKeys, 0));
            Register(0x80, 0x22, AnyP2, Access.Write, SetPublicKey);
            Register(0x80, 0x23, AnyP2, Access.Write, a => Freeze(a, _state.PublicKeys));
            Register(0x80, 0x24, AnyP2, Access.Write, a => Erase(a, _state.PublicKeys));
            Register(0x80, 0x32, 0x01, Access.Write, a => SetSecret(a, _state.ConfigKeys));
            Register(0x80, 0x32, 0x02, Access.Write, SetWrappedConfigKey);
            Register(0x80, 0x42, AnyP2, Access.Write, a => SetSecret(a, _state.SymmetricSecrets));
            Register(0x80, 0x44, AnyP2, Access.Write, a => Erase(a, _state.SymmetricSecrets));
            Register(0x80, 0x47, AnyP2, Access.Read, Hmac);
            Register(0x80, 0x64, AnyP2, Access.Write, EraseCounter);
            Register(0x80, 0x71, AnyP2, Access.Read, GpRead);
            Register(0x80, 0x72, AnyP2, Access.Write, GpWrite);
            Register(0x80, 0x73, AnyP2, Access.Write, GpFreeze);
            Register(0x80, 0xD8, 0x81, Access.Write, PutKey);
            Register(0x80, 0x50, 0x01, Access.Read, InitializeUpdate);
            Register(0x84, 0x82, 0x00, Access.Write, ExternalAuthenticate);
        }

        /// <summary>
        /// Runs one command APDU (CLA INS P1 P2 [Lc data]) and gives its reply.
        /// </summary>
        public ApduReply Process(byte[] bytes)
        {
            Apdu apdu = Apdu.Parse(bytes);
            if (apdu == null)
            {
                return Status(SwWrongLength);
            }

            Command command;
            if (!_commands.TryGetValue(Key(apdu.Cla, apdu.Ins, apdu.P2), out command) &&
                !_commands.TryGetValue(Key(apdu.Cla, apdu.Ins, AnyP2), out command))
            {
                return Status(Unknown(apdu));
            }

            if (command.Access == Access.Write && _state.TransportLock == A71chState.TransportLocked)
            {
                return Status(SwNotAllowed);
            }

            ApduReply reply = command.Run(apdu);
            if (command.Access != Access.Read && reply.Sw == SwOk)
            {
                _state.Save(_stateFile);
            }

            return reply;
        }

        #region Command table

        private void Register(byte cla, byte ins, int p2, Access access, Func<Apdu, ApduReply> run)
        {
            _commands.Add(Key(cla, ins, p2), new Command { Access = access, Run = run });
        }

        private static int Key(byte cla, byte ins, int p2)
        {
            return (cla << 17) | (ins << 9) | p2;
        }

        /// <summary>
        /// The status word for an APDU with no table entry: wrong P1-P2 for a known instruction,
        /// unknown instruction for a known class, else unknown class.
        /// </summary>
        private ushort Unknown(Apdu apdu)
        {
            if (_commands.Keys.Any(k => k >> 9 == Key(apdu.Cla, apdu.Ins, 0) >> 9))
            {
                return SwWrongP1P2;
            }

            return _commands.Keys.Any(k => k >> 17 == apdu.Cla) ? SwInsNotSupported : SwClaNotSupported;
        }

        #endregion

        #region Module commands

        /// <summary>
        /// 00 A4 04 00 05 "a71ch": answers [version major][version minor &lt;&lt; 4 | debug mode].
        /// </summary>
        private ApduReply Select(Apdu apdu)
        {
            if (apdu.P1 != 0x04)
            {
                return Status(SwWrongP1P2);
            }

            return apdu.Data.SequenceEqual(AppletId) ? Ok(SelectAnswer()) : Status(SwNotFound);
        }

        /// <summary>
        /// 80 91 00 P2 without data: module information (P2 01 unique id, 03 applet info, 04
        /// credential map).
        /// </summary>
        private static ApduReply Info(Apdu apdu, byte[] answer)
        {
            if (apdu.P1 != 0)
            {
                return Status(SwWrongP1P2);
            }

            return apdu.Data.Length == 0 ? Ok(answer) : Status(SwWrongLength);
        }

        private byte[] SelectAnswer()
        {
            return new[] { _state.VersionMajor, (byte)((_state.VersionMinor << 4) | (_state.DebugMode ? 1 : 0)) };
        }

        /// <summary>
        /// [select 0][select 1][restriction &lt;&lt; 4 | transport lock][channel &lt;&lt; 4 |
        /// injection lock][storage size, 2 bytes big-endian].
        /// </summary>
        private byte[] AppletInfo()
        {
            byte[] select = SelectAnswer();
            return new[]
            {
                select[0],
                select[1],
                (byte)((NoRestriction << 4) | _state.TransportLock),
                (byte)((_state.ScpState << 4) | (_state.InjectionLocked ? 1 : 2)),
                (byte)(A71chState.GpSize >> 8),
                (byte)(A71chState.GpSize & 0xFF),
            };
        }

        /// <summary>
        /// 149 bytes: channel state, key pairs 0-3, public keys 0-2, config keys 0-2, symmetric
        /// secrets 0-7, counters 0-1 (always initialized), then one byte per storage chunk, which
        /// always reports absent and carries only the chunk's lock.
        /// </summary>
        private byte[] CredentialMap()
        {
            var map = new List<byte> { _state.ScpState };
            map.AddRange(_state.KeyPairs.Concat(_state.PublicKeys).Concat(_state.ConfigKeys)
                .Concat(_state.SymmetricSecrets).Select(slot => slot.MapByte));
            map.Add(0x55);
            map.Add(0x55);
            map.AddRange(_state.GpChunkLocked.Select(locked => (byte)(locked ? 0xAF : 0xA5)));
            return map.ToArray();
        }

        /// <summary>
        /// 80 92 00 01: locks the injection of plain credentials.
        /// </summary>
        private ApduReply LockPlainInjection(Apdu apdu)
        {
            _state.InjectionLocked = true;
            return Ok();
        }

        /// <summary>
        /// 80 92 00 02: transport-locks the module; needs config key 0 (the unlock key).
        /// </summary>
        private ApduReply LockModule(Apdu apdu)
        {
            if (_state.ConfigKeys[0].Value == null)
            {
                return Status(SwNotAllowed);
            }

            _state.TransportLock = A71chState.TransportLocked;
            return Ok();
        }

        /// <summary>
        /// 80 93 00 DD: turns debug mode off for good.
        /// </summary>
        private ApduReply DisableDebugMode(Apdu apdu)
        {
            _state.DebugMode = false;
            return Ok();
        }

        /// <summary>
        /// 80 94 00 EA: erases the whole module; only in debug mode.
        /// </summary>
        private ApduReply EraseModule(Apdu apdu)
        {
            if (!_state.DebugMode)
            {
                return Status(SwNotAllowed);
            }

            _state.Erase();
            return Ok();
        }

        /// <summary>
        /// 80 95 00 n: n random bytes.
        /// </summary>
        private ApduReply GetRandom(Apdu apdu)
        {
            if (apdu.P1 != 0)
            {
                return Status(SwWrongP1P2);
            }

            if (apdu.Data.Length != 0 || apdu.P2 == 0 || apdu.P2 > MaxResponseData)
            {
                return Status(SwWrongLength);
            }

            return Ok(RandomBytes(apdu.P2));
        }

        #endregion

        #region Credential commands

        /// <summary>
        /// 80 12 kp 00: generates a P-256 key pair in key pair kp; with data, injects the one given.
        /// </summary>
        private ApduReply GenerateKeyPair(Apdu apdu)
        {
            CredentialSlot slot = Slot(_state.KeyPairs, apdu);
            if (slot == null)
            {
                return Status(SwWrongP1P2);
            }

            if (apdu.Data.Length != 0)
            {
                return InjectKeyPair(apdu, slot);
            }

            if (slot.Locked)
            {
                return Status(SwNotAllowed);
            }

            slot.Value = P256.GenerateKeyPair(_random);
            return Ok();
        }

        /// <summary>
        /// 80 11 kp 00 (key pair, public part after the private key) or 80 21 pk 00 (public key):
        /// the 65-byte public key 04‖X‖Y.
        /// </summary>
        private ApduReply GetPublic(Apdu apdu, CredentialSlot[] slots, int publicOffset)
        {
            CredentialSlot slot = Slot(slots, apdu);
            if (slot == null)
            {
                return Status(SwWrongP1P2);
            }

            if (apdu.Data.Length != 0)
            {
                return Status(SwWrongLength);
            }

            if (slot.Value == null)
            {
                return Status(SwNotFound);
            }

            return Ok(slot.Value.Skip(publicOffset).Take(PublicKeySize).ToArray());
        }

        /// <summary>
        /// 80 15 kp 00 20 &lt;digest&gt;: ECDSA signature of the given 32-byte digest with key pair
        /// kp, DER-encoded, 70 to 72 bytes.
        /// </summary>
        private ApduReply Sign(Apdu apdu)
        {
            CredentialSlot slot = Slot(_state.KeyPairs, apdu);
            if (slot == null)
            {
                return Status(SwWrongP1P2);
            }

            if (apdu.Data.Length != DigestSize)
            {
                return Status(SwWrongLength);
            }

            if (slot.Value == null)
            {
                return Status(SwNotFound);
            }

            return Ok(P256.Sign(slot.Value.Take(PrivateKeySize).ToArray(), apdu.Data, _random));
        }

        /// <summary>
        /// 80 22 pk 00 41 &lt;04 X Y&gt;: stores public key pk as given.
        /// </summary>
        private ApduReply SetPublicKey(Apdu apdu)
        {
            CredentialSlot slot = Slot(_state.PublicKeys, apdu);
            if (slot == null)
            {
                return Status(SwWrongP1P2);
            }

            if (apdu.Data.Length != PublicKeySize)
            {
                return Status(SwWrongLength);
            }

            if (apdu.Data[0] != 0x04)
            {
                return Status(SwWrongData);
            }

            if (slot.Locked)
            {
                return Status(SwNotAllowed);
            }

            slot.Value = apdu.Data;
            return Ok();
        }

        /// <summary>
        /// 80 32 ck 01 10 &lt;key&gt; or 80 42 ss P2 10 &lt;key&gt;: stores config key ck or
        /// symmetric secret ss given in plain.
        /// </summary>
        private ApduReply SetSecret(Apdu apdu, CredentialSlot[] slots)
        {
            CredentialSlot slot = apdu.P1 < slots.Length ? slots[apdu.P1] : null;
            if (slot == null)
            {
                return Status(SwWrongP1P2);
            }

            if (apdu.Data.Length != SymmetricKeySize)
            {
                return Status(SwWrongLength);
            }

            if (slot.Locked)
            {
                return Status(SwNotAllowed);
            }

            slot.Value = apdu.Data;
            return Ok();
        }

        /// <summary>
        /// Freezes a key pair (80 13) or a public key (80 23), present or not.
        /// </summary>
        private static ApduReply Freeze(Apdu apdu, CredentialSlot[] slots)
        {
            CredentialSlot slot = Slot(slots, apdu);
            if (slot == null)
            {
                return Status(SwWrongP1P2);
            }

            if (apdu.Data.Length != 0)
            {
                return Status(SwWrongLength);
            }

            slot.Locked = true;
            return Ok();
        }

        /// <summary>
        /// Erases a key pair (80 14), a public key (80 24) or a symmetric secret (80 44) unless it
        /// is frozen.
        /// </summary>
        private static ApduReply Erase(Apdu apdu, CredentialSlot[] slots)
        {
            CredentialSlot slot = Slot(slots, apdu);
            if (slot == null)
            {
                return Status(SwWrongP1P2);
            }

            if (apdu.Data.Length != 0)
            {
                return Status(SwWrongLength);
            }

            if (slot.Locked)
            {
                return Status(SwNotAllowed);
            }

            slot.Value = null;
            return Ok();
        }

        /// <summary>
        /// 80 64 cn 00: the chip's two counters stay initialized, so erasing one leaves it as it
        /// is.
        /// </summary>
        private static ApduReply EraseCounter(Apdu apdu)
        {
            if (apdu.P1 > 1 || apdu.P2 != 0)
            {
                return Status(SwWrongP1P2);
            }

            return apdu.Data.Length == 0 ? Ok() : Status(SwWrongLength);
        }

        /// <summary>
        /// The slot addressed by P1 (with P2 = 0), or null when there is none.
        /// </summary>
        private static CredentialSlot Slot(CredentialSlot[] slots, Apdu apdu)
        {
            return apdu.P2 == 0 && apdu.P1 < slots.Length ? slots[apdu.P1] : null;
        }

        #endregion

        #region General-purpose storage

        /// <summary>
        /// 80 71 oH oL 02 nH nL: n bytes of storage from offset o.
        /// </summary>
        private ApduReply GpRead(Apdu apdu)
        {
            if (apdu.Data.Length != 2)
            {
                return Status(SwWrongLength);
            }

            int length = (apdu.Data[0] << 8) | apdu.Data[1];
            if (length == 0 || length > MaxResponseData)
            {
                return Status(SwWrongLength);
            }

            if (apdu.Offset + length > A71chState.GpSize)
            {
                return Status(SwWrongP1P2);
            }

            return Ok(_state.Gp.Skip(apdu.Offset).Take(length).ToArray());
        }

        /// <summary>
        /// 80 72 oH oL n &lt;data&gt;: writes the data at offset o unless a chunk it touches is frozen.
        /// </summary>
        private ApduReply GpWrite(Apdu apdu)
        {
            int length = apdu.Data.Length;
            if (length == 0)
            {
                return Status(SwWrongLength);
            }

            if (apdu.Offset + length > A71chState.GpSize)
            {
                return Status(SwWrongP1P2);
            }

            for (int chunk = apdu.Offset / A71chState.GpChunkSize; chunk <= (apdu.Offset + length - 1) / A71chState.GpChunkSize; chunk++)
            {
                if (_state.GpChunkLocked[chunk])
                {
                    return Status(SwNotAllowed);
                }
            }

            Array.Copy(apdu.Data, 0, _state.Gp, apdu.Offset, length);
            return Ok();
        }

        /// <summary>
        /// 80 73 oH oL 02 LH LL: freezes the chunks of a chunk-aligned range.
        /// </summary>
        private ApduReply GpFreeze(Apdu apdu)
        {
            if (apdu.Data.Length != 2)
            {
                return Status(SwWrongLength);
            }

            int length = (apdu.Data[0] << 8) | apdu.Data[1];
            if (length == 0 || length % A71chState.GpChunkSize != 0 || apdu.Offset % A71chState.GpChunkSize != 0)
            {
                return Status(SwWrongData);
            }

            if (apdu.Offset + length > A71chState.GpSize)
            {
                return Status(SwWrongP1P2);
            }

            for (int chunk = apdu.Offset / A71chState.GpChunkSize; chunk < (apdu.Offset + length) / A71chState.GpChunkSize; chunk++)
            {
                _state.GpChunkLocked[chunk] = true;
            }

            return Ok();
        }

        #endregion

        #region Helpers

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

        /// <summary>
        /// A command APDU: CLA INS P1 P2, then Lc and Lc data bytes when there is data.
        /// </summary>
        private sealed class Apdu
        {
            public byte Cla;
            public byte Ins;
            public byte P1;
            public byte P2;
            public byte[] Data;

            /// <summary>
            /// P1-P2 as one big-endian number (the storage offset).
            /// </summary>
            public int Offset
            {
                get { return (P1 << 8) | P2; }
            }

            /// <summary>
            /// Splits the bytes; null when they are too short or Lc does not match the data.
            /// </summary>
            public static Apdu Parse(byte[] bytes)
            {
                if (bytes.Length < 4 || (bytes.Length > 4 && bytes.Length != 5 + bytes[4]))
                {
                    return null;
                }

                return new Apdu
                {
                    Cla = bytes[0],
                    Ins = bytes[1],
                    P1 = bytes[2],
                    P2 = bytes[3],
                    Data = bytes.Skip(5).ToArray(),
                };
            }
        }

        #endregion
    }
}
