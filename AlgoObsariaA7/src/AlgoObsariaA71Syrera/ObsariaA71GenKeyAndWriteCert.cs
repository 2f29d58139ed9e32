/*
 * Provisions a secure-element device over I2C with ECC key pairs and X.509 certificates, driven by
 * the operator settings exposed as configurable properties. Run is the entry point, and it only
 * acts when the job process is 4. It copies the settings into the shared ObsariaA71DataSyrera
 * object. When key pair #1 is to be provisioned, it creates or injects that pair and writes its
 * certificate at GP offset 0. It then loops over the further key pairs, appending each certificate
 * after those already recorded. GenEccKeyPairInHsm supplies HSM-made keys and
 * GenKeyPairCertificate builds and signs each certificate in the HSM; any failure makes the module
 * unusable and throws.
 */
using System;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using AlgoI2CPhy;
using AlgoObsariaA7;
using AlgoFoundation;
using static AlgoObsariaA71Syrera.ObsariaA71HelperSyrera;
using DataIO.Viper.DriverInterface;

namespace AlgoObsariaA71Syrera
{
    public class ObsariaA71GenKeyAndWriteCert : IRun
    {
        /// <summary>
        /// Receives error messages; progress messages go through WriteDebugLine instead.
        /// </summary>
        static protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Private members for Security Driver

        /// <summary>
        /// Supplies DutId, which tags every log line and device command, and JobProcess, which
        /// decides whether Run does anything at all.
        /// </summary>
        private A7000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Shared data for the device under test. Run writes operator choices, generated keys and
        /// certificates into it and reads the key buffers, unique ID, memory ranges and certificate
        /// list from it. ProvisionKeypair1AndDevCert and DevCertMaxSize are stored here rather than
        /// in this object.
        /// </summary>
        private ObsariaA71DataSyrera _i2CA71Data;
        /// <summary>
        /// Sends the device commands used here: set and get key pair, GP data writes, and the call
        /// that puts the module in an unusable state after a failure.
        /// </summary>
        private ObsariaA71CHApduCommandsP2 _obsariaA71chCommands;
        private ObsariaA71chSmartCardP2 _obsariaSmartCard;
        /// <summary>
        /// Computes where the key-pair certificate region starts, how large it currently is, and
        /// the reserved length of a certificate; only HandleKeyPairCertificate calls it.
        /// </summary>
        private ObsariaA71CHHelperP2 _obsariaA71chHelper;
        #endregion

        /// <summary>
        /// How GetPositiveSerialNo widens an 18-byte serial number to 20 bytes; a 20-byte serial
        /// number is copied unchanged whichever option is set.
        /// </summary>
        public enum A71CertSerNoOptions : int
        {
            [Description("Append zeros to the Right")]
            AppendZerosToRight = 0,
            [Description("Prepend two bytes to the Left")]
            Prepend2BToLef = 1
        }

        /// <summary>
        /// Where a key pair is created. Values start at 1 because Run stores them as bytes in the
        /// device features, with 0 meaning the pair is not provisioned.
        /// </summary>
        public enum A71EccKeyPairSource : int
        {
            [Description("Generate in HSM, per Device")]
            KeyPairGenerateInHsmPerDevice = 1,

            [Description("Generate in Device")]
            KeyPairGenerateInDevice = 2
        }

        /// <summary>
        /// Which length goes into a certificate's lookup-table entry; HandleKeyPairCertificate
        /// compares it as a byte, and Run stores it as a byte in the shared data and product
        /// properties.
        /// </summary>
        public enum A71CertLenOptions : int
        {
            [Description("Reserved certificate length")]
            LkpTblReservedLen = 1,
            [Description("Actual certificate length")]
            LkpTblActualLen = 2
        }

        /// <summary>
        /// For key pairs #2 to #4, this chooses whether Run also generates and stores a certificate
        /// (KeyProvisionedWith1Cert) or provisions the key pair alone.
        /// </summary>
        public enum A71KeyPairStatus : int
        {
            [Description("Provisioned without certificate")]
            KeyProvisionedWithoutCert = 1,

            [Description("Provisioned and one certificate")]
            KeyProvisionedWith1Cert = 2
        }

        /// <summary>
        /// Where the key that signs a certificate comes from: the HSM handle of an injected
        /// KeySpecialFeature, or a new key pair generated in the HSM for every certificate.
        /// </summary>
        public enum A71EccSigningKey : int
        {
            [Description("Injected from file")]
            KeyInjected = 1,

            [Description("Generated in HSM")]
            KeyGeneratedInHsm = 2
        }

        /// <summary>
        /// When true, Run creates key pair #1 and the device identity certificate. When false,
        /// Validate and Run instead require IntermediateCaCert, and Run only stores a copy of it.
        /// The value lives in the shared features, so other users of that object see the same
        /// choice.
        /// </summary>
        [SecurityConfigurable("Provision Keypair1 & Device Identity Certificate", ConfigurationAccess.ReadWrite, "Check box to Provision Keypair1 & Device Identity Certificate. If box is unchecked the it is considered that the device is already provisioned with Keypair 1, Device Certificate and Gateway Certificate by OBSARIA.")]
        public Boolean ProvisionKeypair1AndDevCert
        {
            // Reads through _i2CA71Data, so the property only works once the constructor has
            // assigned that field.
            get { return _i2CA71Data.Features.ProvisionKeypair1AndDevcert; }
            set { _i2CA71Data.Features.ProvisionKeypair1AndDevcert = value; }
        }

        /// <summary>
        /// Run reads KeyPair2, KeyPair3 and KeyPair4 by building the name "KeyPair" + i for
        /// GetType().GetProperty, so these names are part of the loop's contract.
        /// </summary>
        [SecurityConfigurable("Provision Key Pair #2", ConfigurationAccess.ReadWrite, "Provision Key Pair #2 ?")]
        public Boolean KeyPair2 { get; set; }

        [SecurityConfigurable("Provision Key Pair #3", ConfigurationAccess.ReadWrite, "Provision Key Pair #3 ?")]
        public Boolean KeyPair3 { get; set; }

        [SecurityConfigurable("Provision Key Pair #4", ConfigurationAccess.ReadWrite, "Provision Key Pair #4 ?")]
        public Boolean KeyPair4 { get; set; }

        /// <summary>
        /// Hidden, non-persisted node that only groups the key pair #1 settings and is shown when
        /// the provision flag is true. The Group strings of the following properties begin with its
        /// display path.
        /// </summary>
        [SecurityConfigurable("Configure Keypair1 and Certificate", ConfigurationAccess.ReadWrite, "Configure Keypair1 and Device Identity Certificate", ConfigurationPresentation.HiddenDoNotPersist)]
        [DependentConfigurable("Provision Keypair1 & Device Identity Certificate", Condition.EqualTo, true)]
        public Object ConfigKeyPair1 { get; set; }

        /// <summary>
        /// Its Value must be a non-empty byte array, because Validate and GenKeyPairCertificate
        /// both cast it to byte[]. GenKeyPairCertificate looks it up through the name
        /// KeyPair1CertTemplate.
        /// </summary>
        [SecurityConfigurable("Device Identity Certificate Template", ConfigurationAccess.ReadWrite, "The X.509 certificate template that will be used to generate the full one for the device.", ConfigurationPresentation.PromptToFileTextEncrypt, Group = "Provision Keypair1 & Device Identity Certificate/Configure Keypair1 and Certificate")]
        public CertificateTemplateSpecialFeature KeyPair1CertTemplate { get; set; }

        /// <summary>
        /// True takes the certificate serial number from the device unique ID; false takes it from
        /// the next record of the serial number file. It is read by name as
        /// KeyPair{n}CertUniqueDevId.
        /// </summary>
        [SecurityConfigurable("Use Unique Device ID for Device ID Certificate", ConfigurationAccess.ReadWrite, "Use Unique Device ID as Certificate ID ?", Group = "Provision Keypair1 & Device Identity Certificate/Configure Keypair1 and Certificate")]
        public bool KeyPair1CertUniqueDevId { get; set; }

        /// <summary>
        /// The dependency path is the group path followed by the display name of SigningKey1Source,
        /// so that display name and this string must change together. Only the Handle is used, and
        /// only when the signing key source is KeyInjected.
        /// </summary>
        [SecurityConfigurable("Signing Key of Key Pair #1 Device ID Certificate", ConfigurationAccess.ReadWrite, "ECC P-256 Signing Key of Key Pair #1 Device ID Certificate", ConfigurationPresentation.PromptToFileTextEncrypt, Group = "Provision Keypair1 & Device Identity Certificate/Configure Keypair1 and Certificate")]
        [DependentConfigurable("Provision Keypair1 & Device Identity Certificate/Configure Keypair1 and Certificate/Source of Signing Keypair1 Device ID Certificate", Condition.EqualTo, A71EccSigningKey.KeyInjected)]
        public KeySpecialFeature KeyPair1SigningKey { get; set; }

        /// <summary>
        /// Validate accepts only 640 to 4096 and a multiple of 32. Run rejects a device identity
        /// certificate longer than this value, and HandleKeyPairCertificate passes it to the helper
        /// that finds where the key-pair certificates start.
        /// </summary>
        [SecurityConfigurable("Device ID Certificate reserved size", ConfigurationAccess.ReadWrite, "Maximum allowed length of device identity certificate (in bytes, in range [640, 4096]). Stored value will be aligned to 32 bytes (the chunk size).", Group = "Provision Keypair1 & Device Identity Certificate/Configure Keypair1 and Certificate")]
        public int DevCertMaxSize
        {
            get { return _i2CA71Data.DevCertMaxSize; }
            set { _i2CA71Data.DevCertMaxSize = value; }
        }

        /// <summary>
        /// Run copies it to LockKeyPair1Cert1 and to the LOCK_CERTIFICATE product property; no lock
        /// command is sent from this class.
        /// </summary>
        [SecurityConfigurable("Lock Device Identity Certificate", ConfigurationAccess.ReadWrite, "Recommendation: Leave box unchecked for future certificate update.", Group = "Provision Keypair1 & Device Identity Certificate/Configure Keypair1 and Certificate")]
        public bool LockDevIdentCert { get; set; }

        /// <summary>
        /// Applies to every certificate generated here, not only the device identity one. Example
        /// with Prepend2BToLef for key pair #3 and an 18-byte serial s0..s17: the result is 03 01
        /// s0..s17.
        /// </summary>
        [SecurityConfigurable("Positive Device ID Certificate Serial number", ConfigurationAccess.ReadWrite, "Ensures that certificate has positive serial number. It works only for serial number length smaller or equal to 18 bytes. Choose 'Prepend two bytes to the Left' to add key slot (1 byte) and certificate index (1 byte). Choose 'Append zeros to the Right' to add two zero bytes. If serial number length is equal to 20 then bytes are not appended or prepended.")]
        public A71CertSerNoOptions PositiveCertSerNo { get; set; } = A71CertSerNoOptions.Prepend2BToLef;

        /// <summary>
        /// KeyPairGenerateInHsmPerDevice generates the pair in the HSM and injects it in plain
        /// form. KeyPairGenerateInDevice lets the device generate the pair and reads back only the
        /// public key.
        /// </summary>
        [SecurityConfigurable("Device Identity Key", ConfigurationAccess.ReadWrite, "Source of the device identity key pair.", Group = "Provision Keypair1 & Device Identity Certificate/Configure Keypair1 and Certificate")]
        public A71EccKeyPairSource DevIdentKeySource { get; set; } = A71EccKeyPairSource.KeyPairGenerateInDevice;

        /// <summary>
        /// Read by name as SigningKey{n}Source in GenKeyPairCertificate. With KeyGeneratedInHsm, a
        /// new signing key is generated for each certificate.
        /// </summary>
        [SecurityConfigurable("Source of Signing Keypair1 Device ID Certificate", ConfigurationAccess.ReadWrite, "Source of Signing key of Keypair1 Device Identity Certificate.", Group = "Provision Keypair1 & Device Identity Certificate/Configure Keypair1 and Certificate")]
        public A71EccSigningKey SigningKey1Source { get; set; } = A71EccSigningKey.KeyGeneratedInHsm;

        /// <summary>
        /// Stored as a byte in the RESERVED_DEV_CERT_MEM_LENGTH product property and in the shared
        /// data. Run writes certificate #1 to GP memory with its actual length regardless of this
        /// option.
        /// </summary>
        [SecurityConfigurable("Lookup Table Device ID Certificate length", ConfigurationAccess.ReadWrite, "Actual or Reserved length ?", Group = "Provision Keypair1 & Device Identity Certificate/Configure Keypair1 and Certificate")]
        public A71CertLenOptions LkpTblLenK1C1 { get; set; } = A71CertLenOptions.LkpTblActualLen;

        /// <summary>
        /// Hidden group node, shown only when ProvisionKeypair1AndDevCert is false.
        /// </summary>
        [SecurityConfigurable("Configure Intermediate CA Certificate", ConfigurationAccess.ReadWrite, "Configure Intermediate CA Certificate used to validate the Device and Gateway Certificates (Used for IBM Watson Usecase).", ConfigurationPresentation.HiddenDoNotPersist)]
        [DependentConfigurable("Provision Keypair1 & Device Identity Certificate", Condition.EqualTo, false)]
        public Object ConfigIntermediateCaCert { get; set; }

        /// <summary>
        /// Required by Validate and Run when ProvisionKeypair1AndDevCert is false; Run copies its
        /// bytes into the shared data.
        /// </summary>
        [SecurityConfigurable("Intermediate CA Certificate", ConfigurationAccess.ReadWrite, "Introduce the Intermediate CA Certificate used to validate the Device and Gateway Certificates (Used for IBM Watson Usecase).", ConfigurationPresentation.PromptToFileTextEncrypt, Group = "Provision Keypair1 & Device Identity Certificate/Configure Intermediate CA Certificate")]
        public CertificateSpecialFeature IntermediateCaCert { get; set; }

        /// <summary>
        /// Groups the key pair #2 settings. Key pairs #2, #3 and #4 use the same set of properties,
        /// differing only in the number in their names and paths.
        /// </summary>
        [SecurityConfigurable("Configure Key Pair #2 and Certificate", ConfigurationAccess.ReadWrite, "Configure Key Pair #2 and Certificate.", ConfigurationPresentation.HiddenDoNotPersist)]
        [DependentConfigurable("Provision Key Pair #2", Condition.EqualTo, true)]
        public Object ConfigKeyPair2 { get; set; }

        /// <summary>
        /// Shown only when KeyPair2Status is KeyProvisionedWith1Cert; the dependency path ends with
        /// the display name of KeyPair2Status under its group.
        /// </summary>
        [SecurityConfigurable("Configure Key Pair #2 Certificate", ConfigurationAccess.ReadWrite, "Configure Certificate for Key Pair #2", ConfigurationPresentation.HiddenDoNotPersist)]
        [DependentConfigurable("Provision Key Pair #2/Configure Key Pair #2 and Certificate/Configure Key Pair #2", Condition.EqualTo, A71KeyPairStatus.KeyProvisionedWith1Cert)]
        public Object ConfigKeyPair2Cert { get; set; }

        /// <summary>
        /// Read by name as KeyPair2CertTemplate when GenKeyPairCertificate runs for certIdx 1.
        /// </summary>
        [SecurityConfigurable("Key Pair #2 Certificate Template", ConfigurationAccess.ReadWrite, "The X.509 certificate template that will be used to generate the full one for the device.", ConfigurationPresentation.PromptToFileTextEncrypt, Group = "Provision Key Pair #2/Configure Key Pair #2 and Certificate/Configure Key Pair #2/Configure Key Pair #2 Certificate")]
        public CertificateTemplateSpecialFeature KeyPair2CertTemplate { get; set; }

        [SecurityConfigurable("Use Unique Device ID for Certificate #2", ConfigurationAccess.ReadWrite, "Use Unique Device ID as Key Pair #2 Certificate ID ?", Group = "Provision Key Pair #2/Configure Key Pair #2 and Certificate/Configure Key Pair #2/Configure Key Pair #2 Certificate")]
        public bool KeyPair2CertUniqueDevId { get; set; }

        /// <summary>
        /// Read by name as KeyPair2SigningKey. Only its Handle is used, and only when
        /// SigningKey2Source is KeyInjected, which the dependency path names.
        /// </summary>
        [SecurityConfigurable("Signing Key for Certificate #2", ConfigurationAccess.ReadWrite, "ECC P-256 Signing Key of Key Pair #2 Certificate", ConfigurationPresentation.PromptToFileTextEncrypt)]
        [DependentConfigurable("Provision Key Pair #2/Configure Key Pair #2 and Certificate/Configure Key Pair #2/Configure Key Pair #2 Certificate/Source of Signing Key for Certificate #2", Condition.EqualTo, A71EccSigningKey.KeyInjected)]
        public KeySpecialFeature KeyPair2SigningKey { get; set; }

        /// <summary>
        /// Only copied, to LockKeyPair2Cert1 and to the LOCK_K2_C1 product property.
        /// </summary>
        [SecurityConfigurable("Lock Key Pair #2 Certificate", ConfigurationAccess.ReadWrite, "Recommended: Select NO for future Certificate update", Group = "Provision Key Pair #2/Configure Key Pair #2 and Certificate/Configure Key Pair #2/Configure Key Pair #2 Certificate")]
        public bool LockK2C1 { get; set; }

        /// <summary>
        /// Only copied to LockKeyPair2 in Run.
        /// </summary>
        [SecurityConfigurable("Lock ECC Key Pair #2", ConfigurationAccess.ReadWrite, "Lock ECC Key Pair #2.", Group = "Provision Key Pair #2/Configure Key Pair #2 and Certificate")]
        public bool LockK2 { get; set; }

        /// <summary>
        /// Same layout as key pair #2, applied to key pair #3.
        /// </summary>
        [SecurityConfigurable("Configure Key Pair #3 and Certificate", ConfigurationAccess.ReadWrite, "Configure Key Pair #3 and Certificate.", ConfigurationPresentation.HiddenDoNotPersist)]
        [DependentConfigurable("Provision Key Pair #3", Condition.EqualTo, true)]
        public Object ConfigKeyPair3 { get; set; }

        [SecurityConfigurable("Configure Key Pair #3 Certificate", ConfigurationAccess.ReadWrite, "Configure Certificate for Key Pair #3", ConfigurationPresentation.HiddenDoNotPersist)]
        [DependentConfigurable("Provision Key Pair #3/Configure Key Pair #3 and Certificate/Configure Key Pair #3", Condition.EqualTo, A71KeyPairStatus.KeyProvisionedWith1Cert)]
        public Object ConfigKeyPair3Cert { get; set; }

        [SecurityConfigurable("Key Pair #3 Certificate Template", ConfigurationAccess.ReadWrite, "The X.509 certificate template that will be used to generate the full one for the device.", ConfigurationPresentation.PromptToFileTextEncrypt, Group = "Provision Key Pair #3/Configure Key Pair #3 and Certificate/Configure Key Pair #3/Configure Key Pair #3 Certificate")]
        public CertificateTemplateSpecialFeature KeyPair3CertTemplate { get; set; }

        [SecurityConfigurable("Use Unique Device ID for Certificate #3", ConfigurationAccess.ReadWrite, "Use Unique Device ID as Key Pair #3 Certificate ID ?", Group = "Provision Key Pair #3/Configure Key Pair #3 and Certificate/Configure Key Pair #3/Configure Key Pair #3 Certificate")]
        public bool KeyPair3CertUniqueDevId { get; set; }

        [SecurityConfigurable("Signing Key for Certificate #3", ConfigurationAccess.ReadWrite, "ECC P-256 Signing Key of Key Pair #3 Certificate", ConfigurationPresentation.PromptToFileTextEncrypt)]
        [DependentConfigurable("Provision Key Pair #3/Configure Key Pair #3 and Certificate/Configure Key Pair #3/Configure Key Pair #3 Certificate/Source of Signing Key for Certificate #3", Condition.EqualTo, A71EccSigningKey.KeyInjected)]
        public KeySpecialFeature KeyPair3SigningKey { get; set; }

        [SecurityConfigurable("Lock Key Pair #3 Certificate", ConfigurationAccess.ReadWrite, "Recommended: Select NO for future Certificate update", Group = "Provision Key Pair #3/Configure Key Pair #3 and Certificate/Configure Key Pair #3/Configure Key Pair #3 Certificate")]
        public bool LockK3C1 { get; set; }

        [SecurityConfigurable("Lock ECC Key Pair #3", ConfigurationAccess.ReadWrite, "Lock ECC Key Pair #3.", Group = "Provision Key Pair #3/Configure Key Pair #3 and Certificate")]
        public bool LockK3 { get; set; }

        /// <summary>
        /// Same layout as key pair #2, applied to key pair #4.
        /// </summary>
        [SecurityConfigurable("Configure Key Pair #4 and Certificate", ConfigurationAccess.ReadWrite, "Configure Key Pair #4 and Certificate.", ConfigurationPresentation.HiddenDoNotPersist)]
        [DependentConfigurable("Provision Key Pair #4", Condition.EqualTo, true)]
        public Object ConfigKeyPair4 { get; set; }

        [SecurityConfigurable("Configure Key Pair #4 Certificate", ConfigurationAccess.ReadWrite, "Configure Certificate for Key Pair #4", ConfigurationPresentation.HiddenDoNotPersist)]
        [DependentConfigurable("Provision Key Pair #4/Configure Key Pair #4 and Certificate/Configure Key Pair #4", Condition.EqualTo, A71KeyPairStatus.KeyProvisionedWith1Cert)]
        public Object ConfigKeyPair4Cert { get; set; }

        [SecurityConfigurable("Key Pair #4 Certificate Template", ConfigurationAccess.ReadWrite, "The X.509 certificate template that will be used to generate the full one for the device.", ConfigurationPresentation.PromptToFileTextEncrypt, Group = "Provision Key Pair #4/Configure Key Pair #4 and Certificate/Configure Key Pair #4/Configure Key Pair #4 Certificate")]
        public CertificateTemplateSpecialFeature KeyPair4CertTemplate { get; set; }

        [SecurityConfigurable("Use Unique Device ID for Certificate #4", ConfigurationAccess.ReadWrite, "Use Unique Device ID as Key Pair #4 Certificate ID ?", Group = "Provision Key Pair #4/Configure Key Pair #4 and Certificate/Configure Key Pair #4/Configure Key Pair #4 Certificate")]
        public bool KeyPair4CertUniqueDevId { get; set; }

        [SecurityConfigurable("Signing Key for Certificate #4", ConfigurationAccess.ReadWrite, "ECC P-256 Signing Key of Key Pair #4 Certificate", ConfigurationPresentation.PromptToFileTextEncrypt)]
        [DependentConfigurable("Provision Key Pair #4/Configure Key Pair #4 and Certificate/Configure Key Pair #4/Configure Key Pair #4 Certificate/Source of Signing Key for Certificate #4", Condition.EqualTo, A71EccSigningKey.KeyInjected)]
        public KeySpecialFeature KeyPair4SigningKey { get; set; }

        [SecurityConfigurable("Lock Key Pair #4 Certificate", ConfigurationAccess.ReadWrite, "Recommended: Select NO for future Certificate update", Group = "Provision Key Pair #4/Configure Key Pair #4 and Certificate/Configure Key Pair #4/Configure Key Pair #4 Certificate")]
        public bool LockK4C1 { get; set; }

        [SecurityConfigurable("Lock ECC Key Pair #4", ConfigurationAccess.ReadWrite, "Lock ECC Key Pair #4.", Group = "Provision Key Pair #4/Configure Key Pair #4 and Certificate")]
        public bool LockK4 { get; set; }

        /// <summary>
        /// Read by name as KeyPair2Source in the Run loop. It is stored in the device features as 0
        /// when KeyPair2 is false.
        /// </summary>
        [SecurityConfigurable("Source of Key Pair #2", ConfigurationAccess.ReadWrite, "Source of Key Pair #2.", Group = "Provision Key Pair #2/Configure Key Pair #2 and Certificate")]
        public A71EccKeyPairSource KeyPair2Source { get; set; } = A71EccKeyPairSource.KeyPairGenerateInDevice;

        /// <summary>
        /// KeyProvisionedWith1Cert makes Run generate Keypair2Cert1 and set GEN_KEYPAIR2_CERT_1 in
        /// the product properties, but only when KeyPair2 is also true.
        /// </summary>
        [SecurityConfigurable("Configure Key Pair #2", ConfigurationAccess.ReadWrite, "Select Key Pair #2 option.", Group = "Provision Key Pair #2/Configure Key Pair #2 and Certificate")]
        public A71KeyPairStatus KeyPair2Status { get; set; } = A71KeyPairStatus.KeyProvisionedWithoutCert;

        /// <summary>
        /// Validate checks it only when a certificate is wanted. A value outside the two defined
        /// ones leaves the signing handle null in GenKeyPairCertificate.
        /// </summary>
        [SecurityConfigurable("Source of Signing Key for Certificate #2", ConfigurationAccess.ReadWrite, "Source of Signing Key of Key Pair #2 Certificate.", Group = "Provision Key Pair #2/Configure Key Pair #2 and Certificate/Configure Key Pair #2/Configure Key Pair #2 Certificate")]
        public A71EccSigningKey SigningKey2Source { get; set; } = A71EccSigningKey.KeyGeneratedInHsm;

        /// <summary>
        /// HandleKeyPairCertificate picks this option for certIdx 1, and Run copies it to the
        /// shared data as LkpTblLenK2C1.
        /// </summary>
        [SecurityConfigurable("Lookup Table Certificate #2 length", ConfigurationAccess.ReadWrite, "Actual or Reserved length ?", Group = "Provision Key Pair #2/Configure Key Pair #2 and Certificate/Configure Key Pair #2/Configure Key Pair #2 Certificate")]
        public A71CertLenOptions LkpTblLenK2C1 { get; set; } = A71CertLenOptions.LkpTblActualLen;

        [SecurityConfigurable("Source of Key Pair #3", ConfigurationAccess.ReadWrite, "Source of Key Pair #3.", Group = "Provision Key Pair #3/Configure Key Pair #3 and Certificate")]
        public A71EccKeyPairSource KeyPair3Source { get; set; } = A71EccKeyPairSource.KeyPairGenerateInDevice;

        [SecurityConfigurable("Configure Key Pair #3", ConfigurationAccess.ReadWrite, "Select Key Pair #3 option.", Group = "Provision Key Pair #3/Configure Key Pair #3 and Certificate")]
        public A71KeyPairStatus KeyPair3Status { get; set; } = A71KeyPairStatus.KeyProvisionedWithoutCert;

        [SecurityConfigurable("Source of Signing Key for Certificate #3", ConfigurationAccess.ReadWrite, "Source of Signing Key of Key Pair #3 Certificate.", Group = "Provision Key Pair #3/Configure Key Pair #3 and Certificate/Configure Key Pair #3/Configure Key Pair #3 Certificate")]
        public A71EccSigningKey SigningKey3Source { get; set; } = A71EccSigningKey.KeyGeneratedInHsm;

        [SecurityConfigurable("Lookup Table Certificate #3 length", ConfigurationAccess.ReadWrite, "Actual or Reserved length ?", Group = "Provision Key Pair #3/Configure Key Pair #3 and Certificate/Configure Key Pair #3/Configure Key Pair #3 Certificate")]
        public A71CertLenOptions LkpTblLenK3C1 { get; set; } = A71CertLenOptions.LkpTblActualLen;

        [SecurityConfigurable("Source of Key Pair #4", ConfigurationAccess.ReadWrite, "Source of Key Pair #4.", Group = "Provision Key Pair #4/Configure Key Pair #4 and Certificate")]
        public A71EccKeyPairSource KeyPair4Source { get; set; } = A71EccKeyPairSource.KeyPairGenerateInDevice;

        [SecurityConfigurable("Configure Key Pair #4", ConfigurationAccess.ReadWrite, "Select Key Pair #4 option.", Group = "Provision Key Pair #4/Configure Key Pair #4 and Certificate")]
        public A71KeyPairStatus KeyPair4Status { get; set; } = A71KeyPairStatus.KeyProvisionedWithoutCert;

        [SecurityConfigurable("Source of Signing Key for Certificate #4", ConfigurationAccess.ReadWrite, "Source of Signing Key of Key Pair #4 Certificate.", Group = "Provision Key Pair #4/Configure Key Pair #4 and Certificate/Configure Key Pair #4/Configure Key Pair #4 Certificate")]
        public A71EccSigningKey SigningKey4Source { get; set; } = A71EccSigningKey.KeyGeneratedInHsm;

        [SecurityConfigurable("Lookup Table Certificate #4 length", ConfigurationAccess.ReadWrite, "Actual or Reserved length ?", Group = "Provision Key Pair #4/Configure Key Pair #4 and Certificate/Configure Key Pair #4/Configure Key Pair #4 Certificate")]
        public A71CertLenOptions LkpTblLenK4C1 { get; set; } = A71CertLenOptions.LkpTblActualLen;

        /// <summary>
        /// Keeps references to the shared objects and creates empty special features for every
        /// template, every signing key and the intermediate certificate. As a result, Validate and
        /// the reflection lookups find objects rather than nulls in these properties. Enabled
        /// starts as true.
        /// </summary>
        public ObsariaA71GenKeyAndWriteCert(IAlgoI2CApi api, A7000Parameters parameters, ObsariaA71DataSyrera i2CA71Data, ObsariaA71chSmartCardP2 obsariaSmartCard, ObsariaA71CHApduCommandsP2 ObsariaA71chCommands, ObsariaA71CHHelperP2 ObsariaA71chHelper)
        {
            _parms = parameters;
            _api = api;
            _i2CA71Data = i2CA71Data;
            Enabled = true;

            _obsariaSmartCard = obsariaSmartCard;
            _obsariaA71chCommands = ObsariaA71chCommands;
            _obsariaA71chHelper = ObsariaA71chHelper;


            // Certificate templates and the intermediate certificate are created for HsmUser; the
            // signing keys are created for Provisioning_13_User and given a use-case template key
            // string.
            KeyPair1CertTemplate = new CertificateTemplateSpecialFeature(SecurityDataUser.HsmUser);
            KeyPair1SigningKey = new KeySpecialFeature(SecurityDataUser.Provisioning_13_User, true);
            KeyPair1SigningKey.UseCaseTemplateKey = "ECC256_PRIVATE_SIGNING_KEY_TEMPLATE";

            IntermediateCaCert = new CertificateSpecialFeature(SecurityDataUser.HsmUser);

            KeyPair2CertTemplate = new CertificateTemplateSpecialFeature(SecurityDataUser.HsmUser);
            KeyPair2SigningKey = new KeySpecialFeature(SecurityDataUser.Provisioning_13_User, true);
            KeyPair2SigningKey.UseCaseTemplateKey = "ECC256_PRIVATE_SIGNING_KEY_TEMPLATE";

            KeyPair3CertTemplate = new CertificateTemplateSpecialFeature(SecurityDataUser.HsmUser);
            KeyPair3SigningKey = new KeySpecialFeature(SecurityDataUser.Provisioning_13_User, true);
            KeyPair3SigningKey.UseCaseTemplateKey = "ECC256_PRIVATE_SIGNING_KEY_TEMPLATE";

            KeyPair4CertTemplate = new CertificateTemplateSpecialFeature(SecurityDataUser.HsmUser);
            KeyPair4SigningKey = new KeySpecialFeature(SecurityDataUser.Provisioning_13_User, true);
            KeyPair4SigningKey.UseCaseTemplateKey = "ECC256_PRIVATE_SIGNING_KEY_TEMPLATE";
        }

        /// <summary>
        /// Generates an ECC key pair in the HSM and stores its raw parts in the shared buffers at
        /// keyIndex 0 to 3: the 64-byte public key without its leading byte, and the 32-byte
        /// private key. Run then packs both into a 96-byte blob for injection. Each failure is
        /// logged and returned as its own error code; a public key copied before a later failure
        /// stays in its buffer.
        /// </summary>
        A71ApduErrorCodeSyrera GenEccKeyPairInHsm(int keyIndex)
        {
            A71ApduErrorCodeSyrera ret = A71ApduErrorCodeSyrera.ERROR_OK;
            
            // Verify input parameters
            if ((0 > keyIndex) || (3 < keyIndex))
            {
                ret = A71ApduErrorCodeSyrera.ERROR_INVALID_KEY_INDEX;
                return ret;
            }

            // GenSigningKeyInHsm passes the same template names to the HSM.
            string pubTemplateStr = "ECDSA_PUBLIC_KEY_256_TEMPLATE";
            string privTemplateStr = "ECDSA_PRIVATE_KEY_256_TEMPLATE";
            string[] genKeyPairRet;
            try
            {
                // Returns HSM object handles: index 0 is the public key and index 1 the private
                // key, as the reads below use them.
                genKeyPairRet = _i2CA71Data.PtrSyrera.HsmCall.GenerateKeyPair("CKM_ECDSA_KEY_PAIR_GEN", pubTemplateStr, privTemplateStr);
            }
            catch (Exception ex)
            {
                Logger.Error($" DUT{_parms.DutId}: Generating ECC Key Pair #{keyIndex} in HSM failed with exception message {ex}.");
                ret = A71ApduErrorCodeSyrera.ERROR_CANNOT_GENERATE_ECC_KEY_PAIR;
                return ret;
            }

            // Only the handles are logged, not key bytes.
            WriteDebugLine($" DUT{_parms.DutId}: Generate ECC Key #{keyIndex} in HSM - Public Key {genKeyPairRet[0]}.");
            WriteDebugLine($" DUT{_parms.DutId}: Generate ECC Key #{keyIndex} in HSM - Private Key {genKeyPairRet[1]}.");

            byte[] pubKeyData,
                pubKeyExtData;
            try
            {
                // The raw HSM object is decoded by the chip data provider into plain key bytes.
                // For ec-public the expected result is 65 bytes: a header byte followed by 64
                // bytes of point coordinates.
                pubKeyData = _i2CA71Data.PtrSyrera.HsmCall.GetDataObject(genKeyPairRet[0]);
                pubKeyExtData = _i2CA71Data.PtrSyrera.InvokeProvideChipData(_parms.DutId, "decode-asymmetric-key", "ec-public", pubKeyData);
            }
            catch (Exception ex)
            {
                Logger.Error($" DUT{_parms.DutId}: Get ECC Public Key #{keyIndex} from HSM failed with exception message {ex}.");
                ret = A71ApduErrorCodeSyrera.ERROR_CANNOT_READ_ECC_PUB_KEY;
                return ret;
            }

            // Both the raw object and the decoded bytes must be present; a null from either step
            // is reported as a null key.
            if ((null == pubKeyData) || (null == pubKeyExtData))
            {
                Logger.Error($" DUT{_parms.DutId}: ECC Public Key #{keyIndex} is NULL.");
                ret = A71ApduErrorCodeSyrera.ERROR_ECC_PUB_KEY_IS_NULL;
                return ret;
            }

            // Exactly 65 bytes: 1 header byte plus 64, which is the size the device public key
            // buffers and the 96-byte injection blob expect.
            if (65 != pubKeyExtData.Length)
            {
                Logger.Error($" DUT{_parms.DutId}: Invalid size for ECC Public Key #{keyIndex}.");
                ret = A71ApduErrorCodeSyrera.ERROR_ECC_PUB_KEY_SIZE;
                return ret;
            }
            // ObsariaA71ChDevicePublicKey[keyIndex] must already be an allocated buffer of at least 64
            // bytes; this copy writes into it rather than replacing it.
            Buffer.BlockCopy(pubKeyExtData, 1, _i2CA71Data.ObsariaA71ChDevicePublicKey[keyIndex], 0, pubKeyExtData.Length - 1);


            byte[] privKeyData,
                privKeyExtData;
            try
            {
                // Same two-step read for the private half, decoded as ec-private.
                privKeyData = _i2CA71Data.PtrSyrera.HsmCall.GetDataObject(genKeyPairRet[1]);
                privKeyExtData = _i2CA71Data.PtrSyrera.InvokeProvideChipData(_parms.DutId, "decode-asymmetric-key", "ec-private", privKeyData);
            }
            catch (Exception ex)
            {
                Logger.Error($"DUT{_parms.DutId}: Get ECC Private Key #{keyIndex} from HSM failed with exception message {ex}.");
                ret = A71ApduErrorCodeSyrera.ERROR_CANNOT_READ_ECC_PRIV_KEY;
                return ret;
            }

            if ((null == privKeyData) || (null == privKeyExtData))
            {
                Logger.Error($" DUT{_parms.DutId}: ECC Private Key #{keyIndex} is NULL.");
                ret = A71ApduErrorCodeSyrera.ERROR_ECC_PRIV_KEY_IS_NULL;
                return ret;
            }

            // A 32-byte value is taken as it is, and a 33-byte value carries one extra leading
            // byte; any other length is rejected.
            if ((32 != privKeyExtData.Length) && (33 != privKeyExtData.Length))
            {
                Logger.Error($" DUT{_parms.DutId}: Invalid size for ECC Private Key #{keyIndex}.");
                ret = A71ApduErrorCodeSyrera.ERROR_ECC_PRIV_KEY_SIZE;
                return ret;
            }
            // Example: 33 bytes give start 1 and copy 32 bytes from offset 1, while 32 bytes give
            // start 0 and copy all 32. The buffer at keyIndex therefore always receives exactly 32
            // bytes.
            int start = 0;
            if (33 == privKeyExtData.Length)
            {
                start = 1;
            }
            // Like the public key copy, this writes into an existing buffer, which must hold at
            // least 32 bytes.
            Array.Copy(privKeyExtData, start, _i2CA71Data.ObsariaA71ChDevicePrivateKey[keyIndex], 0, privKeyExtData.Length - start);
            return ret;
        }

        /// <summary>
        /// Creates a new ECC key pair in the HSM and returns only the private key handle, which
        /// GenKeyPairCertificate uses as the certificate signing key; the public half's handle is
        /// not kept. On either error path signKeyHandle is null.
        /// </summary>
        A71ApduErrorCodeSyrera GenSigningKeyInHsm(out string signKeyHandle)
        {
            A71ApduErrorCodeSyrera ret = A71ApduErrorCodeSyrera.ERROR_OK;

            string pubTemplateStr = "ECDSA_PUBLIC_KEY_256_TEMPLATE";
            string privTemplateStr = "ECDSA_PRIVATE_KEY_256_TEMPLATE";
            signKeyHandle = null;

            string[] genKeyPairRet = null;
            try
            {
                genKeyPairRet = _i2CA71Data.PtrSyrera.HsmCall.GenerateKeyPair("CKM_ECDSA_KEY_PAIR_GEN", pubTemplateStr, privTemplateStr);
            }
            catch (Exception ex)
            {
                Logger.Error($" DUT{_parms.DutId}: Generating ECC Signing Key in HSM failed with exception message {ex}.");
                return A71ApduErrorCodeSyrera.ERROR_SIGN_KEY_GENERATION;
            }

            // Index 1 is the private key handle, which is the one Sign needs.
            signKeyHandle = genKeyPairRet[1];

            if (null == signKeyHandle)
            {
                Logger.Error($" DUT{_parms.DutId}: ECC Signing Key handle is NULL.");
                return A71ApduErrorCodeSyrera.ERROR_SIGN_KEY_HANDLE_NULL;
            }

            WriteDebugLine($" DUT{_parms.DutId}: Generate ECC Signing Key in HSM - Private Key {signKeyHandle}.");
            
            return ret;
        }

        /// <summary>
        /// Builds the 20-byte serial number written into a certificate. certificateNo must be 1 to
        /// 4 (the key pair number), and initSerialNo must be 18 or 20 bytes; otherwise serialNo
        /// stays null and an error code is returned. A 20-byte input is copied unchanged, and an
        /// 18-byte input gets two extra bytes as chosen by posCertSerNo.
        /// </summary>
        A71ApduErrorCodeSyrera GetPositiveSerialNo(byte certificateNo, A71CertSerNoOptions posCertSerNo, byte[] initSerialNo, out byte[] serialNo)
        {
            serialNo = null;

            // Verify input parameters
            if ((0 == certificateNo) || (4 < certificateNo))
            {
                return A71ApduErrorCodeSyrera.ERROR_INVALID_PARAMETER;
            }

            // Verify serial number length.
            if ((0 == initSerialNo.Length) ||
                ((20 != initSerialNo.Length) && (18 != initSerialNo.Length)))
            {
                return A71ApduErrorCodeSyrera.ERROR_INVALID_INIT_SERIAL_NO;
            }

            // Offset at which the input lands in the 20-byte result; only the prepend option moves
            // it, to 2.
            int index = 0;
            // A new array is zero-filled, so any byte not written afterwards stays 0.
            serialNo = new byte[20];
            if ((18 == initSerialNo.Length))
            {
                switch (posCertSerNo)
                {
                    case A71CertSerNoOptions.AppendZerosToRight:
                        // The two trailing bytes are already 0 from the allocation, and the input
                        // goes at offset 0, so the result is s0..s17 00 00.
                        serialNo[19] = 0x0;
                        serialNo[18] = 0x0;
                        break;
                    case A71CertSerNoOptions.Prepend2BToLef:
                        // Result for key pair #2: 02 01 s0..s17. The leading byte is 1 to 4, below
                        // 0x80, which keeps the value positive when encoded as a DER INTEGER. The
                        // second byte is the constant 0x01.
                        index = 2;
                        serialNo[0] = certificateNo;
                        serialNo[1] = 0x01; 
                        break;
                    default:
                        break;
                }
            }
            // For a 20-byte input, index is 0 and the whole array is overwritten. For an 18-byte
            // input with an option outside the two handled cases, the input also lands at 0 and
            // two trailing zeros remain.
            Buffer.BlockCopy(initSerialNo, 0, serialNo, index, initSerialNo.Length);
            return A71ApduErrorCodeSyrera.ERROR_OK;
        }
        
        /// <summary>
        /// Builds one signed certificate for key pair certIdx + 1, with certIdx from 0 to 3. It
        /// reads the template and options by property name, obtains a serial number, and has the
        /// HSM insert the serial and the stored public key into the template. It then signs the
        /// result, merges in the signature and returns the certificate. The public key buffer for
        /// certIdx must already be filled, so Run calls this only after the key pair step.
        /// generatedCertificate stays null on any error.
        /// </summary>
        A71ApduErrorCodeSyrera GenKeyPairCertificate(int certIdx, out byte[] generatedCertificate)
        {
            A71ApduErrorCodeSyrera ret = A71ApduErrorCodeSyrera.ERROR_OK;
            generatedCertificate = null;

            /**************************************************
             *  Read certificate template
             **************************************************/
            WriteDebugLine($" DUT{_parms.DutId}: Start generating Certificate.");

            // Verify input parameters
            if ((0 > certIdx) ||
                (3 < certIdx))
            {
                Logger.Error($" DUT{_parms.DutId}: Invalid index (#{certIdx}) for Key Pair Certificate.");
                return A71ApduErrorCodeSyrera.ERROR_INVALID_CERT_INDEX;
            }

            // Properties are numbered from 1, while buffers and device slots count from 0: certIdx
            // 0 reads KeyPair1CertTemplate and certIdx 3 reads KeyPair4CertTemplate. If a property
            // name is missing, GetProperty returns null and the GetValue call throws.
            int keyPairIndex = certIdx + 1;
            CertificateTemplateSpecialFeature certTemplate =
                (CertificateTemplateSpecialFeature)(GetType().GetProperty($"KeyPair{keyPairIndex}CertTemplate").GetValue(this));
            // The template is checked before a serial record is requested.
            if (null == certTemplate.Value || 0 == ((byte[])certTemplate.Value).Length)
            {
                Logger.Error($" DUT{_parms.DutId}: Template Certificate (#{keyPairIndex}) is NULL.");
                return A71ApduErrorCodeSyrera.ERROR_CERT_TEMPLATE_NULL;
            }
            WriteDebugLine($" DUT{_parms.DutId}: Template Certificate read.");

            /**************************************************
            *  Get certificate serial number only for Key Pair Certificates
            **************************************************/
            byte[] serialNo = null;
            // The serial option read next, PositiveCertSerNo, is a single setting shared by every
            // key pair's certificate.
            bool certUniqueDevId = (bool)(GetType().GetProperty($"KeyPair{keyPairIndex}CertUniqueDevId").GetValue(this));
            WriteDebugLine($" DUT{_parms.DutId}: Positive Serial No. option {(byte)PositiveCertSerNo}.");

            if (certUniqueDevId)
            {
                // Generate unique serial number from Unique Device ID
                ret = GetPositiveSerialNo((byte)keyPairIndex, PositiveCertSerNo, _i2CA71Data.ObsariaA71ChUniqueId, out serialNo);
                if (A71ApduErrorCodeSyrera.ERROR_OK != ret)
                {
                    Logger.Error($" DUT{_parms.DutId}: Generation of Positive Serial No. for certificate failed.");
                    return ret;
                }


            }
            else
            {
                // Get device serial number from file
                byte[] serialNumberData = null;
                // Requested once for each certificate built from the serial number file.
                serialNumberData = _i2CA71Data.PtrSyrera.InvokeProvideChipData(_parms.DutId, "CryptokiCall", "GetNextSerialRecord", null);
                if (null == serialNumberData)
                {
                    Logger.Error($"DUT{_parms.DutId}: Null SerialNumber for certificate #{keyPairIndex} ");
                    return A71ApduErrorCodeSyrera.ERROR_CERT_SN_NULL;
                }
                // Only 18 or 20 bytes pass, which matches what GetPositiveSerialNo accepts. Any
                // other length, shorter ones included, is reported with the too-large code.
                if ((20 < serialNumberData.Length) || (18 > serialNumberData.Length) || (19 == serialNumberData.Length))
                {
                    Logger.Error($"DUT{_parms.DutId}: Invalid Serial Number ({serialNumberData.Length} bytes) for certificate #{keyPairIndex}.");
                    return A71ApduErrorCodeSyrera.ERROR_CERT_SN_TOO_LARGE;
                }

                // Check and generate positive serial number
                ret = GetPositiveSerialNo((byte)keyPairIndex, PositiveCertSerNo, serialNumberData, out serialNo);
                if (A71ApduErrorCodeSyrera.ERROR_OK != ret)
                {
                    Logger.Error($" DUT{_parms.DutId}: Generation of Positive Serial No. for certificate failed.");
                    return ret;
                }

            }

            /**************************************************
            *  Get public key
            **************************************************/
            byte[] expandedPubKey = new byte[65];
            // The stored public key has no header byte, so it is restored here and the HSM
            // receives the 65-byte form. Example: a 64-byte X||Y buffer becomes 04 X Y.
            expandedPubKey[0] = 0x04;
            // The copy length is the buffer's own length, so the result only fits when the buffer
            // holds exactly 64 bytes.
            Buffer.BlockCopy(_i2CA71Data.ObsariaA71ChDevicePublicKey[certIdx], 0, expandedPubKey, 1, _i2CA71Data.ObsariaA71ChDevicePublicKey[certIdx].Length);
            WriteDebugLine($" DUT{_parms.DutId}: Length of Public Key - {expandedPubKey.Length}.");

            /**************************************************
            *  Update certificate for signing purpose
            **************************************************/
            byte[] updatedCert = null;
            try
            {
                // Fills the template with the public key and the 20-byte serial number, passing
                // nulls and empty strings for the fields this method does not set. The returned
                // data is what Sign signs and MergeCertificateSignature completes.
                updatedCert =
                    _i2CA71Data.PtrSyrera.HsmCall.UpdateCertificate((byte[])certTemplate.Value, null, null,
                                                                      expandedPubKey, "", serialNo, "", "", "", "SHA256ECDSA");
            }
            catch (Exception ex)
            {
                Logger.Error($"DUT{_parms.DutId}: Updating certificate in HSM failed with exception message {ex}.");
                return A71ApduErrorCodeSyrera.ERROR_CERT_UPDATE_NULL;
            }
            if ((null == updatedCert) || (0 == updatedCert.Length))
            {
                Logger.Error($"DUT{_parms.DutId}: Updated certificat is NULL.");
                return A71ApduErrorCodeSyrera.ERROR_CERT_UPDATE_NULL;
            }
            WriteDebugLine($" DUT{_parms.DutId}: Certificate updated successfully.");

            /**************************************************
            *  Get Signing key
            **************************************************/
            A71EccSigningKey sigKeyPairSource = (A71EccSigningKey)(GetType().GetProperty($"SigningKey{keyPairIndex}Source").GetValue(this));
            string signKeyHandle = null;
            // An injected key is used through its existing HSM handle, and a null feature gives a
            // null handle through the null-conditional operator. For any other source value the
            // handle stays null and is passed to Sign as null.
            if (A71EccSigningKey.KeyInjected == sigKeyPairSource)
            {
                // Get signing key from file
                signKeyHandle = ((KeySpecialFeature)(GetType().GetProperty($"KeyPair{keyPairIndex}SigningKey").GetValue(this)))?.Handle;
            }
            else if (A71EccSigningKey.KeyGeneratedInHsm == sigKeyPairSource)
            {
                // Generate signing key into HSM
                A71ApduErrorCodeSyrera ecc256SignKeyGen = GenSigningKeyInHsm(out signKeyHandle);
                if (A71ApduErrorCodeSyrera.ERROR_OK != ecc256SignKeyGen)
                {
                    return ecc256SignKeyGen;
                }
            }
            WriteDebugLine($" DUT{_parms.DutId}: Signing Key handle - {signKeyHandle}.");

            /**************************************************
            *  Sign the certificate
            **************************************************/
            byte[] sign = null;
            try
            {
                // Signs the updated certificate with ECDSA over SHA-256, using the chosen private
                // key handle. A thrown exception and an empty result both map to the same error
                // code.
                sign = _i2CA71Data.PtrSyrera.HsmCall.Sign("CKM_ECDSA_SHA256", signKeyHandle, updatedCert);
            }
            catch (Exception ex)
            {
                Logger.Error($"DUT{_parms.DutId}: Signing certificate in HSM failed with exception message {ex}.");
                return A71ApduErrorCodeSyrera.ERROR_SIGN_SIGNATURE_NULL;
            }

            if ((null == sign) || (0 == sign.Length))
            {
                Logger.Error($"DUT{_parms.DutId}: Generated Certificate Signature is NULL.");
                return A71ApduErrorCodeSyrera.ERROR_SIGN_SIGNATURE_NULL;
            }

            /**************************************************
            *  Merge Certificate Signature
            **************************************************/
            byte[] mergedCert = null;
            try
            {
                // Combines the to-be-signed data, the signature and the algorithm identifier
                // string into the final certificate.
                mergedCert = _i2CA71Data.PtrSyrera.HsmCall.MergeCertificateSignature(updatedCert, sign, "1.2.840.10045.4.3.2");
            }
            catch (Exception ex)
            {
                Logger.Error($"DUT{_parms.DutId}: Merging certificate signature in HSM failed with exception message {ex}.");
                return A71ApduErrorCodeSyrera.ERROR_SIGN_MERGESIGN_NULL;
            }

            if ((null == mergedCert) || (0 == mergedCert.Length))
            {
                Logger.Error($"DUT{_parms.DutId}: Merged Certificate is NULL.");
                return A71ApduErrorCodeSyrera.ERROR_SIGN_MERGESIGN_NULL;
            }
            WriteDebugLine($" DUT{_parms.DutId}: Signed certificate length {mergedCert.Length}.");

            // 4096 is also the GP memory bound checked in HandleKeyPairCertificate; Run applies
            // the tighter DevCertMaxSize limit to certificate #1.
            if (4096 < mergedCert.Length)
            {
                Logger.Error($"DUT{_parms.DutId}: Merged Certificate is too big ({mergedCert.Length} bytes).");
                return A71ApduErrorCodeSyrera.ERROR_CERT_LENGTH_TOO_BIG;
            }

            // Copy the generated certificate to output buffer
            generatedCertificate = new byte[mergedCert.Length];
            // The caller receives its own array, separate from the one the HSM call returned.
            Buffer.BlockCopy(mergedCert, 0, generatedCertificate, 0, mergedCert.Length);

            return ret;
        }

        /// <summary>
        /// Stores the certificate of key pair certIdx + 1 in device GP memory after the
        /// certificates already listed, then appends a matching entry to CertificatesEntries. The
        /// offset comes from the helper, which uses the memory ranges, DevCertMaxSize and the
        /// current list. Each call therefore moves where the next certificate goes, and calls must
        /// follow the order in which entries are recorded.
        /// </summary>
        A71ApduErrorCodeSyrera HandleKeyPairCertificate(int certIdx, byte[] certData, int indexLkpTblLen, string certName)
        {
            A71ApduErrorCodeSyrera ret = A71ApduErrorCodeSyrera.ERROR_OK;

            // Verify input parameters
            if ((0 > certIdx) ||
                (3 < certIdx))
            {
                Logger.Error($" DUT{_parms.DutId}: Invalid index (#{certIdx}) for Certificate.");
                return A71ApduErrorCodeSyrera.ERROR_INVALID_CERT_INDEX;
            }

            if ((null == certData) || (0 == certData.Length))
            {
                Logger.Error($" DUT{_parms.DutId}: Certificate (#{certIdx}) is NULL.");
                return A71ApduErrorCodeSyrera.ERROR_INVALID_PARAMETER;
            }

            if (string.IsNullOrEmpty(certName))
            {
                Logger.Error($" DUT{_parms.DutId}: Certificate (#{certIdx}) Name is NULL or empty.");
                return A71ApduErrorCodeSyrera.ERROR_INVALID_PARAMETER;
            }

            // verify boundaries
            int keypairCertStartAddr = _obsariaA71chHelper.GetKeypairCertRegionStartAddr(_i2CA71Data.MemoryRangeEntries, _i2CA71Data.DevCertMaxSize);
            // Computed from CertificatesEntries before this call adds to it, so the size reflects
            // only certificates stored earlier.
            int keypairCertSzKeypair = _obsariaA71chHelper.GetKeypairCertRegionSize(_i2CA71Data.CertificatesEntries);
                
            // new cert offset
            ushort certOffset = (ushort)(keypairCertStartAddr + keypairCertSzKeypair);

            // Example: a start address of 2048 and a region size of 1000 give a certOffset of
            // 3048, so at most 1048 bytes fit below 4096. The bound is checked before anything is
            // written.
            if ((certOffset + certData.Length) > 4096)
            {
                Logger.Error($" DUT{_parms.DutId}: Certificate #{certIdx} size is out of GP memory boundary");
                return A71ApduErrorCodeSyrera.ERROR_INVALID_PARAMETER;
            }

            // Write certificate in device GP area
            A71chApduErrorCodeP2 obsariaRet = A71chApduErrorCodeP2.ERROR_OK;
            // Writes the whole certificate at certOffset in one command; when this fails, no entry
            // is added to the list.
            obsariaRet = _obsariaA71chCommands.SetGpDataCommand(_parms.DutId, certData, certOffset, (ushort)(certData.Length));
            if (A71chApduErrorCodeP2.ERROR_OK != obsariaRet)
            {
                Logger.Error($" DUT{_parms.DutId}: Writing certificate {certIdx} into GP data failed");
                return A71ApduErrorCodeSyrera.ERROR_UNKNOWN;
            }

            // certIdx 0 reaches the default case and returns ERROR_UNKNOWN, so only indices 1 to 3
            // complete; Run writes certificate #1 itself.
            int certLkpTblOpt = 0;
            switch (certIdx)
            {
                case 1:
                    certLkpTblOpt = (byte)LkpTblLenK2C1;
                    break;
                case 2:
                    certLkpTblOpt = (byte)LkpTblLenK3C1;
                    break;
                case 3:
                    certLkpTblOpt = (byte)LkpTblLenK4C1;
                    break;
                default:
                    Logger.Error($" DUT{_parms.DutId}: Invalid Key Pair Certificate index ({certIdx}).");
                    return A71ApduErrorCodeSyrera.ERROR_UNKNOWN;
            }

            //set cert lookuplen
            ushort certLkpTblLen = (ushort)certData.Length;
            // With the reserved option the lookup length comes from the helper's
            // GetReservedCertLen; otherwise it is the exact certificate length.
            if ((byte)A71CertLenOptions.LkpTblReservedLen == certLkpTblOpt)
            {
                certLkpTblLen = (ushort)_obsariaA71chHelper.GetReservedCertLen(certData.Length);
            }

            // Length holds the real size and LookupTblLen the value chosen above. Adding the entry
            // changes where the helper places the next certificate.
            _i2CA71Data.CertificatesEntries.Add(new ObsariaA71DataP2.ObsariaA71ChCertificateEntry()
            {
                Offset = certOffset,
                Length = (ushort)certData.Length,
                LookupTblLen = certLkpTblLen,
                Name = certName,
                Data = certData
            });
            WriteDebugLine($" DUT{_parms.DutId}: Added new entry '{certName}' in certificate list.");

            return ret;
        }

        /// <summary>
        /// Provision the device with certificate and key pairs
        /// </summary>
        /// <exception cref="ViperException">Operation failed on A71CH device</exception>
        public void Run()
        {
            // Only job process 4 provisions anything; for any other value Run returns without
            // touching the device or the shared data.
            if (_parms.JobProcess == 4)
            {
                WriteDebugLine($" DUT{_parms.DutId} - Entering {MethodBase.GetCurrentMethod().DeclaringType.Name} ");
                A71chApduErrorCodeP2 ret = A71chApduErrorCodeP2.ERROR_OK;

                // This lock flag is recorded first, before the intermediate CA check can end the
                // run.
                _i2CA71Data.LockKeyPair1Cert1 = LockDevIdentCert;

                // Without key pair #1 provisioning, a non-empty intermediate CA certificate is
                // required. A failure here goes to clean_and_ret, which makes the module unusable
                // and throws before any key pair work.
                if (!ProvisionKeypair1AndDevCert)
                {
                    /**************************************************
                    *  Verify Intermediate CA certificate
                    **************************************************/
                    byte[] caCertData = (byte[])(IntermediateCaCert).Value;
                    if ((null == caCertData) || (0 == caCertData.Length))
                    {
                        Logger.Error($" DUT{_parms.DutId}: Reading Intermediate CA Certificate failed.");
                        ret = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                        goto clean_and_ret;
                    }
                    // A separate copy is stored, so the shared data does not share the feature's
                    // Value array.
                    _i2CA71Data.IntermediateCaCert = new byte[caCertData.Length];
                    Buffer.BlockCopy(caCertData, 0, _i2CA71Data.IntermediateCaCert, 0, caCertData.Length);
                }

                // Key Pair #2
                _i2CA71Data.ProvisionKeyPair2 = KeyPair2;
                // True when the operator chose key pair #2 with a certificate. The certificate is
                // generated only if KeyPair2 is also true, as the product property below encodes.
                _i2CA71Data.KeyPair2Cert1Status = A71KeyPairStatus.KeyProvisionedWith1Cert == KeyPair2Status ? true : false;
                _i2CA71Data.KeyPair2Cert1UniqueId = KeyPair2CertUniqueDevId;
                _i2CA71Data.LockKeyPair2Cert1 = LockK2C1;

                // Key Pair #3
                _i2CA71Data.ProvisionKeyPair3 = KeyPair3;
                _i2CA71Data.KeyPair3Cert1Status = A71KeyPairStatus.KeyProvisionedWith1Cert == KeyPair3Status ? true : false;
                _i2CA71Data.KeyPair3Cert1UniqueId = KeyPair3CertUniqueDevId;
                _i2CA71Data.LockKeyPair3Cert1 = LockK3C1;

                // Key Pair #4
                _i2CA71Data.ProvisionKeyPair4 = KeyPair4;
                _i2CA71Data.KeyPair4Cert1Status = A71KeyPairStatus.KeyProvisionedWith1Cert == KeyPair4Status ? true : false;
                _i2CA71Data.KeyPair4Cert1UniqueId = KeyPair4CertUniqueDevId;
                _i2CA71Data.LockKeyPair4Cert1 = LockK4C1;

                // Lock key pair 2, 3 and 4 
                _i2CA71Data.LockKeyPair2 = LockK2;
                _i2CA71Data.LockKeyPair3 = LockK3;
                _i2CA71Data.LockKeyPair4 = LockK4;

                // The verify and lookup-table steps read which certificates are made and locked, and the
                // device certificate's lookup-table length, from the product properties.
                byte[] certChoices = _i2CA71Data.ObsariaA71ChProductProperties;
                certChoices[(int)ObsariaA71ChProductPropertiesIndexP2.LOCK_CERTIFICATE] = Convert.ToByte(LockDevIdentCert);
                certChoices[(int)ObsariaA71ChProductPropertiesIndexP2.RESERVED_DEV_CERT_MEM_LENGTH] = (byte)LkpTblLenK1C1;
                // Set to 1 only when the key pair is provisioned and a certificate is wanted;
                // Convert.ToByte maps true to 1 and false to 0.
                certChoices[(int)ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR2_CERT_1] = Convert.ToByte(KeyPair2 && _i2CA71Data.KeyPair2Cert1Status);
                certChoices[(int)ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR3_CERT_1] = Convert.ToByte(KeyPair3 && _i2CA71Data.KeyPair3Cert1Status);
                certChoices[(int)ObsariaA71ChProductPropertiesIndexP2.GEN_KEYPAIR4_CERT_1] = Convert.ToByte(KeyPair4 && _i2CA71Data.KeyPair4Cert1Status);
                certChoices[(int)ObsariaA71ChProductPropertiesIndexP2.LOCK_K2_C1] = Convert.ToByte(LockK2C1);
                certChoices[(int)ObsariaA71ChProductPropertiesIndexP2.LOCK_K3_C1] = Convert.ToByte(LockK3C1);
                certChoices[(int)ObsariaA71ChProductPropertiesIndexP2.LOCK_K4_C1] = Convert.ToByte(LockK4C1);

                // 0 when the pair is not provisioned; otherwise the 1 or 2 of A71EccKeyPairSource,
                // carried into the device-side enum through a byte cast.
                _i2CA71Data.Features.EccKeyPair2Source = (A71chEccKeyPairSource)(byte)(KeyPair2 ? KeyPair2Source : 0);
                _i2CA71Data.Features.EccKeyPair3Source = (A71chEccKeyPairSource)(byte)(KeyPair3 ? KeyPair3Source : 0);
                _i2CA71Data.Features.EccKeyPair4Source = (A71chEccKeyPairSource)(byte)(KeyPair4 ? KeyPair4Source : 0);

                // generate keypairs and certificates
                if (ProvisionKeypair1AndDevCert)
                {
                    A71ApduErrorCodeSyrera keyRetCode;
                    byte[] genCert;
                    int genCertLen;
                    A71ApduErrorCodeSyrera certRetCode;

                    // A source outside the two defined values skips key creation but still goes on
                    // to build certificate #1 from whatever the public key buffer at index 0
                    // holds.
                    switch (DevIdentKeySource)
                    {
                        case A71EccKeyPairSource.KeyPairGenerateInHsmPerDevice:
                            WriteDebugLine($" DUT{_parms.DutId}: Generate Key Pair #1 in HSM.");
                            keyRetCode = GenEccKeyPairInHsm(0);
                            if (A71ApduErrorCodeSyrera.ERROR_OK != keyRetCode)
                            {
                                ret = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                goto clean_and_ret;
                            }
                            // prepare ECC key pair for injection
                            byte[] dataBlob = new byte[32 + 64];
                            // The injection blob is 96 bytes: the private key at 0..31 and the
                            // public key, without its header byte, at 32..95.
                            Buffer.BlockCopy(_i2CA71Data.ObsariaA71ChDevicePrivateKey[0], 0, dataBlob, 0, 32);
                            Buffer.BlockCopy(_i2CA71Data.ObsariaA71ChDevicePublicKey[0], 0, dataBlob, 32, 64);
                            // set keypair #1
                            ret = _obsariaA71chCommands.SetKeyPairCommand(_parms.DutId, 0x00, A71chSetKeyPairMode.INJECT_PLAIN_KEYPAIR, dataBlob);
                            // Slot 0x00 is key pair #1, and a device error is kept in ret as it
                            // is.
                            if (A71chApduErrorCodeP2.ERROR_OK != ret)
                            {
                                Logger.Error($" DUT{_parms.DutId}: SetKeyPairCommand #{0} failed with error code {ret}");
                                goto clean_and_ret;
                            }
                            // Descriptive text stored in the shared data, set only after the
                            // injection succeeded.
                            _i2CA71Data.ObsariaA71ChSourceOfDeviceIdentity = "Generated by Sentrix HSM and then Injected into Module";
                            break;
                        case A71EccKeyPairSource.KeyPairGenerateInDevice:
                            // set keypair 1
                            WriteDebugLine($" DUT{_parms.DutId}: Generate Key Pair 1 in Device.");
                            // The device creates the key pair without any data from here; only the
                            // public key is read back below.
                            ret = _obsariaA71chCommands.SetKeyPairCommand(_parms.DutId, 0x00, A71chSetKeyPairMode.GENERATE_KEYPAIR, null);
                            if (A71chApduErrorCodeP2.ERROR_OK != ret)
                            {
                                Logger.Error($" DUT{_parms.DutId}: SetKeyPairCommand #{0} failed with error code {ret}");
                                goto clean_and_ret;
                            }
                            // read generated pub key
                            byte[] pubKey = null;
                            ret = _obsariaA71chCommands.GetKeyPairCommand(out pubKey, _parms.DutId, 0x00);
                            if (A71chApduErrorCodeP2.ERROR_OK != ret)
                            {
                                Logger.Error($" DUT{_parms.DutId}: Reading public key portion of keypair failed.");
                                goto clean_and_ret;
                            }

                            // Anything other than 65 bytes is an error, because the shared buffer
                            // and the certificate step work with the 64 bytes that follow the
                            // header.
                            if ((null == pubKey) || (65 != pubKey.Length))
                            {
                                Logger.Error($" DUT{_parms.DutId}: Invalid length for Public Key read from device.");
                                ret = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                goto clean_and_ret;
                            }

                            // Get only the public key, i.e. exclude the header byte (0x04)
                            Buffer.BlockCopy(pubKey, 1, _i2CA71Data.ObsariaA71ChDevicePublicKey[0], 0, (pubKey.Length - 1));
                            _i2CA71Data.ObsariaA71ChSourceOfDeviceIdentity = "Generated by Device";
                            break;
                        default:
                            break;
                    }

                    // set certificate 1
                    WriteDebugLine($" DUT{_parms.DutId}: Generate Key Pair #1 Certificate.");
                    // Needs ObsariaA71ChDevicePublicKey[0] from the step above. Any failure inside
                    // becomes ERROR_UNKNOWN here, with the details only in the log.
                    certRetCode = GenKeyPairCertificate(0, out genCert);
                    if (A71ApduErrorCodeSyrera.ERROR_OK != certRetCode)
                    {
                        ret = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                        goto clean_and_ret;
                    }
                    // Check certificate length (raise an error if the length is greater that the Maximum Device Certificate length)
                    genCertLen = genCert.Length;
                    // Recorded before the size check, so it is set even when the certificate is
                    // then rejected.
                    _i2CA71Data.LkpTblLenK1C1 = (byte)LkpTblLenK1C1;
                    // Example: with DevCertMaxSize 640, a 700-byte certificate gives
                    // ERROR_CREATE_CERT_FAILED, although GenKeyPairCertificate alone would have
                    // allowed up to 4096 bytes.
                    if (genCertLen > _i2CA71Data.DevCertMaxSize)
                    {
                        ret = A71chApduErrorCodeP2.ERROR_CREATE_CERT_FAILED;
                        Logger.Error($" DUT{_parms.DutId}: Device identity certificate size is bigger than the maximum size defined at Product Definition ({_i2CA71Data.DevCertMaxSize} bytes).");
                        goto clean_and_ret;
                    }

                    // Resize buffer if not enough
                    if (_i2CA71Data.DeviceCertData.Length < genCertLen)
                    {
                        // The buffer only grows. When it is already larger, bytes past genCertLen
                        // keep their earlier content, and CertSize records the real length.
                        _i2CA71Data.DeviceCertData = new byte[genCertLen];
                    }
                    Buffer.BlockCopy(genCert, 0, _i2CA71Data.DeviceCertData, 0, genCertLen); 

                    // set cert size to actual size
                    _i2CA71Data.CertSize = genCertLen; 

                    // Set the certificate 1 into device GP area
                    ret = _obsariaA71chCommands.SetGpDataCommand(_parms.DutId, _i2CA71Data.DeviceCertData, 0, (ushort)genCertLen);
                    // Certificate #1 always starts at GP offset 0 and is written with its actual
                    // length; HandleKeyPairCertificate places later certificates from the helper's
                    // region start.
                    if (A71chApduErrorCodeP2.ERROR_OK != ret)
                    {
                        Logger.Error($" DUT{_parms.DutId}: Writing certificate #1 into GP data failed");
                        goto clean_and_ret;
                    }
                    WriteDebugLine($" DUT{_parms.DutId}: Device Identity Certificate successfully written in GP area.");

                    // Records which serial number source was used for certificate #1.
                    _i2CA71Data.ObsariaA71ChSourceOfDeviceCertificateId = KeyPair1CertUniqueDevId ? "Device ID" : "Serial Number File";
                }
                else
                {
                    // On this path nothing is generated or written for key pair #1.
                    _i2CA71Data.ObsariaA71ChSourceOfDeviceCertificateId = "Unused";
                    WriteDebugLine($" DUT{_parms.DutId}: Device Identity Certificate MUST be verified!");
                }

                /**************************************************
                 *  Generate keypairs and certificates
                 **************************************************/
                int nEccKeyPairs = Enum.GetNames(typeof(A71chKeyPairIndexP2)).Length;

                // Key pair numbers run from 2 up to the number of names in A71chKeyPairIndexP2.
                // Properties exist for KeyPair2 to KeyPair4, so with four names the loop covers
                // pairs #2, #3 and #4 in device slots 1 to 3.
                for (int i = 2; i < (nEccKeyPairs + 1); i++)
                {
                    // A disabled pair is skipped entirely: no key and no certificate.
                    if ((bool)(GetType().GetProperty($"KeyPair{i}").GetValue(this)))
                    {
                        WriteDebugLine($" DUT{_parms.DutId}: Key Pair #{i} is enabled and must be provisioned.");
                        A71EccKeyPairSource keyPairSrc = (A71EccKeyPairSource)(GetType().GetProperty($"KeyPair{i}Source").GetValue(this));
                        switch (keyPairSrc)
                        {
                            case A71EccKeyPairSource.KeyPairGenerateInHsmPerDevice:
                                WriteDebugLine($" DUT{_parms.DutId}: Generate Key Pair #{i} in HSM.");
                                // Buffers and device slot use the zero-based index i - 1, so key
                                // pair #3 uses slot 2.
                                A71ApduErrorCodeSyrera keyRetCode = GenEccKeyPairInHsm(i - 1);
                                if (A71ApduErrorCodeSyrera.ERROR_OK != keyRetCode)
                                {
                                    ret = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                    goto clean_and_ret;
                                }
                                // Same 96-byte layout as for key pair #1.
                                byte[] dataBlob = new byte[32 + 64];
                                Buffer.BlockCopy(_i2CA71Data.ObsariaA71ChDevicePrivateKey[i - 1], 0, dataBlob, 0, 32);
                                Buffer.BlockCopy(_i2CA71Data.ObsariaA71ChDevicePublicKey[i - 1], 0, dataBlob, 32, 64);
                                ret = _obsariaA71chCommands.SetKeyPairCommand(_parms.DutId, (byte)(i - 1), A71chSetKeyPairMode.INJECT_PLAIN_KEYPAIR, dataBlob);
                                if (A71chApduErrorCodeP2.ERROR_OK != ret)
                                {
                                    Logger.Error($" DUT{_parms.DutId}: SetKeyPairCommand #{i} failed with error code {ret}");
                                    goto clean_and_ret;
                                }
                                break;

                            case A71EccKeyPairSource.KeyPairGenerateInDevice:
                                WriteDebugLine($" DUT{_parms.DutId}: Generate Key Pair #{i} in Device.");
                                // Device-generated keys follow the same steps as key pair #1:
                                // generate, read the public key, check for 65 bytes, store 64.
                                ret = _obsariaA71chCommands.SetKeyPairCommand(_parms.DutId, (byte)(i - 1), A71chSetKeyPairMode.GENERATE_KEYPAIR, null);
                                if (A71chApduErrorCodeP2.ERROR_OK != ret)
                                {
                                    Logger.Error($" DUT{_parms.DutId}: SetKeyPairCommand #{i} failed with error code {ret}");
                                    goto clean_and_ret;
                                }
                                byte[] pubKey = null;
                                ret = _obsariaA71chCommands.GetKeyPairCommand(out pubKey, _parms.DutId, (byte)(i - 1));
                                if (A71chApduErrorCodeP2.ERROR_OK != ret)
                                {
                                    Logger.Error($" DUT{_parms.DutId}: Reading public key portion of KeyPair failed.");
                                    goto clean_and_ret;
                                }
                                if ((null == pubKey) || (65 != pubKey.Length))
                                {
                                    Logger.Error($" DUT{_parms.DutId}: Invalid length for Public Key read from device.");
                                    ret = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                    goto clean_and_ret;
                                }
                                // Get only the public key, i.e. exclude the header byte (0x04)
                                Buffer.BlockCopy(pubKey, 1, _i2CA71Data.ObsariaA71ChDevicePublicKey[(byte)(i - 1)], 0, (pubKey.Length - 1));
                                break;
                            default:
                                break;
                        }

                        // A certificate is made only for KeyProvisionedWith1Cert; by this point
                        // the key pair itself has been provisioned either way.
                        A71KeyPairStatus keypairOpt = (A71KeyPairStatus)( GetType().GetProperty($"KeyPair{i}Status").GetValue(this) );
                        if (A71KeyPairStatus.KeyProvisionedWith1Cert == keypairOpt)
                        {
                            WriteDebugLine($" DUT{_parms.DutId}: Generate Key Pair #{i} Certificate.");

                            A71ApduErrorCodeSyrera certRetCode;
                            byte[] genCert;
                            //generate keyPair certificate
                            certRetCode = GenKeyPairCertificate(i - 1, out genCert);
                            if (A71ApduErrorCodeSyrera.ERROR_OK != certRetCode)
                            {
                                ret = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                // This break leaves the for loop, and the next statement reached
                                // is clean_and_ret, so the remaining key pairs are not processed
                                // and the error path runs.
                                break;
                            }

                            string certName = "";

                            // Chooses the entry name and copies the lookup-length option into the
                            // shared data for key pairs #2 to #4.
                            switch (i)
                            {
                                case 2:
                                    certName = "Keypair2Cert1";
                                    _i2CA71Data.LkpTblLenK2C1 = (byte)LkpTblLenK2C1;
                                    break;
                                case 3:
                                    certName = "Keypair3Cert1";
                                    _i2CA71Data.LkpTblLenK3C1 = (byte)LkpTblLenK3C1;
                                    break;
                                case 4:
                                    certName = "Keypair4Cert1";
                                    _i2CA71Data.LkpTblLenK4C1 = (byte)LkpTblLenK4C1;
                                    break;
                                default:
                                    certName = "";
                                    Logger.Error($" DUT{_parms.DutId}: Invalid option for Certificate #{i} length.");
                                    ret = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                    break;
                            }

                            //Handle keypair certificate
                            certRetCode = HandleKeyPairCertificate(i - 1, genCert, genCert.Length, certName);
                            // Writes the certificate to GP memory and appends its entry; a failure
                            // here also leaves the loop through break.
                            if (A71ApduErrorCodeSyrera.ERROR_OK != certRetCode)
                            {
                                ret = A71chApduErrorCodeP2.ERROR_UNKNOWN;
                                break;
                            }
                        }
                        else
                        {
                            WriteDebugLine ($" DUT{_parms.DutId}: Do NOT Generate Key Pair #{i} Certificate.");
                        }
                    }
                }
 
                 // Reached by every goto and after the loop ends; ret decides whether the run
                 // finishes normally or makes the module unusable and throws.
                 clean_and_ret:
                if (A71chApduErrorCodeP2.ERROR_OK != ret)
                {
                    WriteDebugLine($" DUT{_parms.DutId}: Put Device in unusable state!!!"); 
                    // A failure to disable the module is only logged; the exception below is
                    // thrown either way.
                    if (A71chApduErrorCodeP2.ERROR_OK != _obsariaA71chCommands.PutModuleInUnsableState(_parms.DutId))
                    {
                        Logger.Error($" DUT{_parms.DutId}: Error! Failed to put module in unsuable state after an error has been detected during ObsariaA71chReadGPMemoryRegionP2.");
                    }

                    // The exception carries the algorithm-specific error base, with the last
                    // device error code in its message.
                    throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.nALGO_SPECIFIC_ERROR_BASE, $" DUT{_parms.DutId}: Generating keypair and writing certificate failed with error {ret} ");  
                }
                // Reached only on success, since every failure throws above.
                WriteDebugLine($" DUT{_parms.DutId} - Leaving {MethodBase.GetCurrentMethod().DeclaringType.Name}."); 
            }
        }

        #region Required methods from interface IOperation

        /// <summary>
        /// Get the state of the driver, indicating whether this driver should be optional or not. 
        /// </summary>
        public bool Optional => false;

        /// <summary>
        /// Enabled (yes/no).
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Get the name of the driver. 
        /// </summary>
        public string Name
        {
            // Fixed display name of this step.
            get { return "Key Pairs And Certificates"; }
        }

        /// <summary>
        /// Get bool value to see if the driver modify the device santity and others.
        /// </summary>
        public bool ModifiesDevice { get { return true; } }

        /// <summary>
        /// Operator Validation Method.
        /// </summary>
        /// <param name="errors"> operator validation Collection</param>
        /// <returns>returns the self validate status - successful/Failed</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Checks offline the settings Run depends on. For each certificate that will be made,
            // it needs a template and, when the key is injected, signing key data. It also checks
            // the size range and 32-byte alignment of the device identity certificate, or else the
            // intermediate CA certificate. Each problem adds an error to the collection; the
            // method returns true when at least one check failed and false when all passed.
            bool error = false;
            
            // If "Provision Keypair1 & Device Identity Certificate" is true
            if (ProvisionKeypair1AndDevCert)
            {
                // "Device Identity Certificate Template"
                if (null == KeyPair1CertTemplate.Value || 0 == ((byte[])KeyPair1CertTemplate.Value).Length)
                {
                    errors.Add(new DriverValidationError(ValidationStatus.Failed, $"Device Identity Certificate Template is null."));
                    error = true;
                }

                // "Signing Key of Key Pair #1 Device ID Certificate"
                if (A71EccSigningKey.KeyInjected == SigningKey1Source &&
                    null == KeyPair1SigningKey.EncryptedData)
                {
                    errors.Add(new DriverValidationError(ValidationStatus.Failed, $"Device Identity Certificate Signing Key is null."));
                    error = true;
                }

                // "Device ID certificate Size MAX"
                if (640 > DevCertMaxSize || 4096 < DevCertMaxSize)
                {
                    // The range check and the alignment check are independent: 4100 fails both,
                    // 1000 fails only alignment (1000 % 32 = 8), and 1024 passes both.
                    errors.Add(new DriverValidationError(ValidationStatus.Failed, $"Invalid 'Device ID Certificate reserved size' value. Value shall be in range [640, 4096]."));
                    error = true;
                }
                // "Device ID certificate size is exact multiple of 32"
                if (0 != (DevCertMaxSize % 32))
                {
                    errors.Add(new DriverValidationError(ValidationStatus.Failed, $"Invalid 'Device ID Certificate reserved size' value. Value shall be exact multiple of 32 bytes (chunk size)."));
                    error = true;
                }

            }
            // In else case
            else
            {
                // "Intermediate CA Certificate"
                if (null == IntermediateCaCert || 
                    null == IntermediateCaCert.Value || 
                    !(IntermediateCaCert.Value is byte[]) ||
                    0 == ((byte[])IntermediateCaCert.Value).Length)
                {
                    // Unlike the template checks, this one also requires Value to be a byte array,
                    // because Run casts it to one.
                    errors.Add(new DriverValidationError(ValidationStatus.Failed, $"Intermediate CA Certificate is null."));
                    error = true;
                }
            }

            // "Key Pair #2 Certificate Template"
            if (KeyPair2 && A71KeyPairStatus.KeyProvisionedWith1Cert == KeyPair2Status)
            {
                // Checked only when the pair is provisioned with a certificate, the same condition
                // under which Run calls GenKeyPairCertificate.
                if (null == KeyPair2CertTemplate.Value || 0 == ((byte[])KeyPair2CertTemplate.Value).Length)
                {
                    errors.Add(new DriverValidationError(ValidationStatus.Failed, $"Key Pair #2 Certificate Template is null."));
                    error = true;
                }

                // "Key Pair #2 Certificate Signing Key"
                if (A71EccSigningKey.KeyInjected == SigningKey2Source &&
                    null == KeyPair2SigningKey.EncryptedData)
                {
                    errors.Add(new DriverValidationError(ValidationStatus.Failed, $"Key Pair #2 Certificate Signing Key is null."));
                    error = true;
                }
            }

            // "Key Pair #3 Certificate Template"
            if (KeyPair3 && A71KeyPairStatus.KeyProvisionedWith1Cert == KeyPair3Status)
            {
                if (null == KeyPair3CertTemplate.Value || 0 == ((byte[])KeyPair3CertTemplate.Value).Length)
                {
                    errors.Add(new DriverValidationError(ValidationStatus.Failed, $"Key Pair #3 Certificate Template is null."));
                    error = true;
                }

                // "Key Pair #3 Certificate Signing Key"
                if (A71EccSigningKey.KeyInjected == SigningKey3Source &&
                    null == KeyPair3SigningKey.EncryptedData)
                {
                    errors.Add(new DriverValidationError(ValidationStatus.Failed, $"Key Pair #3 Certificate Signing Key is null."));
                    error = true;
                }
            }

            // "Key Pair #4 Certificate Template"
            if (KeyPair4 && A71KeyPairStatus.KeyProvisionedWith1Cert == KeyPair4Status)
            {
                if (null == KeyPair4CertTemplate.Value || 0 == ((byte[])KeyPair4CertTemplate.Value).Length)
                {
                    errors.Add(new DriverValidationError(ValidationStatus.Failed, $"Key Pair #4 Certificate Template is null."));
                    error = true;
                }

                // "Key Pair #4 Certificate Signing Key"
                if (A71EccSigningKey.KeyInjected == SigningKey4Source &&
                    null == KeyPair4SigningKey.EncryptedData)
                {
                    errors.Add(new DriverValidationError(ValidationStatus.Failed, $"Key Pair #4 Certificate Signing Key is null."));
                    error = true;
                }
            }

            // true means at least one check failed.
            return error;
        }

        /// <summary>
        /// On-line test of the driver to see if its configured properly or not. If values are incomplete
        /// or unable to connect then return Operation Test state as FAILED
        /// </summary>
        /// <param name="errors">On-line test Collection</param>
        /// <returns>returns true - if Driver can run on-line</returns>
        public bool Test(Collection<DriverValidationError> errors)
        {
             // Returns false without adding any error to the collection.
             return false;
        }

        /// <summary>
        /// This method provides any direct driver access you may need – your
        /// driver interface will be provided as a pass through.
        /// </summary>
        /// <param name="cmd">Passthrough string 1</param>
        /// <returns>Passthrough string 2</returns>
        public string Put(string cmd)
        {
            // No pass-through commands are handled: Put and Get return null, and PutData and
            // GetData return an empty array.
            return null;
        }

        /// <summary>
        /// This method provides any direct driver access you may need – your
        /// driver interface will be provided as a pass through.
        /// </summary>
        /// <param name="msg">Passthrough string 1</param>
        /// <returns>Passthrough string 2</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// This method provides any direct driver access you may need – your
        /// driver interface will be provided as a pass through.
        /// </summary>
        /// <param name="data">Passthrough data 1</param>
        /// <returns>Passthrough data 2</returns>
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// This method provides any direct driver access you may need – your
        /// driver interface will be provided as a pass through.
        /// </summary>
        /// <param name="data">Passthrough data 1</param>
        /// <returns>Passthrough data 2</returns>
        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        /// <summary>
        /// Does this provisioning method require the provisioning manager to run this driver on
        /// the serial thread of execution? Generally, drivers are run in the A7000 domain
        /// are set to run on the serial thread. Some A70CM domain drivers are allowed to run
        /// on the non-serial thread.
        /// </summary>
        public bool RunSerial { get { return true; } }

        #endregion
    }
}
