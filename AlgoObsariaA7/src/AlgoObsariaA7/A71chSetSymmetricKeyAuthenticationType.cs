namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// P2 byte of the set symmetric secret command sent by the Syrera step. SetSymSecretCommand
    /// reads this byte as the wrapping indicator; the keys are plain 16-byte values, so it is the
    /// unwrapped value 0x01, the same byte ObsariaA70WriteSymmetricKeys passes for its plain keys.
    /// </summary>
    public enum A71chSetSymmetricKeyAuthenticationType : byte
    {
        SET_SYMM_KEY_AUTH_READ_WRITE = 0x01,
    };
#pragma warning restore CS1591
}
