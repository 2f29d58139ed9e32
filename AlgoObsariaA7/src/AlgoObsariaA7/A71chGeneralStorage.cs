namespace AlgoObsariaA7
{
#pragma warning disable CS1591

    /// <summary>
    /// Algo Access to the general storage
    /// </summary>
    public enum A71chGeneralStorage : ushort
    {
        /// <summary>
        /// Algo Size of a chunk (fragment) of general storage
        /// </summary>
        GP_CHUNK_SIZE = 0x20,
        /// <summary>
        /// 128 chunks of 0x20 bytes: 0x20 times 128 is 0x1000, or 4096 bytes.
        /// </summary>
        GP_STORAGE_SIZE        = GP_CHUNK_SIZE * 128,
    };

#pragma warning restore CS1591
}
