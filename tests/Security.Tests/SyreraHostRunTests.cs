/*
 * Runs the Syrera driver end to end through HostRunner and checks exit codes and the captured
 * text. Each test gets its own temporary directory holding a chip file and 300 seeded data bytes,
 * and Dispose deletes the directory. Run builds the command line through Args: the driver name,
 * the chip socket, the syrera.settings lines, then the test's arguments, with the data at offset
 * 640 when no --data is given. Calling Run twice on one chip file makes the second job see the
 * chip as the first left it. One test skips the host and calls both GP read steps directly.
 */
using System;
using System.IO;
using System.Linq;
using AlgoObsariaA7;
using AlgoObsariaA71Syrera;
using DataIO.Viper.DriverInterface.Driver;
using EmulatedChip;
using HostRun;
using SecureAppliance;
using ViperExceptions;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The jobs of ObsariaA71AlgoSyrera as the example host runs them through the driver's queue,
    /// on the emulated chip, the appliance stand-in and the HSM stand-in, with the job settings of
    /// examples/HostRun/data/syrera.settings.
    /// </summary>
    public partial class SyreraHostRunTests : IDisposable
    {
        private const string Syrera = "AlgoObsariaA71Syrera.ObsariaA71AlgoSyrera";

        /// <summary>
        /// Found once per test class by walking up from the test binaries until Security.sln is
        /// seen.
        /// </summary>
        private static readonly string Root = FindRoot();

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own directory and chip
        /// file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "syrera-" + Guid.NewGuid().ToString("N"));
        private readonly string _chip;
        private readonly string _data;

        public SyreraHostRunTests()
        {
            Directory.CreateDirectory(_dir);
            _chip = Path.Combine(_dir, "chip.json");
            _data = Path.Combine(_dir, "data.bin");
            // Seed 7 gives the same bytes on every run. Their count, 300, is the size the step
            // lines report, for example "300 bytes at 640".
            var bytes = new byte[300];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(_data, bytes);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ProvisioningABlankChipRunsTheQueueAndLocksTheChip()
        {
            string output;
            Assert.Equal(0, Run(out output));

            string[] steps =
            {
                "Run: Certificates and Data Program (300 bytes at 640)", "Run: Certificates and Data Verify", "Run: Public Keys",
                "Run: Key Pairs And Certificates", "Run: OBSARIA A71CH Verify Key And Certificate", "Run: Symmetric Keys",
                "Run: OBSARIA A71CH Program Lookup Table", "Run: Secure Key Update", "Run: SCP Setup and Module Lock",
            };
            // IndexOf returns the first match, or -1 when a step is absent. Comparing the
            // positions with their sorted order proves the steps ran in the listed order.
            int[] at = steps.Select(s => output.IndexOf(s)).ToArray();
            Assert.DoesNotContain(-1, at);
            Assert.Equal(at.OrderBy(i => i), at);
            // Substring throws if "Device info:" is absent, because IndexOf then returns -1.
            string info = output.Substring(output.IndexOf("Device info:"));
            Assert.Contains("\"DeviceCertificateA\":\"30 82", info);
            // Debug off, module locked, SCP not required, injection locked.
            Assert.Contains("\"AppletInfo\":\"01 30 F1 21", info);
            Assert.Contains("\"StatusOfPublicKeyA\":\"Unlocked And Initialized\"", info);
            Assert.Contains("\"StatusOfConfigKeyModuleLock\":\"Unlocked And Initialized\"", info);
        }

        [Fact]
        public void ProvisioningALockedChipFailsWithTheDriversError()
        {
            string output;
            Assert.Equal(0, Run(out output));
            // The same chip file is used again, so this second provisioning finds the module
            // locked by the first.
            Assert.Equal(1, Run(out output));

            Assert.Contains("FAILED: DeviceFailure: DUT0: ObsariaA71EnterProgModeSyrera failed with error code ERROR_MODULE_IS_LOCKED.", output);
        }

        [Fact]
        public void AReadJobGivesBackTheDataWritten()
        {
            string output;
            // Both read steps refuse a locked module, so the read job below can succeed only if
            // this setting leaves the chip unlocked.
            Assert.Equal(0, Run(out output, Data(1024).Concat(new[] { "ModuleLock=ModuleUnlockInactiveScp" }).ToArray()));

            string read = Path.Combine(_dir, "data.read");
            // The suffix "@1024:300" selects offset 1024 and 300 bytes, as the step line below
            // confirms.
            Assert.Equal(0, Run(out output, "--put", "algo_read", "--data", "Certificates and Data=" + read + "@1024:300"));

            Assert.Contains("Run: Certificates and Data Read (300 bytes at 1024)", output);
            Assert.Equal(File.ReadAllBytes(_data), File.ReadAllBytes(read));
        }

        [Fact]
        public void AGpReadThatFailsStopsEveryJob()
        {
            // Job 5 is neither the provisioning job 4 nor 0 or 255; a read past the end of the
            // 4096-byte GP storage fails on the chip and must not give zeros as the data.
            var driver = new ObsariaA71AlgoSyrera { JobProcessEnum = (ObsariaA71AlgoSyrera.JobProgVerifyProcessDs2)5, I2CApi = new A71chChip(_chip), ChipDataProvider = new Appliance() };
            driver.Init();
            // The reads below talk to the chip directly, so the driver must be initialised and
            // powered first.
            driver.PowerUp.Run();
            var region = driver.CertificatesAndDataMemoryRegion;
            IProduceData[] reads =
            {
                region.Operations.OfType<ObsariaA71ReadGPMemoryRegion>().Single(),
                new ObsariaA71chReadGPMemoryRegionP2(driver.I2CApi, driver.A71chPara, driver.ObsariaA71chData, region, driver.ObsariaA71chSmartCardP2, driver.ObsariaA71chCommands),
            };

            foreach (IProduceData read in reads)
            {
                // The Syrera step keeps 3584 times the slice size as its byte offset. The other
                // step ignores the index and uses SliceOffset instead.
                read.BeginRange(region, 3584);
                var error = Assert.Throws<ViperException>(() => read.Read(new PastTheEnd()));
                // Each step must throw with the chip's error code rather than copy a buffer into
                // the slice.
                Assert.Contains("GetGpDataCommand failed with error code ERROR_INVALID_PARAMETER", error.Message);
            }
        }

        /// <summary>1024 bytes from offset 3584 of the region, as the host hands a slice on.</summary>
        private class PastTheEnd : IMultiSlice
        {
            /// <summary>
            /// With one-byte slices the requested length is 1024, so the read spans bytes 3584 to
            /// 4607.
            /// </summary>
            public long NumberOfSlices => 1024;

            public long Length => Data.Length;

            public long SliceOffset => 3584;

            public byte[] Data { get; } = new byte[1024];
        }

        [Fact]
        public void ValidateGivesTheDriversMessages()
        {
            string output;
            // Args writes this zero-byte file before the host runs, so the template exists but is
            // empty.
            Assert.Equal(1, Run(out output, "KeyPair1CertTemplate=" + Path.Combine(_dir, "empty")));
            Assert.Contains("Validation error: Failed: Device Identity Certificate Template is null.", output);

            // Offset 320 falls inside the first 640 bytes that the driver reserves.
            Assert.Equal(1, Run(out output, Data(320)));
            Assert.Contains("Validation error: 32: First 640 bytes in GP memory are reserved for Device Identity Certificate.", output);

            Assert.Equal(1, Run(out output, "ObjectType=A,9"));
            Assert.Contains("Validation error: 32: Not all objects in Memory Region have corresponding setting in 'Object Type' field.", output);
            // The failed validation must stop the job before any step runs.
            Assert.DoesNotContain("Run: Power Up", output);
        }

        [Fact]
        public void EmptySocketTestTellsAChipFromNoChip()
        {
            string output;
            Assert.Equal(0, Run(out output, "--empty-socket"));
            Assert.Contains("Empty socket: False", output);

            // --no-chip makes Args drop the --chip argument, so the socket is empty.
            Assert.Equal(0, Run(out output, "--no-chip", "--empty-socket"));
            Assert.Contains("Empty socket: True", output);
        }

        [Fact]
        public void ACertificateTheApplianceRefusesStopsTheJob()
        {
            // An appliance of another product: its device CA did not sign the certificate.
            string settings = Path.Combine(_dir, "appliance.json");
            // If the searched text were missing, Replace would change nothing and the job would
            // succeed, failing the exit-code check.
            File.WriteAllText(settings, File.ReadAllText(Appliance.DefaultSettingsFile).Replace("\"DeviceCaPrivateKey\": \"6B", "\"DeviceCaPrivateKey\": \"5B"));
            string output;

            Assert.Equal(1, Run(out output, "--appliance", settings));
            Assert.Contains("FAILED: SensorOperationFailed: DUT0: Validating X.509 cert. failed with error code ERROR_CERT_VALIDATION_FAILED", output);
            Assert.DoesNotContain("Run: Symmetric Keys", output);
        }

        [Fact]
        public void ATemplateThatIsNoCertificateFailsWithTheDriversError()
        {
            string output;
            // The random data bytes are given as a certificate template.
            Assert.Equal(1, Run(out output, "KeyPair1CertTemplate=" + _data));

            Assert.Contains("FAILED: nALGO_SPECIFIC_ERROR_BASE: DUT0: Generating keypair and writing certificate failed with error ERROR_UNKNOWN", output);
        }

        private string[] Data(int offset)
        {
            // Gives an offset only, with no ":length" part.
            return new[] { "--data", "Certificates and Data=" + _data + "@" + offset };
        }

        /// <summary>
        /// Runs the Syrera driver on the test's chip (or the arguments' socket) with the settings of
        /// syrera.settings followed by the arguments, where NAME.settings stands for the settings of
        /// that file of examples/HostRun/data (file names in them made absolute); without a --data
        /// argument the test's data goes at offset 640.
        /// </summary>
        private int Run(out string output, params string[] args)
        {
            var writer = new StringWriter();
            int result = new HostRunner(writer).Run(HostOptions.Parse(Args(args)));
            output = writer.ToString();
            return result;
        }

        private string[] Args(params string[] args)
        {
            var settings = Settings("syrera.settings");
            // Each NAME.settings argument is replaced in place by that file's lines.
            args = args.SelectMany(a => a.EndsWith(".settings") ? Settings(a) : new[] { a }).ToArray();
            var socket = args.Contains("--no-chip") ? new string[0] : new[] { "--chip", _chip };
            args = args.Contains("--data") ? args : args.Concat(Data(640)).ToArray();
            File.WriteAllBytes(Path.Combine(_dir, "empty"), new byte[0]);
            // The settings come before the test's arguments, so the test's values follow them on
            // the command line.
            return new[] { Syrera }.Concat(socket).Concat(settings).Concat(args).ToArray();
        }

        private static string[] Settings(string name)
        {
            // Blank lines and lines starting with '#' are skipped. Relative "=examples/" paths are
            // made absolute so the host finds them from any working directory.
            return File.ReadAllLines(Path.Combine(Root, "examples", "HostRun", "data", name))
                .Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Replace("=examples/", "=" + Root + "/examples/")).ToArray();
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Security.sln")))
            {
                // BaseDirectory ends with a separator. Without TrimEnd, GetDirectoryName would
                // only drop that separator and not move up. If no Security.sln is found,
                // GetDirectoryName finally returns null and Path.Combine throws.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }

            return dir;
        }
    }
}
