namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates public key indexes
    /// </summary>
    public enum A71chPublicKeyIndex : byte
    {
#pragma warning restore CS1591

        /// <summary>
        /// Three slots 0 to 2; status map entries sit at 0x05 plus the index.
        /// </summary>
        PUBLICKEY_INDEX_0 = 0x00,
        PUBLICKEY_INDEX_1 = 0x01,
        PUBLICKEY_INDEX_2 = 0x02,
    };
}
