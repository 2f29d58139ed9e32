/*
 * Names the APDU error codes of the P2 applet as ushort values from 0x0001 to 0x0049. Values
 * 0x0001 to 0x0022 match A71chApduErrorCode number for number, apart from the names at 0x000B and
 * 0x000C. The codes from 0x0023 onward exist only in this enum. The type is ushort and no member
 * is zero, so the default value matches no code.
 */
namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// APDU error codes as provided in P2 parameter by the A71CH Applet.
    /// </summary>
    public enum A71chApduErrorCodeP2 : ushort
    {
    	/// <summary>
    	/// ERROR_OK is 0x0001, so a success test must compare against this member; a zero value is
    	/// not success.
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
    	/// Here 0x000B and 0x000C describe unexpected injection-lock and SCP channel states, while
    	/// the same numbers in A71chApduErrorCode carry cannot-set names.
    	/// </summary>
    	ERROR_UNEXPECTED_INJECTIONLOCK_STATE                            = 0x000B,
    	ERROR_UNEXPECTED_SCPCHANNEL_STATE                               = 0x000C,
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
    	/// As in the other error enum, 0x001B to 0x001F have no members, so the sequence resumes at
    	/// 0x0020.
    	/// </summary>
    	ERROR_KEYPAIR_LOCKED = 0x0020,
    	ERROR_UNEXPECTED_APPLETINFO_STATE                               = 0x0021,
    	ERROR_LOOKUP_TABLE_UNKNOWN_OFFSET                               = 0x0022,
        /// <summary>
        /// From 0x0023 on, the codes have no counterpart in A71chApduErrorCode, so casting one of
        /// them to that type gives an unnamed value.
        /// </summary>
        ERROR_SCP_INIT_UPDATE_FAILED                                    = 0x0023,
        ERROR_SYMKEY_LOCKED                                             = 0x0024,
        ERROR_SYM_KEY_VALIDATION_FAILED                                 = 0x0025,
        ERROR_NULLVALUE                                                 = 0x0026,
        ERROR_INVALID_SIGNATURE                                         = 0x0027,
        ERROR_DEVICE_WRONG_SOFT_RESET                                   = 0x0028,
        ERROR_DEVICE_SOFT_RESET                                         = 0x0029,
        ERROR_DEVICE_PARAM_EXCHANGE                                     = 0x002A,
        ERROR_DEVICE_WRONG_PARAM                                        = 0x002B,
        ERROR_SCP_IS_MANDATORY                                          = 0x002C,
        ERROR_UNEXPECTED_ROM_SIZE                                       = 0x002D,
        ERROR_RESTRICTED_KEYPAIR                                        = 0x002E,
        ERROR_UNEXPECTED_NUMBER_OF_SHAREDKEYS                           = 0x002F,
        ERROR_EXCEEDED_NUMBER_OF_SHAREDKEYS                             = 0x0030,
        ERROR_ZERO_NUMBER_OF_SHAREDKEYS                                 = 0x0031,
        ERROR_INVALID_SERIAL_NUMBER                                     = 0x0032,
        ERROR_KWARGS_NOT_FOUND                                          = 0x0033,
        ERROR_CERT_NOT_FOUND                                            = 0x0034,
        ERROR_INVALID_JSON_PARAM                                        = 0x0035,
        ERROR_INVALID_CERT_SIZE                                         = 0x0036,
        ERROR_INVALID_OFFSET_LEN                                        = 0x0037,
        ERROR_FREEZE_KEYPAIR_CERT                                       = 0x0038,
        /// <summary>
        /// After 0x0039 the values skip to 0x0040, so 0x003A through 0x003F match no member and
        /// Enum.IsDefined is false for them.
        /// </summary>
        ERROR_INJECT_KEYPAIR                                            = 0x0039,
        /// <summary>
        /// 0x0040 is 64 in decimal, so this member and the nine after it span 64 to 73, six values
        /// past 0x0039 (57).
        /// </summary>
        ERROR_INVALID_SETTING_FREEZE_GP_STORAGE                         = 0x0040,
        ERROR_INVALID_SETTING_OBJECT_TYPE                               = 0x0041,
        ERROR_MAX_NUMBER_OF_MEMORY_RANGES                               = 0x0042,
        ERROR_DEVICE_KEYPAIR1_ALREADY_WRITTEN                           = 0x0043,
        ERROR_DEVICE_KEYPAIR1_NOT_WRITTEN                               = 0x0044,
        ERROR_TOO_LESS_LOOKUP_TABLE_ENTRIES                             = 0x0045,
        ERROR_TOO_MANY_LOOKUP_TABLE_ENTRIES                             = 0x0046,
        /// <summary>
        /// ERROR_UNEXPECTED_COMMAND_RESPONSE at 0x0047 is a separate code from
        /// ERROR_UNEXPECTED_RESPONSE_VALUE at 0x0004, and the two do not match each other when
        /// errors are compared.
        /// </summary>
        ERROR_UNEXPECTED_COMMAND_RESPONSE                               = 0x0047,
        ERROR_INCORRECT_LOOKUP_TABLE = 0x0048,
        /// <summary>
        /// 0x0049 is the highest named code, and any larger value has no member.
        /// </summary>
        ERROR_INVOKE_PROVIDE_CHIP_DATA = 0x0049,
    };
#pragma warning restore CS1591
}
