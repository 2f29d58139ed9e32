namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates debug modes
    /// </summary>
    public enum A71chDebugModeP2 : byte
    {
#pragma warning restore CS1591

        /// <summary>
        /// Set Debug mode off
        /// </summary>
        OFF = 0x00,
        /// <summary>
        /// Set Debug mode on
        /// </summary>
        ON = 0x01,
    };
}
