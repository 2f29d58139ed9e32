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
    /// The jobs of ObsariaA70Algo (A70 with unique id, TLS, wrapping and AES keys and two
    /// certificates) as the example host runs them, on the emulated A70 and the appliance stand-in.
    /// </summary>
    public class ObsariaA70AlgoTests : IDisposable
    {
        private const string A70 = "AlgoObsariaA70.ObsariaA70Algo";
        private const string Operate = "DeviceStateSelection=OperateState";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "a70-" + Guid.NewGuid().ToString("N"));
        private readonly string _chip;
        private readonly string _gp;

        public ObsariaA70AlgoTests()
        {
            Directory.CreateDirectory(_dir);
            _chip = Path.Combine(_dir, "chip.json");
            _gp = Path.Combine(_dir, "gp.bin");
            var data = new byte[900];
            new Random(70).NextBytes(data);
            File.WriteAllBytes(_gp, data);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ProvisioningABlankPartWritesItsKeysAndBothCertificates()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", _chip, Operate, "--data", "General Purpose=" + _gp));

            Assert.Contains("Run: OBSARIA A70 - Challenge Chip", output);
            string info = output.Substring(output.IndexOf("Device info:"));
            Assert.Matches("\"devUniqueId\":\"01( [0-9A-F]{2}){18} 00\"", info);
            Assert.Contains("\"tlsCert0\":\" 30 82", info);
            Assert.Contains("\"tlsCert1\":\" 30 82", info);
            string state = File.ReadAllText(_chip);
            Assert.Contains("\"Lifecycle\": \"Operate\"", state);
            // The product's wrapping key (59CED5AE...) and three AES keys.
            Assert.Contains("\"WrappingKey\": \"Wc7Vrk8Tu70VgKWPwGxumw==\"", state);
            Assert.Equal(7, state.Split(new[] { "\"AesKeys\"" }, StringSplitOptions.None)[1].Split(']')[0].Split(new[] { "null" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void AProductWithTheFactoryKeysKeepsThemAndFillsRootCaKeyBWithRandom()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", _chip, Operate, "EnableFillRootCaKeyBWithRandom=true",
                "--appliance", ObsariaA7AlgoTests.ExampleData("appliance-factory-keys.json")));

            string info = output.Substring(output.IndexOf("Device info:"));
            Assert.Matches("\"rootCAKeyB\":\"( [0-9A-F]{2}){64}\"", info);
            Assert.Contains("\"tlsCert1\":\"\"", info);
            Assert.Equal(Field(info, "devPubKey"), Field(info, "tlsPublicKey0"));
        }

        [Fact]
        public void VerificationOnlyPassesOnAProvisionedPartAndFailsOnABlankOne()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", _chip, Operate));
            Assert.Equal(0, Run(out output, "--chip", _chip, Operate, "JobProcessEnum=SecureVerifyOnly"));

            Assert.Equal(1, Run(out output, "--chip", Path.Combine(_dir, "blank.json"), Operate, "JobProcessEnum=SecureVerifyOnly"));
            Assert.Contains("FAILED: PRODUCT_PROG_READBACK_PROGRAM: Unable to read TLS public key 0", output);
        }

        [Fact]
        public void DataProgrammedIsReadBackByAReadJob()
        {
            string read = Path.Combine(_dir, "gp.read");
            string output;

            Assert.Equal(0, Run(out output, "--chip", _chip, "JobProcessEnum=DataProgramming", "--data", "General Purpose=" + _gp));
            Assert.Equal(0, Run(out output, "--chip", _chip, "JobProcessEnum=DataProgramming", "--put", "algo_read", "--data", "General Purpose=" + read));

            Assert.Equal(File.ReadAllBytes(_gp), File.ReadAllBytes(read).Take(900));
        }

        [Fact]
        public void ValidateAsksForTheDeviceStateAndTheEmptySocketTestTellsAnA70FromNoChip()
        {
            string output;
            Assert.Equal(1, Run(out output, "--chip", _chip));
            Assert.Contains("Please define the 'Device State'.", output);

            Assert.Equal(0, Run(out output, "--chip", _chip, Operate, "--empty-socket"));
            Assert.Contains("Empty socket: False", output);
            Assert.Equal(0, Run(out output, "--no-chip", Operate, "--empty-socket"));
            Assert.Contains("Empty socket: True", output);
        }

        [Fact]
        public void APublicKeyThatReadsBackDifferentIsReported()
        {
            var options = HostOptions.Parse(new[] { A70, "--chip", _chip, Operate });
            var output = new StringWriter();
            // Write public key: root CA key A (type 04, index 0).
            var socket = new HostRunTests.GpWriteCorrupter(new A70Chip(_chip), 0x80, 0x03, 0x01, 0x00, 0x49, 0x01, 0x01, 0x04, 0x02, 0x01, 0x00);

            int result = new HostRunner(output).Run(options, socket, new Appliance());

            Assert.Equal(1, result);
            Assert.Contains("FAILED: CertificateInvalid: Root CA Key A Verification FAILED", output.ToString());
        }

        [Fact]
        public void AProductMustChooseEitherTheFactoryTlsKeyOrItsOwn()
        {
            string settings = File.ReadAllText(Appliance.DefaultSettingsFile);
            string both = Path.Combine(_dir, "both.json");
            File.WriteAllText(both, settings.Replace("\"UseFactoryTls0\": false", "\"UseFactoryTls0\": true"));
            string neither = Path.Combine(_dir, "neither.json");
            File.WriteAllText(neither, string.Join("\n", settings.Split('\n').Where(line => !line.Contains("\"TlsPrivateKey0\""))));
            string output;

            Assert.Equal(1, Run(out output, "--chip", _chip, Operate, "--appliance", both));
            Assert.Contains("FAILED: FailParameterValidation: TLS Key Pair 0 must not be specified with Use Factory TLS 0", output);

            Assert.Equal(1, Run(out output, "--chip", _chip, Operate, "--appliance", neither));
            Assert.Contains("FAILED: FailParameterValidation: Either Use Factory TLS 0 or TLS Key Pair 0 must be specified", output);
        }

        private static string Field(string info, string name)
        {
            int start = info.IndexOf("\"" + name + "\":\"") + name.Length + 4;
            return info.Substring(start, info.IndexOf('"', start) - start);
        }

        private static int Run(out string output, params string[] args)
        {
            var writer = new StringWriter();
            int result = new HostRunner(writer).Run(HostOptions.Parse(new[] { A70 }.Concat(args).ToArray()));
            output = writer.ToString();
            return result;
        }
    }
}
