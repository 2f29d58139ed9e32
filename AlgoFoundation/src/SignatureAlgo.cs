namespace AlgoFoundation
{
    /// <summary>
    /// Signature Algorithm OID's
    /// </summary>
    public class SignatureAlgo
    {
        /// <summary>
        /// 1.2.840.10045.4.3.2
        /// 
        /// ecdsa-with-SHA256
        /// </summary>
        public const string SHA256_ECDSA = "1.2.840.10045.4.3.2";

        /// <summary>
        /// 1.2.840.10045.4.3.3
        /// 
        /// ecdsa-with-SHA384
        /// </summary>
        public const string SHA384_ECDSA = "1.2.840.10045.4.3.3";

        /// <summary>
        /// 1.2.840.113549.1.1.5
        /// 
        /// sha1WithRSAEncryption
        /// </summary>
        public const string SHA1_RSA = "1.2.840.113549.1.1.5";

        /// <summary>
        /// 1.2.840.113549.1.1.11
        /// 
        /// sha256WithRSAEncryption
        /// </summary>
        public const string SHA256_RSA = "1.2.840.113549.1.1.11";

    }
}
