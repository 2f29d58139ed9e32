namespace AlgoObsariaA7
{
    /// <summary>
    /// Sizes, offsets and protocol bytes shared by the A71CH P2 steps; many lengths are bytes, so
    /// any new value must fit the declared type.
    /// </summary>
    public static class ConstantsP2
    {

        /// <summary>
        /// Declared as a byte, so it is capped at 255.
        /// </summary>
        public const byte MAX_NUMBER_MEM_RANGES = 254;
        /// <summary>
        /// Key pair PublicKey length
        /// </summary>
        public const byte KEYPAIR_PUB_KEY_LEN = 65;
        /// <summary>
        /// Key pair Private key length
        /// </summary>
        public const byte KEYPAIR_PRIV_KEY_LEN = 32;
        /// <summary>
        /// Size of the random number generated
        /// </summary>
        public const byte RND_NUMBER_SIZE = 32;
        /// <summary>
        /// The size in bytes of the ECDSA P-256 signature
        /// </summary>
        public const byte ECDSA_SIGN_LEN = 64;
        /// <summary>
        /// AES Key length
        /// </summary>
        public const byte AES_KEY_LEN = 16;
        /// <summary>
        /// script0 offset of the challenge data to verify the signature
        /// </summary>
        public const byte VERIFY_HASH_OFFSET_CHALLENGE = 8;
        /// <summary>
        /// script0 offset of the signature of the challenge
        /// </summary>
        public const byte VERIFY_HASH_OFFSET_SIGNATURE = 40;
        /// <summary>
        /// script0 offset of the certificate used to verify the signature
        /// </summary>
        public const byte VERIFY_HASH_OFFSET_CERT = 104;
        /// <summary>
        /// The size of signed key text files
        /// </summary>
        public const byte SIGN_KEY_SIZE = 64;
        /// <summary>
        /// Max size of PERS data stored in the user area used for GP object management
        /// </summary>
        public const ushort GP_USER_AREA_SIZE = 4096;
        /// <summary>
        /// The size of certificate values
        /// </summary>
        public const ushort CERTIFICATE_DEFAULT_SIZE = 640;
        /// <summary>
        /// The start address of the memory region holding PERS data
        /// </summary>
        public const ushort MEM_REG_CERT0_START_ADDR = 0;
        /// <summary>
        /// The size of script0
        /// </summary>
        public const ushort MEM_REG_CERT0_SIZE = 640;
        ///<summary>start address of free to use/persistent data that can be
        ///loaded through GP store data interface</summary>
        public const ushort MEM_REG_CERT_DATA_START_ADDR = 640;
        ///<summary>max size of free to use/persistent data</summary>
        public const ushort MEM_REG_CERT_DATA_SIZE = GP_USER_AREA_SIZE - MEM_REG_CERT0_SIZE;
        /// <summary>
        /// The value where we divide data in chunks
        /// </summary>
        public const byte GP_CHUNK_SIZE = 32;

        ///<summary>Unused length component in looked up TBP</summary>
        public const byte LKP_TBP_UNUSED_LEN = 0x0;
        ///<summary>Reserved length component in looked up TBP</summary>
        public const byte LKP_TBP_RESERVED_LEN = 0x1;
        ///<summary>Actual length component in looked up TBP</summary>
        public const byte LKP_TBP_ACTUAL_LEN = 0x2;
        /// <summary>
        /// The number of supported shared secret
        /// </summary>
        public const int SHARED_SECRETS_NUM = 8;
        /// <summary>
        /// The module unique ID size in bytes
        /// </summary>
        public const byte MODULE_UNIQUE_ID_SIZE = 0x12;

        ///<summary>Reliability test part 1</summary>
        public const byte RELIABILITY_TEST_PART_1 = 0x01;
        ///<summary>Reliability test part 2</summary>
        public const byte RELIABILITY_TEST_PART_2 = 0x02;

        /// <summary>
        /// The script9 size
        /// </summary>
        public const ushort SCRIPT_9_SIZE = 329;
        /// <summary>
        /// The script0 size without certificate (320 bytes)
        /// </summary>
        public const ushort SCRIPT_0_SIZE_WITHOUT_CERT = 320;

        ///<summary>SCP key types for STATIC-DUK-AES</summary>
        public const byte SCP_KEY_TYPE = 0x88;
        /// <summary>
        /// The SCP Key Component
        /// </summary>
        public const byte SCP_KEYCOMPONENT_LENGTH = 0x11;

        ///<summary>Length, in bytes, of an SCP03 Key Check Values</summary>
        public const byte SCP_KEYCHECK_LENGTH = 0x03;

        ///<summary>SCP key version for STATIC-DUK-AES</summary>
        public const byte SCP_KEY_VERSION_NUMBER = 0x21;

        ///<summary>P1 parameter for external authenticate</summary>
        public const byte SCP_EXTERNAL_AUTHENTICATE_P1 = 0x33;

        ///<summary>AES 128 key used as a base value for AES key derivation, defined in G&amp;D Secure Element IC Je audit specification</summary>
        public static readonly byte[] SCP_ALL_ONES = //AES 128 key used as a base value for AES key derivation, defined in G&D Secure Element IC Je audit specification
             new byte[SCP_KEYCOMPONENT_LENGTH - 1] {
0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01,
0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01};

        /// <summary>
        /// The input parameter label for Card Challenge of SCP. Generally, all input data will have a parameter
        /// label to be concatenated with input data in order to be digested or derived with CMAC algorithm .
        /// For example: in Card Challenge, the input data which will be derived is card challenge. So before
        /// being derived with CMAC, the input data should be concatenated with a parameter label of 8 bit.
        /// So the Card Challenge parameter lable should be 0x00.
        /// All the SCP parameter label as below: 
        /// 1.	Card Challenge: 8 bit, as 0x00;
        /// 2.	Host Challenge: 8 bit, as 0x01;
        /// 3.	Cartd Cryptogram: 8 bit, as 0x00;
        /// 4.	Host Cryptogram: 8 bit, as 0x01;
        /// 5.	S_MAC: 8 bit, as 0x06;
        /// 6.	S_ENC: 8 bit, as 0x04;
        /// 7.	R_MAC: 8 bit, as 0x07.
        /// </summary>
        ///<summary>SCP CMAC -Card Challenge</summary>
        public static readonly byte[] SCP_CMAC_DERIVATION_CONSTANT_CARD_CRYPTOGRAM = new byte[1] { 0x00 };

        ///<summary>SCP CMAC -Host Challenge</summary>
        public static readonly byte[] SCP_CMAC_DERIVATION_CONSTANT_HOST_CRYPTOGRAM = new byte[1] { 0x01 };

        ///<summary>SCP CMAC -S_MAC</summary>
        public static readonly byte[] SCP_CMAC_DERIVATION_CONSTANT_SMAC = new byte[1] { 0x06 };

        ///<summary>SCP CMAC -S_ENC</summary>
        public static readonly byte[] SCP_CMAC_DERIVATION_CONSTANT_SENC = new byte[1] { 0x04 };

        ///<summary>SCP CMAC -R_MAC </summary>
        public static readonly byte[] SCP_CMAC_DERIVATION_CONSTANT_RMAC = new byte[1] { 0x07 };

        ///<summary>SCP CMAC -L-Key_derviation -128 bits</summary>
        public static readonly byte[] SCP_CMAC_L_KEY_DERIVATION = { 0x00, 0x80 };

        ///<summary>SCP CMAC -L-cryptogram -64 bits</summary>
        public static readonly byte[] SCP_CMAC_L_CRYPTOGRAM = { 0x00, 0x40 };

        ///<summary>SCP CMAC -Label -11 bytes</summary>
        public static readonly byte[] SCP_CMAC_LABEL = new byte[11];

        ///<summary> SCP CMAC -Separator - 1 byte</summary>
        public static readonly byte[] SCP_CMAC_SEPARATOR = { 0x00 };

        ///<summary>SCP CMAC -Counter - 1 byte</summary>
        public static readonly byte[] SCP_CMAC_COUNTER = { 0x01 };


        #region File Ownership
        //Certificate file names are used in process bar, don't change this plz!
        public const string CERT_NAME_K2_C1 = "Keypair2Cert1";
        /// <summary>
        /// Each name is KeypairNCertM for keypairs 2 to 4 and certificates 1 to 3; the process bar
        /// looks certificates up by these exact strings.
        /// </summary>
        public const string CERT_NAME_K2_C2 = "Keypair2Cert2";
        public const string CERT_NAME_K2_C3 = "Keypair2Cert3";
        public const string CERT_NAME_K3_C1 = "Keypair3Cert1";
        public const string CERT_NAME_K3_C2 = "Keypair3Cert2";
        public const string CERT_NAME_K3_C3 = "Keypair3Cert3";
        public const string CERT_NAME_K4_C1 = "Keypair4Cert1";
        public const string CERT_NAME_K4_C2 = "Keypair4Cert2";
        public const string CERT_NAME_K4_C3 = "Keypair4Cert3";

        #endregion
    }
}
