namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates restricted key pair P2 values.
    /// </summary>
    public enum A70RestrictedKeyPairP2 : byte
    {
#pragma warning restore CS1591
        /// <summary>
        /// Restrictions not supported.
        /// </summary>
        NO_RESTRICTIONS = 0x0F,
    };
}
