namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    ///<summary>
    ///	 Enumerates the type of objects that can be written in the GP Storage.
    ///</summary>
    public enum A71chObjectType : byte
    {
        /// <summary>
        /// Only 0x09 and 0x0A are listed; zero and other bytes match no object type.
        /// </summary>
        CERTIFICATE     = 0x09,
        LOGICAL_DATA    = 0x0A,
    };
#pragma warning restore CS1591
}
