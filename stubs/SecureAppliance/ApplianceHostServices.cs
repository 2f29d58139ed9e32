// Stand-in for the Secure Appliance's and the host's services that the A71CH Syrera driver calls:
// key decoding, serial-number records, AES, CMAC and HMAC, and the appliance's "verify" script.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace SecureAppliance
{
    /// <summary>
    /// The requests besides the A71CH product ones:
    /// <list type="bullet">
    /// <item>"decode-asymmetric-key", flags "ec-public": the 65-byte point 04‖X‖Y of a DER
    /// SubjectPublicKeyInfo; flags "ec-private": the 32-byte scalar of a DER PKCS#8 PrivateKeyInfo
    /// or SEC1 ECPrivateKey.</item>
    /// <item>"CryptokiCall", flags "GetNextSerialRecord": the next serial-number record, 18 fresh
    /// random bytes.</item>
    /// <item>"hmac-sha256-message-authentication", data = key (16) ‖ message: HMAC-SHA256.</item>
    /// <item>"aes128-data-encryption", data = mode (0 ECB, 1 CBC) ‖ padding (1 none) ‖ key (16) ‖
    /// IV (16) ‖ data: the AES-128 ciphertext.</item>
    /// <item>"cmac-aes128-message-authentication", data = 01 ‖ 01 ‖ key (16) ‖ 16 zero bytes ‖
    /// message: the 16-byte AES-CMAC.</item>
    /// <item>"guardian-script-call", script "verify" with args [certificate hex, public key X‖Y
    /// hex, signing-key name]: Verified true when the name is one of the product's signing keys
    /// ("Signing", "SigningK2Cert1", …) and the certificate is an ECDSA-SHA256 certificate issued by
    /// the device CA, valid now, for that P-256 public key, and signed by the device-CA key or by a
    /// signing key the host's HSM holds for the job (<see cref="HostSigningKeys"/>); under the name
    /// "IntermediateCaCertificate", issued and signed by the job's intermediate CA
    /// (<see cref="IntermediateCaCertificate"/>) instead.</item>
    /// </list>
    /// </summary>
    public partial class Appliance
    {
        /// <summary>
        /// The names of the product's signing keys start with this.
        /// </summary>
        public const string SigningKeyName = "Signing";

        /// <summary>
        /// The public keys (04‖X‖Y) of the signing keys the host's HSM holds for the job, which
        /// may sign device certificates besides the device-CA key; none when not set.
        /// </summary>
        public Func<IEnumerable<byte[]>> HostSigningKeys { get; set; }

        /// <summary>
        /// The signing-entry name under which "verify" checks a certificate against the job's
        /// intermediate CA.
        /// </summary>
        public const string IntermediateCaName = "IntermediateCaCertificate";

        /// <summary>
        /// The job's intermediate CA certificate (DER), handed on by the host from the job's
        /// security data; null when the job has none.
        /// </summary>
        public byte[] IntermediateCaCertificate { get; set; }

        private const int SerialRecordLength = 18;
        private const int AesKeyLength = 16;

        private byte[] ProvideHostService(int dutId, string command, string flags, byte[] data)
        {
            switch (command)
            {
                case "decode-asymmetric-key":
                    return DecodeKey(dutId, flags, data);
                case "CryptokiCall":
                    if (flags != "GetNextSerialRecord")
                    {
                        throw new NotSupportedException(string.Format("Dut {0}: unknown CryptokiCall '{1}'", dutId, flags));
                    }

                    var serial = new byte[SerialRecordLength];
                    new SecureRandom().NextBytes(serial);
                    return serial;
                case "hmac-sha256-message-authentication":
                    var hmac = new HMac(new Sha256Digest());
                    hmac.Init(new KeyParameter(data, 0, AesKeyLength));
                    hmac.BlockUpdate(data, AesKeyLength, data.Length - AesKeyLength);
                    return Finish(hmac);
                case "aes128-data-encryption":
                    return Encrypt(data);
                case "cmac-aes128-message-authentication":
                    var cmac = new CMac(new AesEngine());
                    cmac.Init(new KeyParameter(data, 2, AesKeyLength));
                    int messageOffset = 2 + 2 * AesKeyLength;
                    cmac.BlockUpdate(data, messageOffset, data.Length - messageOffset);
                    return Finish(cmac);
                default:
                    throw new NotSupportedException(string.Format("Dut {0}: unknown Secure Appliance request '{1}'", dutId, command));
            }
        }

        private static byte[] DecodeKey(int dutId, string flags, byte[] der)
        {
            if (flags == "ec-public")
            {
                return SubjectPublicKeyInfo.GetInstance(der).PublicKey.GetBytes();
            }

            if (flags == "ec-private")
            {
                Asn1Sequence sequence = Asn1Sequence.GetInstance(der);
                ECPrivateKeyStructure key = sequence.Count >= 3 && sequence[2] is Asn1OctetString
                    ? ECPrivateKeyStructure.GetInstance(PrivateKeyInfo.GetInstance(sequence).ParsePrivateKey())
                    : ECPrivateKeyStructure.GetInstance(sequence);
                return BigIntegers.AsUnsignedByteArray(32, key.GetKey());
            }

            throw new NotSupportedException(string.Format("Dut {0}: cannot decode a key as '{1}'", dutId, flags));
        }

        /// <summary>
        /// AES-128 of whole blocks without padding, in ECB or CBC mode.
        /// </summary>
        private static byte[] Encrypt(byte[] data)
        {
            if (data[1] != 1)
            {
                throw new NotSupportedException("aes128-data-encryption: only padding 1 (none) is served");
            }

            var key = new KeyParameter(data, 2, AesKeyLength);
            int start = 2 + 2 * AesKeyLength;
            var cipher = data[0] == 0
                ? new Org.BouncyCastle.Crypto.BufferedBlockCipher(new EcbBlockCipher(new AesEngine()))
                : new Org.BouncyCastle.Crypto.BufferedBlockCipher(new CbcBlockCipher(new AesEngine()));
            cipher.Init(true, data[0] == 0 ? (Org.BouncyCastle.Crypto.ICipherParameters)key : new ParametersWithIV(key, data, 2 + AesKeyLength, AesKeyLength));
            return cipher.DoFinal(data, start, data.Length - start);
        }

        /// <summary>
        /// The "verify" script with three arguments [certificate hex, public key X‖Y hex,
        /// signing-key name]: checks the certificate against the public key and the named signing
        /// key, or the intermediate CA.
        /// </summary>
        private bool VerifyScript(string[] args)
        {
            byte[] publicKey = new byte[] { 0x04 }.Concat(Hex.Decode(args[1])).ToArray();
            byte[] certificate = Hex.Decode(args[0]);
            if (args[2] == IntermediateCaName)
            {
                return IntermediateCaCertificate != null && Answer(() =>
                {
                    X509Certificate ca = ReadCertificate(IntermediateCaCertificate, 0);
                    return VerifyIssued(publicKey, certificate, ca.SubjectDN, new[] { (ECPublicKeyParameters)ca.GetPublicKey() });
                })[0] == 1;
            }

            var signers = new[] { caPublicKey }.Concat((HostSigningKeys == null ? new byte[0][] : HostSigningKeys())
                .Select(k => new ECPublicKeyParameters("EC", ProductSettings.Domain.Curve.DecodePoint(k), SecObjectIdentifiers.SecP256r1)));
            return args[2].StartsWith(SigningKeyName, StringComparison.Ordinal) &&
                Answer(() => VerifyIssued(publicKey, certificate, caName, signers))[0] == 1;
        }

        /// <summary>
        /// Checks a certificate for the public key 04‖X‖Y, issued by the CA named and signed by one
        /// of the signers.
        /// </summary>
        private static bool VerifyIssued(byte[] publicKey, byte[] data, X509Name issuer, IEnumerable<ECPublicKeyParameters> signers)
        {
            X509Certificate certificate = ReadCertificate(data, 0);
            return certificate != null
                && certificate.SigAlgOid == EcdsaWithSha256
                && certificate.IssuerDN.Equivalent(issuer, true)
                && certificate.IsValidNow
                && IsP256Key(certificate.SubjectPublicKeyInfo)
                && certificate.SubjectPublicKeyInfo.PublicKey.GetBytes().SequenceEqual(publicKey)
                && signers.Any(key => IsSignedBy(certificate, key));
        }

        private static bool IsSignedBy(X509Certificate certificate, ECPublicKeyParameters key)
        {
            try
            {
                return certificate.IsSignatureValid(key);
            }
            catch (InvalidKeyException)
            {
                return false;
            }
        }

        private static byte[] Finish(Org.BouncyCastle.Crypto.IMac mac)
        {
            var result = new byte[mac.GetMacSize()];
            mac.DoFinal(result, 0);
            return result;
        }
    }
}
