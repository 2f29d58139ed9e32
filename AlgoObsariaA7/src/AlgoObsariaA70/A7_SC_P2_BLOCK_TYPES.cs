namespace AlgoObsariaA70
{
    /// <summary>
    /// Type of a smart-card block; INS_AND_DATA is a plain information block carrying a command
    /// and its data, sent without extra delay.
    /// </summary>
    public enum A7_SC_P2_BLOCK_TYPES : uint
    {
        INS_AND_DATA = 0x00,
    };
}
