// Stand-in for host namespaces that the drivers import without using a type of them. A namespace
// only exists when a type is declared in it, so each holds one empty marker.
namespace AlgoI2CBasic
{
    /// <summary>Marks the namespace of the host's basic I2C helpers.</summary>
    public static class AlgoI2CBasicNamespace { }
}

namespace AlgoIO2
{
    /// <summary>Marks the namespace of the host's second I/O generation.</summary>
    public static class AlgoIO2Namespace { }
}
