namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    ///	 Enumerates the type of objects that can be written in the GP Storage.
    /// </summary>
    public enum A71chObjectTypeP2 : byte
    {
        /// <summary>
        /// Same values as A71chObjectType, so a cast between the two keeps the object type.
        /// </summary>
        CERTIFICATE     = 0x09,
        LOGICAL_DATA    = 0x0A,
    };
#pragma warning restore CS1591
}
