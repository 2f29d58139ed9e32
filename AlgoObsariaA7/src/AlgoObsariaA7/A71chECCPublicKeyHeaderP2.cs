namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Header byte put in front of the 64 bytes X || Y of a public key: 0x04 marks the
    /// uncompressed point, as the callers' comments say.
    /// </summary>
    public enum A71chECCPublicKeyHeaderP2 : byte
    {
        WITHOUTSLASH_INCLUSIVE = 0x04,
    };
#pragma warning restore CS1591
}
