/*
 * Gives each credential of the P2 applet a byte position in a flat map from 0x00 to 0x94 with no
 * gaps, 149 positions in all. The layout matches A71chCredentialStatusMap position for position.
 * Only the key pair names differ: they are numbered 1 to 4 instead of 0 to 3. Each group starts at
 * a fixed base and the index inside the group is added to it, ending with 128 storage chunks that
 * match the 128 chunks of A71chGeneralStorageP2.
 */
namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    ///<summary>
    ///	 Enumerates credentials map
    ///</summary>
    public enum A71chCredentialStatusMapP2 : byte
    {
        /// <summary>
        /// SCP03 holds 0x00, so the key pair group begins right after it.
        /// </summary>
        SCP03           = 0x00,
        /// <summary>
        /// Here each KEYPAIR_n equals n, so KEYPAIR_1 is 0x01. In A71chCredentialStatusMap the same
        /// position is named KEYPAIR_0, so a lookup by name between the two maps is off by one.
        /// </summary>
        KEYPAIR_1       = 0x01,
        KEYPAIR_2       = 0x02,
        KEYPAIR_3       = 0x03,
        /// <summary>
        /// KEYPAIR_4 at 0x04 is the last key pair, and this map has no KEYPAIR_0.
        /// </summary>
        KEYPAIR_4       = 0x04,
        /// <summary>
        /// Public keys begin at 0x05, so PUBLICKEY_n is 0x05 + n, as in the other map.
        /// </summary>
        PUBLICKEY_0     = 0x05,
        PUBLICKEY_1     = 0x06,
        PUBLICKEY_2     = 0x07,
        /// <summary>
        /// Config keys fill 0x08 to 0x0A, which is 0x08 plus the A71chConfigKeyIndexP2 value.
        /// </summary>
        CONFIGKEY_0     = 0x08,
        CONFIGKEY_1     = 0x09,
        CONFIGKEY_2     = 0x0A,
        /// <summary>
        /// SYMKEY_n is 0x0B + n, so SYMKEY_3 is 11 + 3 = 14 = 0x0E.
        /// </summary>
        SYMKEY_0        = 0x0B,
        SYMKEY_1        = 0x0C,
        SYMKEY_2        = 0x0D,
        SYMKEY_3        = 0x0E,
        SYMKEY_4        = 0x0F,
        SYMKEY_5        = 0x10,
        SYMKEY_6        = 0x11,
        SYMKEY_7        = 0x12,
        /// <summary>
        /// Counters take 0x13 and 0x14, which is 0x13 plus the A71chCounterIndexP2 value.
        /// </summary>
        COUNTER_0       = 0x13,
        COUNTER_1       = 0x14,
        /// <summary>
        /// Storage chunk n is at 0x15 + n, so chunk 50 is at 21 + 50 = 71 = 0x47. The 128 chunks of
        /// GP_CHUNK_SIZE (0x20) bytes in A71chGeneralStorageP2 together make GP_STORAGE_SIZE, 4096
        /// bytes.
        /// </summary>
        GPSTORAGE_CHUNK_0       = 0x15,
        GPSTORAGE_CHUNK_1       = 0x16,
        GPSTORAGE_CHUNK_2       = 0x17,
        GPSTORAGE_CHUNK_3       = 0x18,
        GPSTORAGE_CHUNK_4       = 0x19,
        GPSTORAGE_CHUNK_5       = 0x1A,
        GPSTORAGE_CHUNK_6       = 0x1B,
        GPSTORAGE_CHUNK_7       = 0x1C,
        GPSTORAGE_CHUNK_8       = 0x1D,
        GPSTORAGE_CHUNK_9       = 0x1E,
        GPSTORAGE_CHUNK_10      = 0x1F,
        GPSTORAGE_CHUNK_11      = 0x20,
        GPSTORAGE_CHUNK_12      = 0x21,
        GPSTORAGE_CHUNK_13      = 0x22,
        GPSTORAGE_CHUNK_14      = 0x23,
        GPSTORAGE_CHUNK_15      = 0x24,
        GPSTORAGE_CHUNK_16      = 0x25,
        GPSTORAGE_CHUNK_17      = 0x26,
        GPSTORAGE_CHUNK_18      = 0x27,
        GPSTORAGE_CHUNK_19      = 0x28,
        GPSTORAGE_CHUNK_20      = 0x29,
        GPSTORAGE_CHUNK_21      = 0x2A,
        GPSTORAGE_CHUNK_22      = 0x2B,
        GPSTORAGE_CHUNK_23      = 0x2C,
        GPSTORAGE_CHUNK_24      = 0x2D,
        GPSTORAGE_CHUNK_25      = 0x2E,
        GPSTORAGE_CHUNK_26      = 0x2F,
        GPSTORAGE_CHUNK_27      = 0x30,
        GPSTORAGE_CHUNK_28      = 0x31,
        GPSTORAGE_CHUNK_29      = 0x32,
        GPSTORAGE_CHUNK_30      = 0x33,
        GPSTORAGE_CHUNK_31      = 0x34,
        GPSTORAGE_CHUNK_32      = 0x35,
        GPSTORAGE_CHUNK_33      = 0x36,
        GPSTORAGE_CHUNK_34      = 0x37,
        GPSTORAGE_CHUNK_35      = 0x38,
        GPSTORAGE_CHUNK_36      = 0x39,
        GPSTORAGE_CHUNK_37      = 0x3A,
        GPSTORAGE_CHUNK_38      = 0x3B,
        GPSTORAGE_CHUNK_39      = 0x3C,
        GPSTORAGE_CHUNK_40      = 0x3D,
        GPSTORAGE_CHUNK_41      = 0x3E,
        /// <summary>
        /// Chunk 42 reaches 0x3F, and chunk 43 continues at 0x40 with no skipped value.
        /// </summary>
        GPSTORAGE_CHUNK_42      = 0x3F,
        GPSTORAGE_CHUNK_43      = 0x40,
        GPSTORAGE_CHUNK_44      = 0x41,
        GPSTORAGE_CHUNK_45      = 0x42,
        GPSTORAGE_CHUNK_46      = 0x43,
        GPSTORAGE_CHUNK_47      = 0x44,
        GPSTORAGE_CHUNK_48      = 0x45,
        GPSTORAGE_CHUNK_49      = 0x46,
        GPSTORAGE_CHUNK_50      = 0x47,
        GPSTORAGE_CHUNK_51      = 0x48,
        GPSTORAGE_CHUNK_52      = 0x49,
        GPSTORAGE_CHUNK_53      = 0x4A,
        GPSTORAGE_CHUNK_54      = 0x4B,
        GPSTORAGE_CHUNK_55      = 0x4C,
        GPSTORAGE_CHUNK_56      = 0x4D,
        GPSTORAGE_CHUNK_57      = 0x4E,
        GPSTORAGE_CHUNK_58      = 0x4F,
        GPSTORAGE_CHUNK_59      = 0x50,
        GPSTORAGE_CHUNK_60      = 0x51,
        GPSTORAGE_CHUNK_61      = 0x52,
        GPSTORAGE_CHUNK_62      = 0x53,
        GPSTORAGE_CHUNK_63      = 0x54,
        GPSTORAGE_CHUNK_64      = 0x55,
        GPSTORAGE_CHUNK_65      = 0x56,
        GPSTORAGE_CHUNK_66      = 0x57,
        GPSTORAGE_CHUNK_67      = 0x58,
        GPSTORAGE_CHUNK_68      = 0x59,
        GPSTORAGE_CHUNK_69      = 0x5A,
        GPSTORAGE_CHUNK_70      = 0x5B,
        GPSTORAGE_CHUNK_71      = 0x5C,
        GPSTORAGE_CHUNK_72      = 0x5D,
        GPSTORAGE_CHUNK_73      = 0x5E,
        GPSTORAGE_CHUNK_74      = 0x5F,
        GPSTORAGE_CHUNK_75      = 0x60,
        GPSTORAGE_CHUNK_76      = 0x61,
        GPSTORAGE_CHUNK_77      = 0x62,
        GPSTORAGE_CHUNK_78      = 0x63,
        GPSTORAGE_CHUNK_79      = 0x64,
        GPSTORAGE_CHUNK_80      = 0x65,
        GPSTORAGE_CHUNK_81      = 0x66,
        GPSTORAGE_CHUNK_82      = 0x67,
        GPSTORAGE_CHUNK_83      = 0x68,
        GPSTORAGE_CHUNK_84      = 0x69,
        GPSTORAGE_CHUNK_85      = 0x6A,
        GPSTORAGE_CHUNK_86      = 0x6B,
        GPSTORAGE_CHUNK_87      = 0x6C,
        GPSTORAGE_CHUNK_88      = 0x6D,
        GPSTORAGE_CHUNK_89      = 0x6E,
        GPSTORAGE_CHUNK_90      = 0x6F,
        GPSTORAGE_CHUNK_91      = 0x70,
        GPSTORAGE_CHUNK_92      = 0x71,
        GPSTORAGE_CHUNK_93      = 0x72,
        GPSTORAGE_CHUNK_94      = 0x73,
        GPSTORAGE_CHUNK_95      = 0x74,
        GPSTORAGE_CHUNK_96      = 0x75,
        GPSTORAGE_CHUNK_97      = 0x76,
        GPSTORAGE_CHUNK_98      = 0x77,
        GPSTORAGE_CHUNK_99      = 0x78,
        GPSTORAGE_CHUNK_100     = 0x79,
        GPSTORAGE_CHUNK_101     = 0x7A,
        GPSTORAGE_CHUNK_102     = 0x7B,
        GPSTORAGE_CHUNK_103     = 0x7C,
        GPSTORAGE_CHUNK_104     = 0x7D,
        GPSTORAGE_CHUNK_105     = 0x7E,
        GPSTORAGE_CHUNK_106     = 0x7F,
        /// <summary>
        /// Chunk 107 at 0x80 is the first position with the byte's top bit set, and all positions
        /// still fit in the byte type.
        /// </summary>
        GPSTORAGE_CHUNK_107     = 0x80,
        GPSTORAGE_CHUNK_108     = 0x81,
        GPSTORAGE_CHUNK_109     = 0x82,
        GPSTORAGE_CHUNK_110     = 0x83,
        GPSTORAGE_CHUNK_111     = 0x84,
        GPSTORAGE_CHUNK_112     = 0x85,
        GPSTORAGE_CHUNK_113     = 0x86,
        GPSTORAGE_CHUNK_114     = 0x87,
        GPSTORAGE_CHUNK_115     = 0x88,
        GPSTORAGE_CHUNK_116     = 0x89,
        GPSTORAGE_CHUNK_117     = 0x8A,
        GPSTORAGE_CHUNK_118     = 0x8B,
        GPSTORAGE_CHUNK_119     = 0x8C,
        GPSTORAGE_CHUNK_120     = 0x8D,
        GPSTORAGE_CHUNK_121     = 0x8E,
        GPSTORAGE_CHUNK_122     = 0x8F,
        GPSTORAGE_CHUNK_123     = 0x90,
        GPSTORAGE_CHUNK_124     = 0x91,
        GPSTORAGE_CHUNK_125     = 0x92,
        GPSTORAGE_CHUNK_126     = 0x93,
        /// <summary>
        /// Chunk 127 at 0x15 + 127 = 148 = 0x94 is the final position, and 0x95 and up have no
        /// member.
        /// </summary>
        GPSTORAGE_CHUNK_127     = 0x94,
    };

#pragma warning restore CS1591
}
