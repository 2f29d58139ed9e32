namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates commands id 
    /// </summary>
    public enum A70ScpCommands : byte
    {
#pragma warning restore CS1591

        /// <summary>
        /// Loads the SCP secrets into the module.
        /// </summary>
        PUT_KEY                 = 0xD8,
        /// <summary>
        /// Start an SCP03 communication channel.
        /// </summary>
        INITIALIZE_UPDATE       = 0x50,
        /// <summary>
        /// Resume the start of an SCP03 communication channel.
        /// </summary>
        EXTERNAL_AUTHENTICATE   = 0x82
    };
}
