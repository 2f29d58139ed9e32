// Stand-in for the host framework's security data (DataIO.Viper.DriverInterface.Driver.SpecialFeature):
// the keys and certificates the host hands a job, referenced by HSM handle or carried as bytes.
namespace DataIO.Viper.DriverInterface.Driver.SpecialFeature
{
    /// <summary>
    /// Who owns a piece of security data.
    /// </summary>
    public enum SecurityDataUser
    {
        HsmUser,
        InternalUse,
        None,
        Provisioning_13_User,
        SYSTEM_OWNER,
        Tool
    }

    /// <summary>
    /// Security data of a job; Handle names it in the host HSM.
    /// </summary>
    public class SecurityDataSpecialFeature
    {
        public SecurityDataSpecialFeature(SecurityDataUser user)
        {
            User = user;
        }

        public SecurityDataUser User { get; }

        public string Handle { get; set; }
    }

    /// <summary>
    /// A key of the job: its HSM handle, its PKCS#11 template name and its encrypted bytes.
    /// </summary>
    public class KeySpecialFeature : SecurityDataSpecialFeature
    {
        public KeySpecialFeature(SecurityDataUser user, bool required)
            : base(user)
        {
            Required = required;
        }

        public bool Required { get; }

        public string UseCaseTemplateKey { get; set; }

        public byte[] EncryptedData { get; set; }
    }

    /// <summary>
    /// The certificate template of the job (DER bytes in Value).
    /// </summary>
    public class CertificateTemplateSpecialFeature : SecurityDataSpecialFeature
    {
        public CertificateTemplateSpecialFeature(SecurityDataUser user)
            : base(user)
        {
        }

        public object Value { get; set; }
    }

    /// <summary>
    /// A certificate of the job (DER bytes in Value).
    /// </summary>
    public class CertificateSpecialFeature : SecurityDataSpecialFeature
    {
        public CertificateSpecialFeature(SecurityDataUser user)
            : base(user)
        {
        }

        public object Value { get; set; }
    }
}
