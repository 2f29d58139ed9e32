namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates Module Infos
    /// </summary>
    public enum A71chModuleInfoTypeP2 : byte
    {
#pragma warning restore CS1591

        /// <summary>
        /// Unique ID of the Module
        /// </summary>
        UNIQUE_ID = 0x01,
        /// <summary>
        /// AVailable memory
        /// </summary>
        MEMORY = 0x02,
        /// <summary>
        /// Type and state of module.
        /// </summary>
        APPLET_INFO = 0x03,
        /// <summary>
        /// Session POLICY of the Module
        /// </summary>
        CREDENTIAL_INFO = 0x04,
        /// <summary>
        /// A71ch part of the challenge/response algoritm.
        /// Bytes 8 to 11 of the random challenge
        /// Bytes 28 to 31 of the response challenge
        /// </summary>
        CHALLENGE = 0x05,
    };
}
