namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates mode of operation of command AlgoA7.SetKeyPair()
    /// </summary>
    public enum A71chSetKeyPairMode : byte
    {
#pragma warning restore CS1591
        /// <summary>
        /// Generate A keypair
        /// </summary>
        GENERATE_KEYPAIR = 0x00,
        /// <summary>
        /// Inject the private key
        /// </summary>
        INJECT_PLAIN_KEYPAIR = 0x01,
        /// <summary>
        /// Inject a wrapped private key
        /// </summary>
        INJECT_WRAPPED_KEYPAIR = 0x02,
    };
}
