namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerator with reset flavor values.
    /// </summary>
    public enum A71chResetFlavor : byte
    {
        /// <summary>
        /// Only FULL_RESET is listed; the default value zero is not a reset flavor.
        /// </summary>
        FULL_RESET = 0xEA,
    };
#pragma warning restore CS1591
}
