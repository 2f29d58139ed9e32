/*
 * Supplies the driver performance figures that IDriverPerformance requires as five settable
 * doubles for erase, blank check, programming, verify and overhead times, each starting at 0.1 and
 * each marked configurable with protected access.
 */
namespace AlgoFoundation
{
    public class AlgoPerformance : DataIO.Viper.DriverInterface.Driver.IDriverPerformance
    {

        /// <summary>
        /// Every time starts at the same 0.1 default, so any value not set through configuration
        /// stays at 0.1.
        /// </summary>
        public AlgoPerformance()
        {
            EraseTime = 0.1;
            BlankCheckTime = 0.1;
            ProgrammingTime = 0.1;
            VerifyTime = 0.1;
            OverheadTime = 0.1;
        }

        [DataIO.Viper.DriverInterface.Driver.Configurable(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Protected)]
        public double EraseTime { get; set; }
        [DataIO.Viper.DriverInterface.Driver.Configurable(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Protected)]
        public double BlankCheckTime { get; set; }
        [DataIO.Viper.DriverInterface.Driver.Configurable(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Protected)]
        public double ProgrammingTime { get; set; }
        [DataIO.Viper.DriverInterface.Driver.Configurable(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Protected)]
        public double VerifyTime { get; set; }
        [DataIO.Viper.DriverInterface.Driver.Configurable(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Protected)]
        public double OverheadTime { get; set; }
    }
}
