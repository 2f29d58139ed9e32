namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// P2 byte of the set symmetric secret command sent by the P2 step. SetSymSecretCommand reads
    /// this byte as the wrapping indicator; the keys are plain 16-byte values, so it is the
    /// unwrapped value 0x01, the same byte ObsariaA70WriteSymmetricKeys passes for its plain keys.
    /// </summary>
    public enum A71chHostMacSessionStateP2 : byte
    {
        END_SECURE_SESSION = 0x01,
    };
#pragma warning restore CS1591
}
