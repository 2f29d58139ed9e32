/*
 * Configures a device driver for one secure element part and builds the ordered operation pipeline
 * used to provision, program and verify it over I2C. The constructor fixes the device identity,
 * defaults and the shared data, smart-card and command objects. Init snapshots the current
 * settings into an A7000Parameters instance and passes it, with the shared objects, to every
 * operation it creates. Init then queues power-up, six pre-region steps, one data-object memory
 * region with write/read/verify, nine post-region security steps, and power-down. Validate,
 * IsSecurityProgrammingEnabled and Put read or change the selected job process, and
 * CollectDeviceInfo serializes the data that the operations gathered into JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoFoundation;
using AlgoI2C;
using AlgoI2CPhy;
using AlgoObsariaA7;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;

namespace AlgoObsariaA70
{
    [Serializable]
    public class ObsariaA70Algo : BasicI2CAlgo
    {
        /// <summary>
        /// Selectable target state passed to the operate-state switch operation. The numeric values
        /// matter because Validate compares them after Convert.ToInt32, and UndefinedState (0) is
        /// what the constructor selects.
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
        /// selection for secure process to be followed.
        /// </summary>
        public enum JobProgVerifyProcessA70
        {
            /// <summary>
            /// Do EEPROM data object programming without touching security elements.
            /// </summary>
            [Description("Skip Security Provisioning - Data object programming only")]
            DataProgramming = 0,

            /// <summary>
            /// Program and verify the security provisioning information.
            /// </summary>
            [Description("Security Certificate Provisioning and Verification")]
            SecureProgramAndVerify = 2,
            
            /// <summary>
            /// Only verify security provisioning information, do not program any data.
            /// </summary>
            [Description("Security Certificate Verification only ")]
            SecureVerifyOnly = 3,
        }

        /// <summary>
        /// Choices stored through JobBceProcessEnumSls32 into the base JobBceProcessEnum; the
        /// constructor selects None.
        /// </summary>
        public enum JobBceProcessA70
        {
            [Description("Skip reset operation")]
            None = 0,

            [Description("Reset the OEM Certificate to default pattern")]
            Erase = 1
        }

        public ObsariaA70Algo()
        {
            FamilyFlag = DriverFamilyFlag.SecurityBootForSsd;
            ReleaseStatus = DriverReleaseStatus.Released;

            Name = "OBSARIA Secure Element";
            AlgoTypeVersion = 2;
            Version = 1u;
            AlgoFlavor = 0;
            DeviceId = 0x5EE4;
            MemorySize = "6211 Bytes";
            Manufacturer = ManufacturerList.Obsaria;
            Keywords = "Provisioning OBSARIA Secure Elements";
            DeviceMenuName = "A700xCMHN1";
            DevicePackage = "HVQFN32";
            AdapterListString = "120102";            
            CertificateSize = 2 * 1024;            
            DataObjectCount = 1;            
            NumUserPages = 6211;
            ChipId = new byte[] { 0x90 };            
            IoVoltage = I2CVoltage.OneDotEightVolt;
            PartNamesString = "A700xCMHN1";
            // Must stay after the assignments of DeviceId, Version, AlgoTypeVersion and
            // AlgoFlavor, because the id is computed from their values at this point and is not
            // recomputed if they change later.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "Provisioning, Key programming from Secure Appliance and EEPROM programming";
            FootNotes =
                "This support allows you to set up an A700xCM device with the A70CM APDU.\n" +
                "The Algo will request product information from the Security Appliance (SA).\n" +
                "\nYou can enable this feature in Job Process Selection, here are the choices:\n" +
                "- Security Certificate Provisioning and Verification:\n" +
                "    The Algo will change the device into 'Configure' state.\n" +
                "      During this step TLS Key Pair 0 is provisioned with an ECC nistP256 key pair.\n" +
                "      This key pair can optionally be replaced with an externally supplied key pair.\n" +
                "    TLS Key Pair 1 can optionally be provisioned with another externally supplied key pair.\n" +
                "    The Algorithm reads TLS Public Key 0 and has the SA generate a X.509 Certificate for it.\n" +
                "      This certificate will be programmed into the device as certificate 0.\n" +
                "    A certificate 1 can optionally be provisioned with another certificate.\n" +
                "    A Root CA Public Key A, Root CA Public Key B (opt), and Admin Public Key.\n" +
                "    The device is pre-provisioned with a default AES Key Wrapping Key.\n" +
                "      This wrapping key can optionally be replaced with an externally supplied key.\n" +
                "    Up to 10 general purpose AES keys are provisioned with externally supplied keys.\n" +
                "    After provisioning and before verification,\n" +
                "      the Algo switches the device to the 'Operate' state.\n" +
                "\n" +
                "    In the verification step public keys are read and compared,\n" +
                "      except the Admin Public Key which cannot be read from the device.\n" +
                "    The certificates are sent to the SA for verification.\n" +
                "    A random challenge is sent to the device for signing,\n" +
                "      and the result is verified with TLS Public Key 0.\n" +
                "- Security Certificate Verification only:\n" +
                "    The Algorithm performs all verification steps as described above.\n" +
                "- Data object programming only: This will allow you to write to the EEPROM area without\n" +
                "    touching any of the security features of the device.\n" +
                "\n" +
                "You will need to provide the following information if you select one of the first two selections.\n" +
                "This is needed to connect to the SA and select a specific product:\n" +
                "- OEM Id\n" +
                "- Product Id\n" +
                "- Serial Number File: Serial Number for the Certificate.\n" +
                "    Optional: a unique ID read from the device can be used as the certificate serial number.";
            // The four pin filters are passed through as given; their meaning is defined by the
            // consumer of PinResourceFilter.
            ClockSpeed = I2CClock.KhzOperation;
            PinResourceFilter = new[] { "EX2&SKIP", "EX3&SKIP", "EX4&SKIP", "EX5&SKIP" };

            // ObsariaA70Commands shares the ObsariaA7Data and ObsariaSmartCard instances, so all operations
            // see the same device data and connection.
            ObsariaA7Data = new ObsariaA70Data(this);            
            
            // Created before the command object on the next line, because that constructor
            // receives this instance and the data instance.
            ObsariaSmartCard = new ObsariaA70SmartCard();
            ObsariaA70Commands = new ObsariaA70ApduCommands(ObsariaA7Data, ObsariaSmartCard);
            // Default job is full program-and-verify, so security programming is enabled out of
            // the box and Validate requires a Device State choice until one is made.
            JobProcessEnum = JobProgVerifyProcessA70.SecureProgramAndVerify;
            JobBceProcessEnumSls32 = JobBceProcessA70.None;
            AlgoVersioning = new AlgoVersioning();
            // UndefinedState is the default, so a secure job fails Validate until the user picks a
            // state.
            DeviceStateSelection = DeviceState.UndefinedState;

            FileNameList = new String[2];
            FileNameList[0] = "\\ObsariaA70\\NXPA70CM-metadata.stm";
            FileNameList[1] = "\\ObsariaA70\\NXPA70CM-script.sts";
        }

        /// <summary>
        /// Created only in Init, so it is null before Init runs; Put and every operation depend on
        /// it.
        /// </summary>
        public A7000Parameters A7Para { get; set; }

        /// <summary>
        /// Defaults to 2048 bytes in the constructor and is handed to both the data and smart-card
        /// objects in Init.
        /// </summary>
        public int CertificateSize { get; set; }

        public long DataObjectCount { get; set; }

        public ObsariaA70Data ObsariaA7Data { get; set; }

        public ObsariaA70SmartCard ObsariaSmartCard { get; set; }

        public ObsariaA70ApduCommands ObsariaA70Commands { get; set; }

        /// <summary>
        /// Typed as Enum and forwarding directly to the base JobBceProcessEnum, so reads and writes
        /// through either name hit the same storage.
        /// </summary>
        public Enum JobBceProcessEnumSls32
        {
            get { return base.JobBceProcessEnum; }
            set { base.JobBceProcessEnum = value; }
        }

        /// <summary>
        /// Read once in Init and passed by value to the public-key and certificate writers, so
        /// changing it after Init has no effect on the built operations.
        /// </summary>
        [ProcessAttributes("Fill unused Root CA Key B with a random Key - Enable:",
                     "Enable for filling the Root CA Key B with a random Key if not in use.", typeof(bool))]
        public bool EnableFillRootCaKeyBWithRandom { get; set; }

        /// <summary>
        /// Likewise captured by value when Init builds the operate-state switch; set it before
        /// Init.
        /// </summary>
        [ProcessAttributes("Device State:", "Select the desired state for the device.", typeof(DeviceState))]
        public DeviceState DeviceStateSelection { get; set; }

        /// <summary>
        /// Must run after I2CApi is available and before any operation runs; everything here uses
        /// the values the properties hold at call time.
        /// </summary>
        public override void Init()
        {            
            // The shared data and smart-card objects are initialised first because every operation
            // created below is constructed with them.
            ObsariaA7Data.Init(I2CApi, CertificateSize);
            ObsariaSmartCard.InitA70(I2CApi, CertificateSize);
            
            // Settings are copied in, not referenced, so later property changes do not reach
            // running operations; for example JobProcessEnum = SecureVerifyOnly becomes JobProcess
            // = 3 via Convert.ToInt32.
            A7Para = new A7000Parameters
            {
                PageSize = 1L,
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
            
            A7Para.IsDebug = false;
            ObsariaSmartCard.IsDebug = false;
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            
            PowerUp = new ObsariaA7PowerUpOperation(I2CApi, A7Para, ObsariaSmartCard);                        
            // The pre-region sequence enters programming mode, reads the unique id, power-cycles
            // the device, fetches parameters from the Secure Appliance, then enters programming
            // mode again, so the second entry follows the power-up.
            PreRegionOperations.Add(new ObsariaA70EnterProgMode(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PreRegionOperations.Add(new ObsariaA70GetUniqueId(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PreRegionOperations.Add(new ObsariaA7PowerDownOperation(I2CApi, A7Para));            
            PreRegionOperations.Add(new ObsariaA7PowerUpOperation(I2CApi, A7Para, ObsariaSmartCard));
            PreRegionOperations.Add(new ObsariaA70GetParameterFromSecureAppliance(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PreRegionOperations.Add(new ObsariaA70EnterProgMode(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            // Flags handed to the memory region; values are strings, so "true" is passed as text.
            var prop = new Dictionary<string, string>();
            prop.Add("IsDataAlgoBound", "true");
            prop.Add("RunConsumeOperationSerial", "true");

            // The region size comes from NumUserPages (6211 by default); the remaining constructor
            // arguments are passed as literals.
            var util = new ObsariaA70DataObjectOperation("General Purpose ", NumUserPages, 1, 0, 1, 1, false, 0, prop, 0);            
            MemoryRegions.Add(util);
            // Write, read and verify are added in that order, and each receives the region itself
            // so it can use its settings.
            util.Operations.Add(new ObsariaA70DataObjectWriteOperation(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, util));
            util.Operations.Add(new ObsariaA70DataObjectReadOperation(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, util));
            util.Operations.Add(new ObsariaA70DataObjectVerifyOperation(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, util));

            // Post-region steps write keys and certificates first, switch the device state, and
            // only then verify the certificate, public keys and challenge, so verification sees
            // the state chosen in DeviceStateSelection.
            PostRegionOperations.Add(new ObsariaA70ConfigureECC(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PostRegionOperations.Add(new ObsariaA70WritePublicKeys(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, EnableFillRootCaKeyBWithRandom));
            PostRegionOperations.Add(new ObsariaA70WriteTlsAndWrappingKeys(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PostRegionOperations.Add(new ObsariaA70WriteCertificate(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, EnableFillRootCaKeyBWithRandom));
            // Only the symmetric-key writer also receives the shared command object.
            PostRegionOperations.Add(new ObsariaA70WriteSymmetricKeys(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, ObsariaA70Commands));
            PostRegionOperations.Add(new ObsariaA70SwitchToOperateState(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard, DeviceStateSelection));
            PostRegionOperations.Add(new ObsariaA70VerifyCertificate(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PostRegionOperations.Add(new ObsariaA70VerifyPublicKeys(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PostRegionOperations.Add(new ObsariaA70ChallengeChip(I2CApi, A7Para, ObsariaA7Data, ObsariaSmartCard));
            PowerDown = new ObsariaA7PowerDownOperation(I2CApi, A7Para);
        }
        
        /// <summary>
        /// Always returns false without touching the device.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Returns true when the device fails to respond: pass becomes true if either the
        /// single-byte send or the soft reset reports Fail. Both calls are made even when the first
        /// one fails, and power-down runs after them.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            var pass = false;
            PowerUp.Run();
            // send a glitch single to the A7x device to confirm the chip is there or not            
            if (ObsariaSmartCard.SendByte(0x0F, 200).Fail)
            {
                pass = true;
            }
            if (ObsariaSmartCard.SoftReset().Fail)
            {
                pass = true;
            }
            PowerDown.Run();

            return pass;
        }

        /// <summary>
        /// Compares integer values because JobProcessEnum is set as an enum of this class; 2 or 3
        /// gives true, DataProgramming (0) gives false.
        /// </summary>
        public override bool IsSecurityProgrammingEnabled()
        {
            return Convert.ToInt32(JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcessA70.SecureProgramAndVerify)
                || Convert.ToInt32(JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcessA70.SecureVerifyOnly);
        }        

        /// <summary>
        /// Returns true when any problem is found, either the missing Device State below or a true
        /// result from ValidateOperations; errors collects the messages.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool retStatus = false;

            // Only secure jobs need a state: DataProgramming with UndefinedState adds no error,
            // while SecureVerifyOnly with UndefinedState adds error 1.
            if (Convert.ToInt32(DeviceStateSelection) == Convert.ToInt32(DeviceState.UndefinedState))
            {
                if (Convert.ToInt32(JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcessA70.SecureProgramAndVerify) ||
                    Convert.ToInt32(JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcessA70.SecureVerifyOnly))
                {
                    errors.Add(new DriverValidationError(
                        1,
                        "Please define the 'Device State'."));
                    retStatus = true;
                }
            }  

            // A false result from ValidateOperations keeps an earlier true, so the Device State
            // error is not lost.
            retStatus = (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
                            ? true : retStatus;

            return retStatus;
        }

        /// <summary>
        /// Unknown commands return "unknown command" and change nothing.
        /// </summary>
        public override string Put(string cmd)
        {
            Logger.Info("Dut {0}: AlgoEmmc --> Put(string cmd) is called with: '{1}'", DutId, cmd);

            var retString = "unknown command";
            
            // Both commands set JobProcess to 255, which matches none of the
            // JobProgVerifyProcessA70 values; A7Para must exist, so Init has to have run first.
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                A7Para.JobProcess = 255;
                retString = "ok";
            }
            return retString;
        }

        /// <summary>
        /// Builds the JSON from whatever the operations stored in the shared data object, so it
        /// reflects the last completed run.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // The certificate bytes fall back to a one-byte array so the JSON always has a value;
            // the tlsCert fields carry these certificate bytes.
            var finalCert0 = ObsariaA7Data.FinalCert0Data ?? new byte[1];
            var finalCert1 = ObsariaA7Data.FinalCert1Data ?? new byte[1];
            // UniqueId is passed without a null fallback, unlike the other fields, so it must be
            // set (by ObsariaA70GetUniqueId) before this report is built.
            var deviceId = new { devUniqueId = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.UniqueId).Trim() };
            // Each key uses the same one-byte fallback as the certificates, so a key that was
            // never read still produces a field instead of failing.
            var deviceCerts = new
            {
                oemSigKey = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.OemSigKey ?? new byte[1]),
                rootCAKeyA = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.RootCaKeyA ?? new byte[1]),
                rootCAKeyB = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.RootCaKeyB ?? new byte[1]),
                adminKey = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.AdminKey ?? new byte[1]),
                devPubKey = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.DevicePublicKey ?? new byte[1]),
                tlsPublicKey0 = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.TlsPublicKey0 ?? new byte[1]),
                tlsPublicKey1 = ObsariaA7Data.ConvertByteToString(ObsariaA7Data.TlsPublicKey1 ?? new byte[1]),
                tlsCert0 = ObsariaA7Data.ConvertByteToString(finalCert0),
                tlsCert1 = ObsariaA7Data.ConvertByteToString(finalCert1)
            };

            // The result nests the unique id under payload and the keys and certificates under
            // deviceKeysCerts, with a fixed msgType of 2.
            return JsonConvert.SerializeObject(new { msgType = 2, payload = deviceId, deviceKeysCerts = deviceCerts });
        }
    }

    /// <summary>
    /// Can be applied with a description alone or with a name and description; the two-argument
    /// constructor chains to the one-argument one.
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
