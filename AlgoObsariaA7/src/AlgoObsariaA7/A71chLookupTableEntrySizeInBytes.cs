namespace AlgoObsariaA7
{
    /// <summary>
    /// Size of the A71CH GP storage lookup table: a count, a reserved byte and five 6-byte
    /// entries (ObsariaA71CHHelper.SetGpStorageLookupTable).
    /// </summary>
    public enum A71chLookupTableEntrySizeInBytes : ushort
    {
        LOOKUP_TABLE_SIZE = 32,
    };
}
