// Stand-in for the host framework's driver interface (DataIO.Viper.DriverInterface.Driver): the
// time estimates a driver reports to the host. Only the members Security uses.
namespace DataIO.Viper.DriverInterface.Driver
{
    /// <summary>
    /// Time estimates, in seconds, that the host reads from a driver to plan a job.
    /// </summary>
    public interface IDriverPerformance
    {
        double EraseTime { get; set; }
        double BlankCheckTime { get; set; }
        double ProgrammingTime { get; set; }
        double VerifyTime { get; set; }
        double OverheadTime { get; set; }
    }
}
