/*
 * Indexes three configuration keys; the P2 credential map places CONFIGKEY_n at 0x08 plus this
 * index.
 */
namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    public enum A71chConfigKeyIndexP2 : byte
    {
        CFG_KEY_IDX_MODULE_LOCK = 0x00,
        CFG_KEY_IDX_PRIVATE_KEYS = 0x01,
        CFG_KEY_IDX_PUBLIC_KEYS = 0x02
    };
#pragma warning restore CS1591
}
