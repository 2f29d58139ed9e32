namespace AlgoObsariaA70
{
    /// <summary>
    /// Control bytes of the smart-card protocol layer; BLOCK_ACK (0x0F) wakes the device before a
    /// command, as the A71CH commands send it.
    /// </summary>
    public static class A7_SC_P2_PROTOCOL_LAYER
    {
        public const byte BLOCK_ACK = 0x0F;
    }
}
