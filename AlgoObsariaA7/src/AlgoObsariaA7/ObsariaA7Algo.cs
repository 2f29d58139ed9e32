/*
 * Configures and wires the algorithm for one I2C secure-element device. The constructor fixes the
 * device constants and the default job selections, and it creates the data holder and smart-card
 * object that every operation shares. Init then builds the A7Para parameter snapshot and attaches
 * the power-up, pre-region, single data-object memory region, post-region certificate and
 * power-down operations to it. Init must therefore run before the socket test, Put or any
 * operation. Validate checks the user's selections, Put can switch the job process to a read-only
 * value, and CollectDeviceInfo reports the key and certificate buffers as JSON.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;

using AlgoI2C;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface;
using Driver = DataIO.Viper.DriverInterface.Driver;

namespace AlgoObsariaA7
{
    [Serializable]
    public class ObsariaA7Algo : BasicI2CAlgo
    {
        /// <summary>
        /// Reports no failure without touching the device; the return follows the same convention
        /// as DoEmptySocketTest, where true marks a failure.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Returns true if either the single-byte send or the soft reset reports Fail.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            bool fail = false;

            // PowerUp is only assigned in Init, so this test needs Init to have run. Both commands
            // are always attempted, and power-down is reached even when the first one fails.
            PowerUp.Run();
            if (ObsariaSmartCard.SendByte(0x0f, 200).Fail)
            {
                fail = true;
            }
            if (ObsariaSmartCard.SoftReset().Fail)
            {
                fail = true;
            }
            PowerDown.Run();

            return fail;
        }

        public override bool IsSecurityProgrammingEnabled()
        {
            // JobProcessEnum is held as a plain Enum, so it is compared through its integer value:
            // 2 or 3 gives true, and 0 (data programming only) gives false.
            return Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessA70.SecureProgrammingVerify || 
                Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessA70.SecureVerifyOnly;
        }

        public ObsariaA7Algo()
            : base()
        {
            FamilyFlag = Driver.DriverFamilyFlag.ObsariaA7;
            ReleaseStatus = Driver.DriverReleaseStatus.Standard;
            Name = "OBSARIA Secure Element";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;

            DeviceId = 0x5EE4;
            MemorySize = "6211 Bytes";
            Manufacturer = ManufacturerList.Obsaria;
            Keywords = "Provisioning OBSARIA Secure Elements";
            DeviceMenuName = "A7002CMHN1";
            DevicePackage = "HVQFN32";
            AdapterListString = "120102";
            CertificateSize = 2048;
            DataObjectCount = 1;
            // 6 * 1024 + 67 = 6144 + 67 = 6211, which matches the MemorySize text above.
            NumUserPages = 6 * 1024 + 67; // 6211
            ChipId = new byte[1] { 0x90 };

            IoVoltage = I2CVoltage.Low_3_3V;
            PartNamesString = "A7002CMHN1";
            ClockSpeed = I2CClock.kHz400;
            // Derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so those four must
            // be assigned before this line.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "Provisioning, Key programming from Secure Appliance and EEPROM programming";
            FootNotes = "This support allows you to setup an A70xx device.\n" +
                "The Algo will request product information from the Secure Appliance (SA).\n\n" +
                "You can enable this feature in Job Process Selection, here are the choices:\n" +
                "- Security Certificate Provisioning and Verification:\n" +
                "  The Algo will change the device into 'Initialization state', during this step a new Key pair is generated\n" +
                "  inside the device - if not already done so earlier.\n" +
                "  The Algorithm will extract the Public Key and have the SA generate a x.509 Certificate \n" +
                "  this certificate will be programmed into the device along with a Root CA Key #1, Root CA Key #2 (opt), \n" +
                "  Admin Public Key. The wrapped OEM Sign. Key (opt) can be programmed to EEPROM area.\n" +
                "  In the verification step all keys are getting read and compared. The Certificate is sent to the \n" +
                "  SA for verification and a challenge will be executed.\n" +
                "- Security Certificate Verification only:\n" +
                "  The Algorithm will perform all verification steps as described above. \n" +
                "- EEPROM programming only: This will allow you to write to the EEPROM area without \n" +
                "  touching any of the security features of the device.\n\n" +
                "You will need to provide the following information if you select one of the first two selections.\n" +
                "This is need to connect to the SA and select a specific product:\n" +
                "- OEM Id\n" +
                "- Product Id\n" +
                "- Serial Number File – Serial Number for the Certificate.";

            // With this default and DeviceStateSelection left at UndefinedState below, Validate
            // fails until a device state is chosen.
            JobProcessEnum = JobProgVerifyProcessA70.SecureProgrammingVerify;
            JobBceProcessEnumSls32 = JobBceProcessA70.None;

            // Hands the data holder a back reference to this algorithm.
            ObsariaA7Data = new ObsariaA7Data(this);
            ObsariaSmartCard = new ObsariaA70SmartCard();

            PinResourceFilter = new string[] { "EX2&SKIP", "EX3&SKIP", "EX4&SKIP", "EX5&SKIP" };

            AlgoVersioning = new AlgoVersioning();

            DeviceStateSelection = DeviceState.UndefinedState;
        }

        /// <summary>
        /// Null until Init builds it; Put writes into it directly.
        /// </summary>
        public A7000Parameters A7Para { get; set; }
        public int CertificateSize { get; set; }
        public long DataObjectCount { get; set; }
        public ObsariaA7Data ObsariaA7Data { get; set; }
        public ObsariaA70SmartCard ObsariaSmartCard { get; set; }

        /// <summary>
        /// Has no storage of its own; it reads and writes the base JobBceProcessEnum.
        /// </summary>
        public Enum JobBceProcessEnumSls32
        {
            get { return JobBceProcessEnum; }
            set { JobBceProcessEnum = value; }
        }

        #region Job Process Selection GUI definitions

        /// <summary>
        /// Read once in Init and passed by value to the certificate-writing operation, so a change
        /// after Init does not reach that operation.
        /// </summary>
        [Driver.ProcessAttributes("Fill unused Root CA Key 2 with a random Key - Enable:", "Enable for filling the Root CA Key 2 with a random Key if not in use.", typeof(bool))]
        public bool EnableFillRootCaKeyWithRandom { get; set; }
        
        /// <summary>
        /// Read once in Init and passed by value to the state-switch operation; Validate rejects
        /// UndefinedState when a certificate job process is selected.
        /// </summary>
        [Driver.ProcessAttributes("Device State:", "Select the desired state for the device.", typeof(DeviceState))]
        public DeviceState DeviceStateSelection { get; set; }

        /// <summary>
        /// The stored numeric values are 0, 1 and 3; Validate only tests for 0.
        /// </summary>
        public enum DeviceState
        {
            [Description("Undefined State - please make a selection")]
            UndefinedState = 0,

            [Description("Configure State - state after setting up a Key pair.")]
            ConfigureState = 1,

            [Description("Operate State")]
            OperateState = 3
        }

        /// <summary>
        /// Status bytes of a successful smart-card response, SW1 0x90 and SW2 0x00.
        /// </summary>
        public enum ScStatus : byte
        {
            SwOk1 = 0x90,
            SwOk2 = 0x00
        }

        /// <summary>
        /// Job-process values of the A70 certificate steps: GetAndWriteCert is
        /// SecureProgrammingVerify (2), ReadFromDevice is SecureVerifyOnly (3).
        /// </summary>
        public enum JobProcessingStates
        {
            GetAndWriteCert = JobProgVerifyProcessA70.SecureProgrammingVerify,
            ReadFromDevice = JobProgVerifyProcessA70.SecureVerifyOnly
        }

        /// <summary>
        /// The stored values are 0, 2 and 3; IsSecurityProgrammingEnabled and Validate treat 2 and
        /// 3 as the certificate processes.
        /// </summary>
        public enum JobProgVerifyProcessA70
        {
            [Description("Skip Security Provisioning - Data object programming only")]
            DataProgramming = 0,

            [Description("Security Certificate Provisioning and Verification")]
            SecureProgrammingVerify = 2,

            [Description("Security Certificate Verification only ")]
            SecureVerifyOnly = 3
        }

        public enum JobBceProcessA70
        {
            [Description("Skip reset operation")]
            None = 0,

            [Description("Reset the OEM Certificate to default pattern")]
            Erase = 1
        }

        #endregion

        public override void Init()
        {
            // The device specific Init() functions are called from here, all algo parameters are available now.
            ObsariaA7Data.Init(I2CApi, CertificateSize);
            // Both shared objects get the same certificate size, 2048 by default.
            ObsariaSmartCard.InitA70(I2CApi, CertificateSize);

            // The part below is Viper specific, it is used for later steps, the Viper Adapter List and the Parts.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            // Both lists are derived from strings that were set in the constructor or by the user
            // before Init.
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Create and set up the Device Parameter Class A7000Parameters

            A7Para = new A7000Parameters
            {
                PageSize = 1,
                ClockSpeed = ClockSpeed,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                IoVoltage = IoVoltage,
                ChipId = ChipId,
                NumUserPages = NumUserPages,
                DutId = DutId,
                JobProcess = Convert.ToInt32(JobProcessEnum),
                DataObjectCount = DataObjectCount,
                CertificateSize = CertificateSize
            };


            // Power-up shares the smart-card object and A7Para with every later operation. A7Para
            // copies the current field values, including JobProcess as an integer, so later
            // changes to those fields do not update it; Put changes A7Para instead.
            PowerUp = new ObsariaA7PowerUpOperation(I2CApi, A7Para, ObsariaSmartCard);

            // Pre Region Operations
            PreRegionOperations.Add(new ObsariaA70GetParameterFromSecureAppliance(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            // Parameter retrieval is added before entering programming mode, and each operation is
            // added in list order.
            PreRegionOperations.Add(new ObsariaA7EnterProgMode(I2CApi, A7Para, ObsariaSmartCard));

            // The part below defines the memory region and its operations.
            // Since our device is bound to data objects, we flag it as such. During the PopulateData step,
            // all data algorithms will populate their data, and then feed it into the respective memory regions 
            // when they call memory_region->Consume().  
            // The following parameters define the various behaviors of the memory regions
            IDictionary<string, string> MemRegDatParameters = new System.Collections.Generic.Dictionary<string, string>();
            // The region reads its behaviour flags as strings, so boolean options are passed as
            // "true".
            MemRegDatParameters.Add("IsDataAlgoBound", "true");
            MemRegDatParameters.Add("RunConsumeOperationSerial", "true");
            
            // The region is sized by NumUserPages, 6211 by default.
            ObsariaA70DataObjectOperation algoByteStructureRegion = new ObsariaA70DataObjectOperation("General Purpose ", NumUserPages, 1, 0, 1, 1, false, 0, MemRegDatParameters, 0);
            MemoryRegions.Add(algoByteStructureRegion);

            // All Memory Regions need to have certain functions in place, in particular write, read and verify
            ((DataIO.Viper.DriverBase.Driver.MemoryRegionV3)algoByteStructureRegion).Operations.Add(new ObsariaA70DataObjectWriteOperation(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, algoByteStructureRegion));
            ((DataIO.Viper.DriverBase.Driver.MemoryRegionV3)algoByteStructureRegion).Operations.Add(new ObsariaA70DataObjectReadOperation(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, algoByteStructureRegion));
            ((DataIO.Viper.DriverBase.Driver.MemoryRegionV3)algoByteStructureRegion).Operations.Add(new ObsariaA70DataObjectVerifyOperation(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, algoByteStructureRegion));

            // At the footer we call all post operations to finish up the device.
            PostRegionOperations.Add(new ObsariaA70ChangeState(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            // Every Init call appends to PreRegionOperations, MemoryRegions and
            // PostRegionOperations, so a second call would add each operation again.
            PostRegionOperations.Add(new ObsariaA70WriteCertificate(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, EnableFillRootCaKeyWithRandom));
            PostRegionOperations.Add(new ObsariaA70SwitchOperationalState(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, DeviceStateSelection));
            PostRegionOperations.Add(new ObsariaA70VerifyCertificate(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PostRegionOperations.Add(new ObsariaA70ChallengeChip(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));

            // Power Down Operation
            PowerDown = new ObsariaA7PowerDownOperation(I2CApi, A7Para);
        }

        /// <summary>
        /// Returns true on failure and appends one error for each problem found. For example, with
        /// the state left at UndefinedState and JobProcess 2, an error is added and true is
        /// returned; with JobProcess 0 this check adds nothing.
        /// </summary>
        public override bool Validate(ref Collection<Driver.DriverValidationError> errors)
        {
            bool fail = false;
            if (Convert.ToInt32(DeviceStateSelection) == (int)DeviceState.UndefinedState)
            {
                if (Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessA70.SecureProgrammingVerify || Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessA70.SecureVerifyOnly)
                {
                    errors.Add(new Driver.DriverValidationError((int)ErrorCodes.GenericFlowException, "Please define the 'Device State'."));
                    fail = true;
                }
            }

            // Runs whatever the state check found, so errors from both checks are collected in one
            // pass.
            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
                fail = true;

            return fail;
        }

        public override string Put(string cmd)
        {
            Logger.Info("Dut {0}: AlgoEmmc --> Put(string cmd) is called with: '{1}'", this.DutId, cmd);
            string ret = "unknown command";
            // The match is exact and case-sensitive. JobProcess 255 is none of 0, 2 or 3, so
            // operations reading A7Para see no programming or verify process. Any other command
            // returns "unknown command" and changes nothing.
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                A7Para.JobProcess = 255;
                ret = "ok";
            }
            return ret;
        }

        public override string CollectDeviceInfo()
        {
            // Provides the wrapped key, root CA keys, admin key, device public key and certificate as JSON for display in VSE
            byte[] final = ObsariaA7Data.FinalCertData == null ? new byte[] { 0x00 } : ObsariaA7Data.FinalCertData;
            var collectedData = new
            {
                WrappedOemSigKey = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.OemSigKey),
                RootCaKey1 = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.RootCaKeyA),
                RootCaKey2 = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.RootCaKeyB == null ? new byte[] { 0x00 } : ObsariaA7Data.RootCaKeyB),
                AdminKey = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.AdminKey),
                DevicePublicKey = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.DevicePublicKey),
                Certificate = ObsariaA7Data.ConvertByteToString(final)
            };
            string JsonString;
            // Wraps the key fields in a message object with type id 2 and an empty codes object;
            // Newtonsoft serializes the anonymous property names as they are written.
            var algoMessage = new
            {
                AlgoMessageTypeId = 2,
                AlgoMessageCodesInfo = new { },
                AlgoMessageContents = collectedData
            };
            JsonString = Newtonsoft.Json.JsonConvert.SerializeObject(algoMessage);

            return JsonString;
        }
    }
}
