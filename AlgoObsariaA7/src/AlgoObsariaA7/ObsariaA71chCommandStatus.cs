namespace AlgoObsariaA7
{
    /// <summary>
    /// Status word of an A71CH response, SW1 in the high byte and SW2 in the low byte.
    /// </summary>
    public enum ObsariaA71chCommandStatus : ushort
    {
        STATUS_OK = 0x9000,
    };
}
