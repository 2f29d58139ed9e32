namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates Aes usage.
    /// </summary>
    public enum A71chAesModeOfOperation : byte
    {
#pragma warning restore CS1591

        /// <summary>
        /// Only ECB and CBC are listed; ECB is zero, the default value.
        /// </summary>
        ECB = 0x00,
        CBC = 0x01,
    };
}
