namespace AlgoObsariaA7
{
    /// <summary>
    /// Kind of A71CH security object whose credential state is checked: GP storage chunks report
    /// ABSENT even when written, other objects INITIALIZED.
    /// </summary>
    public enum ObsariaA71chSecurityObject : byte
    {
        ECC_KEY_PAIR = 0x01,
        GP_STORAGE = 0x02,
    };
}
