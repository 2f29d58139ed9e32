namespace AlgoObsariaA7
{
    /// <summary>
    /// Positions in the A71CH select response: the major version, then the minor version in the
    /// high nibble with the debug mode in the low nibble.
    /// </summary>
    public enum A71chRemainingBytesIndex : byte
    {
        VERSION_MAJOR = 0x00,
        VERSION_MINOR = 0x01,
    };
}
