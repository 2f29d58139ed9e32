namespace AlgoObsariaA70
{
    /// <summary>
    /// Transport registers (PCBs) of the smart-card layer read while starting communication: the
    /// answer to reset and the parameter exchange, as the A71CH start sequence reads them.
    /// </summary>
    public enum A7_SC_P1_CODES : byte
    {
        CMD_ATR = 0x2F,
        CMD_PAR = 0xFF,
    };
}
