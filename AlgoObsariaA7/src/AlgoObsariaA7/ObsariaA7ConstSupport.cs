/*
 * Defines fixed numeric values for an A70 device and its crypto library: applet info indexes,
 * error codes, credential slot numbers and states, key, counter and config indexes, lock and chunk
 * states, storage sizes, object types, a reset flavor, and AES mode and padding choices. The enums
 * hold no state and call nothing. Each member's number is the value, so a cast to the enum's
 * underlying type gives the number to use: byte for most, ushort for two, and int for
 * A70CredentialStateP2. Some enums number members by position and others explicitly, so inserting
 * or reordering positional members shifts their values. System is imported for the Flags
 * attribute.
 */
using System;

namespace AlgoObsariaA7
{
    /*
    * A70 Applet general
    */
    public enum A70AppletInfoIndexP2 : byte
    {
        /// <summary>
        /// Members run 0x00 to 0x05 with no gaps, the two SELECT_RESPONSE and two GP_STORAGE_SIZE
        /// entries sitting side by side.
        /// </summary>
        SELECT_RESPONSE_1     = 0x00,
        SELECT_RESPONSE_2     = 0x01,
        MODULE_LOCK_STATE     = 0x02,
        SCP_AND_INJECTION     = 0x03,
        GP_STORAGE_SIZE_1     = 0x04,
        GP_STORAGE_SIZE_2     = 0x05
    };

    /// <summary>
    /// Stored as ushort although every listed value is below 0x100. Success is ERROR_OK = 0x01, not
    /// zero, so default(A70ApduErrorCode), which is 0, has no name and does not mean success.
    /// </summary>
    public enum A70ApduErrorCode : ushort
    {
        /// <summary>
        /// No two codes share a value, so a code converts back to exactly one name.
        /// </summary>
        ERROR_OK                        = 0x01,
        ERROR_UNKNOWN                   = 0x02,
        ERROR_CONSUMED_NUMBER_OF_ATTEMPTS = 0x03,
        ERROR_UNEXPECTED_RESPONSE_VALUE = 0x04,
        ERROR_INCORRECT_KEY_LENGTH      = 0x05,
        ERROR_OFFSET_LENGTH_NOT_ALIGNED = 0x06,
        ERROR_OFFSET_OUT_OF_BOUND       = 0x07,
        ERROR_LENGTH_OUT_OF_BOUND       = 0x08,
        ERROR_ARRAY_SIZE                = 0x09,
        ERROR_CANNOT_INJECT             = 0x0A,
        ERROR_UNEXPECTED_INJECTIONLOCK_STATE = 0x0B,
        ERROR_UNEXPECTED_SCPCHANNEL_STATE = 0x0C,
        ERROR_INVALID_PARAMETER         = 0x0D,
        ERROR_SCP_HAS_KEYS              = 0x0E,
        ERROR_SECURITY_OBJECT_IS_LOCKED = 0x0F,
        ERROR_GP_STORAGE_IS_LOCKED      = 0x10,
        ERROR_CERT_VALIDATION_FAILED    = 0x11,
        ERROR_GP_DATA_VALIDATION_FAILED = 0x12,
        ERROR_GP_FREEZE_VALIDATION_FAILED = 0x13,
        ERROR_CREATE_CERT_FAILED        = 0x14,
        ERROR_HASH_VALIDATION_FAILED    = 0x15,
        ERROR_UNEXPECTED_DEBUG_MODE_STATE = 0x16,
        ERROR_UNEXPECTED_MODULE_STATE   = 0x17,
        ERROR_UNEXPECTED_SECURITY_OBJECT_STATE = 0x18,
        ERROR_KEYPAIR_ABSENT_AND_UNLOCKED = 0x19,
        ERROR_MODULE_IS_LOCKED          = 0x1A,
        /// <summary>
        /// Values jump from 0x1A to 0x20; casting 0x1B to 0x1F gives an enum value with no name,
        /// for which Enum.IsDefined returns false.
        /// </summary>
        ERROR_KEYPAIR_LOCKED            = 0x20,
        ERROR_UNEXPECTED_APPLETINFO_STATE = 0x21,
        ERROR_LOOKUP_TABLE_UNKNOWN_OFFSET = 0x22,
        ERROR_SCP_INIT_UPDATE_FAILED    = 0x23,
        ERROR_SYMKEY_LOCKED             = 0x24,
        ERROR_SYM_KEY_VALIDATION_FAILED = 0x25,
        ERROR_NULLVALUE                 = 0x26,
        ERROR_INVALID_SIGNATURE         = 0x27,
        ERROR_DEVICE_WRONG_SOFT_RESET   = 0x28,
        ERROR_DEVICE_SOFT_RESET         = 0x29,
        ERROR_DEVICE_PARAM_EXCHANGE     = 0x2A,
        ERROR_DEVICE_WRONG_PARAM        = 0x2B,
        ERROR_SCP_IS_MANDATORY          = 0x2C,
        ERROR_UNEXPECTED_ROM_SIZE       = 0x2D,
        ERROR_RESTRICTED_KEYPAIR        = 0x2E,
        ERROR_UNEXPECTED_NUMBER_OF_SHAREDKEYS = 0x2F,
        ERROR_EXCEEDED_NUMBER_OF_SHAREDKEYS = 0x30,
        ERROR_ZERO_NUMBER_OF_SHAREDKEYS = 0x31,
        ERROR_INVALID_SERIAL_NUMBER     = 0x32, 
        ERROR_KWARGS_NOT_FOUND          = 0x33,
        ERROR_CERT_NOT_FOUND            = 0x34,
        ERROR_INVALID_JSON_PARAM        = 0x35, 
        ERROR_INVALID_CERT_SIZE         = 0x36, 
        ERROR_INVALID_OFFSET_LEN        = 0x37,
        ERROR_FREEZE_KEYPAIR_CERT       = 0x38,
        ERROR_INJECT_KEYPAIR            = 0x39,
        /// <summary>
        /// A second jump, from 0x39 to 0x40, leaves 0x3A to 0x3F unnamed.
        /// </summary>
        ERROR_INVALID_SETTING_FREEZE_GP_STORAGE = 0x40,
        ERROR_INVALID_SETTING_OBJECT_TYPE = 0x41,
        ERROR_MAX_NUMBER_OF_MEMORY_RANGES = 0x42,
        ERROR_DEVICE_KEYPAIR1_ALREADY_WRITTEN = 0x43,
        ERROR_DEVICE_KEYPAIR1_NOT_WRITTEN = 0x44,
        ERROR_TOO_LESS_LOOKUP_TABLE_ENTRIES = 0x45,
        ERROR_TOO_MANY_LOOKUP_TABLE_ENTRIES = 0x46,
        ERROR_UNEXPECTED_COMMAND_RESPONSE = 0x47,
        ERROR_INCORRECT_LOOKUP_TABLE    = 0x48,
        ERROR_INVOKE_PROVIDE_CHIP_DATA  = 0x49,
        ERROR_UNSUPPORTED              = 0x4A

    };

    /// <summary>
    /// Values come from position: ECB = 0 and CBC = 1.
    /// </summary>
    public enum A70AesModeOfOperation : byte
    {
        ECB,
        CBC
    };

    public enum A70ConfigKeyIndexP2 : byte
    {
        CFG_KEY_IDX_MODULE_LOCK = 0,
        CFG_KEY_IDX_PRIVATE_KEYS = 1,
        CFG_KEY_IDX_PUBLIC_KEYS = 2
    };

    /// <summary>
    /// Flags lets values be combined and printed as bit sets, but the members are not single bits.
    /// CREDENTIAL_LOCKED 0x0F contains every bit of CREDENTIAL_UNLOCKED 0x05 (0x0F &amp; 0x05 ==
    /// 0x05), so HasFlag(CREDENTIAL_UNLOCKED) is true for a locked value as well; equality tells
    /// the two states apart.
    /// </summary>
    [Flags]
    public enum A70CredentialStateP2
    {
        CREDENTIAL_UNLOCKED = 0x05,
        CREDENTIAL_LOCKED   = 0x0F,
        /// <summary>
        /// 0xA0 and 0x50 use disjoint bits in the high nibble, and neither overlaps the low-nibble
        /// values 0x05 and 0x0F.
        /// </summary>
        CREDENTIAL_ABSENT   = 0xA0,
        CREDENTIAL_INITIALIZED = 0x50
    };

    /// <summary>
    /// Slots 0 to 20 name single credentials in fixed order; from 21 onward every general storage
    /// chunk has a slot of its own.
    /// </summary>
    public enum A70CredentialStatusMapP2 : byte
    {
        SCP03        = 0,
        KEYPAIR_1    = 1,
        KEYPAIR_2    = 2,
        KEYPAIR_3    = 3,
        KEYPAIR_4    = 4,
        PUBLICKEY_0  = 5,
        PUBLICKEY_1  = 6,
        PUBLICKEY_2  = 7,
        CONFIGKEY_0  = 8,
        CONFIGKEY_1  = 9,
        CONFIGKEY_2  = 10,
        SYMKEY_0     = 11,
        SYMKEY_1     = 12,
        SYMKEY_2     = 13,
        SYMKEY_3     = 14,
        SYMKEY_4     = 15,
        SYMKEY_5     = 16,
        SYMKEY_6     = 17,
        SYMKEY_7     = 18,
        COUNTER_0    = 19,
        COUNTER_1    = 20,
        /// <summary>
        /// This is the last explicit value; each later chunk is one more, so GPSTORAGE_CHUNK_n
        /// equals 21 + n and GPSTORAGE_CHUNK_127 is 148, which still fits in a byte. A member
        /// inserted among the chunks would shift every chunk after it.
        /// </summary>
        GPSTORAGE_CHUNK_0 = 21,
        GPSTORAGE_CHUNK_1,
        GPSTORAGE_CHUNK_2,
        GPSTORAGE_CHUNK_3,
        GPSTORAGE_CHUNK_4,
        GPSTORAGE_CHUNK_5,
        GPSTORAGE_CHUNK_6,
        GPSTORAGE_CHUNK_7,
        GPSTORAGE_CHUNK_8,
        GPSTORAGE_CHUNK_9,
        GPSTORAGE_CHUNK_10,
        GPSTORAGE_CHUNK_11,
        GPSTORAGE_CHUNK_12,
        GPSTORAGE_CHUNK_13,
        GPSTORAGE_CHUNK_14,
        GPSTORAGE_CHUNK_15,
        GPSTORAGE_CHUNK_16,
        GPSTORAGE_CHUNK_17,
        GPSTORAGE_CHUNK_18,
        GPSTORAGE_CHUNK_19,
        GPSTORAGE_CHUNK_20,
        GPSTORAGE_CHUNK_21,
        GPSTORAGE_CHUNK_22,
        GPSTORAGE_CHUNK_23,
        GPSTORAGE_CHUNK_24,
        GPSTORAGE_CHUNK_25,
        GPSTORAGE_CHUNK_26,
        GPSTORAGE_CHUNK_27,
        GPSTORAGE_CHUNK_28,
        GPSTORAGE_CHUNK_29,
        GPSTORAGE_CHUNK_30,
        GPSTORAGE_CHUNK_31,
        GPSTORAGE_CHUNK_32,
        GPSTORAGE_CHUNK_33,
        GPSTORAGE_CHUNK_34,
        GPSTORAGE_CHUNK_35,
        GPSTORAGE_CHUNK_36,
        GPSTORAGE_CHUNK_37,
        GPSTORAGE_CHUNK_38,
        GPSTORAGE_CHUNK_39,
        GPSTORAGE_CHUNK_40,
        GPSTORAGE_CHUNK_41,
        GPSTORAGE_CHUNK_42,
        GPSTORAGE_CHUNK_43,
        GPSTORAGE_CHUNK_44,
        GPSTORAGE_CHUNK_45,
        GPSTORAGE_CHUNK_46,
        GPSTORAGE_CHUNK_47,
        GPSTORAGE_CHUNK_48,
        GPSTORAGE_CHUNK_49,
        GPSTORAGE_CHUNK_50,
        GPSTORAGE_CHUNK_51,
        GPSTORAGE_CHUNK_52,
        GPSTORAGE_CHUNK_53,
        GPSTORAGE_CHUNK_54,
        GPSTORAGE_CHUNK_55,
        GPSTORAGE_CHUNK_56,
        GPSTORAGE_CHUNK_57,
        GPSTORAGE_CHUNK_58,
        GPSTORAGE_CHUNK_59,
        GPSTORAGE_CHUNK_60,
        GPSTORAGE_CHUNK_61,
        GPSTORAGE_CHUNK_62,
        GPSTORAGE_CHUNK_63,
        GPSTORAGE_CHUNK_64,
        GPSTORAGE_CHUNK_65,
        GPSTORAGE_CHUNK_66,
        GPSTORAGE_CHUNK_67,
        GPSTORAGE_CHUNK_68,
        GPSTORAGE_CHUNK_69,
        GPSTORAGE_CHUNK_70,
        GPSTORAGE_CHUNK_71,
        GPSTORAGE_CHUNK_72,
        GPSTORAGE_CHUNK_73,
        GPSTORAGE_CHUNK_74,
        GPSTORAGE_CHUNK_75,
        GPSTORAGE_CHUNK_76,
        GPSTORAGE_CHUNK_77,
        GPSTORAGE_CHUNK_78,
        GPSTORAGE_CHUNK_79,
        GPSTORAGE_CHUNK_80,
        GPSTORAGE_CHUNK_81,
        GPSTORAGE_CHUNK_82,
        GPSTORAGE_CHUNK_83,
        GPSTORAGE_CHUNK_84,
        GPSTORAGE_CHUNK_85,
        GPSTORAGE_CHUNK_86,
        GPSTORAGE_CHUNK_87,
        GPSTORAGE_CHUNK_88,
        GPSTORAGE_CHUNK_89,
        GPSTORAGE_CHUNK_90,
        GPSTORAGE_CHUNK_91,
        GPSTORAGE_CHUNK_92,
        GPSTORAGE_CHUNK_93,
        GPSTORAGE_CHUNK_94,
        GPSTORAGE_CHUNK_95,
        GPSTORAGE_CHUNK_96,
        GPSTORAGE_CHUNK_97,
        GPSTORAGE_CHUNK_98,
        GPSTORAGE_CHUNK_99,
        GPSTORAGE_CHUNK_100,
        GPSTORAGE_CHUNK_101,
        GPSTORAGE_CHUNK_102,
        GPSTORAGE_CHUNK_103,
        GPSTORAGE_CHUNK_104,
        GPSTORAGE_CHUNK_105,
        GPSTORAGE_CHUNK_106,
        GPSTORAGE_CHUNK_107,
        GPSTORAGE_CHUNK_108,
        GPSTORAGE_CHUNK_109,
        GPSTORAGE_CHUNK_110,
        GPSTORAGE_CHUNK_111,
        GPSTORAGE_CHUNK_112,
        GPSTORAGE_CHUNK_113,
        GPSTORAGE_CHUNK_114,
        GPSTORAGE_CHUNK_115,
        GPSTORAGE_CHUNK_116,
        GPSTORAGE_CHUNK_117,
        GPSTORAGE_CHUNK_118,
        GPSTORAGE_CHUNK_119,
        GPSTORAGE_CHUNK_120,
        GPSTORAGE_CHUNK_121,
        GPSTORAGE_CHUNK_122,
        GPSTORAGE_CHUNK_123,
        GPSTORAGE_CHUNK_124,
        GPSTORAGE_CHUNK_125,
        GPSTORAGE_CHUNK_126,
        /// <summary>
        /// 128 chunks (0 to 127) times GP_CHUNK_SIZE of 32 bytes gives 4096 bytes, the
        /// GP_STORAGE_SIZE value.
        /// </summary>
        GPSTORAGE_CHUNK_127
    };

    /// <summary>
    /// Positional values 0 and 1.
    /// </summary>
    public enum A70CounterIndexP2 : byte
    {
        COUNTER_INDEX_0,
        COUNTER_INDEX_1
    };

    /// <summary>
    /// OFF = 0 and ON = 1 by position, so a byte cast gives 0 or 1.
    /// </summary>
    public enum A70DebugModeP2 : byte
    {
        OFF,
        ON
    };

    /// <summary>
    /// KEYPAIR_UNUSED is 0, so it is also the value of an unset field of this type.
    /// </summary>
    public enum A70EccKeyPairSource : byte
    {
        KEYPAIR_UNUSED = 0,
        KEYPAIR_GENERATE_IN_HSM_PER_DEVICE = 1,
        KEYPAIR_GENERATE_IN_DEVICE = 2
    };

    /// <summary>
    /// Typed ushort because 4096 does not fit in a byte. These members are sizes rather than
    /// states: 4096 / 32 = 128 chunks.
    /// </summary>
    public enum A70GeneralStorageP2 : ushort
    {
        GP_CHUNK_SIZE = 32,
        GP_STORAGE_SIZE = 4096
    };

    /// <summary>
    /// UNLOCKED is 0x00, so an unset field of this type reads as UNLOCKED, not UNKNOWN; UNKNOWN has
    /// to be assigned.
    /// </summary>
    public enum A70GpChunkState : byte
    {
        UNKNOWN = 0xFF,
        UNLOCKED = 0x00,
        LOCKED = 0x01
    };

    /// <summary>
    /// Neither member is 0, so the default value of this type matches no named state.
    /// </summary>
    public enum A70InjectionLockStateP2 : byte
    {
        INJECTION_LOCKED = 0x01,
        INJECTION_UNLOCKED = 0x02
    };

    /// <summary>
    /// Positional values 0 to 3.
    /// </summary>
    public enum A70KeyPairIndexP2 : byte
    {
        KEYPAIR_INDEX_0,
        KEYPAIR_INDEX_1,
        KEYPAIR_INDEX_2,
        KEYPAIR_INDEX_3
    };

    /// <summary>
    /// Explicit values 0x01 to 0x05; 0 has no name.
    /// </summary>
    public enum A70ModuleInfoTypeP2 : byte
    {
        UNIQUE_ID = 0x01,
        MEMORY = 0x02,
        APPLET_INFO = 0x03,
        CREDENTIAL_INFO = 0x04,
        CHALLENGE = 0x05
    };

    /// <summary>
    /// Both members equal 0x02, so a value that matches one name also matches the other.
    /// </summary>
    public enum A70NumberOfAttemptsP2 : byte
    {
        DUE_TO_STATUS_ERROR = 0x02,
        DUE_TO_MESSAGE_RESPONSE = 0x02
    };

    /// <summary>
    /// Two explicit values, 0x09 and 0x0A; no member is 0.
    /// </summary>
    public enum A70ObjectTypeP2 : byte
    {
        CERTIFICATE = 0x09,
        LOGICAL_DATA = 0x0A
    };

    public enum A70PublicKeyIndexP2 : byte
    {
        PUBLICKEY_INDEX_0,
        PUBLICKEY_INDEX_1,
        PUBLICKEY_INDEX_2
    };

    /// <summary>
    /// A single explicit member, 0xEA; 0 has no name.
    /// </summary>
    public enum A70ResetFlavorP2 : byte
    {
         FULL_RESET = 0xEA
    };

    /*
     * CryptoLibrary
     */

    public enum A70AesPadding : byte
    {
        /// <summary>
        /// The only member is 0x01, so default(A70AesPadding), which is 0, has no name.
        /// </summary>
        NONE = 0x01
    };

}
