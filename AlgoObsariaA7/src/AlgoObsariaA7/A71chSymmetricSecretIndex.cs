/*
 * Indexes eight symmetric secrets, 0x00 to 0x07; the credential map places SYMKEY_n at 0x0B plus
 * this index, so index 7 maps to 0x12.
 */
namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates symmetric secret indexes
    /// </summary>
    public enum A71chSymmetricSecretIndex : byte
    {
        SYMSECRET_INDEX_0 = 0x00,
        SYMSECRET_INDEX_1 = 0x01,
        SYMSECRET_INDEX_2 = 0x02,
        SYMSECRET_INDEX_3 = 0x03,
        SYMSECRET_INDEX_4 = 0x04,
        SYMSECRET_INDEX_5 = 0x05,
        SYMSECRET_INDEX_6 = 0x06,
        SYMSECRET_INDEX_7 = 0x07,
    };
};
