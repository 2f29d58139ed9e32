namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Root CA public key options in the P2 product properties. 1 means the key comes from the
    /// host: the properties step reads the key only when the option byte is exactly 1. 2 means
    /// the module fills the slot with a random key, which the P2 helper reports as "provisioned
    /// with random value". Key A can only come from the host.
    /// </summary>
    public enum A71chPublicKeyOptionP2 : byte
    {
        A_HOST_VERIFIER = 0x01,
        B_HOST_VERIFIER = 0x01,
        B_MODULE_LEVEL_RANDOM = 0x02,
        C_HOST_VERIFIER = 0x01,
        C_MODULE_LEVEL_RANDOM = 0x02,
    };
#pragma warning restore CS1591
}
