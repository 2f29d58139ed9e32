/*
 * Runs the "AlgoObsariaA7.ObsariaA7Algo" driver through the shared A70 test base, against the
 * emulated A70 state in Chip and the appliance. Each test checks Run's exit code and output, and
 * sometimes the chip's saved state. The tests cover provisioning, filling root CA key 2 from the
 * chip's random number, verify-only runs, a data-programming round trip, validation and the
 * empty-socket test. Failures are provoked by a socket or appliance wrapper that alters data in
 * transit.
 */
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
    public class ObsariaA7AlgoTests : A70DriverTests
    {
        /// <summary>
        /// Hands the driver's type name and 1000 to the shared A70 test base.
        /// </summary>
        public ObsariaA7AlgoTests()
            : base("AlgoObsariaA7.ObsariaA7Algo", 1000)
        {
        }

        [Fact]
        public void ProvisioningABlankChipWritesDataCertificateAndKeysAndSwitchesToOperate()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", Chip, Operate, "--data", "General Purpose=" + Gp));

            Assert.Contains("Run: OBSARIA A70 - Challenge Chip", output);
            string info = output.Substring(output.IndexOf("Device info:"));
            Assert.Contains("\"Certificate\":\" 30 82", info);
            Assert.Contains("\"AdminKey\":\" 68 BE 04 05", info);
            // Provisioning must leave the saved chip in the Operate lifecycle.
            Assert.Contains("\"Lifecycle\": \"Operate\"", File.ReadAllText(Chip));
        }

        [Fact]
        public void WithoutRootCaKeyBTheChipsRandomKeyFillsIt()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", Chip, Operate, "EnableFillRootCaKeyWithRandom=true",
                "--appliance", ExampleData("appliance-no-key-b.json")));

            string info = output.Substring(output.IndexOf("Device info:"));
            // Root CA key 2 must be 64 hex bytes and must not start with four zero bytes.
            Assert.Matches("\"RootCaKey2\":\"( [0-9A-F]{2}){64}\"", info);
            Assert.DoesNotContain("\"RootCaKey2\":\" 00 00 00 00", info);
        }

        [Fact]
        public void VerificationOnlyPassesOnAProvisionedChipAndFailsOnABlankOne()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", Chip, Operate));
            Assert.Equal(0, Run(out output, "--chip", Chip, Operate, "JobProcessEnum=SecureVerifyOnly"));
            // A verify-only run still prints the certificate read back from the chip.
            Assert.Contains("\"Certificate\":\" 30 82", output);

            Assert.Equal(1, Run(out output, "--chip", Path.Combine(Dir, "blank.json"), Operate, "JobProcessEnum=SecureVerifyOnly"));
            // On a blank chip the public key read back is not in the expected form, so
            // verification stops there.
            Assert.Contains("FAILED: WriteFail: Unexpected Format of Public Key", output);
        }

        [Fact]
        public void DataProgrammedInTheWholeRegionIsReadBackByAReadJob()
        {
            // The fixed seed makes the 6211 random bytes the same on every run; they replace the
            // contents of the Gp file.
            var data = new byte[6211];
            new Random(6211).NextBytes(data);
            File.WriteAllBytes(Gp, data);
            string read = Path.Combine(Dir, "gp.read");
            string output;

            Assert.Equal(0, Run(out output, "--chip", Chip, "JobProcessEnum=DataProgramming", "--data", "General Purpose=" + Gp));
            // The read job gets "--put algo_read" and writes what it reads into gp.read, which is
            // then compared with the source bytes.
            Assert.Equal(0, Run(out output, "--chip", Chip, "JobProcessEnum=DataProgramming", "--put", "algo_read", "--data", "General Purpose=" + read));

            Assert.Equal(data, File.ReadAllBytes(read));
        }

        [Fact]
        public void ValidateAsksForTheDeviceStateAndConfigureStateLeavesTheChipInConfigure()
        {
            string output;
            // Without a device state selection, validation fails with code 36 and the exit code is
            // 1.
            Assert.Equal(1, Run(out output, "--chip", Chip));
            Assert.Contains("Validation error: 36: Please define the 'Device State'.", output);

            // Choosing ConfigureState gives success and keeps the saved lifecycle at Configure.
            Assert.Equal(0, Run(out output, "--chip", Chip, "DeviceStateSelection=ConfigureState"));
            Assert.Contains("\"Lifecycle\": \"Configure\"", File.ReadAllText(Chip));
        }

        [Fact]
        public void EmptySocketTestTellsAnA70FromNoChip()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", Chip, Operate, "--empty-socket"));
            Assert.Contains("Empty socket: False", output);

            // "--no-chip" runs with no part in the socket, so the test must report an empty
            // socket.
            Assert.Equal(0, Run(out output, "--no-chip", Operate, "--empty-socket"));
            Assert.Contains("Empty socket: True", output);
        }

        [Fact]
        public void ACertificateTheApplianceRefusesStopsProvisioning()
        {
            string output;
            // The corrupting wrapper goes in the appliance position of Run and the socket is null.
            Assert.Equal(1, Run(out output, new HostRunTests.CertificateCorrupter(new Appliance()), null, "--chip", Chip, Operate));

            Assert.Contains("FAILED: OutOfRange: Certificate from device was failed by the Secure Appliance.", output);
            // Once the certificate is refused, the switch to the operational state must not be
            // logged.
            Assert.DoesNotContain("Run: OBSARIA A70 -  Switch Operational State", output);
        }

        [Fact]
        public void AMemoryByteThatDiffersOnVerifyIsReported()
        {
            string output;
            // Only the data-programming job runs, so the corrupted write can only show up in its
            // verify step.
            Assert.Equal(1, Run(out output, null, new HostRunTests.GpWriteCorrupter(new A70Chip(Chip)), "--chip", Chip, "JobProcessEnum=DataProgramming", "--data", "General Purpose=" + Gp));

            Assert.Contains("FAILED: VerifyFail: Data in EEPROM does not match the expected value.", output);
        }
    }
}
