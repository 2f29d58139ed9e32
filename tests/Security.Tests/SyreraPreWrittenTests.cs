using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlgoI2CPhy;
using EmulatedChip;
using HostRun;
using Newtonsoft.Json.Linq;
using SecureAppliance;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// ObsariaA71AlgoSyrera on a part pre-written at the factory (ProvisionKeypair1AndDevCert=false),
    /// with examples/HostRun/data/a7102ch-pre-written.json and syrera-pre-written.settings.
    /// </summary>
    public partial class SyreraHostRunTests
    {
        private const int GpEnd = 4096;

        /// <summary>
        /// The pre-written part's settings on top of syrera.settings, and the test's data at 1024,
        /// after the factory certificates.
        /// </summary>
        private string[] PreWrittenArgs
        {
            get { return new[] { "syrera-transport-locked.settings", "syrera-pre-written.settings" }.Concat(Data(1024)).ToArray(); }
        }

        [Fact]
        public void APreWrittenPartKeepsItsFactoryKeyPairAndCertificates()
        {
            File.Copy(DataFile("a7102ch-pre-written.json"), _chip);
            JObject factory = JObject.Parse(File.ReadAllText(_chip));
            var socket = new WrappedKeyRecorder(new A71chChip(_chip));
            var writer = new StringWriter();

            int result = new HostRunner(writer).Run(HostOptions.Parse(Args(PreWrittenArgs)), socket, new Appliance());

            string output = writer.ToString();
            Assert.Equal(0, result);
            JObject chip = JObject.Parse(File.ReadAllText(_chip));
            byte[] gp = Gp(factory), written = Gp(chip);
            Assert.True(JToken.DeepEquals(factory["KeyPairs"][0], chip["KeyPairs"][0]));
            Assert.Equal(File.ReadAllBytes(_data), written.Skip(1024).Take(300));
            // The lookup table: the two factory entries, then the data range (type A, 300 bytes at 1024).
            Assert.Equal(3, written[GpEnd - 1]);
            Assert.Equal(gp.Skip(GpEnd - 14).Take(12), written.Skip(GpEnd - 14).Take(12));
            Assert.Equal(new byte[] { 0x0A, 0, 0x01, 0x2C, 0x04, 0x00 }, written.Skip(GpEnd - 20).Take(6));
            Assert.True(socket.WrappedModuleLockKey);
            Assert.Contains("\"ReceivedWithTransportLockEnabled\":\"Yes\"", output);
            Assert.Contains("\"ModuleLockOrScp\":\"Module Lock without SCP Keys\"", output);
            Assert.Contains("\"ObsariaFactoryDeviceCertificate\":\"" + Hex(FactoryCertificate(gp, 0)) + "\"", output);
            Assert.Contains("\"ObsariaFactoryGatewayCertificate\":\"" + Hex(FactoryCertificate(gp, 1)) + "\"", output);
            byte[] keyPair = Convert.FromBase64String((string)factory["KeyPairs"][0]["Value"]);
            Assert.Contains("\"ObsariaFactoryDevPublicKey\":\"" + Hex(keyPair.Skip(33)) + "\"", output);
        }

        [Fact]
        public void APartWithoutTheFactoryKeyPairOrWithACertificateTheCaDidNotSignIsRefused()
        {
            // A blank part with debug mode off, as a pre-written part has it: key pair 0 is missing.
            File.WriteAllText(_chip, File.ReadAllText(DataFile("a7102ch-transport-locked.json")).Replace("\"DebugMode\": true", "\"DebugMode\": false"));
            string output;
            Assert.Equal(1, Run(out output, PreWrittenArgs));
            Assert.Contains("ObsariaA71chCheckPreWrittenDevice failed with error code ERROR_DEVICE_KEYPAIR1_NOT_WRITTEN", output);

            // The pre-written part with the last byte of its device certificate's signature changed.
            JObject part = JObject.Parse(File.ReadAllText(DataFile("a7102ch-pre-written.json")));
            byte[] gp = Gp(part);
            int at = GpEnd - 8;
            gp[(gp[at + 4] << 8 | gp[at + 5]) + (gp[at + 2] << 8 | gp[at + 3]) - 1] ^= 0x01;
            part["Gp"] = Convert.ToBase64String(gp);
            File.WriteAllText(_chip, part.ToString());
            Assert.Equal(1, Run(out output, PreWrittenArgs));
            Assert.Contains("FAILED: SensorOperationFailed: DUT0: Validating X.509 cert. failed with error code ERROR_CERT_VALIDATION_FAILED", output);
        }

        private static string DataFile(string name)
        {
            return Path.Combine(Root, "examples", "HostRun", "data", name);
        }

        private static byte[] Gp(JObject state)
        {
            return Convert.FromBase64String((string)state["Gp"]);
        }

        /// <summary>
        /// The certificate of a factory lookup-table entry: [type][index][size][offset], entry 0
        /// nearest the table's end.
        /// </summary>
        private static byte[] FactoryCertificate(byte[] gp, int entry)
        {
            int at = GpEnd - 8 - 6 * entry;
            return gp.Skip(gp[at + 4] << 8 | gp[at + 5]).Take(gp[at + 2] << 8 | gp[at + 3]).ToArray();
        }

        private static string Hex(IEnumerable<byte> bytes)
        {
            return string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// A socket that notes the command setting config key 0 wrapped (80 32 00 02).
        /// </summary>
        private class WrappedKeyRecorder : HostRunTests.SocketBetween
        {
            public WrappedKeyRecorder(IAlgoI2CApi chip)
                : base(chip)
            {
            }

            public bool WrappedModuleLockKey { get; private set; }

            public override I2CApiResponseFifo WriteFifoData(uint address, byte[] data, uint length = 0, uint delay = 0, uint timeout = 0)
            {
                // [LEN][80 32 00 02 ...]
                WrappedModuleLockKey |= length > 4 && data[1] == 0x80 && data[2] == 0x32 && data[3] == 0x00 && data[4] == 0x02;
                return base.WriteFifoData(address, data, length, delay, timeout);
            }
        }
    }
}
