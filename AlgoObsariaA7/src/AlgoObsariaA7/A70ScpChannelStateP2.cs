namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates SCP channel states P2 values.
    /// </summary>
    public enum A70ScpChannelStateP2 : byte
    {
#pragma warning restore CS1591

        /// <summary>
        /// SCP03 is Mandatory.
        /// </summary>
        MANDATORY = 0x01,
        /// <summary>
        /// SCP03 is not yet set, not Mandatory. SCP03 can be set.
        /// </summary>
        NOT_REQUIRED = 0x02,
        /// <summary>
        /// The channel secrets are set.
        /// </summary>
        KEYS_SET = 0x03,
    };
}
