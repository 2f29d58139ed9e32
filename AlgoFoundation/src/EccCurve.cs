namespace AlgoFoundation
{
    /// <summary>
    /// String class of ECC custom curves
    /// </summary>
	public class EccCurve
	{
        #region strings
        /// <summary>
        /// 1.2.840.10045.3.1.1
        /// 
        /// sepc192r1- NIST p-192 ECC Curve
        /// </summary>
        public const string ECC_P_192_CURVE = "1.2.840.10045.3.1.1";

        /// <summary>
        /// 1.3.132.0.33
        /// 
        /// secp224r1 NIST p‐224 ECC Curve
        /// </summary>
        public const string ECC_P_224_CURVE = "1.3.132.0.33";

        /// <summary>
        /// 1.2.840.10045.3.1.7
        /// 
        /// secp256r1 NIST p‐256 ECC Curve
        /// </summary>
        public const string ECC_P_256_CURVE = "1.2.840.10045.3.1.7";

        /// <summary>
        /// 1.3.132.0.34
        /// 
        /// secp384r1 NIST p‐384 ECC Curve
        /// </summary>
        public const string ECC_P_384_CURVE = "1.3.132.0.34";

        /// <summary>
        /// 1.3.132.0.35
        /// 
        /// secp521r1 NIST p‐521 ECC Curve
        /// </summary>
        public const string ECC_P_521_CURVE = "1.3.132.0.35";

        /// <summary>
        /// 1.3.36.3.3.2.8.1.1.1
        /// 
        /// brainpoolP160r1 Brainpool ECC Curve
        /// </summary>
        public const string ECC_BRAINPOOL_P160_R1_CURVE = "1.3.36.3.3.2.8.1.1.1";

        /// <summary>
        /// 1.3.36.3.3.2.8.1.1.3
        /// 
        /// brainpoolP192r1 Brainpool ECC Curve
        /// </summary>
        public const string ECC_BRAINPOOL_P192_R1_CURVE = "1.3.36.3.3.2.8.1.1.3";

        /// <summary>
        /// 1.3.36.3.3.2.8.1.1.5
        /// 
        /// brainpoolP224r1 Brainpool ECC Curve
        /// </summary>
        public const string ECC_BRAINPOOL_P224_R1_CURVE = "1.3.36.3.3.2.8.1.1.5";

        /// <summary>
        /// 1.3.36.3.3.2.8.1.1.7
        /// 
        /// brainpoolP256r1 Brainpool ECC Curve
        /// </summary>
        public const string ECC_BRAINPOOL_P256_R1_CURVE = "1.3.36.3.3.2.8.1.1.7";

        /// <summary>
        /// 1.3.36.3.3.2.8.1.1.9
        /// 
        /// brainpoolP320r1 Brainpool ECC Curve
        /// </summary>
        public const string ECC_BRAINPOOL_P320_R1_CURVE = "1.3.36.3.3.2.8.1.1.9";

        /// <summary>
        /// 1.3.36.3.3.2.8.1.1.11
        /// 
        /// brainpoolP384r1 Brainpool ECC Curve
        /// </summary>
        public const string ECC_BRAINPOOL_P384_R1_CURVE = "1.3.36.3.3.2.8.1.1.11";

        /// <summary>
        /// 1.3.36.3.3.2.8.1.1.13
        /// 
        /// brainpoolP512r1 Brainpool ECC Curve
        /// </summary>
        public const string ECC_BRAINPOOL_P512_R1_CURVE = "1.3.36.3.3.2.8.1.1.13";

        /// <summary>
        /// 1.3.132.0.9
        /// 
        /// secp160k1 Koblitz ECC Curve
        /// </summary>
        public const string ECC_SEC_P160_K1_CURVE = "1.3.132.0.9";

        /// <summary>
        /// 1.3.132.0.31
        /// 
        /// secp192k1 Koblitz ECC Curve
        /// </summary>
        public const string ECC_SEC_P192_K1_CURVE = "1.3.132.0.31";

        /// <summary>
        /// 1.3.132.0.32
        /// 
        /// secp224k1 Koblitz ECC Curve
        /// </summary>
        public const string ECC_SEC_P224_K1_CURVE = "1.3.132.0.32";

        /// <summary>
        /// 1.3.132.0.10
        /// 
        /// secp256k1 Koblitz ECC Curve
        /// </summary>
        public const string ECC_SEC_P256_K1_CURVE = "1.3.132.0.10";
        #endregion
    }
}
