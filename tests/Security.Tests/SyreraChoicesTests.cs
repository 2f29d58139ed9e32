/*
 * Tests ObsariaA71AlgoSyrera's other provisioning choices, one settings file each, through Run.
 * Every test shares the emulated chip state file _chip. Tests that run several times delete _chip
 * between runs, so each run starts from a part that has not yet been written. One test builds the
 * driver directly to run a single secure key update with a key handle the soft HSM does not hold.
 * Another runs HostRunner with a socket that alters the card cryptogram.
 */
using System.IO;
using System.Linq;
using AlgoI2CPhy;
using AlgoObsariaA71Syrera;
using EmulatedChip;
using HostRun;
using SecureAppliance;
using SoftHsm;
using ViperExceptions;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// ObsariaA71AlgoSyrera's other provisioning choices, each with its settings file of
    /// examples/HostRun/data, and the rules they rest on.
    /// </summary>
    public partial class SyreraHostRunTests
    {
        [Fact]
        public void ATransportLockedPartIsUnlockedAndProvisioned()
        {
            // File.Copy throws if _chip already exists, so the transport-locked part must be
            // copied in before anything creates that file.
            File.Copy(Path.Combine(Root, "examples", "HostRun", "data", "a7102ch-transport-locked.json"), _chip);
            string output;

            Assert.Equal(0, Run(out output, "syrera-transport-locked.settings"));
            Assert.Contains("\"ReceivedWithTransportLockEnabled\":\"Yes\"", output);
            // The applet info printed after unlocking must begin with these bytes.
            Assert.Contains("\"AppletInfo\":\"01 30 F1 21", output);
        }

        [Fact]
        public void AWrongTransportKeyFailsWithTheDriversError()
        {
            File.Copy(Path.Combine(Root, "examples", "HostRun", "data", "a7102ch-transport-locked.json"), _chip);
            string output;

            // Settings given after the file name are added to the run; here a transport key that
            // does not match the part.
            Assert.Equal(1, Run(out output, "syrera-transport-locked.settings", "TransportKey=00112233445566778899AABBCCDDEEFF"));
            Assert.Contains("FAILED: DeviceFailure: DUT0: Failed to release transport lock with error code ERROR_CONSUMED_NUMBER_OF_ATTEMPTS", output);
        }

        [Fact]
        public void KeysMadeInTheHsmGiveAVerifiedCertificate()
        {
            string output;
            Assert.Equal(0, Run(out output, "syrera-hsm-keys.settings"));

            Assert.Contains("Run: OBSARIA A71CH Verify Key And Certificate", output);
            Assert.Contains("\"DeviceCertificateA\":\"30 82", output);
        }

        [Fact]
        public void KeyPairs2To4GetTheirCertificatesAndLocks()
        {
            string output;
            Assert.Equal(0, Run(out output, "syrera-key-pairs.settings"));

            Assert.Contains("\"StatusOfKeyPairB\":\"Locked And Initialized\"", output);
            Assert.Contains("\"StatusOfKeyPairC\":\"Unlocked And Initialized\"", output);
            Assert.Contains("\"DeviceCertificateD\":\"30 82", output);
            // The certificates of key pairs 2 and 4 are frozen: storage chunks read locked.
            Assert.Matches("\"CredentialInfo\":\"[^\"]* AF AF", output);
        }

        [Fact]
        public void SymmetricKeysFromTheKdksAndRandomOnesPassTheChipsHmac()
        {
            string output;
            Assert.Equal(0, Run(out output, "syrera-symmetric-keys.settings"));
            // One symmetric secret ends up written and the next one left absent.
            Assert.Contains("\"StatusOfSymSecret6\":\"Unlocked And Initialized\",\"StatusOfSymSecret7\":\"Unlocked And Absent\"", output);

            // Deleting the state makes the second run start fresh instead of from the first run's
            // result.
            File.Delete(_chip);
            Assert.Equal(0, Run(out output, "RndSymKeys=true"));
            Assert.Contains("\"TlsAndSharedSecrets\":\"Provisioned with random values\"", output);
        }

        [Fact]
        public void ConfigurationKeysFromKdkBOrARandomKdk()
        {
            string output;
            Assert.Equal(0, Run(out output, "syrera-config-keys.settings"));
            Assert.Contains("\"StatusOfConfigKeyPrivateKeys\":\"Unlocked And Initialized\"", output);

            File.Delete(_chip);
            // Switches KDK B to one generated in the HSM for each device; the configuration public
            // keys must still be initialized.
            Assert.Equal(0, Run(out output, "syrera-config-keys.settings", "SecUpKdkBSource=GenerateInHsmPerDevice"));
            Assert.Contains("\"StatusOfConfigKeyPublicKeys\":\"Unlocked And Initialized\"", output);
        }

        [Fact]
        public void ScpKeysFromKdksTheUserOrTheHsmAreActivated()
        {
            // Three runs: the file's own SCP key sources, ScpKeys=false, and all three SCP keys
            // generated in the HSM for each device.
            string[][] choices =
            {
                new string[0],
                new[] { "ScpKeys=false" },
                new[] { "ScpKeyEncSrcOption=GenerateInHsmPerDevice", "ScpKeyMacSrcOption=GenerateInHsmPerDevice", "ScpKeyDecSrcOption=GenerateInHsmPerDevice" },
            };
            foreach (string[] choice in choices)
            {
                File.Delete(_chip);
                string output;
                Assert.Equal(0, Run(out output, new[] { "syrera-scp.settings" }.Concat(choice).ToArray()));
                // Every choice must report the same SCP-without-module-lock result.
                Assert.Contains("\"ModuleLockOrScp\":\"SCP Keys with SCP Activation, and without Module Lock\"", output);
            }
        }

        [Fact]
        public void AKdkTheHsmDoesNotHoldFailsTheSecureKeyUpdate()
        {
            var driver = new ObsariaA71AlgoSyrera { I2CApi = new A71chChip(_chip), ChipDataProvider = new Appliance() };
            // Init runs before HsmCall is set, and HsmCall is built from the driver itself.
            driver.Init();
            driver.HsmCall = new SoftHsmCall(driver);
            // Single throws unless set 2 holds exactly one secure key update operation.
            var update = driver.PostRegionOperationsSet2.OfType<ObsariaA71SecureKeyUpdate>().Single();
            update.CfgKeys = true;
            update.SecUpKdkA.Handle = "424242";
            // Only the power-up operation runs before the update, so the update acts on the part
            // as power-up leaves it.
            driver.PowerUp.Run();

            var error = Assert.Throws<ViperException>(() => update.Run());
            Assert.Contains("Activating secure key update failed with error code ERROR_UNKNOWN", error.Message);
        }

        [Fact]
        public void ACardCryptogramThatDoesNotMatchStopsTheScpSetup()
        {
            var output = new StringWriter();
            var options = HostOptions.Parse(Args("syrera-scp.settings"));

            // Calls HostRunner directly so the cryptogram-corrupting socket can sit between the
            // driver and the emulated chip.
            int result = new HostRunner(output).Run(options, new CardCryptogramCorrupter(new A71chChip(_chip)), new Appliance());

            Assert.Equal(1, result);
            Assert.Contains("FAILED: FailedExternal: Dut0: ObsariaA71ScpSetup failed with error code ERROR_SCP_INIT_UPDATE_FAILED", output.ToString());
        }

        /// <summary>
        /// A socket that flips the last byte of the card cryptogram in the answer to INITIALIZE
        /// UPDATE.
        /// </summary>
        private class CardCryptogramCorrupter : HostRunTests.SocketBetween
        {
            /// <summary>
            /// Set by the write of INITIALIZE UPDATE and cleared at the next 0x02 read, so only
            /// that one reply is changed.
            /// </summary>
            private bool _initializeUpdate;

            public CardCryptogramCorrupter(IAlgoI2CApi chip)
                : base(chip)
            {
            }

            public override I2CApiResponseFifo ReadFifoData(uint address, uint length, uint delay = 0, uint timeout = 0)
            {
                I2CApiResponseFifo response = base.ReadFifoData(address, length, delay, timeout);
                if (address == 0x02 && _initializeUpdate)
                {
                    // [LEN][PCB][10 diversification, key version, protocol, i, 8 challenge, 8 cryptogram][SW]
                    _initializeUpdate = false;
                    // After LEN and PCB, the payload holds 10 + 1 + 1 + 1 + 8 = 21 bytes before
                    // the 8-byte cryptogram, which spans offsets 21 to 28. Offset 28 is its last
                    // byte.
                    response.ResponseData[2 + 28] ^= 0x01;
                }
                return response;
            }

            public override I2CApiResponseFifo WriteFifoData(uint address, byte[] data, uint length = 0, uint delay = 0, uint timeout = 0)
            {
                // [LEN][80 50 ...]
                _initializeUpdate |= length > 2 && data[1] == 0x80 && data[2] == 0x50;
                return base.WriteFifoData(address, data, length, delay, timeout);
            }
        }
    }
}
