namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Base of the key identifiers OR-ed with the slot index into P1 of the HMAC-SHA256 command of
    /// the Syrera step. The chip computes the HMAC with the symmetric secret in the slot P1 names,
    /// and the secret to check was just written with P1 equal to the slot, so the shared secrets
    /// start at identifier 0x00.
    /// </summary>
    public enum A71chKeyIdentifier : byte
    {
        kHSMKeyObjectIdSharedSecretStarts = 0x00,
    };
#pragma warning restore CS1591
}
