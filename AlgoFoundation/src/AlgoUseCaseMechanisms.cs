/*
 * Lists mechanism names as plain strings and turns a PKCS#11 mechanism enum value into a
 * Pkcs11Interop mechanism object. The string constants are names, not CKM values, so they cannot
 * be passed to GetMechanismObject as they are.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using System;

namespace AlgoFoundation
{
    /// <summary>
    /// The class has no fields, so any instance can be used and calls share no state.
    /// </summary>
    public class AlgoUseCaseMechanisms
    {
        #region Members

        // Sign/Verify
        /// <summary>
        /// CKM_ECDSA_SHA256
        /// </summary>
        public const string CKM_ECDSA_SHA256 = "CKM_ECDSA_SHA256";
        /// <summary>
        /// CKM_ECDSA_SHA384
        /// </summary>
        public const string CKM_ECDSA_SHA384 = "CKM_ECDSA_SHA384";
        /// <summary>
        /// CKM_EC_KEY_PAIR_GEN
        /// </summary>
        public const string CKM_EC_KEY_PAIR_GEN = "CKM_EC_KEY_PAIR_GEN";
        /// <summary>
        /// CKM_ECDSA_KEY_PAIR_GEN
        /// </summary>
        public const string CKM_ECDSA_KEY_PAIR_GEN = "CKM_ECDSA_KEY_PAIR_GEN";
        /// <summary>
        /// CKM_RSA_PKCS_KEY_PAIR_GEN
        /// </summary>
        public const string CKM_RSA_PKCS_KEY_PAIR_GEN = "CKM_RSA_PKCS_KEY_PAIR_GEN";
        /// <summary>
        /// CKM_SHA256_RSA_PKCS
        /// </summary>
        public const string CKM_SHA256_RSA_PKCS = "CKM_SHA256_RSA_PKCS";
        /// <summary>
        /// CKM_SHA1_RSA_PKCS
        /// </summary>
        public const string CKM_SHA1_RSA_PKCS = "CKM_SHA1_RSA_PKCS";

        /// <summary>
        /// CKM_AES_KEY_GEN
        /// </summary>
        public const string CKM_AES_KEY_GEN = "CKM_AES_KEY_GEN";
        /// <summary>
        /// CKM_AES_CBC_PAD
        /// </summary>
        public const string CKM_AES_CBC_PAD = "CKM_AES_CBC_PAD";

        #endregion Members

        #region GetMechanismObject

        /// <summary>
        /// Accepts any Enum but casts it to CKM, so callers must pass a CKM value. A null argument
        /// throws NullReferenceException at the cast.
        /// </summary>
        public IMechanism GetMechanismObject(Enum ckm)
        {
            // A new factory is made on each call, and nothing is cached between calls.
            MechanismFactory factory = new MechanismFactory();

            // Creates the mechanism without a parameter object.
            return factory.Create((CKM)ckm);
        }
        #endregion GetMechanismObject
    }
}
