namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Injection lock state values
    /// </summary>
    public enum A71chInjectionLockState : byte
    {
        /// <summary>
        /// Starts at 0x01; zero, the default value, matches neither lock state.
        /// </summary>
        INJECTION_LOCKED    = 0x01,
        INJECTION_UNLOCKED  = 0x02,
    };
#pragma warning restore CS1591
}
