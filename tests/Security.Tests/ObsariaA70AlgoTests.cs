/*
 * Runs the A70 driver named "AlgoObsariaA70.ObsariaA70Algo" end to end through the shared A70 test
 * base, against an emulated chip whose state lives in the JSON file at Chip. Each test calls Run
 * and checks its exit code (0 on success, 1 on the failures asserted here), the printed output and
 * sometimes the chip's saved state. Tests that expect a failure either swap in a socket that
 * alters the traffic or write edited appliance settings into Dir. Device fields are read from the
 * part of the output starting at "Device info:", so earlier log text cannot satisfy an assertion.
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
    /// The jobs of ObsariaA70Algo (A70 with unique id, TLS, wrapping and AES keys and two
    /// certificates) as the example host runs them, on the emulated A70 and the appliance stand-in.
    /// </summary>
    public class ObsariaA70AlgoTests : A70DriverTests
    {
        /// <summary>
        /// Hands the driver's type name and 900 to the shared A70 test base.
        /// </summary>
        public ObsariaA70AlgoTests()
            : base("AlgoObsariaA70.ObsariaA70Algo", 900)
        {
        }

        [Fact]
        public void ProvisioningABlankPartWritesItsKeysAndBothCertificates()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", Chip, Operate, "--data", "General Purpose=" + Gp));

            Assert.Contains("Run: OBSARIA A70 - Challenge Chip", output);
            string info = output.Substring(output.IndexOf("Device info:"));
            // The unique id must be 20 space-separated hex bytes: 01, then 18 bytes of any value,
            // then 00.
            Assert.Matches("\"devUniqueId\":\"01( [0-9A-F]{2}){18} 00\"", info);
            // A DER certificate opens with SEQUENCE (30) and a two-byte length form (82), so this
            // prefix shows a full certificate was stored in each slot.
            Assert.Contains("\"tlsCert0\":\" 30 82", info);
            Assert.Contains("\"tlsCert1\":\" 30 82", info);
            // The emulated chip saves its state to the Chip file, so the lifecycle and keys are
            // read from there after the run.
            string state = File.ReadAllText(Chip);
            Assert.Contains("\"Lifecycle\": \"Operate\"", state);
            // The product's wrapping key (59CED5AE...) and three AES keys.
            Assert.Contains("\"WrappingKey\": \"Wc7Vrk8Tu70VgKWPwGxumw==\"", state);
            // Counts the "null" entries between "AesKeys" and the next ']': splitting on "null"
            // gives one more piece than there are matches. For example, "[ k, null, null ]" splits
            // into 3 pieces, giving 2, so seven slots must still be empty.
            Assert.Equal(7, state.Split(new[] { "\"AesKeys\"" }, StringSplitOptions.None)[1].Split(']')[0].Split(new[] { "null" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void AProductWithTheFactoryKeysKeepsThemAndFillsRootCaKeyBWithRandom()
        {
            string output;
            // The flag and the factory-keys appliance file together make the driver fill root CA
            // key B itself.
            Assert.Equal(0, Run(out output, "--chip", Chip, Operate, "EnableFillRootCaKeyBWithRandom=true",
                "--appliance", ExampleData("appliance-factory-keys.json")));

            string info = output.Substring(output.IndexOf("Device info:"));
            // Root CA key B must be exactly 64 hex bytes.
            Assert.Matches("\"rootCAKeyB\":\"( [0-9A-F]{2}){64}\"", info);
            Assert.Contains("\"tlsCert1\":\"\"", info);
            // Keeping the factory key means TLS public key 0 is the device's own public key.
            Assert.Equal(Field(info, "devPubKey"), Field(info, "tlsPublicKey0"));
        }

        [Fact]
        public void VerificationOnlyPassesOnAProvisionedPartAndFailsOnABlankOne()
        {
            string output;
            Assert.Equal(0, Run(out output, "--chip", Chip, Operate));
            // The provisioned state stays in the Chip file, so this verify-only run checks what
            // the first run wrote.
            Assert.Equal(0, Run(out output, "--chip", Chip, Operate, "JobProcessEnum=SecureVerifyOnly"));

            // A blank chip file has no TLS public key 0, so the readback step fails first.
            Assert.Equal(1, Run(out output, "--chip", Path.Combine(Dir, "blank.json"), Operate, "JobProcessEnum=SecureVerifyOnly"));
            Assert.Contains("FAILED: PRODUCT_PROG_READBACK_PROGRAM: Unable to read TLS public key 0", output);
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
        public void APublicKeyThatReadsBackDifferentIsReported()
        {
            // Write public key: root CA key A (type 04, index 0).
            var socket = new HostRunTests.GpWriteCorrupter(new A70Chip(Chip), 0x80, 0x03, 0x01, 0x00, 0x49, 0x01, 0x01, 0x04, 0x02, 0x01, 0x00);
            string output;

            // The corrupting socket goes in the chip position of Run; the changed root CA key A
            // must then fail verification.
            Assert.Equal(1, Run(out output, null, socket, "--chip", Chip, Operate));
            Assert.Contains("FAILED: CertificateInvalid: Root CA Key A Verification FAILED", output);
        }

        [Fact]
        public void AProductMustChooseEitherTheFactoryTlsKeyOrItsOwn()
        {
            string settings = File.ReadAllText(Appliance.DefaultSettingsFile);
            string both = Path.Combine(Dir, "both.json");
            // This only makes a conflict if the default settings contain that exact false line and
            // also a TLS private key 0.
            File.WriteAllText(both, settings.Replace("\"UseFactoryTls0\": false", "\"UseFactoryTls0\": true"));
            string neither = Path.Combine(Dir, "neither.json");
            // Drops every line that mentions TlsPrivateKey0, leaving neither key choice set.
            File.WriteAllText(neither, string.Join("\n", settings.Split('\n').Where(line => !line.Contains("\"TlsPrivateKey0\""))));
            string output;

            Assert.Equal(1, Run(out output, "--chip", Chip, Operate, "--appliance", both));
            Assert.Contains("FAILED: FailParameterValidation: TLS Key Pair 0 must not be specified with Use Factory TLS 0", output);

            Assert.Equal(1, Run(out output, "--chip", Chip, Operate, "--appliance", neither));
            Assert.Contains("FAILED: FailParameterValidation: Either Use Factory TLS 0 or TLS Key Pair 0 must be specified", output);
        }

        private static string Field(string info, string name)
        {
            // The field starts after the quoted name, the colon and the opening quote, which is
            // name.Length + 4 characters. For "devPubKey" (9 characters), the match
            // "\"devPubKey\":\"" is 13 long, and the value runs up to the next quote.
            int start = info.IndexOf("\"" + name + "\":\"") + name.Length + 4;
            return info.Substring(start, info.IndexOf('"', start) - start);
        }
    }
}
