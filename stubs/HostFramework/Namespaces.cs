// Stand-in for host framework namespaces that the drivers import without using a type of them.
// A namespace only exists when a type is declared in it, so each holds one empty marker.
namespace DataIO.Viper.DriverBase.SmartCard
{
    /// <summary>Marks the namespace of the host's smart-card helpers.</summary>
    public static class SmartCardNamespace { }
}

namespace DataIO.Viper.DriverCommon
{
    /// <summary>Marks the namespace of the host's common driver helpers.</summary>
    public static class DriverCommonNamespace { }
}

namespace DataIO.Viper.DriverInterface.Driver.DriverCoupling
{
    /// <summary>Marks the namespace of the host's driver coupling.</summary>
    public static class DriverCouplingNamespace { }
}

namespace DataIO.Viper.DriverInterface.Tagged.Driver
{
    /// <summary>Marks the namespace of the host's tagged driver interface.</summary>
    public static class TaggedDriverNamespace { }
}

namespace DataIO.LogHelpers
{
    /// <summary>Marks the namespace of the host's log helpers.</summary>
    public static class LogHelpersNamespace { }
}

namespace Performance
{
    /// <summary>Marks the namespace of the host's performance counters.</summary>
    public static class PerformanceNamespace { }
}

namespace Viper
{
    /// <summary>Marks the namespace of the host's Viper assembly.</summary>
    public static class ViperNamespace { }
}
