/*
 * Gives names to the APDU error codes the applet reports, as ushort values from 0x0001 to 0x0022
 * with one gap in the sequence.
 */
namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// APDU error codes as provided by the A71CH Applet
    /// </summary>
    public enum A71chApduErrorCode : ushort
    {
        /// <summary>
        /// Success is 0x0001, not zero, so the default value of this enum, zero, matches no member
        /// and does not mean success.
        /// </summary>
        ERROR_OK = 0x0001,
        ERROR_UNKNOWN                                                   = 0x0002,
        ERROR_CONSUMED_NUMBER_OF_ATTEMPTS                               = 0x0003,
        ERROR_UNEXPECTED_RESPONSE_VALUE                                 = 0x0004,
        ERROR_INCORRECT_KEY_LENGTH                                      = 0x0005,
        ERROR_OFFSET_LENGTH_NOT_ALIGNED                                 = 0x0006,
        ERROR_OFFSET_OUT_OF_BOUND                                       = 0x0007,
        ERROR_LENGTH_OUT_OF_BOUND                                       = 0x0008,
        ERROR_ARRAY_SIZE                                                = 0x0009,
        ERROR_CANNOT_INJECT                                             = 0x000A,
        /// <summary>
        /// Here 0x000B and 0x000C carry credential-locking names. A71chApduErrorCodeP2 gives the
        /// same two numbers different names, so a numeric cast between the two enums changes the
        /// name the value reports.
        /// </summary>
        ERROR_CANNOT_SET_INJECTION_LOCKED                               = 0x000B,
        ERROR_CANNOT_SET_CREDENTIAL_LOCKED                              = 0x000C,
        ERROR_INVALID_PARAMETER                                         = 0x000D,
        ERROR_SCP_HAS_KEYS                                              = 0x000E,
        ERROR_SECURITY_OBJECT_IS_LOCKED                                 = 0x000F,
        ERROR_GP_STORAGE_IS_LOCKED                                      = 0x0010,
        ERROR_CERT_VALIDATION_FAILED                                    = 0x0011,
        ERROR_GP_DATA_VALIDATION_FAILED                                 = 0x0012,
        ERROR_GP_FREEZE_VALIDATION_FAILED                               = 0x0013,
        ERROR_CREATE_CERT_FAILED                                        = 0x0014,
        ERROR_HASH_VALIDATION_FAILED                                    = 0x0015,
        ERROR_UNEXPECTED_DEBUG_MODE_STATE                               = 0x0016,
        ERROR_UNEXPECTED_MODULE_STATE                                   = 0x0017,
        ERROR_UNEXPECTED_SECURITY_OBJECT_STATE                          = 0x0018,
        ERROR_KEYPAIR_ABSENT_AND_UNLOCKED                               = 0x0019,
        ERROR_MODULE_IS_LOCKED                                          = 0x001A,
        /// <summary>
        /// The codes jump from 0x001A to 0x0020. Values 0x001B through 0x001F have no member, so
        /// casting one of them gives an unnamed value and Enum.IsDefined returns false for it.
        /// </summary>
        ERROR_KEYPAIR_LOCKED = 0x0020,
        ERROR_UNEXPECTED_APPLETINFO_STATE                               = 0x0021,
        /// <summary>
        /// 0x0022 is the highest code named here, while the P2 enum carries on past it.
        /// </summary>
        ERROR_LOOKUP_TABLE_UNKNOWN_OFFSET                               = 0x0022,
    };
#pragma warning restore CS1591
}
