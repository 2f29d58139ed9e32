namespace AlgoObsariaA7
{
    /// <summary>
    /// Public key lengths of the P2 public-key step: 64 bytes X || Y, or 65 bytes with the 0x04
    /// header in front.
    /// </summary>
    public static class ObsariaA71chSettingsP2
    {
        public const byte PUBLIC_KEY_LENGHT_64_WITHOUT_SLASH = 64;
        public const byte PUBLIC_KEY_LENGHT_65_WITH_SLASH = 65;
    }
}
