namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates Aes padding method.
    /// </summary>
    public enum A71chAesPadding : byte
    {
#pragma warning restore CS1591

        /// <summary>
        /// NONE is 0x01, so the default value zero matches no padding member.
        /// </summary>
        NONE = 0x01
    };
}
