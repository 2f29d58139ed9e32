/*
 * Byte values name eight symmetric secret slots, and each value equals its numeric suffix.
 */
namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates symmetric secret index P2 values.
    /// </summary>
    public enum A70SymmetricSecretIndexP2 : byte
    {
#pragma warning restore CS1591

        SYMSECRET_INDEX_0 = 0x00,
        SYMSECRET_INDEX_1 = 0x01,
        SYMSECRET_INDEX_2 = 0x02,
        SYMSECRET_INDEX_3 = 0x03,
        SYMSECRET_INDEX_4 = 0x04,
        SYMSECRET_INDEX_5 = 0x05,
        SYMSECRET_INDEX_6 = 0x06,
        /// <summary>
        /// The last slot is 0x07, and no member covers 0x08 or higher.
        /// </summary>
        SYMSECRET_INDEX_7 = 0x07,
    };
}
