/*
 * Gives byte codes for a key pair's source; zero, the default value, is KEYPAIR_UNUSED.
 */
namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates ECC usages
    /// </summary>
    public enum A71chEccKeyPairSource : byte
    {
        KEYPAIR_UNUSED = 0x00,
        KEYPAIR_GENERATE_IN_HSM_PER_DEVICE = 0x01,
        KEYPAIR_GENERATE_IN_DEVICE = 0x02,
    };
#pragma warning restore CS1591
}
