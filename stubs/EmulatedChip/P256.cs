// Stand-in for the secure elements' key generation and signing engine: P-256 keys and ECDSA
// signatures, through BouncyCastle.
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace EmulatedChip
{
    /// <summary>
    /// P-256 key pairs as the chips store them (32-byte private key, 65-byte public key 04‖X‖Y)
    /// and DER ECDSA signatures of a given digest.
    /// </summary>
    internal static class P256
    {
        public const int PrivateKeySize = 32;

        /// <summary>Shortest DER signature the hosts accept (r and s of 32 bytes each).</summary>
        private const int MinSignatureSize = 70;

        private static readonly ECDomainParameters Curve = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));

        /// <summary>
        /// A new key pair: the private key, then the public key 04‖X‖Y.
        /// </summary>
        public static byte[] GenerateKeyPair(SecureRandom random)
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(Curve, random));
            var pair = generator.GenerateKeyPair();
            byte[] privateKey = BigIntegers.AsUnsignedByteArray(PrivateKeySize, ((ECPrivateKeyParameters)pair.Private).D);
            return privateKey.Concat(((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false)).ToArray();
        }

        /// <summary>
        /// The DER ECDSA signature (70 to 72 bytes) of the digest as given, with the 32-byte
        /// private key.
        /// </summary>
        public static byte[] Sign(byte[] privateKey, byte[] digest, SecureRandom random)
        {
            var key = new ECPrivateKeyParameters(new BigInteger(1, privateKey, 0, PrivateKeySize), Curve);
            var signer = new ECDsaSigner();
            signer.Init(true, new ParametersWithRandom(key, random));
            byte[] der;
            do
            {
                // A short r or s gives a shorter encoding, which the hosts refuse; draw a new k.
                BigInteger[] rs = signer.GenerateSignature(digest);
                der = new DerSequence(new DerInteger(rs[0]), new DerInteger(rs[1])).GetEncoded();
            }
            while (der.Length < MinSignatureSize);

            return der;
        }
    }
}
