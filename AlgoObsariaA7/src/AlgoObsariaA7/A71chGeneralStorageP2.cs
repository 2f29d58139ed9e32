namespace AlgoObsariaA7
{
#pragma warning disable CS1591

    /// <summary>
    /// A71CH part of General Storage.
    /// </summary>
    public enum A71chGeneralStorageP2 : ushort
    {
        /// <summary>
        /// Size of a general storage chunk.
        /// </summary>
        GP_CHUNK_SIZE = 0x20,
        /// <summary>
        /// Size of the general storage.
        /// </summary>
        GP_STORAGE_SIZE = GP_CHUNK_SIZE * 128,
    };
#pragma warning restore CS1591
}
