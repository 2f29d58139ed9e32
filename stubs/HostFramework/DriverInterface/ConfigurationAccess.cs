// Stand-in for the host framework's driver interface (DataIO.Viper.DriverInterface.Driver): who
// may change a driver setting.
namespace DataIO.Viper.DriverInterface.Driver
{
    /// <summary>
    /// Who may change a configurable property.
    /// </summary>
    public enum ConfigurationAccess
    {
        Custom,
        Engineering,
        Protected,
        R_W,
        ReadWrite,
        ReadWriteAllLines
    }
}
