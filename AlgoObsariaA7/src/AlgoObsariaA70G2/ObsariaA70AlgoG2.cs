/*
 * Defines the driver for one OBSARIA secure element part on I2C. The constructor fills the
 * catalogue fields and defaults. Init turns those settings into a shared A7000Parameters snapshot
 * and an ordered set of operations. Every operation gets the same I2C API, parameter object,
 * ObsariaA70Data store and smart-card object, so values one step records (keys, certificate
 * buffers, JobProcess) are what later steps see. The set holds two pre-region steps, a
 * one-byte-slice data region with write, read and verify, and five post-region security steps. Put
 * and CollectDeviceInfo read objects that Init creates, so Init must come first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using AlgoFoundation;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using AlgoI2C;
using ViperExceptions;

namespace AlgoObsariaA70G2
{
    [Serializable]
    public class ObsariaA70AlgoG2 : BasicI2CAlgo
    {
        #region Serialized Member

        #endregion

        #region NonSerialized Member

        /// <summary>
        /// Snapshot of the driver settings, built in Init and passed to every operation; the
        /// operations and Put read or change JobProcess on this one shared instance.
        /// </summary>
        public A7000Parameters A7Para { get; set; }
        /// <summary>
        /// Certificate size in bytes, 2048 by default, passed to both the data store and the
        /// smart-card object in Init.
        /// </summary>
        public int CertificateSize { get; set; }
        public long DataObjectCount { get; set; }
        /// <summary>
        /// Shared store for keys and certificate buffers; its Ref field points back to this driver,
        /// and the challenge step reaches the appliance through it.
        /// </summary>
        public ObsariaA70Data ObsariaA7Data { get; set; }
        public AlgoObsariaA7.ObsariaA70SmartCard ObsariaSmartCard { get; set; }

        #endregion
        /// <summary>
        /// Target state for the state-switch step; the numeric values are explicit and skip 2, so
        /// code must compare by value rather than by position.
        /// </summary>
        public enum DeviceState
        {
            [Description("Undefined State - please make a selection")] UndefinedState =0,
            [Description("Configure State - state after setting up a Key pair.")] ConfigureState = 1,
            [Description("Operate State")] OperateState = 3
        }

        /// <summary>
        /// Init stores the numeric value of this choice in A7Para.JobProcess, and the post-region
        /// steps test that number against 2 and 3, so these values must stay in step with those
        /// checks; 0 matches neither and leaves the security steps idle.
        /// </summary>
        public enum JobProgVerifyProcessA70
        {
            [Description("Skip Security Provisioning - Data object programming only")] DataProgramming = 0,
            [Description("Security Certificate Provisioning and Verification")] SecureProgrammingVerify = 2,
            [Description("Security Certificate Verification only ")] SecureVerifyOnly = 3,
        }

        /// <summary>
        /// Stored in the base JobBceProcessEnum through the JobBceProcessEnumSls32 property; the
        /// constructor defaults it to None.
        /// </summary>
        public enum JobBceProcessA70
        {
            [Description("Skip reset operation")] None = 0,
            [Description("Reset the OEM Certificate to default pattern")] Erase = 1,
        }

        /// <summary>
        /// DriverId is computed from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so those
        /// four must be assigned before that call. The defaults pair SecureProgrammingVerify with
        /// DeviceState.UndefinedState, which Validate rejects until a state is picked.
        /// </summary>
        public ObsariaA70AlgoG2()
        {
            FamilyFlag = DriverFamilyFlag.SecureElement;
            ReleaseStatus = DriverReleaseStatus.Released;
            Name = "OBSARIA Secure Element";
            AlgoTypeVersion = 2;
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 24292;
            MemorySize = "6211 Bytes";
            Manufacturer = ManufacturerList.Obsaria;
            Keywords = "Provisioning OBSARIA Secure Elements";
            DeviceMenuName = "A7002CMHN1";
            DevicePackage = "HVQFN32";
            AdapterListString = "120102";
            // Both values are only read later, in Init: CertificateSize sizes the certificate
            // handling, and NumUserPages sets the number of one-byte slices in the data region.
            CertificateSize = 2048;
            DataObjectCount = 1;
            NumUserPages = 6211;
            ChipId = new byte[] { 0x90 };
            IoVoltage = I2CVoltage.V3_3;
            PartNamesString = "A7002CMHN1";
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "Provisioning, Key programming from Secure Appliance and EEPROM programming";
            FootNotes = "This support allows you to setup an A70xx device.\n" +
                        "The Algo will request product information from the Secure Appliance (SA).\n" +
                        "\n" +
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
                        "  touching any of the security features of the device.\n" +
                        "\n" +
                        "You will need to provide the following information if you select one of the first two selections.\n" +
                        "This is need to connect to the SA and select a specific product:\n" +
                        "- OEM Id\n" +
                        "- Product Id\n" +
                        "- Serial Number File – Serial Number for the Certificate.";
            ClockSpeed = I2CClock.Clock400KHz;
            PinResourceFilter = new[] { "EX2&SKIP", "EX3&SKIP", "EX4&SKIP", "EX5&SKIP" };
            // Passing this gives the data store its Ref back-reference; the smart-card object is
            // created once here and shared by every operation built in Init.
            ObsariaA7Data = new ObsariaA70Data(this);
            ObsariaSmartCard = new AlgoObsariaA7.ObsariaA70SmartCard();
            JobProcessEnum = JobProgVerifyProcessA70.SecureProgrammingVerify;
            JobBceProcessEnumSls32 = JobBceProcessA70.None;
            AlgoVersioning = new AlgoFoundation.AlgoVersioning();
            DeviceStateSelection = DeviceState.UndefinedState;
            FileNameList = new string[2];
            FileNameList[0] = "\\ObsariaA70\\NXPA70CM-0933dedf886f4b04c5f88d4f6e3c7fbdee3861e9fda6dd9699f1616ca72e4d97.stm";
            FileNameList[1] = "\\ObsariaA70\\NXPA70CM-0933dedf886f4b04c5f88d4f6e3c7fbdee3861e9fda6dd9699f1616ca72e4d97.sts";
        }

        /// <summary>
        /// Alias property; reads and writes go straight to the base JobBceProcessEnum.
        /// </summary>
        public Enum JobBceProcessEnumSls32
        {
            get { return JobBceProcessEnum; }
            set { JobBceProcessEnum = value; }
        }

        /// <summary>
        /// Read once in Init and passed by value to the certificate-writing step, so a change after
        /// Init does not reach that step.
        /// </summary>
        [ProcessAttributes("Fill unused Root CA Key 2 with a random Key - Enable:",
            "Enable for filling the Root CA Key 2 with a random Key if not in use.", typeof (bool))]
        public bool EnableFillRootCaKeyWithRandom { get; set; }

        /// <summary>
        /// Also copied into the state-switch step in Init; Validate rejects UndefinedState in both
        /// security modes.
        /// </summary>
        [ProcessAttributes("Device State:", "Select the desired state for the device.", typeof (DeviceState))]
        public DeviceState DeviceStateSelection { get; set; }

        /// <summary>
        /// Always reports false; no continuity check is done for this part.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Returns true when the part does not answer: after power-up, a failed single-byte send or
        /// a failed soft reset marks the socket empty. Both commands are tried even if the first
        /// fails, and power is removed before returning. PowerUp is assigned in Init, so Init must
        /// run first.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            var isEmptySocket = false;

            PowerUp.Run();

            if (ObsariaSmartCard.SendByte(0x0F, 0xC8).Fail)
            {
                isEmptySocket = true;
            }

            if (ObsariaSmartCard.SoftReset().Fail)
            {
                isEmptySocket = true;
            }

            PowerDown.Run();

            return isEmptySocket;
        }

        /// <summary>
        /// True for job modes 2 and 3, false for DataProgramming (0). The comparison is done on
        /// integers because JobProcessEnum is typed as Enum.
        /// </summary>
        public override bool IsSecurityProgrammingEnabled()
        {
            return Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessA70.SecureProgrammingVerify ||
                   Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessA70.SecureVerifyOnly;
        }

        /// <summary>
        /// Init operations are called after properties have been defined
        /// </summary>
        public override void Init()
        {
            // The data store and the smart-card object get the same API and certificate size, and
            // these calls allocate the buffers that later operations fill.
            ObsariaA7Data.Init(I2CApi, CertificateSize);
            ObsariaSmartCard.InitA70(I2CApi, CertificateSize);

            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // JobProcess is copied as an int. SecureVerifyOnly becomes 3, so
            // ObsariaA70ChangeStateG2 skips its configuration-state command, which needs 2, but
            // still reads the public key. Settings changed on the driver after this point do not
            // reach the operations.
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

            PowerUp = new AlgoObsariaA7.ObsariaA7PowerUpOperation(I2CApi, A7Para, ObsariaSmartCard);

            // The pre-region steps are added in this order: the parameter fetch from the secure
            // appliance, then entry into programming mode.
            PreRegionOperations.Add(new ObsariaA70GetParameterFromSecureApplianceG2(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PreRegionOperations.Add(new ObsariaA70EnterProgModeG2(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));

            var regionFeature = new Dictionary<string, string>();
            regionFeature.Add("IsDataAlgoBound", "true");
            regionFeature.Add("RunConsumeOperationSerial", "true");
            // One region of NumUserPages (6211) slices of one byte each, starting at address 0,
            // with blank value 1, minimum sub-range 1, no single-image limit, map offset 0 and
            // data object number 0.
            var tempMemoryRegion = new ObsariaA70DataObjectOperationG2
            ("General Purpose ", NumUserPages, 1, 0, 1, 1, false, 0,
                regionFeature, 0);
            MemoryRegions.Add(tempMemoryRegion);

            // Write, read and verify share this region object and read its data object number from
            // it.
            tempMemoryRegion.Operations.Add(new ObsariaA70DataObjectWriteOperation(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, tempMemoryRegion));
            tempMemoryRegion.Operations.Add(new ObsariaA70DataObjectReadOperation(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, tempMemoryRegion));
            tempMemoryRegion.Operations.Add(new ObsariaA70DataObjectVerifyOperation(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, tempMemoryRegion));

            // The post-region steps are added in this order: state change with the public-key
            // read, certificate write, state switch, certificate verify, then the chip challenge.
            PostRegionOperations.Add(new ObsariaA70ChangeStateG2(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PostRegionOperations.Add(new ObsariaA70WriteCertificateG2(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, EnableFillRootCaKeyWithRandom));
            PostRegionOperations.Add(new ObsariaA70SwitchOperationalStateG2(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, DeviceStateSelection));
            PostRegionOperations.Add(new ObsariaA70VerifyCertificateG2(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PostRegionOperations.Add(new ObsariaA70ChallengeChipG2(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));

            // Unlike PowerUp, PowerDown is built without the smart-card object.
            PowerDown = new AlgoObsariaA7.ObsariaA7PowerDownOperation(I2CApi, A7Para);
        }

        /// <summary>
        /// Validate is called before driver execution to allow validation of current driver settings.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Returns true when any error was added. A security mode (2 or 3) combined with
            // UndefinedState adds error 1. The operation lists are then checked, and a true result
            // from ValidateOperations also counts as an error.
            var hasError = false;

            if (Convert.ToInt32(DeviceStateSelection) == (int)DeviceState.UndefinedState)
            {
                if (Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessA70.SecureProgrammingVerify ||
                    Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessA70.SecureVerifyOnly)
                {
                    errors.Add(new DriverValidationError(1, "Please define the 'Device State'."));
                    hasError = true;
                }
            }

            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                hasError = true;
            }

            return hasError;
        }

        /// <summary>
        /// Put gives the algorithm a message - the return message is dependent on the algorithm 
        /// </summary>
        /// <param name="cmd">command string</param>
        /// <returns>status message</returns>
        public override string Put(string cmd)
        {
            Logger.Info("Dut {0}: AlgoEmmc --> Put(string cmd) is called with: '{1}'",DutId,cmd);

            // Any other command returns this text and changes nothing.
            var returnMsg = "unknown command";

            // Both commands set JobProcess to 0xFF on the shared snapshot. Because 0xFF is neither
            // 2 nor 3, every step gated on those values then does nothing. A7Para only exists
            // after Init.
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                A7Para.JobProcess = 0xFF;
                returnMsg = "ok";
            }
            return returnMsg;
        }

        /// <summary>
        /// Collect Device Info for logging
        /// </summary>
        /// <returns></returns>
        public override string CollectDeviceInfo()
        {
            // Container that holds the device info to be returned.
            var tempDevData = ObsariaA7Data.FinalCertData ?? new byte[1];
            var deviceSettings = new { };
            // Each byte becomes a space and two hex digits, so {0x04, 0xAB} gives " 04 AB". A null
            // RootCaKeyB or FinalCertData is replaced by one zero byte, giving " 00". The other
            // keys have no such guard and need the buffers Init allocates.
            var deviceData = new
            {
                OemSigKey = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.OemSigKey),
                RootCaKeyA = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.RootCaKeyA),
                RootCaKeyB = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.RootCaKeyB ?? new byte[1]),
                AdminKey = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.AdminKey),
                DevicePublicKey = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.DevicePublicKey),
                Certificate = ObsariaA7Data.ConvertByteToString(tempDevData)
            };

            // The result reads like {"Version":2,"DeviceSettings":{},"DeviceData":{...}}, with the
            // six DeviceData fields in declaration order.
            var jsonData = new { Version = 2, DeviceSettings = deviceSettings, DeviceData = deviceData };
            // Serializes an object into the data interchange format JSON and return it.
            return Newtonsoft.Json.JsonConvert.SerializeObject(jsonData);
        }
    }

    /// <summary>
    /// Attribute whose constructors accept a name and a description but store neither, so it
    /// carries no data at run time.
    /// </summary>
    public class OptionDescriptionAttribute : Attribute
    {
        public OptionDescriptionAttribute(string description)
        {
        }
        public OptionDescriptionAttribute(string name, string description)
            : this(description)
        {
        }
    }

}
