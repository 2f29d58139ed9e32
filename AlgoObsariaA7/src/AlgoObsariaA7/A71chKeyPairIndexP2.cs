/*
 * Indexes four key pairs, 0x00 to 0x03; A71chCredentialStatusMapP2 names positions 0x01 to 0x04
 * KEYPAIR_1 to KEYPAIR_4.
 */
namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates key pair indexes
    /// </summary>
    public enum A71chKeyPairIndexP2 : byte
    {
        KEYPAIR_INDEX_0 = 0x00,
        KEYPAIR_INDEX_1 = 0x01,
        KEYPAIR_INDEX_2 = 0x02,
        KEYPAIR_INDEX_3 = 0x03,
    };

#pragma warning restore CS1591
}
