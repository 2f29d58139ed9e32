using System;
using System.Runtime.CompilerServices;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using System.Collections.Generic;

namespace AlgoFoundation
{
    public class AlgoUseCaseTemplates
    {
        #region Dummy

        /// <summary>
        /// ECDSA_PUBLIC_KEY_DUMMY
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_DUMMY = "ECDSA_PUBLIC_KEY_DUMMY";
        /// <summary>
        /// ECDSA_PRIVATE_KEY_DUMMY
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_DUMMY = "ECDSA_PRIVATE_KEY_DUMMY";

        #endregion

        #region ECC Signing Keys

        /// <summary>
        /// ECC_PRIVATE_SIGNING_KEY_TEMPLATE
        /// </summary>
        public const string ECC_PRIVATE_SIGNING_KEY_TEMPLATE = "ECC_PRIVATE_SIGNING_KEY_TEMPLATE";

        /// <summary>
        /// ECC256_PRIVATE_SIGNING_KEY_TEMPLATE
        /// </summary>
        public const string ECC256_PRIVATE_SIGNING_KEY_TEMPLATE = "ECC256_PRIVATE_SIGNING_KEY_TEMPLATE";

        /// <summary>
        /// ECC384_PRIVATE_SIGNING_KEY_TEMPLATE
        /// </summary>
        public const string ECC384_PRIVATE_SIGNING_KEY_TEMPLATE = "ECC384_PRIVATE_SIGNING_KEY_TEMPLATE";

        #endregion ECC Signing Keys

        #region P-192

        /// <summary>
        /// ECDSA_PUBLIC_KEY_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_TEMPLATE = "ECDSA_PUBLIC_KEY_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_TEMPLATE = "ECDSA_PRIVATE_KEY_TEMPLATE";

        /// <summary>
        /// ECDSA_PUBLIC_KEY_521_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_521_TEMPLATE = "ECDSA_PUBLIC_KEY_521_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_521_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_521_TEMPLATE = "ECDSA_PRIVATE_KEY_521_TEMPLATE";

        /// <summary>
        /// ECDSA_PUBLIC_KEY_P_521_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_P_521_TEMPLATE = "ECDSA_PUBLIC_KEY_P_521_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_P_521_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_P_521_TEMPLATE = "ECDSA_PRIVATE_KEY_P_521_TEMPLATE";

        /// <summary>
        /// ECDSA_PUBLIC_KEY_192_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_192_TEMPLATE = "ECDSA_PUBLIC_KEY_192_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_192_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_192_TEMPLATE = "ECDSA_PRIVATE_KEY_192_TEMPLATE";

        /// <summary>
        /// ECDSA_PUBLIC_KEY_P_192_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_P_192_TEMPLATE = "ECDSA_PUBLIC_KEY_P_192_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_P_192_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_P_192_TEMPLATE = "ECDSA_PRIVATE_KEY_P_192_TEMPLATE";

        #endregion  P-192

        #region P-224

        /// <summary>
        /// ECDSA_PUBLIC_KEY_224_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_224_TEMPLATE = "ECDSA_PUBLIC_KEY_224_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_224_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_224_TEMPLATE = "ECDSA_PRIVATE_KEY_224_TEMPLATE";

        /// <summary>
        /// ECDSA_PUBLIC_KEY_P_224_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_P_224_TEMPLATE = "ECDSA_PUBLIC_KEY_P_224_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_P_224_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_P_224_TEMPLATE = "ECDSA_PRIVATE_KEY_P_224_TEMPLATE";

        #endregion P-224

        #region P-256

        /// <summary>
        /// ECDSA_PUBLIC_KEY_256_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_256_TEMPLATE = "ECDSA_PUBLIC_KEY_256_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_256_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_256_TEMPLATE = "ECDSA_PRIVATE_KEY_256_TEMPLATE";

        /// <summary>
        /// ECDSA_PUBLIC_KEY_P_256_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_P_256_TEMPLATE = "ECDSA_PUBLIC_KEY_P_256_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_P_256_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_P_256_TEMPLATE = "ECDSA_PRIVATE_KEY_P_256_TEMPLATE";

        #endregion  P-256

        #region P-384

        /// <summary>
        /// ECDSA_PUBLIC_KEY_384_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_384_TEMPLATE = "ECDSA_PUBLIC_KEY_384_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_384_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_384_TEMPLATE = "ECDSA_PRIVATE_KEY_384_TEMPLATE";

        /// <summary>
        /// ECDSA_PUBLIC_KEY_P_384_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_P_384_TEMPLATE = "ECDSA_PUBLIC_KEY_P_384_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_P_384_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_P_384_TEMPLATE = "ECDSA_PRIVATE_KEY_P_384_TEMPLATE";

        #endregion P-384

        #region GENERATE

        /// <summary>
        /// ECDSA_GENERATE_PUBLIC_KEY_TEMPLATE
        /// </summary>
        public const string ECDSA_GENERATE_PUBLIC_KEY_TEMPLATE = "ECDSA_GENERATE_PUBLIC_KEY_TEMPLATE";

        /// <summary>
        /// ECDSA_GENERATE_PRIVATE_KEY_TEMPLATE
        /// </summary>
        public const string ECDSA_GENERATE_PRIVATE_KEY_TEMPLATE = "ECDSA_GENERATE_PRIVATE_KEY_TEMPLATE";

        #endregion GENERATE

        #region BRAINPOOL

        #region P160_R1

        /// <summary>
        /// ECDSA_PUBLIC_KEY_BRAINPOOL_P160_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_BRAINPOOL_P160_R1_TEMPLATE = "ECDSA_PUBLIC_KEY_BRAINPOOL_P160_R1_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_BRAINPOOL_P160_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_BRAINPOOL_P160_R1_TEMPLATE = "ECDSA_PRIVATE_KEY_BRAINPOOL_P160_R1_TEMPLATE";

        #endregion P160_R1

        #region P192_R1

        /// <summary>
        /// ECDSA_PUBLIC_KEY_BRAINPOOL_P192_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_BRAINPOOL_P192_R1_TEMPLATE = "ECDSA_PUBLIC_KEY_BRAINPOOL_P192_R1_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_BRAINPOOL_P192_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_BRAINPOOL_P192_R1_TEMPLATE = "ECDSA_PRIVATE_KEY_BRAINPOOL_P192_R1_TEMPLATE";

        #endregion P192_R1

        #region P224_R1

        /// <summary>
        /// ECDSA_PUBLIC_KEY_BRAINPOOL_P224_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_BRAINPOOL_P224_R1_TEMPLATE = "ECDSA_PUBLIC_KEY_BRAINPOOL_P224_R1_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_BRAINPOOL_P224_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_BRAINPOOL_P224_R1_TEMPLATE = "ECDSA_PRIVATE_KEY_BRAINPOOL_P224_R1_TEMPLATE";

        #endregion P224_R1

        #region P256_R1

        /// <summary>
        /// ECDSA_PUBLIC_KEY_BRAINPOOL_P256_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_BRAINPOOL_P256_R1_TEMPLATE = "ECDSA_PUBLIC_KEY_BRAINPOOL_P256_R1_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_BRAINPOOL_P256_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_BRAINPOOL_P256_R1_TEMPLATE = "ECDSA_PRIVATE_KEY_BRAINPOOL_P256_R1_TEMPLATE";

        #endregion P256_R1

        #region P320_R1

        /// <summary>
        /// ECDSA_PUBLIC_KEY_BRAINPOOL_P320_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_BRAINPOOL_P320_R1_TEMPLATE = "ECDSA_PUBLIC_KEY_BRAINPOOL_P320_R1_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_BRAINPOOL_P320_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_BRAINPOOL_P320_R1_TEMPLATE = "ECDSA_PRIVATE_KEY_BRAINPOOL_P320_R1_TEMPLATE";

        #endregion P320_R1

        #region P384_R1

        /// <summary>
        /// ECDSA_PUBLIC_KEY_BRAINPOOL_P384_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_BRAINPOOL_P384_R1_TEMPLATE = "ECDSA_PUBLIC_KEY_BRAINPOOL_P384_R1_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_BRAINPOOL_P384_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_BRAINPOOL_P384_R1_TEMPLATE = "ECDSA_PRIVATE_KEY_BRAINPOOL_P384_R1_TEMPLATE";

        #endregion P384_R1

        #region P512_R1

        /// <summary>
        /// ECDSA_PUBLIC_KEY_BRAINPOOL_P512_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_BRAINPOOL_P512_R1_TEMPLATE = "ECDSA_PUBLIC_KEY_BRAINPOOL_P512_R1_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_BRAINPOOL_P512_R1_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_BRAINPOOL_P512_R1_TEMPLATE = "ECDSA_PRIVATE_KEY_BRAINPOOL_P512_R1_TEMPLATE";

        #endregion P512_R1

        #endregion BRAINPOOL

        #region SEC

        #region P160_K1

        /// <summary>
        /// ECDSA_PUBLIC_KEY_SEC_P160_K1_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_SEC_P160_K1_TEMPLATE = "ECDSA_PUBLIC_KEY_SEC_P160_K1_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_SEC_P160_K1_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_SEC_P160_K1_TEMPLATE = "ECDSA_PRIVATE_KEY_SEC_P160_K1_TEMPLATE";

        #endregion P160_K1

        #region P192_K1

        /// <summary>
        /// ECDSA_PUBLIC_KEY_SEC_P192_K1_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_SEC_P192_K1_TEMPLATE = "ECDSA_PUBLIC_KEY_SEC_P192_K1_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_SEC_P192_K1_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_SEC_P192_K1_TEMPLATE = "ECDSA_PRIVATE_KEY_SEC_P192_K1_TEMPLATE";

        #endregion P192_K1

        #region P224_K1

        /// <summary>
        /// ECDSA_PUBLIC_KEY_SEC_P224_K1_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_SEC_P224_K1_TEMPLATE = "ECDSA_PUBLIC_KEY_SEC_P224_K1_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_SEC_P224_K1_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_SEC_P224_K1_TEMPLATE = "ECDSA_PRIVATE_KEY_SEC_P224_K1_TEMPLATE";

        #endregion P224_K1

        #region P256_K1

        /// <summary>
        /// ECDSA_PUBLIC_KEY_SEC_P256_K1_TEMPLATE
        /// </summary>
        public const string ECDSA_PUBLIC_KEY_SEC_P256_K1_TEMPLATE = "ECDSA_PUBLIC_KEY_SEC_P256_K1_TEMPLATE";

        /// <summary>
        /// ECDSA_PRIVATE_KEY_SEC_P256_K1_TEMPLATE
        /// </summary>
        public const string ECDSA_PRIVATE_KEY_SEC_P256_K1_TEMPLATE = "ECDSA_PRIVATE_KEY_SEC_P256_K1_TEMPLATE";

        #endregion P256_K1

        #endregion SEC

        #region AES

        /// <summary>
        /// AES_KEY_TEMPLATE
        /// </summary>
        public const string AES_KEY_TEMPLATE = "AES_KEY_TEMPLATE";

        /// <summary>
        /// AES_GENERATE_KEY_TEMPLATE
        /// </summary>
        public const string AES_GENERATE_KEY_TEMPLATE = "AES_GENERATE_KEY_TEMPLATE";

        /// <summary>
        /// AES_128_KEY_TEMPLATE
        /// </summary>
        public const string AES_128_KEY_TEMPLATE = "AES_128_KEY_TEMPLATE";

        /// <summary>
        /// AES_128_GENERATE_KEY_TEMPLATE
        /// </summary>
        public const string AES_128_GENERATE_KEY_TEMPLATE = "AES_128_GENERATE_KEY_TEMPLATE";

        /// <summary>
        /// AES_256_KEY_TEMPLATE
        /// </summary>
        public const string AES_256_KEY_TEMPLATE = "AES_256_KEY_TEMPLATE";

        /// <summary>
        /// AES_256_GENERATE_KEY_TEMPLATE
        /// </summary>
        public const string AES_256_GENERATE_KEY_TEMPLATE = "AES_256_GENERATE_KEY_TEMPLATE";

        #endregion AES

        #region RSA

        /// <summary>
        /// RSA_PUBLIC_KEY_TEMPLATE
        /// </summary>
        public const string RSA_PUBLIC_KEY_TEMPLATE = "RSA_PUBLIC_KEY_TEMPLATE";

        /// <summary>
        /// RSA_PRIVATE_KEY_TEMPLATE
        /// </summary>
        public const string RSA_PRIVATE_KEY_TEMPLATE = "RSA_PRIVATE_KEY_TEMPLATE";

        /// <summary>
        /// RSA_PRIVATE_KEY_TEMPLATE_EXTRACTABLE
        /// </summary>
        public const string RSA_PRIVATE_KEY_TEMPLATE_EXTRACTABLE = "RSA_PRIVATE_KEY_TEMPLATE_EXTRACTABLE";

        /// <summary>
        /// RSA_PUBLIC_KEY_TEMPLATE_512
        /// </summary>
        public const string RSA_PUBLIC_KEY_TEMPLATE_512 = "RSA_PUBLIC_KEY_TEMPLATE_512";

        /// <summary>
        /// RSA_PUBLIC_KEY_TEMPLATE_1024
        /// </summary>
        public const string RSA_PUBLIC_KEY_TEMPLATE_1024 = "RSA_PUBLIC_KEY_TEMPLATE_1024";

        /// <summary>
        /// RSA_PUBLIC_KEY_TEMPLATE_1152
        /// </summary>
        public const string RSA_PUBLIC_KEY_TEMPLATE_1152 = "RSA_PUBLIC_KEY_TEMPLATE_1152";

        /// <summary>
        /// RSA_PUBLIC_KEY_TEMPLATE_2048
        /// </summary>
        public const string RSA_PUBLIC_KEY_TEMPLATE_2048 = "RSA_PUBLIC_KEY_TEMPLATE_2048";

        /// <summary>
        /// RSA_PUBLIC_KEY_TEMPLATE_3072
        /// </summary>
        public const string RSA_PUBLIC_KEY_TEMPLATE_3072 = "RSA_PUBLIC_KEY_TEMPLATE_3072";

        /// <summary>
        /// RSA_PUBLIC_KEY_TEMPLATE_4096
        /// </summary>
        public const string RSA_PUBLIC_KEY_TEMPLATE_4096 = "RSA_PUBLIC_KEY_TEMPLATE_4096";

        /// <summary>
        /// RSA_GENERATE_PUBLIC_KEY_TEMPLATE
        /// </summary>
        public const string RSA_GENERATE_PUBLIC_KEY_TEMPLATE = "RSA_GENERATE_PUBLIC_KEY_TEMPLATE";

        /// <summary>
        /// RSA_GENERATE_PUBLIC_KEY_TEMPLATE_512
        /// </summary>
        public const string RSA_GENERATE_PUBLIC_KEY_TEMPLATE_512 = "RSA_GENERATE_PUBLIC_KEY_TEMPLATE_512";

        /// <summary>
        /// RSA_GENERATE_PUBLIC_KEY_TEMPLATE_1024
        /// </summary>
        public const string RSA_GENERATE_PUBLIC_KEY_TEMPLATE_1024 = "RSA_GENERATE_PUBLIC_KEY_TEMPLATE_1024";

        /// <summary>
        /// RSA_GENERATE_PUBLIC_KEY_TEMPLATE_1152
        /// </summary>
        public const string RSA_GENERATE_PUBLIC_KEY_TEMPLATE_1152 = "RSA_GENERATE_PUBLIC_KEY_TEMPLATE_1152";

        /// <summary>
        /// RSA_GENERATE_PUBLIC_KEY_TEMPLATE_2048
        /// </summary>
        public const string RSA_GENERATE_PUBLIC_KEY_TEMPLATE_2048 = "RSA_GENERATE_PUBLIC_KEY_TEMPLATE_2048";

        /// <summary>
        /// RSA_GENERATE_PUBLIC_KEY_TEMPLATE_3072
        /// </summary>
        public const string RSA_GENERATE_PUBLIC_KEY_TEMPLATE_3072 = "RSA_GENERATE_PUBLIC_KEY_TEMPLATE_3072";

        /// <summary>
        /// RSA_GENERATE_PUBLIC_KEY_TEMPLATE_4096
        /// </summary>
        public const string RSA_GENERATE_PUBLIC_KEY_TEMPLATE_4096 = "RSA_GENERATE_PUBLIC_KEY_TEMPLATE_4096";

        /// <summary>
        /// RSA_GENERATE_PRIVATE_KEY_TEMPLATE
        /// </summary>
        public const string RSA_GENERATE_PRIVATE_KEY_TEMPLATE = "RSA_GENERATE_PRIVATE_KEY_TEMPLATE";

        /// <summary>
        /// RSA_HSM_GENERATE_PUBLIC_KEY_TEMPLATE
        /// </summary>
        public const string RSA_HSM_GENERATE_PUBLIC_KEY_TEMPLATE = "RSA_HSM_GENERATE_PUBLIC_KEY_TEMPLATE";

        /// <summary>
        /// RSA_HSM_GENERATE_PRIVATE_KEY_TEMPLATE
        /// </summary>
        public const string RSA_HSM_GENERATE_PRIVATE_KEY_TEMPLATE = "RSA_HSM_GENERATE_PRIVATE_KEY_TEMPLATE";

        #endregion RSA

        #region GetEccSigningKeyAttributes

        /// <summary>
        /// Get the ECC Signing key attributes.
        /// </summary>
        /// <param name="label">A string for the label of the object.</param>
        /// <param name="id">An optional string id of the object, only to be used for identifying the object.</param>
        public List<IObjectAttribute> GetEccSigningKeyAttributes(string label, string id = "")
        {
            // Create Object Factory Helper Object
            ObjectAttributeFactory factory = new ObjectAttributeFactory();

            // Create template for key
            List<IObjectAttribute> privateKeyAttributes = new List<IObjectAttribute>();
            // This builds a private-key template (CKO_PRIVATE_KEY with CKA_SIGN).
            privateKeyAttributes.Add(factory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
            privateKeyAttributes.Add(factory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_EC));
            // Private objects can only be reached after the session has logged in to the token.
            privateKeyAttributes.Add(factory.Create(CKA.CKA_PRIVATE, true));
            // A false CKA_TOKEN makes this a session object. The token destroys it when the
            // session that created it closes.
            privateKeyAttributes.Add(factory.Create(CKA.CKA_TOKEN, false));
            // The label is stored as given. Nothing here checks whether another object already
            // uses the same label.
            privateKeyAttributes.Add(factory.Create(CKA.CKA_LABEL, label));
            // An empty id means no CKA_ID is added. Only the empty string is skipped; any other
            // value, whitespace included, is written.
            if (id != "")
            {
                privateKeyAttributes.Add(factory.Create(CKA.CKA_ID, id));
            }
            privateKeyAttributes.Add(factory.Create(CKA.CKA_SIGN, true));

            return privateKeyAttributes;
        } // GetEccSigningKeyAttributes

        #endregion GetEccSigningKeyAttributes

        #region GetPublicKeyAttributes

        /// <summary>
        /// Get the public key attributes.
        /// </summary>
        /// <param name="label">A string for the label of the object.</param>
        /// <param name="id">An optional string id of the object, only to be used for identifying the object.</param>
        public List<IObjectAttribute> GetPublicKeyAttributes(string label, string id = "")
        {
            // Create Object Factory Helper Object
            ObjectAttributeFactory factory = new ObjectAttributeFactory();

            // Create template for key
            List<IObjectAttribute> publicKeyAttributes = new List<IObjectAttribute>();
            // Attribute order carries no meaning in a PKCS#11 template. The order here differs
            // from the signing template without any effect.
            publicKeyAttributes.Add(factory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_EC));
            publicKeyAttributes.Add(factory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY));
            // This is a public key, so it can be read without logging in.
            publicKeyAttributes.Add(factory.Create(CKA.CKA_PRIVATE, false));
            // Session object, so it is gone when the session closes.
            publicKeyAttributes.Add(factory.Create(CKA.CKA_TOKEN, false));
            publicKeyAttributes.Add(factory.Create(CKA.CKA_LABEL, label));
            if (id != "")
            {
                publicKeyAttributes.Add(factory.Create(CKA.CKA_ID, id));
            }
            // Verify-only: the template grants no encrypt or wrap rights.
            publicKeyAttributes.Add(factory.Create(CKA.CKA_VERIFY, true));

            return publicKeyAttributes;
        } // GetPublicKeyAttributes

        #endregion GetPublicKeyAttributes

        #region GetPrivateKeyAttributes

        /// <summary>
        /// Get the private key attributes.
        /// </summary>
        /// <param name="label">A string for the label of the key. Defaults value of "1.2.840.10045.3.1.7"</param>
        /// <param name="extractable">Is the private key extractable. Defaults value of false</param>
        /// <param name="id">An optional string id of the object, only to be used for identifying the object.</param>
        public List<IObjectAttribute> GetPrivateKeyAttributes(string label = EccCurve.ECC_P_256_CURVE, bool extractable = false, string id = "")
        {
            // Create Object Factory Helper Object
            ObjectAttributeFactory factory = new ObjectAttributeFactory();

            // Create template for key
            List<IObjectAttribute> privateKeyAttributes = new List<IObjectAttribute>();
            // The default label is the P-256 curve OID, but it is only a label. No CKA_EC_PARAMS
            // is set here, so the curve must come from elsewhere, such as the public-key template
            // during generation.
            privateKeyAttributes.Add(factory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_EC));
            privateKeyAttributes.Add(factory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
            privateKeyAttributes.Add(factory.Create(CKA.CKA_PRIVATE, true));
            privateKeyAttributes.Add(factory.Create(CKA.CKA_TOKEN, false));
            privateKeyAttributes.Add(factory.Create(CKA.CKA_LABEL, label));
            // The id is added only when it is non-empty, as in the other templates. This lets a
            // caller match the private key to its public key by CKA_ID.
            if (id != "")
            {
                privateKeyAttributes.Add(factory.Create(CKA.CKA_ID, id));
            }
            // When the key is not extractable, it is marked sensitive so its value can never be
            // read back. CKA_EXTRACTABLE is then left to the token's default.
            if (!extractable)
            {
                privateKeyAttributes.Add(factory.Create(CKA.CKA_SENSITIVE, true));
            }
            else
            {
                // An extractable key must also be non-sensitive here. Both flags are set together
                // so the key can be wrapped or exported.
                privateKeyAttributes.Add(factory.Create(CKA.CKA_SENSITIVE, false));
                privateKeyAttributes.Add(factory.Create(CKA.CKA_EXTRACTABLE, true)); //Value is true if the key can be wrapped
            }

            // CKA_SIGN is added last, after the branch, so it is present in both cases.
            privateKeyAttributes.Add(factory.Create(CKA.CKA_SIGN, true));

            return privateKeyAttributes;
        } // GetPrivateKeyAttributes

        #endregion GetPrivateKeyAttributes

        #region GetRsaPublicKeyAttributes

        /// <summary>
        /// Get the RSA public key attributes.
        /// </summary>
        /// <param name="id">An optional string id of the object, only to be used for identifying the object.</param>
        public List<IObjectAttribute> GetRsaPublicKeyAttributes(string id = "")
        {
            // Fixed 1024 is passed but ignored, because generate is false. This template suits
            // importing an existing key, not generating one.
            return GetRsaPublicKey(false, 1024, id);
        } // GetRsaPublicKeyAttributes

        #endregion GetRsaPublicKeyAttributes

        #region GetRsaPublicKeyAttributesGenerate

        /// <summary>
        /// Get the RSA public key attributes.
        /// </summary>
        /// <param name="length">An ulong key length, default value of 1024.</param>
        /// <param name="id">An optional string id of the object, only to be used for identifying the object.</param>
        public List<IObjectAttribute> GetRsaPublicKeyAttributesGenerate(ulong length = 1024, string id = "")
        {
            // Length is the modulus size in bits, for example 2048. No range check is made, so the
            // token decides whether the size is supported.
            return GetRsaPublicKey(true, length, id);
        } // GetRsaPublicKeyAttributesGenerate

        #endregion GetRsaPublicKeyAttributesGenerate

        #region GetRsaPublicKey

        /// <summary>
        /// Get the RSA public key attributes.
        /// </summary>
        /// <param name="generate">A boolean is for generating the public key.</param>
        /// <param name="length">An ulong key length.</param>
        /// <param name="id">An optional string id of the object, only to be used for identifying the object.</param>
        public List<IObjectAttribute> GetRsaPublicKey(bool generate, ulong length, string id = "")
        {
            // Create Object Factory Helper Object
            ObjectAttributeFactory factory = new ObjectAttributeFactory();

            // Create template for key
            List<IObjectAttribute> publicKeyAttributes = new List<IObjectAttribute>();
            // Build order: common attributes first, then the generation-only attributes last when
            // requested.
            publicKeyAttributes.Add(factory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA));
            publicKeyAttributes.Add(factory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY));
            publicKeyAttributes.Add(factory.Create(CKA.CKA_PRIVATE, false));
            publicKeyAttributes.Add(factory.Create(CKA.CKA_TOKEN, false));
            // Every RSA key gets the same fixed label "Rsa". Only CKA_ID can tell two RSA keys
            // apart.
            publicKeyAttributes.Add(factory.Create(CKA.CKA_LABEL, "Rsa"));
            // An empty id means no CKA_ID attribute is added.
            if (id != "")
            {
                publicKeyAttributes.Add(factory.Create(CKA.CKA_ID, id));
            }
            publicKeyAttributes.Add(factory.Create(CKA.CKA_VERIFY, true));
            // Modulus bits and public exponent are only given for key-pair generation. When an
            // existing key is created, the modulus supplies its own size.
            if (generate)
            {
                // CKA_MODULUS_BITS counts bits, not bytes: a length of 2048 gives a 256-byte
                // modulus.
                publicKeyAttributes.Add(factory.Create(CKA.CKA_MODULUS_BITS, length));
                // These are the big-endian bytes 0x01 0x00 0x01, which give the public exponent
                // 65537.
                byte[] exp = { 0x01, 0x00, 0x01 };
                publicKeyAttributes.Add(factory.Create(CKA.CKA_PUBLIC_EXPONENT, exp));
            }

            return publicKeyAttributes;
        } // GetRsaPublicKey

        #endregion GetRsaPublicKey

        #region GetRsaPrivateKeyAttributes

        /// <summary>
        /// Get the RSA private key attributes.
        /// </summary>
        /// <param name="extractable">Is the private key extractable. Defaults value of false</param>
        /// <param name="id">An optional string id of the object, only to be used for identifying the object.</param>
        public List<IObjectAttribute> GetRsaPrivateKeyAttributes(bool extractable = false, string id = "")
        {
            // Create Object Factory Helper Object
            ObjectAttributeFactory factory = new ObjectAttributeFactory();

            // Create template for key
            List<IObjectAttribute> privateKeyAttributes = new List<IObjectAttribute>();
            // This template has no size or exponent. Those belong to the public-key half during
            // generation.
            privateKeyAttributes.Add(factory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA));
            privateKeyAttributes.Add(factory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
            privateKeyAttributes.Add(factory.Create(CKA.CKA_PRIVATE, true));
            privateKeyAttributes.Add(factory.Create(CKA.CKA_TOKEN, false));
            // The fixed label "Rsa" matches the public-key template, so both halves of a pair
            // carry the same label.
            privateKeyAttributes.Add(factory.Create(CKA.CKA_LABEL, "Rsa"));
            if (id != "")
            {
                privateKeyAttributes.Add(factory.Create(CKA.CKA_ID, id));
            }
            // The sensitive and extractable flags follow the same rule as the EC private-key
            // template.
            if (!extractable)
            {
                privateKeyAttributes.Add(factory.Create(CKA.CKA_SENSITIVE, true));
            }
            else
            {
                // Both flags are set together so the key can be wrapped or read out.
                privateKeyAttributes.Add(factory.Create(CKA.CKA_SENSITIVE, false));
                privateKeyAttributes.Add(factory.Create(CKA.CKA_EXTRACTABLE, true)); //Value is true if the key can be wrapped
            }
            // The key is granted signing only. No decrypt or unwrap right is given.
            privateKeyAttributes.Add(factory.Create(CKA.CKA_SIGN, true));

            return privateKeyAttributes;
        } // GetRsaPrivateKeyAttributes

        #endregion GetRsaPrivateKeyAttributes

        #region GetAesKeyAttributes

        /// <summary>
        /// Get the AES key attributes.
        /// </summary>
        /// <param name="length">An ulong representing the length of the AES key.</param>
        public List<IObjectAttribute> GetAesKeyAttributes(ulong length)
        {
            // Create Object Factory Helper Object
            ObjectAttributeFactory factory = new ObjectAttributeFactory();

            // Create template for key
            List<IObjectAttribute> aesKeyAttributes = new List<IObjectAttribute>();
            // A secret key of type AES is created as a session object.
            aesKeyAttributes.Add(factory.Create(CKA.CKA_CLASS, CKO.CKO_SECRET_KEY));
            aesKeyAttributes.Add(factory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_AES));
            // A length of 0 leaves CKA_VALUE_LEN out, so the size must come from the key value or
            // the token. CKA_VALUE_LEN counts bytes: 16 gives AES-128 and 32 gives AES-256.
            if (length != 0)
            {
                aesKeyAttributes.Add(factory.Create(CKA.CKA_VALUE_LEN, length));
            }
            // A false CKA_TOKEN means the key is destroyed when the session closes.
            aesKeyAttributes.Add(factory.Create(CKA.CKA_TOKEN, false));
            // The key can both encrypt and decrypt, for example with CKM_AES_CBC_PAD.
            aesKeyAttributes.Add(factory.Create(CKA.CKA_ENCRYPT, true));
            aesKeyAttributes.Add(factory.Create(CKA.CKA_DECRYPT, true));
            // Every AES key gets the same label, and no CKA_ID is set, so the label cannot tell
            // keys apart.
            aesKeyAttributes.Add(factory.Create(CKA.CKA_LABEL, "AES Key"));

            return aesKeyAttributes;
        } // GetAesKeyAttributes

        #endregion GetAesKeyAttributes
    }
}
