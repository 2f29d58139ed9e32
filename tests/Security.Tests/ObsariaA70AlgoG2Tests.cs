/*
 * Runs the A70 G2 driver through the shared A70DriverTests helpers and checks provisioning,
 * verify-only runs, read-back and validation. Some tests pass a Recorder as the appliance. It
 * either keeps the answer to one command so the test can find that answer in the output, or
 * replaces the answer so that a check in the driver must stop the job with exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AlgoI2C;
using EmulatedChip;
using HostRun;
using SecureAppliance;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The jobs of ObsariaA70AlgoG2 (A70, appliance calls through product scripts) as the example
    /// host runs them, on the emulated A70 and the appliance stand-in.
    /// </summary>
    public class ObsariaA70AlgoG2Tests : A70DriverTests
    {
        /// <summary>
        /// 700 is both the length of the random General Purpose data file and its random seed.
        /// </summary>
        public ObsariaA70AlgoG2Tests()
            : base("AlgoObsariaA70G2.ObsariaA70AlgoG2", 700)
        {
        }

        [Fact]
        public void ProvisioningABlankChipWritesTheScriptsCertificateAndSwitchesToOperate()
        {
            // This Recorder keeps the answer to get-certificate-serial-number. Its data text is
            // empty, which matches any data.
            var serials = new Recorder(new Appliance(), "get-certificate-serial-number");
            string output;
            // The recorder goes in as the appliance. The socket argument stays null, and no
            // --no-chip is given.
            Assert.Equal(0, Run(out output, serials, null, "--chip", Chip, Operate, "--data", "General Purpose=" + Gp));

            Assert.Contains("Run: OBSARIA A70 - Challenge Chip", output);
            // The chip file is JSON, and after provisioning with Operate its lifecycle entry must
            // read Operate.
            Assert.Contains("\"Lifecycle\": \"Operate\"", File.ReadAllText(Chip));
            // The search starts at the certificate's DER header, so the serial bytes are found
            // inside the certificate and not elsewhere in the output.
            string certificate = output.Substring(output.IndexOf("\"Certificate\":\" 30 82"));
            // The certificate carries the appliance's serial number (DER INTEGER of 20 bytes).
            Assert.Contains(" 02 14" + string.Concat(serials.Answer.Select(b => " " + b.ToString("X2"))), certificate);
        }

        [Fact]
        public void VerificationOnlyPassesOnAProvisionedChipAndFailsOnABlankOne()
        {
            string output;
            // The first run provisions the chip, so the verify-only run has a certificate to read.
            // The same verify-only job on a new, blank chip file fails on the public key format.
            Assert.Equal(0, Run(out output, "--chip", Chip, Operate));
            Assert.Equal(0, Run(out output, "--chip", Chip, Operate, "JobProcessEnum=SecureVerifyOnly"));
            Assert.Contains("\"Certificate\":\" 30 82", output);

            Assert.Equal(1, Run(out output, "--chip", Path.Combine(Dir, "blank.json"), Operate, "JobProcessEnum=SecureVerifyOnly"));
            Assert.Contains("FAILED: PlatformValidationFailed: Unexpected Format of Public Key", output);
        }

        [Fact]
        public void DataProgrammedIsReadBackByAReadJob()
        {
            AssertAReadJobGivesTheDataBack();
        }

        [Fact]
        public void ValidateAsksForTheDeviceStateAndTheEmptySocketTestTellsAnA70FromNoChip()
        {
            AssertValidateAsksForTheDeviceStateAndTheEmptySocketTestWorks();
        }

        [Fact]
        public void ACertificateTheVerifyScriptRefusesStopsTheJob()
        {
            // This Recorder replaces the answer to the guardian script call whose data contains
            // "verify". The replacement is the unsigned value 1 as four bytes in the machine's
            // byte order, followed by JSON with Verified set to false.
            var refusing = new Recorder(new Appliance(), "guardian-script-call", "\"verify\"",
                BitConverter.GetBytes(1u).Concat(Encoding.ASCII.GetBytes("{\"kwargs\":{\"Verified\":false}}")).ToArray());
            string output;

            Assert.Equal(1, Run(out output, refusing, null, "--chip", Chip, Operate));
            Assert.Contains("FAILED: UploadFailure: Certificate from device was failed by the Secure Appliance.", output);
        }

        [Fact]
        public void AChallengeSignatureTheApplianceRefusesStopsTheJob()
        {
            // Every ecdsa-verify-hash answer becomes a single zero byte, which the driver must
            // treat as a failed challenge.
            var refusing = new Recorder(new Appliance(), "ecdsa-verify-hash", "", new byte[] { 0 });
            string output;

            Assert.Equal(1, Run(out output, refusing, null, "--chip", Chip, Operate));
            Assert.Contains("FAILED: FinalSecurityVerificationFailed: Device Challenge Failed", output);
        }

        /// <summary>
        /// An appliance that keeps its last answer to a command whose data contains a text, or
        /// gives a fixed answer to it instead.
        /// </summary>
        internal class Recorder : IProvideChipData
        {
            private readonly IProvideChipData _appliance;
            private readonly string _command;
            private readonly string _dataText;
            private readonly byte[] _replacement;

            public Recorder(IProvideChipData appliance, string command, string dataText = "", byte[] replacement = null)
            {
                _appliance = appliance;
                _command = command;
                _dataText = dataText;
                _replacement = replacement;
            }

            public byte[] Answer { get; private set; }

            public byte[] ProvideChipData(int dutId, string command, string flags, byte[] data)
            {
                // A null data is read as no bytes. An empty text matches any data, because every
                // string contains the empty string.
                bool match = command == _command && Encoding.ASCII.GetString(data ?? new byte[0]).Contains(_dataText);
                // The wrapped appliance is asked even when its answer will be replaced.
                byte[] answer = _appliance.ProvideChipData(dutId, command, flags, data);
                if (match)
                {
                    // Answer keeps the appliance's own answer, not the replacement, and each later
                    // match overwrites it.
                    Answer = answer;
                }
                return match && _replacement != null ? _replacement : answer;
            }
        }
    }
}
