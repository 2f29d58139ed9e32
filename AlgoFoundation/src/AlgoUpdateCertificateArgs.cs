/*
 * Defines string keys that name the input fields of a certificate update, each tagged with a
 * Description attribute whose text can be read back through reflection. The suffix of each key
 * value (Bytes, String, Int) matches the value kind its description gives.
 */
using System.ComponentModel;

namespace AlgoFoundation
{
    /// <summary>
    /// Every member is const, so each key value is copied into the code that uses it, and changing
    /// a value means rebuilding every caller.
    /// </summary>
    public class AlgoUpdateCertificateArgs
    {
        // Input fields

        [Description("Template certificate bytes")]
        public const string TEMPLATE_CERTIFICATE = "TemplateCertBytes";

        [Description("Signing certificate bytes")]
        public const string SIGNING_CERTIFICATE = "SigningCertBytes";

        [Description("Private key bytes")]
        public const string PRIVATE_KEY = "PrivateKeyBytes";

        [Description("Public key bytes")]
        public const string PUBLIC_KEY = "PublicKeyBytes";

        [Description("Serial number bytes")]
        public const string SERIAL_NUMBER = "SerialNoBytes";

        [Description("Subject Common Name (CN) string")]
        public const string SUBJECT_COMMON_NAME = "SubjectCnString";

        [Description("Start date string")]
        public const string START_DATE = "StartDateString";

        [Description("End date string")]
        public const string END_DATE = "EndDateString";

        [Description("Subject Alternative Name (SAN) string")]
        public const string SUBJECT_ALTERNATIVE_NAME = "SubjectAltNameString";

        [Description("Signature OID string")]
        public const string SIGNATURE_OID = "SignatureOidString";

        [Description("Distinguished Name (DN) pairs string")]
        public const string DISTINGUISHED_NAME_PAIRS = "DistinguishedNamePairsString";

        /// <summary>
        /// Unlike the byte and string fields above, this field's value is described as an integer.
        /// </summary>
        [Description("CertificateType (class) integer")]
        public const string CERTIFICATE_TYPE = "CertificateTypeInt";

        /// <summary>
        /// The value kind is given only in the description and the key suffix; nothing here checks
        /// it.
        /// </summary>
        [Description("Wi-SUN Customer Sub OID string")]
        public const string WISUN_CUSTOMER_SUB_OID = "WiSunCustomerSubOidString";
    }
}
