namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates GP chunk states
    /// </summary>
    public enum A71chGpChunkState : byte
    {
        /// <summary>
        /// UNKNOWN is 0xFF, not zero, so the default value reads as UNLOCKED.
        /// </summary>
        UNKNOWN = 0xFF,
        UNLOCKED = 0x00,
        LOCKED = 0x01,
    };
#pragma warning restore CS1591
}
