// Stand-in for the host framework's driver interface (DataIO.Viper.DriverInterface.Driver): the
// manufacturer record a driver names for its device.
namespace DataIO.Viper.DriverInterface.Driver
{
    /// <summary>
    /// A device manufacturer as the host lists it.
    /// </summary>
    public class DeviceManufacturer
    {
        public DeviceManufacturer(string displayName, string shortCode, int id)
        {
            DisplayName = displayName;
            ShortCode = shortCode;
            Id = id;
        }

        public string DisplayName { get; }

        public string ShortCode { get; }

        /// <summary>
        /// Numeric manufacturer id; wider than a byte.
        /// </summary>
        public int Id { get; }
    }
}
