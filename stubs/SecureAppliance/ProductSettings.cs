// Stand-in for the Secure Appliance that keeps one product's keys: it reads them from the settings
// file shipped beside the appliance (appliance-settings.json), so every run gives the same keys.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Utilities.Encoders;

namespace SecureAppliance
{
    /// <summary>
    /// The product settings as written in the settings file: keys in hexadecimal, public keys as
    /// the 64 bytes X‖Y of a P-256 point, choices as booleans. Every member must be present but the
    /// A70 key choices, which a product may leave out.
    /// </summary>
    [JsonObject(ItemRequired = Required.Always)]
    internal class ProductSettings
    {
        /// <summary>
        /// The OEM signing public key, X‖Y.
        /// </summary>
        public string OemSigningPublicKey { get; set; }

        /// <summary>
        /// The OEM's root CA public key A, X‖Y; always provided.
        /// </summary>
        public string RootCaPublicKeyA { get; set; }

        /// <summary>
        /// Whether root CA public key B is handed to the device; if not, the driver has the chip
        /// make a random key for that slot.
        /// </summary>
        public bool RootCaPublicKeyBProvided { get; set; }

        /// <summary>
        /// The OEM's root CA public key B, X‖Y.
        /// </summary>
        public string RootCaPublicKeyB { get; set; }

        /// <summary>
        /// Whether root CA public key C is handed to the device.
        /// </summary>
        public bool RootCaPublicKeyCProvided { get; set; }

        /// <summary>
        /// The OEM's root CA public key C, X‖Y.
        /// </summary>
        public string RootCaPublicKeyC { get; set; }

        /// <summary>
        /// The admin public key written to A70 parts, X‖Y.
        /// </summary>
        public string AdminPublicKey { get; set; }

        /// <summary>
        /// The 16-byte transport key.
        /// </summary>
        public string TransportKey { get; set; }

        /// <summary>
        /// Lock choices: true asks the driver to lock the object after programming.
        /// </summary>
        public bool LockEccKeyPair0 { get; set; }
        public bool LockEccKeyPair1 { get; set; }
        public bool LockEccKeyPair2 { get; set; }
        public bool LockEccKeyPair3 { get; set; }
        public bool LockEccPublicKey0 { get; set; }
        public bool LockEccPublicKey1 { get; set; }
        public bool LockEccPublicKey2 { get; set; }
        public bool LockCertificate { get; set; }

        /// <summary>
        /// A70: the part keeps its factory TLS key pair 0.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public bool UseFactoryTls0 { get; set; }

        /// <summary>
        /// A70: the P-256 private keys of TLS key pairs 0 and 1 (32 bytes), or null; the public
        /// keys handed out with them are derived from them.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string TlsPrivateKey0 { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string TlsPrivateKey1 { get; set; }

        /// <summary>
        /// A70: the part keeps its factory wrapping key.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public bool UseFactoryWrapKey { get; set; }

        /// <summary>
        /// A70: the wrapping key (16 or 32 bytes), or null.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string WrappingKey { get; set; }

        /// <summary>
        /// A70: AES keys 0 to at most 9 (1 to 32 bytes each).
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string[] AesKeys { get; set; } = new string[0];

        /// <summary>
        /// The device CA's P-256 private key (32 bytes), which signs the device certificates.
        /// </summary>
        public string DeviceCaPrivateKey { get; set; }

        /// <summary>
        /// The device CA's name, the issuer of the device certificates, e.g. "CN=Device CA,O=OEM".
        /// </summary>
        public string DeviceCaSubject { get; set; }

        /// <summary>
        /// Reads and checks a settings file; throws when a member is missing, unknown or malformed.
        /// </summary>
        public static ProductSettings Load(string settingsFile)
        {
            var options = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error };
            ProductSettings settings = JsonConvert.DeserializeObject<ProductSettings>(File.ReadAllText(settingsFile), options);
            if (settings == null)
            {
                throw new InvalidDataException(settingsFile + ": no settings");
            }

            foreach (string key in new[] { settings.OemSigningPublicKey, settings.RootCaPublicKeyA, settings.RootCaPublicKeyB, settings.RootCaPublicKeyC, settings.AdminPublicKey })
            {
                if (ToPoint(Bytes(key, 64)) == null)
                {
                    throw new InvalidDataException(settingsFile + ": not a P-256 public key: " + key);
                }
            }

            Bytes(settings.TransportKey, 16);
            foreach (string key in new[] { settings.TlsPrivateKey0, settings.TlsPrivateKey1 }.Where(k => k != null))
            {
                PrivateKey(key);
            }

            if (settings.WrappingKey != null && Hex.Decode(settings.WrappingKey).Length != 16)
            {
                Bytes(settings.WrappingKey, 32);
            }

            if (settings.AesKeys.Length > 10 || settings.AesKeys.Any(k => Hex.Decode(k).Length == 0 || Hex.Decode(k).Length > 32))
            {
                throw new InvalidDataException(settingsFile + ": at most 10 AES keys of 1 to 32 bytes");
            }

            settings.DeviceCaKey();
            new X509Name(settings.DeviceCaSubject);
            return settings;
        }

        /// <summary>
        /// The device CA's private key.
        /// </summary>
        public ECPrivateKeyParameters DeviceCaKey()
        {
            return PrivateKey(DeviceCaPrivateKey);
        }

        /// <summary>
        /// The P-256 private key of a 32-byte hexadecimal setting.
        /// </summary>
        public static ECPrivateKeyParameters PrivateKey(string hex)
        {
            var d = new BigInteger(1, Bytes(hex, 32));
            if (d.SignValue <= 0 || d.CompareTo(Domain.N) >= 0)
            {
                throw new InvalidDataException("not a P-256 private key: " + hex);
            }

            return new ECPrivateKeyParameters("EC", d, SecObjectIdentifiers.SecP256r1);
        }

        /// <summary>
        /// The public key X‖Y (64 bytes, hexadecimal) of a 32-byte hexadecimal private key.
        /// </summary>
        public static string PublicKey(string privateKeyHex)
        {
            byte[] point = Domain.G.Multiply(PrivateKey(privateKeyHex).D).Normalize().GetEncoded(false);
            return Hex.ToHexString(point, 1, 64).ToUpperInvariant();
        }

        /// <summary>
        /// The P-256 curve.
        /// </summary>
        public static readonly ECNamedDomainParameters Domain = ECNamedDomainParameters.LookupOid(SecObjectIdentifiers.SecP256r1);

        /// <summary>
        /// The P-256 point of a 64-byte X‖Y, or null when the bytes are no point of the curve.
        /// </summary>
        public static ECPoint ToPoint(byte[] xy)
        {
            if (xy == null || xy.Length != 64)
            {
                return null;
            }

            var encoded = new byte[65];
            encoded[0] = 0x04;
            Array.Copy(xy, 0, encoded, 1, 64);
            try
            {
                return Domain.Curve.DecodePoint(encoded);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The bytes of a hexadecimal setting, which must be exactly length bytes long.
        /// </summary>
        public static byte[] Bytes(string hex, int length)
        {
            byte[] bytes = Hex.Decode(hex ?? string.Empty);
            if (bytes.Length != length)
            {
                throw new InvalidDataException(string.Format("'{0}' is not {1} bytes of hexadecimal", hex, length));
            }

            return bytes;
        }
    }
}
