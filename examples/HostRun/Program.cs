using System;

namespace HostRun
{
    /// <summary>
    /// Runs one driver's job as the programmer host does, on the emulated chip and the appliance
    /// stand-in. See HostRunner for the arguments.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            HostOptions options;
            try
            {
                options = HostOptions.Parse(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(HostOptions.Usage);
                return 2;
            }

            return new HostRunner(Console.Out).Run(options);
        }
    }
}
