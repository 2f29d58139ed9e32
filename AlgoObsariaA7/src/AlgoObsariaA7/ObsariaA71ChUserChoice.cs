namespace AlgoObsariaA7
{
    /// <summary>
    /// A lock flag of the A71CH product properties: the OEM asks for the object to be locked.
    /// </summary>
    public enum ObsariaA71ChUserChoice : byte
    {
        SET_LOCKED = 0x01,
    };
}
