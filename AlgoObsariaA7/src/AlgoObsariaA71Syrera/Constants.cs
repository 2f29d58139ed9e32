namespace AlgoObsariaA71Syrera
{
    /// <summary>
    /// Sizes used by the Syrera steps.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Length of an AES-128 key in bytes, as ConstantsP2.AES_KEY_LEN.
        /// </summary>
        public const int AES128KeyLength = 16;
    }
}
