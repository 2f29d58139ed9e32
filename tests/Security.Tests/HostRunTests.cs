/*
 * Runs ObsariaA71chAlgo through HostRunner against an emulated chip whose state is kept in a JSON
 * file in a new temporary folder. The tests check exit codes and output text for provisioning,
 * data programming with read-back, oversized data, validation and the empty-socket test. Run puts
 * the A71CH driver name in front of the arguments unless another driver is named, and WithRegions
 * writes the four region files and adds their --data options. Two tests build the run by hand and
 * wrap the chip or the appliance in a corrupter that changes one byte, so the driver's own checks
 * must fail the job.
 */
using System;
using System.IO;
using System.Linq;
using AlgoI2C;
using AlgoI2CPhy;
using EmulatedChip;
using HostRun;
using SecureAppliance;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The jobs of ObsariaA71chAlgo as the example host runs them, on the emulated chip and the
    /// appliance stand-in.
    /// </summary>
    public class HostRunTests : IDisposable
    {
        private const string A71ch = "AlgoObsariaA7.ObsariaA71chAlgo";

        /// <summary>
        /// Each entry pairs a region name with the byte count of the random file that WithRegions
        /// writes for it. The name serves both as the --data key and as the file name in the
        /// folder.
        /// </summary>
        private static readonly string[][] Regions =
        {
            new[] { "Certificate2", "1024" },
            new[] { "Certificate3", "640" },
            new[] { "Logical Data", "1024" },
            new[] { "Logical Data 2", "640" },
        };

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder and starts
        /// with no chip file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "hostrun-" + Guid.NewGuid().ToString("N"));
        private readonly string _chip;

        public HostRunTests()
        {
            Directory.CreateDirectory(_dir);
            _chip = Path.Combine(_dir, "chip.json");
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ProvisioningABlankChipWritesKeysCertificateAndLocksIt()
        {
            string output;
            // No JobProcessEnum is given, so the driver's default job runs on the chip file, which
            // does not exist yet.
            Assert.Equal(0, Run(out output, WithRegions("--chip", _chip)));

            Assert.Contains("Run: OBSARIA A71CH Lock Module or Inject AES Symmetric Keys", output);
            // Only the text after "Device info:" is searched, so the matches below come from the
            // reported device data and not from the earlier log lines.
            string info = output.Substring(output.IndexOf("Device info:"));
            Assert.Contains("\"ObsariaA71ChCertificate\":\" 30 82", info);
            // The unique id must be exactly 18 bytes, each printed as a space followed by two
            // upper-case hex digits.
            Assert.Matches("\"ObsariaA71ChUniqueId\":\"( [0-9A-F]{2}){18}\"", info);
            // Applet info: debug off, transport lock LOCKED.
            Assert.Contains("\"ObsariaA71ChAppletInfo\":\" 01 30 F1", info);
        }

        [Fact]
        public void ProvisioningALockedChipFailsWithTheDriversError()
        {
            string output;
            // The first run provisions and locks the chip, and the chip file keeps that state. The
            // second provisioning run on the same file therefore meets a locked module and returns
            // 1.
            Assert.Equal(0, Run(out output, "--chip", _chip));
            Assert.Equal(1, Run(out output, "--chip", _chip));

            Assert.Contains("FAILED: OverallFailure: Dut 0: ObsariaA71chEnterProgMode failed with error code ERROR_MODULE_IS_LOCKED", output);
        }

        [Fact]
        public void DataProgrammedInTheRegionsIsReadBackByAReadJob()
        {
            string output;
            // This run programs and verifies the four regions. The next run gives the algo_read
            // command with each region pointed at a new .read file, which the read job fills.
            Assert.Equal(0, Run(out output, WithRegions("--chip", _chip, "JobProcessEnum=DataProgrammingVerify")));

            var read = Regions.SelectMany(r => new[] { "--data", r[0] + "=" + Path.Combine(_dir, r[0] + ".read") });
            Assert.Equal(0, Run(out output, new[] { "--chip", _chip, "JobProcessEnum=DataProgrammingVerify", "--put", "algo_read" }.Concat(read).ToArray()));

            Assert.Contains("Put(algo_read): ok", output);
            foreach (var region in Regions)
            {
                // Each read file must equal its source file byte for byte, length included.
                Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, region[0])), File.ReadAllBytes(Path.Combine(_dir, region[0] + ".read")));
            }
        }

        [Fact]
        public void ARegionFileLargerThanTheGpStorageFailsTheWrite()
        {
            string big = Path.Combine(_dir, "big.bin");
            // Logical Data 2 gets 800 bytes here instead of the usual 640. The expected message
            // shows the write at offset 3328 with length 800 being refused by the chip as too
            // large.
            File.WriteAllBytes(big, new byte[800]);
            string output;

            Assert.Equal(1, Run(out output, "--chip", _chip, "JobProcessEnum=DataProgrammingVerify", "--data", "Logical Data 2=" + big));
            Assert.Contains("FAILED: CalculateHashConstraintRetrieveHashValueFailed: DUT0: Set GP Data failed with error code ERROR_INVALID_PARAMETER for offset 3328 length 800", output);
        }

        [Fact]
        public void EmptySocketTestTellsAChipFromNoChip()
        {
            string output;
            // With a chip file the test reports a chip in the socket. With --no-chip it reports
            // the socket as empty.
            Assert.Equal(0, Run(out output, "--chip", _chip, "--empty-socket"));
            Assert.Contains("Empty socket: False", output);

            Assert.Equal(0, Run(out output, "--no-chip", "--empty-socket"));
            Assert.Contains("Empty socket: True", output);
        }

        [Fact]
        public void ValidationErrorsStopTheJobBeforeThePowerUp()
        {
            string output;
            // The A70 driver is named here without a device state, so validation fails and the job
            // must stop before any "Run: Power Up" step.
            Assert.Equal(1, Run(out output, "AlgoObsariaA7.ObsariaA7Algo", "--chip", Path.Combine(_dir, "a70.json")));
            Assert.Contains("Validation error: 36: Please define the 'Device State'.", output);
            Assert.DoesNotContain("Run: Power Up", output);

            // A value that does not parse ("x" for PageSize) and a setting the driver does not
            // offer both end the run with 1.
            Assert.Equal(1, Run(out output, "--chip", _chip, "PageSize=x"));
            Assert.Equal(1, Run(out output, "--chip", _chip, "NoSuchSetting=1"));
            Assert.Contains("the driver offers no job setting 'NoSuchSetting'", output);
        }

        [Fact]
        public void DataThatDoesNotReadBackIsReportedByTheVerify()
        {
            // The run is built by hand so that a GpWriteCorrupter with no header sits between the
            // driver and the emulated A71CH. Every GP write then reaches the chip with one bit
            // changed, and the verify step must report the mismatch.
            var options = HostOptions.Parse(WithRegions(A71ch, "--chip", _chip, "JobProcessEnum=DataProgrammingVerify"));
            var output = new StringWriter();

            int result = new HostRunner(output).Run(options, new GpWriteCorrupter(new A71chChip(_chip)), new Appliance());

            Assert.Equal(1, result);
            Assert.Contains("FAILED: CalculateChecksumConstraintCalculationFailed: DUT0: GP Data verify failed with error code ERROR_GP_DATA_VALIDATION_FAILED", output.ToString());
        }

        [Fact]
        public void ACertificateThatDoesNotVerifyStopsProvisioning()
        {
            // The chip is the real emulated one, but the appliance's certificates come back
            // altered. The driver's certificate check must fail before the "Write Public Keys"
            // step runs.
            var options = HostOptions.Parse(new[] { A71ch, "--chip", _chip });
            var output = new StringWriter();

            int result = new HostRunner(output).Run(options, new A71chChip(_chip), new CertificateCorrupter(new Appliance()));

            Assert.Equal(1, result);
            Assert.Contains("FAILED: CalculateChecksumConstraintCalculationFailed: DUT0: Validating X.509 cert. failed with error code ERROR_CERT_VALIDATION_FAILED", output.ToString());
            Assert.DoesNotContain("Run: OBSARIA A71CH Write Public Keys", output.ToString());
        }

        /// <summary>
        /// Each file is filled with random bytes seeded by the length of its region name; "Logical
        /// Data 2" has 14 characters, so its seed is 14. SelectMany is lazy, so the files are only
        /// written when ToArray builds the result.
        /// </summary>
        private string[] WithRegions(params string[] args)
        {
            var data = Regions.SelectMany(r =>
            {
                string file = Path.Combine(_dir, r[0]);
                var bytes = new byte[int.Parse(r[1])];
                new Random(r[0].Length).NextBytes(bytes);
                File.WriteAllBytes(file, bytes);
                return new[] { "--data", r[0] + "=" + file };
            });
            return args.Concat(data).ToArray();
        }

        /// <summary>
        /// The fully qualified driver names contain a dot and the option arguments do not, so a
        /// first argument without a dot means the A71CH driver must be added in front.
        /// </summary>
        private static int Run(out string output, params string[] args)
        {
            if (!args[0].Contains("."))
            {
                args = new[] { A71ch }.Concat(args).ToArray();
            }
            var writer = new StringWriter();
            int result = new HostRunner(writer).Run(HostOptions.Parse(args));
            output = writer.ToString();
            return result;
        }

        /// <summary>
        /// A socket that hands every call on to the chip; a test's socket changes what it needs.
        /// </summary>
        internal class SocketBetween : IAlgoI2CApi
        {
            /// <summary>
            /// The socket or chip that every call is handed on to.
            /// </summary>
            private readonly IAlgoI2CApi _chip;

            public SocketBetween(IAlgoI2CApi chip)
            {
                _chip = chip;
            }

            /// <summary>
            /// Properties and power calls go straight through. Only the two FIFO calls are virtual,
            /// so a subclass can only change data on its way through those calls.
            /// </summary>
            public I2CClock ClockSpeed { get => _chip.ClockSpeed; set => _chip.ClockSpeed = value; }
            public int AddressCount { get => _chip.AddressCount; set => _chip.AddressCount = value; }
            public byte DeviceSelectAddress { get => _chip.DeviceSelectAddress; set => _chip.DeviceSelectAddress = value; }
            public int AddressIncrementSize { get => _chip.AddressIncrementSize; set => _chip.AddressIncrementSize = value; }
            public uint DeviceErrorRegister => _chip.DeviceErrorRegister;
            public void SetReset(bool reset) => _chip.SetReset(reset);
            public void VccPowerUp(float volts) => _chip.VccPowerUp(volts);
            public void VioPowerUp(float volts) => _chip.VioPowerUp(volts);
            public void VccPowerDown() => _chip.VccPowerDown();
            public void VioPowerDown() => _chip.VioPowerDown();
            public void ResetCommandInterface() => _chip.ResetCommandInterface();

            public virtual I2CApiResponseFifo ReadFifoData(uint address, uint length, uint delay = 0, uint timeout = 0)
            {
                return _chip.ReadFifoData(address, length, delay, timeout);
            }

            public virtual I2CApiResponseFifo WriteFifoData(uint address, byte[] data, uint length = 0, uint delay = 0, uint timeout = 0)
            {
                return _chip.WriteFifoData(address, data, length, delay, timeout);
            }
        }

        /// <summary>
        /// A socket that flips the last data byte of every GP write (A71CH 80 72, first block of an
        /// A70 80 07), or of every command block that starts with the given APDU header, on its way
        /// to the chip.
        /// </summary>
        internal class GpWriteCorrupter : SocketBetween
        {
            /// <summary>
            /// An empty header selects the GP-write match. A non-empty header instead selects
            /// blocks whose bytes after the length byte start with it.
            /// </summary>
            private readonly byte[] _header;

            public GpWriteCorrupter(IAlgoI2CApi chip, params byte[] header)
                : base(chip)
            {
                _header = header;
            }

            public override I2CApiResponseFifo WriteFifoData(uint address, byte[] data, uint length = 0, uint delay = 0, uint timeout = 0)
            {
                // [LEN][80 72 offH offL Lc data...] or [LEN][80 07 01 00 00 LH LL 1C 02 offH offL 11 82 NH NL data...]
                bool gpWrite = length > 6 && _header.Length == 0 && data[1] == 0x80 && (data[2] == 0x72 || data[2] == 0x07);
                // data[0] is the length byte, so the header comparison starts at data[1]. In the
                // GP-write case, blocks of 6 bytes or fewer pass unchanged.
                if (gpWrite || (length > _header.Length && _header.Length > 0 && data.Skip(1).Take(_header.Length).SequenceEqual(_header)))
                {
                    // The block is cloned before the change, so the caller's array keeps its bytes
                    // and only the copy goes on to the chip.
                    data = (byte[])data.Clone();
                    // XOR with 0x01 flips the lowest bit of the last byte sent; for example, 0x5A
                    // becomes 0x5B. Using length - 1 rather than the array's end keeps the change
                    // inside the part that is actually written.
                    data[length - 1] ^= 0x01;
                }
                return base.WriteFifoData(address, data, length, delay, timeout);
            }
        }

        /// <summary>
        /// An appliance whose device certificates come back with a flipped signature byte.
        /// </summary>
        internal class CertificateCorrupter : IProvideChipData
        {
            private readonly IProvideChipData _appliance;

            public CertificateCorrupter(IProvideChipData appliance)
            {
                _appliance = appliance;
            }

            public byte[] ProvideChipData(int dutId, string command, string flags, byte[] data)
            {
                // The appliance is always asked first. Only a certificate-create answer is
                // changed, in place, before it is returned; every other command's answer passes
                // through unchanged.
                byte[] answer = _appliance.ProvideChipData(dutId, command, flags, data);
                if (command == "certificate-create")
                {
                    answer[answer.Length - 1] ^= 0x01;
                }
                return answer;
            }
        }
    }
}
