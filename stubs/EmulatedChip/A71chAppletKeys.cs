// Stand-in for the A71CH applet's key commands beyond the basic provisioning set: module unlock,
// key-pair injection, wrapped module-lock key, symmetric secrets and their HMAC, and the SCP03
// key set with its INITIALIZE UPDATE / EXTERNAL AUTHENTICATE handshake.
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace EmulatedChip
{
    /// <summary>
    /// The key commands of the applet. The last unlock challenge and the secure-channel session
    /// are volatile: they live in the applet, not in the state file.
    /// </summary>
    internal sealed partial class A71chApplet
    {
        private const int ChallengeSize = 16;
        private const int WrappedKeySize = 24;
        private const int ScpChallengeSize = 8;

        /// <summary>SCP key version and key type of the PUT KEY command.</summary>
        private const byte ScpKeyVersion = 0x21;
        private const byte ScpKeyType = 0x88;

        /// <summary>SCP03 protocol number and "i" parameter in the INITIALIZE UPDATE answer.</summary>
        private const byte ScpProtocol = 0x03;
        private const byte ScpParameter = 0x70;

        /// <summary>SCP03 derivation constants: card cryptogram, host cryptogram, S-MAC.</summary>
        private const byte DeriveCardCryptogram = 0x00;
        private const byte DeriveHostCryptogram = 0x01;
        private const byte DeriveSMac = 0x06;

        private byte[] _challenge;
        private byte[] _hostChallenge;
        private byte[] _cardChallenge;
        private byte[] _sMac;

        /// <summary>
        /// 80 91 00 05: a 16-byte challenge for the module unlock.
        /// </summary>
        private ApduReply GetChallenge(Apdu apdu)
        {
            _challenge = RandomBytes(ChallengeSize);
            return Info(apdu, _challenge);
        }

        /// <summary>
        /// 80 92 00 03 10 &lt;code&gt;: releases the transport lock when config key 0 (the transport
        /// key) encrypts the code to the last challenge; a challenge serves one attempt.
        /// </summary>
        private ApduReply UnlockModule(Apdu apdu)
        {
            byte[] challenge = _challenge;
            _challenge = null;
            if (apdu.Data.Length != ChallengeSize)
            {
                return Status(SwWrongLength);
            }

            byte[] key = _state.ConfigKeys[0].Value;
            if (challenge == null || key == null || !Aes(key, apdu.Data).SequenceEqual(challenge))
            {
                return Status(SwSecurityStatus);
            }

            _state.TransportLock = A71chState.TransportUnlocked;
            return Ok();
        }

        /// <summary>
        /// 80 12 kp 00 61 &lt;private key&gt;&lt;04 X Y&gt;: stores a key pair given in plain; the
        /// public key must belong to the private key.
        /// </summary>
        private ApduReply InjectKeyPair(Apdu apdu, CredentialSlot slot)
        {
            if (apdu.Data.Length != PrivateKeySize + PublicKeySize)
            {
                return Status(SwWrongLength);
            }

            if (slot.Locked)
            {
                return Status(SwNotAllowed);
            }

            byte[] publicKey = _curve.G.Multiply(new BigInteger(1, apdu.Data, 0, PrivateKeySize)).Normalize().GetEncoded(false);
            if (!publicKey.SequenceEqual(apdu.Data.Skip(PrivateKeySize)))
            {
                return Status(SwWrongData);
            }

            slot.Value = apdu.Data;
            return Ok();
        }

        /// <summary>
        /// 80 32 00 02 18 &lt;wrapped key&gt;: config key 0 given wrapped (RFC 3394) with the present
        /// config key 0.
        /// </summary>
        private ApduReply SetWrappedConfigKey(Apdu apdu)
        {
            CredentialSlot slot = _state.ConfigKeys[0];
            if (apdu.P1 != 0)
            {
                return Status(SwWrongP1P2);
            }

            if (apdu.Data.Length != WrappedKeySize)
            {
                return Status(SwWrongLength);
            }

            if (slot.Value == null || slot.Locked)
            {
                return Status(SwNotAllowed);
            }

            var unwrap = new AesWrapEngine();
            unwrap.Init(false, new KeyParameter(slot.Value));
            try
            {
                slot.Value = unwrap.Unwrap(apdu.Data, 0, apdu.Data.Length);
            }
            catch (InvalidCipherTextException)
            {
                return Status(SwWrongData);
            }

            return Ok();
        }

        /// <summary>
        /// 80 47 id 00 Lc &lt;data&gt;: HMAC-SHA256 of the data with symmetric secret id &amp; 7.
        /// </summary>
        private ApduReply Hmac(Apdu apdu)
        {
            byte[] key = _state.SymmetricSecrets[apdu.P1 & 0x07].Value;
            if (apdu.Data.Length == 0)
            {
                return Status(SwWrongLength);
            }

            if (key == null)
            {
                return Status(SwNotFound);
            }

            var hmac = new HMac(new Sha256Digest());
            hmac.Init(new KeyParameter(key));
            hmac.BlockUpdate(apdu.Data, 0, apdu.Data.Length);
            return Ok(Finish(hmac));
        }

        /// <summary>
        /// 80 D8 00 81 46 21 [88 11 10 &lt;key&gt; 03 &lt;check value&gt;]×3: the SCP03 keys ENC, MAC
        /// and DEK of key version 0x21, each with the first 3 bytes of AES(key, 01×16) as check.
        /// </summary>
        private ApduReply PutKey(Apdu apdu)
        {
            const int entry = 3 + SymmetricKeySize + 4;
            if (apdu.Data.Length != 1 + 3 * entry)
            {
                return Status(SwWrongLength);
            }

            if (apdu.Data[0] != ScpKeyVersion)
            {
                return Status(SwWrongData);
            }

            var keys = new byte[3][];
            for (int i = 0; i < 3; i++)
            {
                byte[] field = apdu.Data.Skip(1 + i * entry).Take(entry).ToArray();
                keys[i] = field.Skip(3).Take(SymmetricKeySize).ToArray();
                byte[] check = Aes(keys[i], Enumerable.Repeat((byte)0x01, SymmetricKeySize).ToArray()).Take(3).ToArray();
                if (field[0] != ScpKeyType || field[1] != SymmetricKeySize + 1 || field[2] != SymmetricKeySize ||
                    field[3 + SymmetricKeySize] != 3 || !check.SequenceEqual(field.Skip(4 + SymmetricKeySize)))
                {
                    return Status(SwWrongData);
                }
            }

            _state.ScpKeys = keys;
            _state.ScpState = A71chState.ScpKeysSet;
            return Ok();
        }

        /// <summary>
        /// 80 50 21 01 08 &lt;host challenge&gt;: opens an SCP03 session; answers diversification
        /// data (10 bytes of the unique id), key version, protocol, "i", the card challenge and the
        /// card cryptogram.
        /// </summary>
        private ApduReply InitializeUpdate(Apdu apdu)
        {
            if (apdu.P1 != ScpKeyVersion)
            {
                return Status(SwWrongP1P2);
            }

            if (apdu.Data.Length != ScpChallengeSize)
            {
                return Status(SwWrongLength);
            }

            if (_state.ScpKeys == null)
            {
                return Status(SwNotAllowed);
            }

            _hostChallenge = apdu.Data;
            _cardChallenge = RandomBytes(ScpChallengeSize);
            _sMac = Derive(_state.ScpKeys[1], DeriveSMac, 0x0080);
            byte[] cardCryptogram = Derive(_sMac, DeriveCardCryptogram, 0x0040).Take(8).ToArray();
            byte[] answer = _state.UniqueId.Take(10).Concat(new[] { ScpKeyVersion, ScpProtocol, ScpParameter })
                .Concat(_cardChallenge).Concat(cardCryptogram).ToArray();
            return Ok(answer);
        }

        /// <summary>
        /// 84 82 33 00 10 &lt;host cryptogram&gt;&lt;C-MAC&gt;: completes the session opened by
        /// INITIALIZE UPDATE when the host cryptogram and the C-MAC (over 16 zero bytes, the header
        /// and the cryptogram) check; the secure channel becomes mandatory.
        /// </summary>
        private ApduReply ExternalAuthenticate(Apdu apdu)
        {
            byte[] sMac = _sMac;
            _sMac = null;
            if (apdu.Data.Length != 2 * ScpChallengeSize)
            {
                return Status(SwWrongLength);
            }

            if (sMac == null)
            {
                return Status(SwNotAllowed);
            }

            byte[] hostCryptogram = apdu.Data.Take(8).ToArray();
            byte[] macInput = new byte[16].Concat(new byte[] { apdu.Cla, apdu.Ins, apdu.P1, apdu.P2, (byte)apdu.Data.Length }).Concat(hostCryptogram).ToArray();
            if (!Derive(sMac, DeriveHostCryptogram, 0x0040).Take(8).SequenceEqual(hostCryptogram) ||
                !Cmac(sMac, macInput).Take(8).SequenceEqual(apdu.Data.Skip(8)))
            {
                return Status(SwSecurityStatus);
            }

            _state.ScpState = A71chState.ScpMandatory;
            return Ok();
        }

        /// <summary>
        /// SCP03 derivation (NIST SP 800-108, AES-CMAC): 11 zero bytes, the constant, a zero byte,
        /// the output length in bits, counter 1, host challenge, card challenge.
        /// </summary>
        private byte[] Derive(byte[] key, byte constant, int bits)
        {
            byte[] data = new byte[11].Concat(new[] { constant, (byte)0, (byte)(bits >> 8), (byte)bits, (byte)1 })
                .Concat(_hostChallenge).Concat(_cardChallenge).ToArray();
            return Cmac(key, data);
        }

        private static byte[] Cmac(byte[] key, byte[] data)
        {
            var cmac = new CMac(new AesEngine());
            cmac.Init(new KeyParameter(key));
            cmac.BlockUpdate(data, 0, data.Length);
            return Finish(cmac);
        }

        /// <summary>
        /// AES-128 ECB encryption of whole blocks.
        /// </summary>
        private static byte[] Aes(byte[] key, byte[] data)
        {
            var engine = new AesEngine();
            engine.Init(true, new KeyParameter(key));
            var output = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 16)
            {
                engine.ProcessBlock(data, i, output, i);
            }

            return output;
        }

        private static byte[] Finish(IMac mac)
        {
            var result = new byte[mac.GetMacSize()];
            mac.DoFinal(result, 0);
            return result;
        }
    }
}
