namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates public key indexes
    /// </summary>
    public enum A71chPublicKeyIndexP2 : byte
    {
#pragma warning restore CS1591

        /// <summary>
        /// Same values as A71chPublicKeyIndex; index 1 maps to PUBLICKEY_1 at 0x06.
        /// </summary>
        PUBLICKEY_INDEX_0 = 0x00,
        PUBLICKEY_INDEX_1 = 0x01,
        PUBLICKEY_INDEX_2 = 0x02,
    };
}
