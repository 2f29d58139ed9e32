namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates Counter indexes
    /// </summary>
    public enum A71chCounterIndexP2 : byte
    {
        /// <summary>
        /// COUNTER_INDEX_0
        /// </summary>
        COUNTER_INDEX_0 = 0x00,
        /// <summary>
        /// COUNTER_INDEX_1
        /// </summary>
        COUNTER_INDEX_1 = 0x01,
    };
#pragma warning restore CS1591
}
