namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates transport lock state P2 values.
    /// </summary>
    public enum A70TransportLockStateP2 : byte
    {
#pragma warning restore CS1591

        /// <summary>
        /// Values start at 0x01, so the default value zero matches no lock state.
        /// </summary>
        MODULE_LOCKED = 0x01,
        MODULE_UNLOCKED = 0x02,
        MODULE_ALLOW_LOCK = 0x03,
    };
}
