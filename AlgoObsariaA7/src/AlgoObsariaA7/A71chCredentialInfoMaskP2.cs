namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Masks splitting a credential map byte: the low nibble holds the lock state (0x05 unlocked,
    /// 0x0F locked) and the high nibble the initialization state (0x50 initialized, 0xA0 absent),
    /// as in A71chCredentialStateP2.
    /// </summary>
    public enum A71chCredentialInfoMaskP2 : byte
    {
        CREDENTIAL_STATE_MASK = 0x0F,
        INITIALIZATION_STATE_MASK = 0xF0,
    };
#pragma warning restore CS1591
}
