namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerator with reset flavor values.
    /// </summary>
    public enum A71chResetFlavorP2 : byte
    {
        /// <summary>
        /// Same single value 0xEA as A71chResetFlavor; zero matches no flavor.
        /// </summary>
        FULL_RESET = 0xEA,
    };
#pragma warning restore CS1591
}
