using System;
using System.IO;
using System.Linq;
using AlgoI2C;
using AlgoI2CPhy;
using EmulatedChip;
using HostRun;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// What the tests of the three A70 drivers share: a folder for the chip's state file and a
    /// general-purpose data file, and runs of the example host on them.
    /// </summary>
    public abstract class A70DriverTests : IDisposable
    {
        protected const string Operate = "DeviceStateSelection=OperateState";

        private readonly string _driver;

        protected A70DriverTests(string driver, int dataLength)
        {
            _driver = driver;
            Dir = Path.Combine(Path.GetTempPath(), "a70-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Chip = Path.Combine(Dir, "chip.json");
            Gp = Path.Combine(Dir, "gp.bin");
            var data = new byte[dataLength];
            new Random(dataLength).NextBytes(data);
            File.WriteAllBytes(Gp, data);
        }

        protected string Dir { get; }

        protected string Chip { get; }

        protected string Gp { get; }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Data programming of the data file, then a read job that gives the same bytes back.
        /// </summary>
        protected void AssertAReadJobGivesTheDataBack()
        {
            string read = Path.Combine(Dir, "gp.read");
            string output;

            Assert.Equal(0, Run(out output, "--chip", Chip, "JobProcessEnum=DataProgramming", "--data", "General Purpose=" + Gp));
            Assert.Equal(0, Run(out output, "--chip", Chip, "JobProcessEnum=DataProgramming", "--put", "algo_read", "--data", "General Purpose=" + read));

            byte[] data = File.ReadAllBytes(Gp);
            Assert.Equal(data, File.ReadAllBytes(read).Take(data.Length));
        }

        /// <summary>
        /// Validate with the default settings asks for the device state; the empty-socket test is
        /// False with an A70 and True without a chip.
        /// </summary>
        protected void AssertValidateAsksForTheDeviceStateAndTheEmptySocketTestWorks()
        {
            string output;
            Assert.Equal(1, Run(out output, "--chip", Chip));
            Assert.Contains("Please define the 'Device State'.", output);

            Assert.Equal(0, Run(out output, "--chip", Chip, Operate, "--empty-socket"));
            Assert.Contains("Empty socket: False", output);
            Assert.Equal(0, Run(out output, "--no-chip", Operate, "--empty-socket"));
            Assert.Contains("Empty socket: True", output);
        }

        /// <summary>
        /// A file of examples/HostRun/data, from the test assembly in tests/Security.Tests/bin/CONFIG/TFM.
        /// </summary>
        internal static string ExampleData(string name)
        {
            string bin = Path.GetDirectoryName(new Uri(typeof(A70DriverTests).Assembly.CodeBase).LocalPath);
            return Path.Combine(bin, "..", "..", "..", "..", "..", "examples", "HostRun", "data", name);
        }

        /// <summary>
        /// Runs the driver with the arguments on the emulated chip, or with another appliance (or
        /// socket) when one is given.
        /// </summary>
        protected int Run(out string output, IProvideChipData appliance, IAlgoI2CApi socket, params string[] args)
        {
            var writer = new StringWriter();
            HostOptions options = HostOptions.Parse(new[] { _driver }.Concat(args).ToArray());
            int result = appliance == null && socket == null
                ? new HostRunner(writer).Run(options)
                : new HostRunner(writer).Run(options, socket ?? (options.NoChip ? new EmptySocket() : null), appliance ?? new SecureAppliance.Appliance());
            output = writer.ToString();
            return result;
        }

        protected int Run(out string output, params string[] args)
        {
            return Run(out output, null, null, args);
        }
    }
}
