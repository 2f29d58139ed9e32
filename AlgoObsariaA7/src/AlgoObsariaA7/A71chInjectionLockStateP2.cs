namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Injection lock state values
    /// </summary>
    public enum A71chInjectionLockStateP2 : byte
    {
        /// <summary>
        /// Same values as A71chInjectionLockState, so a cast between the two keeps the state.
        /// </summary>
        INJECTION_LOCKED    = 0x01,
        INJECTION_UNLOCKED  = 0x02,
    };
#pragma warning restore CS1591
}
