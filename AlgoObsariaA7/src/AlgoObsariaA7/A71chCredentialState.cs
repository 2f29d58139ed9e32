using System;

namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Credential state values
    /// </summary>
    [Flags]
    public enum A71chCredentialState : int
    {
        /// <summary>
        /// Whole byte codes held in an int: UNLOCKED 0x05 and LOCKED 0x0F use the low nibble,
        /// ABSENT 0xA0 and INITIALIZED 0x50 the high.
        /// </summary>
        CREDENTIAL_UNLOCKED     = 0x05,
        CREDENTIAL_LOCKED       = 0x0F,
        CREDENTIAL_ABSENT       = 0xA0,
        //Can be set and modified
        CREDENTIAL_INITIALIZED  = 0x50
    };
#pragma warning restore CS1591
}
