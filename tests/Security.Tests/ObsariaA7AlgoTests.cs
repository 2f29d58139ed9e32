using System;
using System.IO;
using System.Linq;
using EmulatedChip;
using HostRun;
using SecureAppliance;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The jobs of ObsariaA7Algo (A70) as the example host runs them, on the emulated A70 and the
    /// appliance stand-in.
    /// </summary>
    public class ObsariaA7AlgoTests : IDisposable
    {
        private const string A7 = "AlgoObsariaA7.ObsariaA7Algo";
        private const string Operate = "DeviceStateSelection=OperateState";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "a7-" + Guid.NewGuid().ToString("N"));
        private readonly string _chip;
        private readonly string _gp;

        public ObsariaA7AlgoTests()
        {
            Directory.CreateDirectory(_dir);
            _chip = Path.Combine(_dir, "chip.json");
            _gp = Path.Combine(_dir, "gp.bin");
            var data = new byte[1000];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(_gp, data);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ProvisioningABlankChipWritesDataCertificateAndKeysAndSwitchesToOperate()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", _chip, Operate, "--data", "General Purpose=" + _gp));

            Assert.Contains("Run: OBSARIA A70 - Challenge Chip", output);
            string info = output.Substring(output.IndexOf("Device info:"));
            Assert.Contains("\"Certificate\":\" 30 82", info);
            Assert.Contains("\"AdminKey\":\" 68 BE 04 05", info);
            Assert.Contains("\"Lifecycle\": \"Operate\"", File.ReadAllText(_chip));
        }

        [Fact]
        public void WithoutRootCaKeyBTheChipsRandomKeyFillsIt()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", _chip, Operate, "EnableFillRootCaKeyWithRandom=true",
                "--appliance", ExampleData("appliance-no-key-b.json")));

            string info = output.Substring(output.IndexOf("Device info:"));
            Assert.Matches("\"RootCaKey2\":\"( [0-9A-F]{2}){64}\"", info);
            Assert.DoesNotContain("\"RootCaKey2\":\" 00 00 00 00", info);
        }

        [Fact]
        public void VerificationOnlyPassesOnAProvisionedChipAndFailsOnABlankOne()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", _chip, Operate));
            Assert.Equal(0, Run(out output, "--chip", _chip, Operate, "JobProcessEnum=SecureVerifyOnly"));
            Assert.Contains("\"Certificate\":\" 30 82", output);

            Assert.Equal(1, Run(out output, "--chip", Path.Combine(_dir, "blank.json"), Operate, "JobProcessEnum=SecureVerifyOnly"));
            Assert.Contains("FAILED: WriteFail: Unexpected Format of Public Key", output);
        }

        [Fact]
        public void DataProgrammedInTheWholeRegionIsReadBackByAReadJob()
        {
            var data = new byte[6211];
            new Random(6211).NextBytes(data);
            File.WriteAllBytes(_gp, data);
            string read = Path.Combine(_dir, "gp.read");
            string output;

            Assert.Equal(0, Run(out output, "--chip", _chip, "JobProcessEnum=DataProgramming", "--data", "General Purpose=" + _gp));
            Assert.Equal(0, Run(out output, "--chip", _chip, "JobProcessEnum=DataProgramming", "--put", "algo_read", "--data", "General Purpose=" + read));

            Assert.Equal(data, File.ReadAllBytes(read));
        }

        [Fact]
        public void ValidateAsksForTheDeviceStateAndConfigureStateLeavesTheChipInConfigure()
        {
            string output;
            Assert.Equal(1, Run(out output, "--chip", _chip));
            Assert.Contains("Validation error: 36: Please define the 'Device State'.", output);

            Assert.Equal(0, Run(out output, "--chip", _chip, "DeviceStateSelection=ConfigureState"));
            Assert.Contains("\"Lifecycle\": \"Configure\"", File.ReadAllText(_chip));
        }

        [Fact]
        public void EmptySocketTestTellsAnA70FromNoChip()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", _chip, Operate, "--empty-socket"));
            Assert.Contains("Empty socket: False", output);

            Assert.Equal(0, Run(out output, "--no-chip", Operate, "--empty-socket"));
            Assert.Contains("Empty socket: True", output);
        }

        [Fact]
        public void ACertificateTheApplianceRefusesStopsProvisioning()
        {
            var options = HostOptions.Parse(new[] { A7, "--chip", _chip, Operate });
            var output = new StringWriter();

            int result = new HostRunner(output).Run(options, new A70Chip(_chip), new HostRunTests.CertificateCorrupter(new Appliance()));

            Assert.Equal(1, result);
            Assert.Contains("FAILED: OutOfRange: Certificate from device was failed by the Secure Appliance.", output.ToString());
            Assert.DoesNotContain("Run: OBSARIA A70 -  Switch Operational State", output.ToString());
        }

        [Fact]
        public void AMemoryByteThatDiffersOnVerifyIsReported()
        {
            var options = HostOptions.Parse(new[] { A7, "--chip", _chip, "JobProcessEnum=DataProgramming", "--data", "General Purpose=" + _gp });
            var output = new StringWriter();

            int result = new HostRunner(output).Run(options, new HostRunTests.GpWriteCorrupter(new A70Chip(_chip)), new Appliance());

            Assert.Equal(1, result);
            Assert.Contains("FAILED: VerifyFail: Data in EEPROM does not match the expected value.", output.ToString());
        }

        /// <summary>
        /// A file of examples/HostRun/data, from the test assembly in tests/Security.Tests/bin/CONFIG/TFM.
        /// </summary>
        internal static string ExampleData(string name)
        {
            string bin = Path.GetDirectoryName(new Uri(typeof(ObsariaA7AlgoTests).Assembly.CodeBase).LocalPath);
            return Path.Combine(bin, "..", "..", "..", "..", "..", "examples", "HostRun", "data", name);
        }

        private static int Run(out string output, params string[] args)
        {
            var writer = new StringWriter();
            int result = new HostRunner(writer).Run(HostOptions.Parse(new[] { A7 }.Concat(args).ToArray()));
            output = writer.ToString();
            return result;
        }
    }
}
