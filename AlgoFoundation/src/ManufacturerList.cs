/*
 * Offers a fixed catalogue of DeviceManufacturer values as static properties, each built from a
 * display name, a short code and a numeric value. Because every property is expression-bodied,
 * each read constructs a new DeviceManufacturer, so two reads of the same property yield distinct
 * objects. Some entries also carry a Description attribute, whose text differs from the display
 * name for Custom and Data I/O.
 */
using System.ComponentModel;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    public class ManufacturerList
    {
        #region Manufacturer
        /// <summary>
        /// Stands for custom algorithms rather than any vendor, as its description states; its
        /// name, code and value follow the same constructor pattern as the real vendors.
        /// </summary>
        [Description("Not a real vendor - Custom Algo")]
        public static DeviceManufacturer Custom => new DeviceManufacturer("Custom", "CUS", 0x7e);

        public static DeviceManufacturer Atmel => new DeviceManufacturer("Atmel", "ATM", 0x69);

        public static DeviceManufacturer BarunElectronics => new DeviceManufacturer("BARUN ELECTRONICS", "BAT", 0x508c);

        public static DeviceManufacturer Cypress => new DeviceManufacturer("Cypress", "CYP", 0x6c);

        /// <summary>
        /// The description gives the full company name, while the display name passed to the
        /// constructor is shorter.
        /// </summary>
        [Description("Data I/O Corporation")]
        public static DeviceManufacturer DataIo => new DeviceManufacturer("Data I/O", "DIO", 0x70);

        [Description("Greenliant")]
        public static DeviceManufacturer Greenliant => new DeviceManufacturer("Greenliant", "GRL", 0x4802);

        [Description("Infineon Technolog.")]
        public static DeviceManufacturer Infineon => new DeviceManufacturer("Infineon Technolog.", "IFN", 0xa2);

        public static DeviceManufacturer Kingston => new DeviceManufacturer("Kingston", "KIN", 0x1eb2);
       
        public static DeviceManufacturer Maxim => new DeviceManufacturer("MAXIM INTEGRATED", "MIP", 0x5096);

        public static DeviceManufacturer Microchip => new DeviceManufacturer("Microchip", "MCT", 0x2c);

        public static DeviceManufacturer Micron => new DeviceManufacturer("Micron", "MTI", 0x79);

        /// <summary>
        /// Unlike the three-letter short codes of every other entry, this one uses the full
        /// seven-letter name as its code.
        /// </summary>
        public static DeviceManufacturer Obsaria => new DeviceManufacturer("OBSARIA Semiconductor", "OBSARIA", 0x23d1);

        public static DeviceManufacturer OnSemi => new DeviceManufacturer("ON SEMI", "ONS", 0x4593);
        
        public static DeviceManufacturer Renesas => new DeviceManufacturer("Renesas", "RTC", 0xaa3);

        public static DeviceManufacturer Rohm => new DeviceManufacturer("Rohm", "RHM", 0x8e);

        public static DeviceManufacturer Samsung => new DeviceManufacturer("Samsung", "SAM", 0x9a);

        public static DeviceManufacturer SanDisk => new DeviceManufacturer("SanDisk", "SDC", 0x62);

        public static DeviceManufacturer SkHynix => new DeviceManufacturer("SK hynix", "SKH", 0x4e7d);
        
        public static DeviceManufacturer Spansion => new DeviceManufacturer("Spansion", "SPA", 0xcd9);

        public static DeviceManufacturer Stm => new DeviceManufacturer("STMicroelectronics", "STM", 0x9e);

        public static DeviceManufacturer Toshiba => new DeviceManufacturer("Toshiba", "TOS", 0x52);

        public static DeviceManufacturer Transcend => new DeviceManufacturer("Transcend", "TRA", 0x41ef);
        #endregion Manufacturer
    }
}
