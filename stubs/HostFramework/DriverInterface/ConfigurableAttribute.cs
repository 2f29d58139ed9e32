// Stand-in for the host framework's driver interface (DataIO.Viper.DriverInterface.Driver): the
// attribute that marks a driver property as a setting the host shows and stores.
using System;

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

    /// <summary>
    /// Marks a property as a setting of the driver.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(ConfigurationAccess access)
        {
            Access = access;
        }

        /// <summary>
        /// Who may change the setting.
        /// </summary>
        public ConfigurationAccess Access { get; }
    }
}
