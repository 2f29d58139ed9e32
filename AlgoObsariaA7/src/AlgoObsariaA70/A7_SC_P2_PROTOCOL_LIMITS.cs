namespace AlgoObsariaA70
{
    /// <summary>
    /// Delay passed to the I2C API with each smart-card transfer, as the A71CH commands use it.
    /// </summary>
    public enum A7_SC_P2_PROTOCOL_LIMITS : uint
    {
        DELAY_US = 200,
    };
}
