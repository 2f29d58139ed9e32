/*
 * Byte codes 0x01 to 0x03 choose plain-injection lock, module lock or module unlock, with the same
 * values as A71chSetModuleFlavorP2.
 */
namespace AlgoObsariaA7
{
#pragma warning disable CS1591
    /// <summary>
    /// Enumerates module flavors
    /// </summary>
    public enum A71chSetModuleFlavor : byte
    {
        LOCK_PLAIN_INJECTION = 0x01,
        LOCK_MODULE          = 0x02,
        UNLOCK_MODULE        = 0x03,
    };
#pragma warning restore CS1591
}
