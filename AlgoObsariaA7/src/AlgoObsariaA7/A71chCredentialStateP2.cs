using System;

namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Credential state values
    /// </summary>
    [Flags]
    public enum A71chCredentialStateP2 : int
    {
        /// <summary>
        /// Same four values as A71chCredentialState, so a cast between the two keeps the credential
        /// state.
        /// </summary>
        CREDENTIAL_UNLOCKED     = 0x05,
        CREDENTIAL_LOCKED       = 0x0F,
        CREDENTIAL_ABSENT       = 0xA0,
        //Can be set and modified
        CREDENTIAL_INITIALIZED  = 0x50
    };
#pragma warning restore CS1591
}
