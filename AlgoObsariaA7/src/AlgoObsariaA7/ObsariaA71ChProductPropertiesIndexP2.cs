namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Offsets into the 329-byte P2 product-properties blob (ObsariaA71ChProductProperties) that
    /// ObsariaA71chReadProductPropertiesP2 fills from the 'get_properties' script. The keys are 64
    /// bytes, every other entry one byte. The offsets follow the code that reads the blob with
    /// fixed numbers: the OEM key is copied from 0, the root CA keys from 64, 129 and 194
    /// (ObsariaA71chWriteVerifyPublicKeysP2), with the B and C option bytes in front of them as in
    /// the V1 blob; IsKeypairConfigurationValid reads the key pair sources at 272 to 274 and their
    /// certificate flags at 275 to 283; ObsariaA71chGenKeyAndWriteCertP2 reads the module lock and
    /// SCP setting at 266, the lookup-table length options of the key pair certificates at 286 to
    /// 294 and the unique-id flags of the first certificates at 306, 309 and 312;
    /// ObsariaA71chVerifyKeyAndCertP2 reads their lock flags at 296 to 304.
    /// Runs that the code steps through must stay consecutive: LOCK_ECC_KEYPAIR_1 + j (4 key
    /// pairs), LOCK_ECC_PUB_KEY_1 + j (3 public keys) and GEN_KEYPAIR2_CERT_2 to
    /// GEN_KEYPAIR4_CERT_3. Four names share an offset with the entry they are read as:
    /// LOCK_ECC_PUB_KEY_1 is the lock of public key 0, LOOKUP_TABLE_LENGTH is the flag that asks
    /// for a lookup table, RESERVED_DEV_CERT_MEM_LENGTH is the lookup-table length option of the
    /// device certificate (1 reserved, 2 actual, as ConstantsP2.LKP_TBP_*) and
    /// ECC_KEY_PRIVATE_OR_PUBLIC_KEY is the flag that the device generates its identity key. The
    /// entries whose place the code does not fix are grouped by what they set (locks and module
    /// settings before the key pair sources, lookup-table settings after the certificate flags);
    /// the one root CA option without a byte in front of its key comes last, and bytes 318 to 328
    /// are not used.
    /// </summary>
    public enum ObsariaA71ChProductPropertiesIndexP2 : ushort
    {
        OEM_SIGNING_KEY = 0,
        ROOT_CA_PUBLICKEY_A = 64,
        ROOT_CA_PUBLICKEY_B_OPTION = 128,
        ROOT_CA_PUBLICKEY_B = 129,
        ROOT_CA_PUBLICKEY_C_OPTION = 193,
        ROOT_CA_PUBLICKEY_C = 194,

        LOCK_ECC_KEYPAIR_1 = 258,
        LOCK_ECC_KEYPAIR_2 = 259,
        LOCK_ECC_KEYPAIR_3 = 260,
        LOCK_ECC_KEYPAIR_4 = 261,
        LOCK_ECC_PUBLICKEY_0 = 262,
        LOCK_ECC_PUB_KEY_1 = LOCK_ECC_PUBLICKEY_0,
        LOCK_ECC_PUBLICKEY_1 = 263,
        LOCK_ECC_PUBLICKEY_2 = 264,
        PROVISION_KEYPAIR1_AND_DEVCERT = 265,
        MODULE_LOCK_SCP_SETTINGS = 266,
        SCP_KEYS_UNIQUE_FOR_DEVICE = 267,
        TLS_AND_SHARED_SECRETS = 268,
        NUM_SHARED_SECRETS_FOR_ENTITY_1 = 269,
        NUM_SHARED_SECRETS_FOR_ENTITY_2 = 270,
        SHARED_SECRET_SLOTS = 271,

        ECC_KEY_PAIR2 = 272,
        ECC_KEY_PAIR3 = 273,
        ECC_KEY_PAIR4 = 274,
        GEN_KEYPAIR2_CERT_1 = 275,
        GEN_KEYPAIR2_CERT_2 = 276,
        GEN_KEYPAIR2_CERT_3 = 277,
        GEN_KEYPAIR3_CERT_1 = 278,
        GEN_KEYPAIR3_CERT_2 = 279,
        GEN_KEYPAIR3_CERT_3 = 280,
        GEN_KEYPAIR4_CERT_1 = 281,
        GEN_KEYPAIR4_CERT_2 = 282,
        GEN_KEYPAIR4_CERT_3 = 283,

        GEN_LOOKUP_TABLE = 284,
        LOOKUP_TABLE_LENGTH = GEN_LOOKUP_TABLE,
        LOCK_LOOKUP_TABLE = 285,
        LKP_TBL_LEN_K2_C1 = 286,
        LKP_TBL_LEN_K2_C2 = 287,
        LKP_TBL_LEN_K2_C3 = 288,
        LKP_TBL_LEN_K3_C1 = 289,
        LKP_TBL_LEN_K3_C2 = 290,
        LKP_TBL_LEN_K3_C3 = 291,
        LKP_TBL_LEN_K4_C1 = 292,
        LKP_TBL_LEN_K4_C2 = 293,
        LKP_TBL_LEN_K4_C3 = 294,
        LKP_TBL_LEN_DEV_CERT = 295,
        RESERVED_DEV_CERT_MEM_LENGTH = LKP_TBL_LEN_DEV_CERT,
        LOCK_K2_C1 = 296,
        LOCK_K2_C2 = 297,
        LOCK_K2_C3 = 298,
        LOCK_K3_C1 = 299,
        LOCK_K3_C2 = 300,
        LOCK_K3_C3 = 301,
        LOCK_K4_C1 = 302,
        LOCK_K4_C2 = 303,
        LOCK_K4_C3 = 304,
        LOCK_CERTIFICATE = 305,
        DEV_ID_KEY_K2_C1 = 306,
        DEV_ID_KEY_K2_C2 = 307,
        DEV_ID_KEY_K2_C3 = 308,
        DEV_ID_KEY_K3_C1 = 309,
        DEV_ID_KEY_K3_C2 = 310,
        DEV_ID_KEY_K3_C3 = 311,
        DEV_ID_KEY_K4_C1 = 312,
        DEV_ID_KEY_K4_C2 = 313,
        DEV_ID_KEY_K4_C3 = 314,
        UNIQUE_ID_OR_SERIAL_NUMBER = 315,
        DEVICE_GENERATED_IDENTITY_KEY = 316,
        ECC_KEY_PRIVATE_OR_PUBLIC_KEY = DEVICE_GENERATED_IDENTITY_KEY,
        ROOT_CA_PUBLICKEY_A_OPTION = 317,
    };
#pragma warning restore CS1591
}
