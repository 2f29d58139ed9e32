// Stand-in for the Secure Appliance that the host asks, on a driver's behalf, for a product's keys,
// for device certificates and for checks of certificates and device signatures.
using System;
using System.IO;
using System.Linq;
using AlgoI2C;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace SecureAppliance
{
    /// <summary>
    /// Answers the appliance requests of the drivers for one product, whose keys come from a
    /// settings file:
    /// <list type="bullet">
    /// <item>"product-config", flags "9": the 282-byte A71CH product properties; flags "tbd": the
    /// 257-byte A70 product configuration.</item>
    /// <item>"certificate-create", data = device public key X‖Y (64 bytes): a DER X.509 v3
    /// certificate for that key, signed by the device CA, with a fresh serial number; null when
    /// the data is no P-256 public key.</item>
    /// <item>"certificate-verify", data = public key X‖Y (64 bytes) ‖ certificate DER, or the
    /// certificate DER alone: { 1 } when the device CA signed the certificate and its key is a
    /// P-256 key (that public key, when given), else { 0 }.</item>
    /// <item>"ecdsa-verify-hash", data = LE16 hash length ‖ LE16 signature length (64) ‖ 4 bytes
    /// ‖ hash ‖ r‖s ‖ certificate DER: { 1 } when r‖s is a signature of the hash by the
    /// certificate's key, else { 0 }.</item>
    /// </list>
    /// A certificate may be followed by zero bytes (a driver's fixed-size buffer). Any other
    /// request, and product-config with other flags, throws <see cref="NotSupportedException"/>.
    /// </summary>
    public partial class Appliance : IProvideChipData
    {
        /// <summary>
        /// The length of the A71CH product properties.
        /// </summary>
        public const int ProductPropertiesLength = 282;

        /// <summary>
        /// The largest device certificate the A71CH certificate slot takes.
        /// </summary>
        public const int MaxCertificateLength = 640;

        private const string EcdsaWithSha256 = "1.2.840.10045.4.3.2";

        private readonly ProductSettings settings;
        private readonly ECPrivateKeyParameters caKey;
        private readonly ECPublicKeyParameters caPublicKey;
        private readonly X509Name caName;

        /// <summary>
        /// The settings file shipped beside this assembly.
        /// </summary>
        public static string DefaultSettingsFile
        {
            get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(Appliance).Assembly.CodeBase).LocalPath), "appliance-settings.json"); }
        }

        /// <summary>
        /// An appliance for the product of the settings file shipped beside this assembly.
        /// </summary>
        public Appliance() : this(DefaultSettingsFile)
        {
        }

        /// <summary>
        /// An appliance for the product of the given settings file; throws when the file is
        /// missing or malformed.
        /// </summary>
        public Appliance(string settingsFile)
        {
            settings = ProductSettings.Load(settingsFile);
            caKey = settings.DeviceCaKey();
            caPublicKey = new ECPublicKeyParameters("EC", ProductSettings.Domain.G.Multiply(caKey.D).Normalize(), SecObjectIdentifiers.SecP256r1);
            caName = new X509Name(settings.DeviceCaSubject);
        }

        /// <summary>
        /// Answers one request; see the class summary for the formats.
        /// </summary>
        public byte[] ProvideChipData(int dutId, string command, string flags, byte[] data)
        {
            switch (command)
            {
                case "product-config":
                    if (flags == "tbd")
                    {
                        return A70ProductConfiguration();
                    }

                    if (flags != "9")
                    {
                        throw new NotSupportedException(string.Format("Dut {0}: the Secure Appliance has no product-config '{1}'", dutId, flags));
                    }

                    return ProductProperties();
                case "certificate-create":
                    return CreateCertificate(data);
                case "certificate-verify":
                    return Answer(() => VerifyCertificate(data));
                case "ecdsa-verify-hash":
                    return Answer(() => VerifyHash(data));
                case "get-certificate-serial-number":
                    return NewSerialNumber();
                case "guardian-script-call":
                    return ScriptCall(dutId, flags, data);
                default:
                    return ProvideHostService(dutId, command, flags, data);
            }
        }

        /// <summary>
        /// The A71CH product properties: OEM signing key at 0, root CA key A at 64, B's flag at 128
        /// (1 = provided) and B at 129, C's flag at 193 and C at 194 (zeros when not provided),
        /// transport key at 258, then one byte per lock choice (1 = lock): key pairs 0-3 at 274-277,
        /// public keys 0-2 at 278-280, certificate at 281.
        /// </summary>
        private byte[] ProductProperties()
        {
            var blob = new byte[ProductPropertiesLength];
            Put(blob, 0, ProductSettings.Bytes(settings.OemSigningPublicKey, 64));
            Put(blob, 64, ProductSettings.Bytes(settings.RootCaPublicKeyA, 64));
            blob[128] = Flag(settings.RootCaPublicKeyBProvided);
            if (settings.RootCaPublicKeyBProvided)
            {
                Put(blob, 129, ProductSettings.Bytes(settings.RootCaPublicKeyB, 64));
            }

            blob[193] = Flag(settings.RootCaPublicKeyCProvided);
            if (settings.RootCaPublicKeyCProvided)
            {
                Put(blob, 194, ProductSettings.Bytes(settings.RootCaPublicKeyC, 64));
            }

            Put(blob, 258, ProductSettings.Bytes(settings.TransportKey, 16));
            bool[] locks =
            {
                settings.LockEccKeyPair0, settings.LockEccKeyPair1, settings.LockEccKeyPair2, settings.LockEccKeyPair3,
                settings.LockEccPublicKey0, settings.LockEccPublicKey1, settings.LockEccPublicKey2, settings.LockCertificate,
            };
            for (int i = 0; i < locks.Length; i++)
            {
                blob[274 + i] = Flag(locks[i]);
            }

            return blob;
        }

        /// <summary>
        /// The A70 product configuration: OEM signing key at 0, root CA key A at 64, B's flag at
        /// 128 (1 = provided) and B at 129 (zeros when not provided), admin key at 193.
        /// </summary>
        private byte[] A70ProductConfiguration()
        {
            var blob = new byte[257];
            Put(blob, 0, ProductSettings.Bytes(settings.OemSigningPublicKey, 64));
            Put(blob, 64, ProductSettings.Bytes(settings.RootCaPublicKeyA, 64));
            blob[128] = Flag(settings.RootCaPublicKeyBProvided);
            if (settings.RootCaPublicKeyBProvided)
            {
                Put(blob, 129, ProductSettings.Bytes(settings.RootCaPublicKeyB, 64));
            }

            Put(blob, 193, ProductSettings.Bytes(settings.AdminPublicKey, 64));
            return blob;
        }

        /// <summary>
        /// Issues a device certificate for a 64-byte public key X‖Y with a random positive 16-byte
        /// serial number; null when the key is no P-256 point.
        /// </summary>
        private byte[] CreateCertificate(byte[] publicKey)
        {
            return CreateCertificate(publicKey, RandomSerial(16));
        }

        /// <summary>
        /// Issues a device certificate for a 64-byte public key X‖Y: the given serial number (also
        /// the subject's CN), valid from now without end, not a CA, for signing and key agreement.
        /// Null when the key is no P-256 point.
        /// </summary>
        private byte[] CreateCertificate(byte[] publicKey, byte[] serial)
        {
            var point = ProductSettings.ToPoint(publicKey);
            if (point == null)
            {
                return null;
            }

            var random = new SecureRandom();
            var deviceKey = new ECPublicKeyParameters("EC", point, SecObjectIdentifiers.SecP256r1);
            DateTime now = DateTime.UtcNow;

            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(1, serial));
            generator.SetIssuerDN(caName);
            generator.SetSubjectDN(new X509Name("CN=" + Hex.ToHexString(serial).ToUpperInvariant()));
            generator.SetNotBefore(new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Utc));
            generator.SetNotAfter(new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc));
            generator.SetPublicKey(deviceKey);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyAgreement));
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(deviceKey));
            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(caPublicKey));
            byte[] certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", caKey, random)).GetEncoded();
            if (certificate.Length > MaxCertificateLength)
            {
                throw new InvalidOperationException("device certificate longer than " + MaxCertificateLength + " bytes");
            }

            return certificate;
        }

        /// <summary>
        /// Checks public key X‖Y ‖ certificate, or the certificate alone: the certificate is
        /// ECDSA-SHA256, issued and signed by the device CA, valid now, and its subject key is a
        /// P-256 key, the public key given when there is one.
        /// </summary>
        private bool VerifyCertificate(byte[] data)
        {
            if (data == null || data.Length <= 64)
            {
                return false;
            }

            X509Certificate certificate;
            try
            {
                certificate = ReadCertificate(data, 0);
            }
            catch (Exception)
            {
                // Not a certificate from the first byte on: the public key comes first.
                certificate = null;
            }

            byte[] expectedKey = certificate == null ? new byte[] { 0x04 }.Concat(data.Take(64)).ToArray() : null;
            certificate = certificate ?? ReadCertificate(data, 64);
            return certificate != null
                && certificate.SigAlgOid == EcdsaWithSha256
                && certificate.IssuerDN.Equivalent(caName, true)
                && certificate.IsSignatureValid(caPublicKey)
                && certificate.IsValidNow
                && IsP256Key(certificate.SubjectPublicKeyInfo)
                && (expectedKey == null || certificate.SubjectPublicKeyInfo.PublicKey.GetBytes().SequenceEqual(expectedKey));
        }

        /// <summary>
        /// Checks hash length ‖ signature length ‖ 4 bytes ‖ hash ‖ r‖s ‖ certificate: r‖s (64
        /// bytes) is an ECDSA signature of the hash as given (not hashed again) by the P-256 key of
        /// the certificate.
        /// </summary>
        private bool VerifyHash(byte[] data)
        {
            if (data == null || data.Length < 8)
            {
                return false;
            }

            int hashLength = data[0] | (data[1] << 8);
            int signatureLength = data[2] | (data[3] << 8);
            int certificateOffset = 8 + hashLength + signatureLength;
            if (hashLength == 0 || signatureLength != 64 || data.Length <= certificateOffset)
            {
                return false;
            }

            X509Certificate certificate = ReadCertificate(data, certificateOffset);
            if (certificate == null || !IsP256Key(certificate.SubjectPublicKeyInfo))
            {
                return false;
            }

            var signer = new ECDsaSigner();
            signer.Init(false, certificate.GetPublicKey());
            byte[] hash = new byte[hashLength];
            Array.Copy(data, 8, hash, 0, hashLength);
            int signatureOffset = 8 + hashLength;
            return signer.VerifySignature(hash, new BigInteger(1, data, signatureOffset, 32), new BigInteger(1, data, signatureOffset + 32, 32));
        }

        /// <summary>
        /// The DER certificate at offset, or null when the bytes there are not exactly one DER
        /// certificate followed by nothing but zero bytes; throws when they are no ASN.1 at all.
        /// </summary>
        private static X509Certificate ReadCertificate(byte[] data, int offset)
        {
            using (var stream = new MemoryStream(data, offset, data.Length - offset, false))
            using (var reader = new Asn1InputStream(stream))
            {
                Asn1Object item = reader.ReadObject();
                int length = (int)stream.Position;
                byte[] der = item.GetEncoded(Asn1Encodable.Der);
                if (der.Length != length || !der.SequenceEqual(data.Skip(offset).Take(length)) || data.Skip(offset + length).Any(b => b != 0))
                {
                    return null;
                }

                return new X509Certificate(X509CertificateStructure.GetInstance(item));
            }
        }

        /// <summary>
        /// Whether a subject public key is an EC key on the named curve P-256.
        /// </summary>
        private static bool IsP256Key(SubjectPublicKeyInfo key)
        {
            return X9ObjectIdentifiers.IdECPublicKey.Equals(key.Algorithm.Algorithm)
                && SecObjectIdentifiers.SecP256r1.Equals(key.Algorithm.Parameters);
        }

        /// <summary>
        /// The answer of a check: { 1 } when it passes, { 0 } when it fails or cannot be made
        /// (malformed data throws in the parsers).
        /// </summary>
        private static byte[] Answer(Func<bool> check)
        {
            bool pass;
            try
            {
                pass = check();
            }
            catch (Exception)
            {
                pass = false;
            }

            return new[] { pass ? (byte)1 : (byte)0 };
        }

        private static byte Flag(bool set)
        {
            return set ? (byte)1 : (byte)0;
        }

        private static void Put(byte[] blob, int offset, byte[] value)
        {
            Array.Copy(value, 0, blob, offset, value.Length);
        }
    }
}
