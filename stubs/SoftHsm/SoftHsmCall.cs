// Stand-in for the host's HSM service (DataIO.Security.IHsmCall): keys live in a SoftHSM2 token
// reached through Pkcs11Interop, certificates are filled in and put together with BouncyCastle.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DataIO.Security;
using DataIO.Viper.DriverInterface.Driver;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Utilities;

namespace SoftHsm
{
    /// <summary>
    /// The host's HSM for one job. The process shares one SoftHSM2 token, made at first use in a
    /// folder of its own under the temporary folder (its own SOFTHSM2_CONF); each instance works in
    /// its own session, whose keys are session objects that go with it. Handles are the PKCS#11
    /// object handles as decimal text. Mechanisms and key templates are looked up by name in the
    /// driver's use-case definitions, as the host does.
    /// </summary>
    public sealed class SoftHsmCall : IHsmCall, IDisposable
    {
        private const string UserPin = "1234";
        private const string SoPin = "5678";

        /// <summary>The DER of the P-256 curve's OID, the only curve the drivers use.</summary>
        private static readonly byte[] P256Parameters = SecObjectIdentifiers.SecP256r1.GetEncoded();

        private static readonly string[] LibraryPaths =
        {
            "/usr/lib/softhsm/libsofthsm2.so",
            "/usr/lib/x86_64-linux-gnu/softhsm/libsofthsm2.so",
            "/usr/lib/aarch64-linux-gnu/softhsm/libsofthsm2.so",
        };

        private static readonly object TokenLock = new object();
        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        private static IPkcs11Library _library;
        private static ISlot _slot;
        private static ISession _loginSession;

        private readonly IDriverUseCaseDefinitions _definitions;
        private readonly ISession _session;

        /// <summary>
        /// An HSM session that takes mechanisms and templates from the driver's definitions.
        /// </summary>
        public SoftHsmCall(IDriverUseCaseDefinitions definitions)
        {
            _definitions = definitions;
            lock (TokenLock)
            {
                if (_slot == null)
                {
                    _slot = InitToken();
                }

                _session = _slot.OpenSession(SessionType.ReadWrite);
            }
        }

        /// <summary>
        /// Puts a key of the job into the token under the driver's template of that name and gives
        /// its handle: an EC private or public key from a PEM file (the template's key type is EC),
        /// or the raw value of a secret key.
        /// </summary>
        public string ImportKey(string templateKey, byte[] keyFile)
        {
            List<IObjectAttribute> attributes = Template(templateKey);
            bool ec = attributes.Any(a => a.Type == (ulong)CKA.CKA_KEY_TYPE && a.GetValueAsUlong() == (ulong)CKK.CKK_EC);
            byte[] value = keyFile;
            if (ec)
            {
                attributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_EC_PARAMS, P256Parameters));
                AsymmetricKeyParameter key = ReadEcKey(keyFile);
                var publicKey = key as ECPublicKeyParameters;
                if (publicKey != null)
                {
                    attributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_EC_POINT, new DerOctetString(publicKey.Q.GetEncoded(false)).GetDerEncoded()));
                    return Handle(_session.CreateObject(attributes));
                }

                value = BigIntegers.AsUnsignedByteArray(32, ((ECPrivateKeyParameters)key).D);
            }

            if (!ec && !attributes.Any(a => a.Type == (ulong)CKA.CKA_SENSITIVE))
            {
                // GetDataObject serves a job's secret key to the driver, so it stays readable.
                attributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, false));
                attributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_EXTRACTABLE, true));
            }

            attributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, value));
            return Handle(_session.CreateObject(attributes));
        }

        /// <summary>
        /// The EC public keys (04‖X‖Y) the session holds: those put in and those generated.
        /// </summary>
        public IEnumerable<byte[]> EcPublicKeys()
        {
            var search = new List<IObjectAttribute>
            {
                Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_EC),
            };
            return _session.FindAllObjects(search).Select(key => Asn1OctetString.GetInstance(Attribute(key, CKA.CKA_EC_POINT)).GetOctets()).ToList();
        }

        /// <inheritdoc/>
        public byte[] GetRandom(int length)
        {
            return _session.GenerateRandom(length);
        }

        /// <summary>
        /// Generates a key pair with the driver's mechanism and templates of those names; the
        /// templates name the curve only in their label, so the public one gets P-256's parameters.
        /// </summary>
        public string[] GenerateKeyPair(string mechanism, string publicTemplateKey, string privateTemplateKey)
        {
            List<IObjectAttribute> publicTemplate = Template(publicTemplateKey);
            publicTemplate.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_EC_PARAMS, P256Parameters));
            IObjectHandle publicKey;
            IObjectHandle privateKey;
            _session.GenerateKeyPair(Mechanism(mechanism), publicTemplate, Template(privateTemplateKey), out publicKey, out privateKey);
            return new[] { Handle(publicKey), Handle(privateKey) };
        }

        /// <summary>
        /// The DER of an EC public key (SubjectPublicKeyInfo) or of an EC private key (PKCS#8
        /// PrivateKeyInfo), or the value of a secret key; the private key must be extractable.
        /// </summary>
        public byte[] GetDataObject(string handle)
        {
            IObjectHandle key = ObjectHandle(handle);
            ulong keyClass = _session.GetAttributeValue(key, new List<CKA> { CKA.CKA_CLASS })[0].GetValueAsUlong();
            if (keyClass == (ulong)CKO.CKO_PUBLIC_KEY)
            {
                byte[] point = Asn1OctetString.GetInstance(Attribute(key, CKA.CKA_EC_POINT)).GetOctets();
                return new SubjectPublicKeyInfo(EcAlgorithm(), point).GetDerEncoded();
            }

            byte[] value = Attribute(key, CKA.CKA_VALUE);
            if (keyClass == (ulong)CKO.CKO_PRIVATE_KEY)
            {
                var ecKey = new ECPrivateKeyStructure(256, new BigInteger(1, value));
                return new PrivateKeyInfo(EcAlgorithm(), ecKey).GetDerEncoded();
            }

            return value;
        }

        /// <summary>
        /// Signs data in the token; for CKM_ECDSA_SHA256 the answer is r‖s, 32 bytes each. A token
        /// without that mechanism (SoftHSM2 before 2.7) hashes with CKM_SHA256 and signs the hash
        /// with CKM_ECDSA, which gives the same signature.
        /// </summary>
        public byte[] Sign(string mechanism, string keyHandle, byte[] data)
        {
            IMechanism signing = Mechanism(mechanism);
            if (signing.Type == (ulong)CKM.CKM_ECDSA_SHA256 && !_slot.GetMechanismList().Contains(CKM.CKM_ECDSA_SHA256))
            {
                data = _session.Digest(Factories.MechanismFactory.Create(CKM.CKM_SHA256), data);
                signing = Factories.MechanismFactory.Create(CKM.CKM_ECDSA);
            }

            return _session.Sign(signing, ObjectHandle(keyHandle), data);
        }

        /// <summary>
        /// The template certificate as a to-be-signed certificate with the device's public key
        /// (65 bytes 04‖X‖Y) and serial number put in, for an ECDSA-SHA256 signature; the other
        /// fields stay as in the template. Null when the template is no X.509 certificate.
        /// </summary>
        public byte[] UpdateCertificate(byte[] template, byte[] signingCertificate, byte[] privateKey, byte[] publicKey, string subjectCommonName,
            byte[] serialNumber, string startDate, string endDate, string subjectAltName, string signatureAlgorithm)
        {
            X509CertificateStructure certificate;
            try
            {
                certificate = X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(template));
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is InvalidCastException)
            {
                return null;
            }

            TbsCertificateStructure tbs = certificate.TbsCertificate;
            var generator = new V3TbsCertificateGenerator();
            generator.SetSerialNumber(new DerInteger(new BigInteger(1, serialNumber)));
            generator.SetSignature(new AlgorithmIdentifier(X9ObjectIdentifiers.ECDsaWithSha256));
            generator.SetIssuer(tbs.Issuer);
            generator.SetStartDate(tbs.StartDate);
            generator.SetEndDate(tbs.EndDate);
            generator.SetSubject(tbs.Subject);
            generator.SetSubjectPublicKeyInfo(new SubjectPublicKeyInfo(EcAlgorithm(), publicKey));
            if (tbs.Extensions != null)
            {
                generator.SetExtensions(tbs.Extensions);
            }

            return generator.GenerateTbsCertificate().GetDerEncoded();
        }

        /// <summary>
        /// The certificate made of a to-be-signed certificate and its signature (r‖s, or DER) by
        /// the algorithm of the given OID.
        /// </summary>
        public byte[] MergeCertificateSignature(byte[] certificate, byte[] signature, string signatureOid)
        {
            byte[] der = signature;
            if (signature.Length == 64)
            {
                der = new DerSequence(new DerInteger(new BigInteger(1, signature, 0, 32)), new DerInteger(new BigInteger(1, signature, 32, 32))).GetDerEncoded();
            }

            var parts = new Asn1EncodableVector
            {
                Asn1Object.FromByteArray(certificate),
                new AlgorithmIdentifier(new DerObjectIdentifier(signatureOid)),
                new DerBitString(der),
            };
            return new DerSequence(parts).GetDerEncoded();
        }

        /// <summary>
        /// Closes the session; its keys go with it.
        /// </summary>
        public void Dispose()
        {
            _session.Dispose();
        }

        /// <summary>
        /// Writes a SoftHSM2 configuration for a token folder of this process, loads the library
        /// with it and initializes the token of the first slot with the user PIN set.
        /// </summary>
        private static ISlot InitToken()
        {
            string folder = Path.Combine(Path.GetTempPath(), "security-softhsm-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(Path.Combine(folder, "tokens"));
            string config = Path.Combine(folder, "softhsm2.conf");
            File.WriteAllText(config, "directories.tokendir = " + Path.Combine(folder, "tokens") + "\nobjectstore.backend = file\nlog.level = ERROR\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", config);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(folder, true);

            string path = LibraryPaths.FirstOrDefault(File.Exists);
            if (path == null)
            {
                throw new FileNotFoundException("SoftHSM2 is not installed (libsofthsm2.so not found)");
            }

            _library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, path, AppType.MultiThreaded);
            ISlot slot = _library.GetSlotList(SlotsType.WithTokenPresent).First();
            slot.InitToken(SoPin, "security-host");
            using (ISession session = slot.OpenSession(SessionType.ReadWrite))
            {
                session.Login(CKU.CKU_SO, SoPin);
                session.InitPin(UserPin);
                session.Logout();
            }

            // A login holds for every session of the application while one of them stays open.
            _loginSession = slot.OpenSession(SessionType.ReadWrite);
            _loginSession.Login(CKU.CKU_USER, UserPin);

            return slot;
        }

        /// <summary>
        /// A copy of the driver's template of that name, so that adding attributes leaves the
        /// driver's own list as it is.
        /// </summary>
        private List<IObjectAttribute> Template(string name)
        {
            var template = _definitions.GetUseCaseObjectTemplate(name) as List<IObjectAttribute>;
            if (template == null)
            {
                throw new ArgumentException(string.Format("the driver defines no key template '{0}'", name));
            }

            return new List<IObjectAttribute>(template);
        }

        private IMechanism Mechanism(string name)
        {
            var mechanism = _definitions.GetUseCaseMechanism(name) as IMechanism;
            if (mechanism == null)
            {
                throw new ArgumentException(string.Format("the driver defines no mechanism '{0}'", name));
            }

            return mechanism;
        }

        private byte[] Attribute(IObjectHandle key, CKA type)
        {
            return _session.GetAttributeValue(key, new List<CKA> { type })[0].GetValueAsByteArray();
        }

        private static AlgorithmIdentifier EcAlgorithm()
        {
            return new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, SecObjectIdentifiers.SecP256r1);
        }

        private static string Handle(IObjectHandle handle)
        {
            return handle.ObjectId.ToString();
        }

        private static IObjectHandle ObjectHandle(string handle)
        {
            ulong id;
            if (handle == null || !ulong.TryParse(handle, out id))
            {
                throw new ArgumentException(string.Format("'{0}' is no HSM handle", handle));
            }

            return Factories.ObjectHandleFactory.Create(id);
        }

        /// <summary>
        /// The EC key of a PEM file: a private key ("EC PRIVATE KEY" or PKCS#8 "PRIVATE KEY") or a
        /// public key ("PUBLIC KEY").
        /// </summary>
        private static AsymmetricKeyParameter ReadEcKey(byte[] pem)
        {
            using (var reader = new StreamReader(new MemoryStream(pem)))
            {
                object item = new PemReader(reader).ReadObject();
                var pair = item as AsymmetricCipherKeyPair;
                var key = (pair != null ? pair.Private : item) as AsymmetricKeyParameter;
                if (!(key is ECPrivateKeyParameters) && !(key is ECPublicKeyParameters))
                {
                    throw new ArgumentException("the key file holds no EC key in PEM");
                }

                return key;
            }
        }
    }
}
