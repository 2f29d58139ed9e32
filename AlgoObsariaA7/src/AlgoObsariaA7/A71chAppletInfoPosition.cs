namespace AlgoObsariaA7
{
    /// <summary>
    /// Positions in the A71CH applet info: the debug mode in the low nibble of byte 1, the
    /// transport lock in the low nibble of byte 2, SCP state and injection lock in byte 3 (as
    /// A71chAppletInfoIndex names them).
    /// </summary>
    public enum A71chAppletInfoPosition : byte
    {
        OPERATING_MODE_INDEX = 0x01,
        LOCK_STATE_INDEX = 0x02,
        INJECTION_STATE_INDEX = 0x03,
    };
}
