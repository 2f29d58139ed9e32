namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerate key wrapping state.
    /// </summary>
    public enum A70WrappingIndicatorP2 : byte
    {
#pragma warning restore CS1591

        /// <summary>
        /// Keypair is not wrapped.
        /// </summary>
        UNWRAPPED = 0x01,
        /// <summary>
        /// Keypair is wrapped.
        /// </summary>
        WRAPPED = 0x02,
    };
}
