/*
 * Builds and drives a device-programming driver for an I2C secure element. The constructor fixes
 * the device's identity, timing and help text, and creates the data, smart-card, command and
 * helper objects that every operation shares. Init must run next. It packs the settings into a
 * parameter object, creates the power, pre-region, memory-region and post-region operations, and
 * fills the PKCS#11 mechanism and attribute lookup tables. ConstructOperationQueue then picks
 * those operations, by type, into a fixed run order. Validate checks the memory ranges and the
 * object-type string. CollectDeviceInfo reads the values the operations left in the shared data
 * object and returns them as JSON.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using AlgoObsariaA7;
using AlgoObsariaA71Syrera;
using ViperExceptions;
using AlgoI2CBasic;
using AlgoI2CPhy;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
// ReSharper disable HeuristicUnreachableCode 
#pragma warning disable 162

namespace AlgoObsariaA71Syrera
{
    [Serializable]
    public class ObsariaA71AlgoSyrera : ObsariaA71chAlgoP2, IDriverOperationQueue,IDriverUseCaseDefinitions
    {
        /// <summary>
        /// Defines the only job value, 4, that ConstructOperationQueue recognises. The constructor
        /// selects it by default. IsSecurityProgrammingEnabled also compares against it.
        /// </summary>
        public enum JobProgVerifyProcessDs2
        {
            /// <summary>
            /// Supplies the display text for the job choice through System.ComponentModel's
            /// DescriptionAttribute.
            /// </summary>
            [Description("Security Provisioning and Verification ")]

            SecureProgrammingVerify = 0x04
        }

        // ReSharper disable InconsistentNaming

        [XmlIgnore]
        public Dictionary<string, IMechanism> A71Mechanisms;

        /// <summary>
        /// Maps template names to PKCS#11 attribute lists and sits next to the mechanism map above.
        /// Init fills both maps, and the GetUseCase methods read them. XmlIgnore keeps both out of
        /// XML-serialized driver settings, so they exist only after Init on each instance.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, List<IObjectAttribute>> A71Attributes;

        // ReSharper restore InconsistentNaming


        [ConfigurableAttribute("A71CH module was locked by OBSARIA factory", ConfigurationAccess.ReadWrite,
            "Check checkbox if device was locked with transport lock mechanism by OBSARIA.")]
        public bool IsModuleLocked { get; set; }

        /// <summary>
        /// The DependentConfigurable condition links this setting to the lock checkbox above, so it
        /// applies only when IsModuleLocked is true.
        /// </summary>
        [ConfigurableAttribute("Transport Key ", ConfigurationAccess.ReadWrite,
            "Transport Key needed if Job Process Selection = Read & Log Device Info",
             ConfigurationPresentation.TextBoxWithByteSpacing)]
        [DependentConfigurable("A71CH module was locked by OBSARIA factory", Condition.EqualTo, true)]
        public override byte[] TransportKey { get; set; }

        /// <summary>
        /// Converts the job setting to an integer before comparing it. It returns true for the
        /// enum's value 4 and also for the raw value 5, which the enum does not define. Any other
        /// value returns false.
        /// </summary>
        public override bool IsSecurityProgrammingEnabled()
        {
            // Convert.ToInt32 works on the boxed enum, so a value stored under another enum type
            // with the same number also matches.
            return Convert.ToInt32(JobProcessEnum) == (int)ObsariaA71AlgoSyrera.JobProgVerifyProcessDs2.SecureProgrammingVerify 
                || Convert.ToInt32(JobProcessEnum) == 5;
        }

        /// <summary>
        /// ObsariaA71 Syrera Algo constructor
        /// </summary>
        public ObsariaA71AlgoSyrera()
            : base()
        {
            // The family flag, the I2C clock and voltage below, and the adapter string together
            // describe the hardware setup this driver expects.
            FamilyFlag = DriverFamilyFlag.DslPhyI2C;
            ReleaseStatus = DriverReleaseStatus.ReleaseCandidate;

            // The strings from here down are descriptive and shown to users; only the numeric
            // fields feed DriverId and Init.
            Name = "OBSARIA Secure Element";
            AlgoTypeVersion = 7;
            Version = 1;
            AlgoFlavor = 0;
            // DeviceId occupies the top bits of DriverId, so changing it changes the driver's
            // identifier.
            DeviceId = 0x5B1C;
            MemorySize = "4096 bytes";
            Manufacturer = AlgoFoundation.ManufacturerList.Obsaria;
            Keywords = "Provisioning Obsaria Secure Elements";
            DeviceMenuName = "A7102CHTK2";
            DevicePackage = "HVSON8";
            AdapterListString = "120103";
            // NumUserPages times PageSize gives the addressable size: 0x1000 pages of 1 byte each
            // make 4096 bytes. This matches MemorySize and the 0x1000 length of the memory region
            // created in Init.
            DataObjectCount = 1;
            NumUserPages = 0x1000;
            PageSize = 1;
            // ChipId reaches the operations only through the parameter object that Init builds, so
            // a change after Init does not reach them.
            ChipId = new byte[] { 0x92 };
            IoVoltage = I2CVoltage.Is3V3;
            PartNamesString = "A7102CHTK2";

            // Gives the TransportKey setting a 16-byte buffer until configuration replaces it.
            TransportKey = new byte[16];

            // Packs four numbers into one 64-bit id by scaling each into its own bit range:
            // DeviceId is shifted 40 bits, Version 32, AlgoTypeVersion 20 and AlgoFlavor 8. With
            // 0x5B1C, 1, 7 and 0 this gives 0x5B1C0000000000 + 0x100000000 + 0x700000 =
            // 0x5B1C0100700000. Fields stay separate only while Version stays below 256 and
            // AlgoTypeVersion below 4096.
            DriverId = (DeviceId * 0x10000000000UL) + (Version * 0x100000000UL) + (AlgoTypeVersion * 0x100000UL) + (AlgoFlavor * 0x100UL);

            // Free text listing capabilities; nothing in this class reads it.
            DriverFeature = 
                "Locking Device, Key Generation, Certificates Creation, General Purpose data storage, IBM Watson IoT"
                ;

            // User help text. Its reserved-area figure of 0x280 equals the 640 that Init passes to
            // the data object, the smart-card object and the certificate size, so the text and
            // those numbers must change together.
            FootNotes = "This interface allows you to setup A71xx device.\n\n" +
                        "CAUTION: The device will be LOCKED after security provisioning !!!\n" +
                        "         You will not be able to read the device after it has been provisioned !!!\n\n" +
                        "Note: If the box is not checked for \"Use Unique Device ID for Device ID Certificate\" or for \"Use Unique Device ID for Certificate #X\", then\n" +
                        "      \"Use Serial Number File\" must be checked in \"Security Provisioning Setup\" when creating the Job.\n\n" +
                        "Setting up A71xx device involves two set of operations:\n" +
                        "- The first set of operations is performed through the \"Job Process Selection\".\n" +
                        "  It allows you to provision the device with a number of security objects.\n" +
                        "- (Optional) The second set of operations is performed through Memory Regions.\n" +
                        "  It allows you to program the device's internal memory.\n\n" +
                        "The \"Job Process Selection\" provides the following 2 operations:\n" +
                        "(1) Security Provisioning and Verification:\n" +
                        "  \n" +
                        "  - The \"number of reserved bytes for device identity X.509 Certificate\" is configured to\n" +
                        "  minimum value of 0x280. Default value is 0x280.\n" +
                        "  - Up to four ECC Key Pairs will be either injected or generated in the device, per OEM choice.\n" +
                        "  - The Algorithm will get the Public Key portion of the ECC Key Pair from the device, and\n" +
                        "    send a request to the SA to generate the X.509 Certificate.\n" +
                        "  - The Algorithm will provision the device with the following security objects:\n" +
                        "    * Up to four X.509 certificates.\n" +
                        "    * Root CA Key A if provided by OEM.\n" +
                        "    * Root CA Key B if provided by OEM.\n" +
                        "    * Root CA Key C if provided by OEM.\n" +
                        "    * The device's SYM_SECRETS, CONFIG_KEYS and SCP Keys\n" +
                        "  - During provisioning, the Algorithm will verify security objects are injected into the device.\n" +
                        "    The Algorithm will also send the certificates to SA for verification.\n" +
                        "  - After provisioning, the Algorithm will disable DEBUG MODE. Then, it will either lock the device or\n" +
                        "    activate SCP, per OEM choice.\n" +
                        "    Any attempt to re-provision the device or to read its contents will fail. \n\n" +
                        "During Job creation, if necessary you shall provide \n" +
                        "- Serial Number File: Serial Number for the Certificate.\n\n" +
                        "The Algorithm supports one Memory Region:\n" +
                        "Certificates and Data:\n" +
                        "        You can provide certificates and data in this memory region. Certificate shall be provided in TLV format.\n" +
                        "        The starting offset is at \"number of reserved bytes for device identity\" (see above).\n" +
                        "        The maximum length is (0x1000 - \"number of reserved bytes for device identity\") bytes.";

            // Init copies the clock speed into the parameter object, so setting it here decides
            // the bus speed the operations see.
            ClockSpeed = I2CClock.Is320Khz;

            // Init forwards both delays unchanged in the parameter object; their units are defined
            // by the operations that use them.
            DelaytRm = 1000;
            DelaytWm = 15000;

            // Lists the pin-resource entries given to the framework's pin filter.
            PinResourceFilter = new[]
                             {
                                 "EX2&SKIP",
                                 "EX3&SKIP",
                                 "EX4&SKIP",
                                 "EX5&SKIP",
                             };

            // The data object receives this driver instance, and Init, CollectDeviceInfo and
            // Validate all read from it.
            ObsariaA71chData = new ObsariaA71DataSyrera(this);
            // The smart-card object is created before the command object because the command
            // object's constructor takes both it and the data object.
            ObsariaA71chSmartCardP2 = new ObsariaA71chSmartCardP2();
            // Every operation built in Init gets this same command object, so APDU state is shared
            // across the whole run.
            ObsariaA71chCommands = new ObsariaA71CHApduCommandsP2(ObsariaA71chData, ObsariaA71chSmartCardP2);
            // The helper provides key, certificate and credential string conversions used by
            // Validate, CollectDeviceInfo and several post-region operations.
            ObsariaA71chHelper = new ObsariaA71CHHelperP2();

            // A second helper, separate from the one above, used here only to write debug lines
            // while the queue is built.
            ObsariaA71HelperSyrera = new ObsariaA71HelperSyrera();

            // Defaults to secure programming and verify, the only job that produces a programming
            // queue.
            JobProcessEnum = JobProgVerifyProcessDs2.SecureProgrammingVerify;
            // Records the version pair for this algorithm through AlgoVersioning.
            AlgoVersioning = new AlgoVersioning("i2c_V03", "1.8.9.19");
            // Leaves the file name list unset, so this driver supplies no list of its own.
            FileNameList = null;

        }

        #region Properties

        /// <summary>
        /// Gets or sets Data object for this memory region.
        /// </summary>
        public ObsariaA71DataSyrera ObsariaA71chData { get; set; }
           
        /// <summary>
        /// Holds the debug-output helper created in the constructor. ConstructOperationQueue calls
        /// it before enqueuing each operation.
        /// </summary>
        public ObsariaA71HelperSyrera ObsariaA71HelperSyrera { get; set; }
 
        #endregion Properties

        #region Methods
        /// <summary>
        /// Initialize ObsariaA71 Syrera driver.
        /// </summary>
        public override void Init()
        {
            // 640 bytes, which is 0x280, is the certificate area size. The same number goes to the
            // smart-card Init and to CertificateSize below, so keep all three equal.
            ObsariaA71chData.Init(640);

            // The smart-card layer is bound to the framework's I2C API here, so I2CApi must be set
            // before Init runs.
            ObsariaA71chSmartCardP2.Init(I2CApi, 640);

            // Both lists are parsed from the constructor's strings at Init time, so editing those
            // strings afterwards has no effect until Init runs again.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Takes the current property values into one parameter object that every operation
            // below receives. JobProcess is stored as an integer, for example 4 for the default
            // job.
            A71chPara = new A7000Parameters
            {
                PageSize = PageSize,
                ClockSpeed = ClockSpeed,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                IoVoltage = IoVoltage,
                ChipId = ChipId,
                NumUserPages = NumUserPages,
                DutId = DutId,
                JobProcess = Convert.ToInt32(JobProcessEnum),
                DataObjectCount = DataObjectCount,
                CertificateSize = 640,
                DelaytRm = DelaytRm,
                DelaytWm = DelaytWm
            };

            // Power-up gets the smart-card object as well as the bus, so it can start the card
            // layer that later operations reuse.
            PowerUp = new ObsariaA7PowerUpOperation(I2CApi, A71chPara, ObsariaA71chSmartCardP2);

            // Operations are appended, not replaced. ConstructOperationQueue picks them by type
            // with Single, so each list must hold exactly one enabled instance of each type. Order
            // within the list does not decide run order.
            PreRegionOperations.Add(new ObsariaA71EnterProgModeSyrera(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, ObsariaA71chCommands));
            // The check on already-written devices gets the helper and the commands in addition to
            // the shared data.
            PreRegionOperations.Add(new ObsariaA71CheckPreWrittenDevice(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, ObsariaA71chHelper, ObsariaA71chCommands));

            // Passes these flags to the memory region as string properties; the region and the
            // framework interpret them.
            var props = new Dictionary<string, string>();
            props.Add("IsDataAlgoBound", "true");
            props.Add("RunConsumeOperationSerial", "true");
            props.Add("SpecialData", "true");

            // Creates the single user memory region, 0x1000 bytes long with the configured page
            // size. Validate later reads its ObjectType string.
            CertificatesAndDataMemoryRegion = new ObsariaA71chDataObjectOperationP2("Certificates and Data", 0x1000, PageSize, 0, 1, 1, false, 0, props);
            // This is the only entry in MemoryRegions, so enabledRegions in
            // ConstructOperationQueue refers to this region.
            MemoryRegions.Add(CertificatesAndDataMemoryRegion);

            // Set, read and verify operations are attached to the region itself. They run through
            // the region-level Programming, Verifying and Reading entries that
            // ConstructOperationQueue queues, not as separate queue items.
            CertificatesAndDataMemoryRegion.Operations.Add(new ObsariaA71SetGPData(I2CApi, A71chPara, ObsariaA71chData, CertificatesAndDataMemoryRegion, ObsariaA71chSmartCardP2, ObsariaA71chCommands));
            CertificatesAndDataMemoryRegion.Operations.Add(new ObsariaA71ReadGPMemoryRegion(I2CApi, A71chPara, ObsariaA71chData, CertificatesAndDataMemoryRegion, ObsariaA71chSmartCardP2, ObsariaA71chCommands));
            CertificatesAndDataMemoryRegion.Operations.Add(new ObsariaA71VerifyGPData(I2CApi, A71chPara, ObsariaA71chData, CertificatesAndDataMemoryRegion, ObsariaA71chSmartCardP2, ObsariaA71chCommands));

            // Every entry in this list is required by ConstructOperationQueue in Program flow.
            // Removing or disabling any one of them makes queue construction throw.
            PostRegionOperationsSet2.Add(new ObsariaA71FreezeGpData(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, CertificatesAndDataMemoryRegion, ObsariaA71chCommands));
            // The key and certificate operations also get the helper, which converts keys and
            // certificates for them.
            PostRegionOperationsSet2.Add(new ObsariaA71WriteVerifyPublicKeys(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, ObsariaA71chCommands, ObsariaA71chHelper));
            PostRegionOperationsSet2.Add(new ObsariaA71GenKeyAndWriteCert(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, ObsariaA71chCommands, ObsariaA71chHelper));
            PostRegionOperationsSet2.Add(new ObsariaA71chVerifyKeyAndCertP2(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, ObsariaA71chCommands, ObsariaA71chHelper));
            PostRegionOperationsSet2.Add(new ObsariaA71WriteSymmetricKey(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, ObsariaA71chCommands, ObsariaA71chHelper));
            // Programming the lookup table needs the memory region, like freezing the GP data
            // does.
            PostRegionOperationsSet2.Add(new ObsariaA71chProgramLookupTableP2(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, CertificatesAndDataMemoryRegion, ObsariaA71chCommands));
            // Freezes the security objects after the keys, certificates and lookup table are in
            // place. The queue keeps this order.
            PostRegionOperationsSet2.Add(new ObsariaA71FreezeSecurityObjects(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, ObsariaA71chCommands));
            PostRegionOperationsSet2.Add(new ObsariaA71DisableDebugMode(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2));
            PostRegionOperationsSet2.Add(new ObsariaA71SecureKeyUpdate(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, ObsariaA71chCommands));
            PostRegionOperationsSet2.Add(new ObsariaA71ReliabilityTest(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, ObsariaA71chCommands, ObsariaA71chHelper));
            PostRegionOperationsSet2.Add(new ObsariaA71ScpSetup(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCardP2, ObsariaA71chCommands, ObsariaA71chHelper));

            // Power-down needs only the bus and the parameters, not the shared data or card
            // objects.
            PowerDown = new ObsariaA7PowerDownOperation(I2CApi, A71chPara);

            // PKCS#11 mechanisms are looked up by their CKM constant names through
            // AlgoUseCaseMech. GetUseCaseMechanism returns them by these exact string keys.
            A71Mechanisms = new Dictionary<string, IMechanism>
            {
                { "CKM_ECDSA_KEY_PAIR_GEN", AlgoUseCaseMech.GetMechanismObject(CKM.CKM_ECDSA_KEY_PAIR_GEN) },
                { "CKM_ECDSA_SHA256", AlgoUseCaseMech.GetMechanismObject(CKM.CKM_ECDSA_SHA256) },
                { "CKM_AES_CBC_PAD", AlgoUseCaseMech.GetMechanismObject(CKM.CKM_AES_CBC_PAD) },
            };

            // Each ECC template uses 1.2.840.10045.3.1.7, the standard object identifier of the
            // NIST P-256 curve. The entries with and without "256" in their names are built from
            // the same arguments. The keys are exact strings that GetUseCaseObjectTemplate looks
            // up.
            A71Attributes = new Dictionary<string, List<IObjectAttribute>>
            {
                {"ECC256_PRIVATE_SIGNING_KEY_TEMPLATE", AlgoUseCaseAttr.GetEccSigningKeyAttributes("1.2.840.10045.3.1.7","")},
                {"ECDSA_PUBLIC_KEY_TEMPLATE", AlgoUseCaseAttr.GetPublicKeyAttributes("1.2.840.10045.3.1.7","")},
                {"ECDSA_PRIVATE_KEY_TEMPLATE", AlgoUseCaseAttr.GetPrivateKeyAttributes("1.2.840.10045.3.1.7", true,"")},
                {"AES_KEY_TEMPLATE", AlgoUseCaseAttr.GetAesKeyAttributes(0) },
                {"AES_GENERATE_KEY_TEMPLATE", AlgoUseCaseAttr.GetAesKeyAttributes(16) },
                {"ECDSA_PUBLIC_KEY_256_TEMPLATE",  AlgoUseCaseAttr.GetPublicKeyAttributes("1.2.840.10045.3.1.7","") },
                {"ECDSA_PRIVATE_KEY_256_TEMPLATE",  AlgoUseCaseAttr.GetPrivateKeyAttributes("1.2.840.10045.3.1.7", true,"") },
            };
        }

        /// <summary>
        /// Returns the mechanism for an exact, case-sensitive key, or null for an unknown key. It
        /// needs Init to have filled the map first. A null key makes Dictionary.TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public object GetUseCaseMechanism(string key)
        {
            // Declared before the call because the TryGetValue out argument is written in the
            // older style.
            IMechanism mechanism;
            // The result is typed as object for the interface, so callers must cast back to
            // IMechanism.
            return A71Mechanisms.TryGetValue(key, out mechanism) ? mechanism : null;
        }

        /// <summary>
        /// Same lookup pattern as GetUseCaseMechanism, for attribute templates. An unknown key
        /// gives null, and callers cast the result to a list of IObjectAttribute.
        /// </summary>
        public object GetUseCaseObjectTemplate(string key)
        {
            // Holds the TryGetValue result before the conditional returns it.
            List<IObjectAttribute> attributes;
            // Returns the same list instance that is stored in the map, so a caller that changes
            // it changes the stored template.
            return A71Attributes.TryGetValue(key, out attributes) ? attributes : null;
        }

        /// <summary>
        /// Method to construct the Operation queue
        /// </summary>
        /// <param name="type">Execution flow type. (Program or Read)</param>
        /// <param name="enabledRegions">Memory regions to be enabled.</param>
        /// <returns>Ordered list of driver operations to be done.</returns>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Create the Queue
            var operationsToPerform = new Queue<DriverOperation>();

            // Check the Job Process Options
            var job = Convert.ToInt32(JobProcessEnum);

            // Program flow builds the full provisioning sequence. Any flow type other than Program
            // or Verify falls through and returns an empty queue.
            if (type == ExecutionFlowType.Program)
            {
                // Logs the device index once before the operations are added.
                ObsariaA71HelperSyrera.WriteDebugLine(" DUT:{0} - Building Operation Queue.", A71chPara.DutId);

                // Only job value 4 adds operations. A job value of 5, which
                // IsSecurityProgrammingEnabled accepts, returns an empty queue in Program flow.
                if (job == (int)JobProgVerifyProcessDs2.SecureProgrammingVerify)
                {
                    // PreRegionOperations
                    if (PreRegionOperations.Any(x => x is ObsariaA71EnterProgModeSyrera && x.Enabled))
                    {
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71EnterProgModeSyrera operation in Queue.", A71chPara.DutId);
                        // A null region list marks this as an operation-level entry rather than a
                        // region pass.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PreRegionOperations.Single(x => x is ObsariaA71EnterProgModeSyrera && x.Enabled)));
                    }
                    else
                    {
                        // A missing or disabled required step is not skipped: it aborts queue
                        // construction with ConstructQueueError and names the device.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                            string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71EnterProgModeSyrera operation.", A71chPara.DutId));
                    }
                    // The already-written check runs right after entering programming mode and
                    // before any region data is written.
                    if (PreRegionOperations.Any(x => x is ObsariaA71CheckPreWrittenDevice && x.Enabled))
                    {
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71CheckPreWrittenDevice operation in Queue.", A71chPara.DutId);
                        // Enqueued second, so the already-written check always runs after entering
                        // programming mode and before any region pass.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PreRegionOperations.Single(x => x is ObsariaA71CheckPreWrittenDevice && x.Enabled)));
                    }
                    else
                    {
                        // Same error code as above; only the message tells which step was missing.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                            string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71CheckPreWrittenDevice operation.", A71chPara.DutId));
                    }

                    // Region Operations
                    if (enabledRegions != null && enabledRegions.Length != 0)
                    {
                        // Logs before the two region passes are queued.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: -->> Add Programming & Verify to the Queue.", A71chPara.DutId);
                        // Queues a programming pass and then a verifying pass over the same
                        // regions, with no single operation attached, so the region's own
                        // operations do the work.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, null, enabledRegions));
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Verifying, null, enabledRegions));
                    }

                    // PostRegionOperations
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71FreezeGpData && x.Enabled))
                    {
                        // Logs the freeze step before enqueuing it.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71FreezeGpData operation in Queue.", A71chPara.DutId);
                        // Takes the one enabled freeze instance from the post-region list.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71FreezeGpData && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled freeze aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                            string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71FreezeGpData operation.", A71chPara.DutId));
                    }
                    // The public keys are written next, before key-pair generation and certificate
                    // writing.
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71WriteVerifyPublicKeys && x.Enabled))
                    {
                        // Logs the public-key step.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71WriteVerifyPublicKeys operation in Queue.", A71chPara.DutId);
                        // Enqueues the one enabled public-key operation.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71WriteVerifyPublicKeys && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled public-key step aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                            string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71WriteVerifyPublicKeys operation.", A71chPara.DutId));
                    }
                    // Key generation and certificate writing come before the step that verifies
                    // them.
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71GenKeyAndWriteCert && x.Enabled))
                    {
                        // Logs the key-generation step.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71GenKeyAndWriteCert operation in Queue.", A71chPara.DutId);
                        // Enqueues the one enabled key-generation operation.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71GenKeyAndWriteCert && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled key-generation step aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                                   string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71GenKeyAndWriteCert operation.", A71chPara.DutId));
                    }

                    // The verify step checks keys and certificates only after both have been
                    // written.
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71chVerifyKeyAndCertP2 && x.Enabled))
                    {
                        // The log and error texts name the type without its P2 suffix; the type
                        // test uses the suffixed class.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71VerifyKeyAndCert operation in Queue.", A71chPara.DutId);
                        // Enqueues the one enabled verify operation.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71chVerifyKeyAndCertP2 && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled verify step aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                                   string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71VerifyKeyAndCert operation.", A71chPara.DutId));
                    }

                    // Symmetric keys are written after the asymmetric material has been verified.
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71WriteSymmetricKey && x.Enabled))
                    {
                        // Logs the symmetric-key step.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71WriteSymmetricKey operation in Queue.", A71chPara.DutId);
                        // Enqueues the one enabled symmetric-key operation.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71WriteSymmetricKey && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled symmetric-key step aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                                   string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71WriteSymmetricKey operation.", A71chPara.DutId));
                    }

                    // The lookup table is programmed after all keys and certificates are written.
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71chProgramLookupTableP2 && x.Enabled))
                    {
                        // As with the verify step, the messages drop the P2 suffix used in the
                        // type test.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71ProgramLookupTable operation in Queue.", A71chPara.DutId);
                        // Enqueues the one enabled lookup-table operation.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71chProgramLookupTableP2 && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled lookup-table step aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                                   string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71ProgramLookupTable operation.", A71chPara.DutId));
                    }

                    // Freezing the security objects follows the lookup table, so every object is
                    // written before the freeze.
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71FreezeSecurityObjects && x.Enabled))
                    {
                        // Logs the freeze step.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71FreezeSecurityObjects operation in Queue.", A71chPara.DutId);
                        // Enqueues the one enabled freeze operation.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71FreezeSecurityObjects && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled freeze step aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                                   string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71FreezeSecurityObjects operation.", A71chPara.DutId));
                    }

                    // Debug mode is disabled after the freeze and before the key update and SCP
                    // steps.
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71DisableDebugMode && x.Enabled))
                    {
                        // Logs the debug-mode step.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71DisableDebugMode operation in Queue.", A71chPara.DutId);
                        // Enqueues the one enabled debug-mode operation.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71DisableDebugMode && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled debug-mode step aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                                   string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71DisableDebugMode operation.", A71chPara.DutId));
                    }

                    // The secure key update runs after debug mode has been disabled.
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71SecureKeyUpdate && x.Enabled))
                    {
                        // Logs the key-update step.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71SecureKeyUpdate operation in Queue.", A71chPara.DutId);
                        // Enqueues the one enabled key-update operation.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71SecureKeyUpdate && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled key-update step aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                                   string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71SecureKeyUpdate operation.", A71chPara.DutId));
                    }

                    // The reliability test is queued here, before SCP setup, and again after it
                    // further down.
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71ReliabilityTest && x.Enabled))
                    {
                        // Logs the first reliability-test entry.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71ReliabilityTest operation in Queue.", A71chPara.DutId);
                        // Enqueues the reliability test for its first run.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71ReliabilityTest && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled reliability test aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                                   string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71ReliabilityTest operation.", A71chPara.DutId));
                    }

                    // SCP setup comes near the end, after the key update and the first reliability
                    // test.
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71ScpSetup && x.Enabled))
                    {
                        // Logs the SCP step.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71ScpSetup operation in Queue.", A71chPara.DutId);
                        // Enqueues the one enabled SCP operation.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71ScpSetup && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled SCP step aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                                   string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71ScpSetup operation.", A71chPara.DutId));
                    }

                    // Same type check as before SCP setup, so the same enabled instance is
                    // enqueued a second time and runs once before and once after SCP setup.
                    if (PostRegionOperationsSet2.Any(x => x is ObsariaA71ReliabilityTest && x.Enabled))
                    {
                        // The log line for the second run is the same as for the first.
                        ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Adding ObsariaA71ReliabilityTest operation in Queue.", A71chPara.DutId);
                        // Enqueues the same reliability-test instance a second time.
                        operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Programming, PostRegionOperationsSet2.Single(x => x is ObsariaA71ReliabilityTest && x.Enabled)));
                    }
                    else
                    {
                        // Missing or disabled reliability test aborts the build.
                        throw new ViperException(ErrorCodes.ConstructQueueError,
                                   string.Format(" DUT{0}: Construct Queue - Error adding ObsariaA71ReliabilityTest operation.", A71chPara.DutId));
                    }
                }
            } // End of if (type == ExecutionFlowType.Program)
            else if (type == ExecutionFlowType.Verify)
            {
                // Verify flow ignores the job setting and queues one reading pass.
                ObsariaA71HelperSyrera.WriteDebugLine("DUT {0}: Add Read Operation to the Queue.", A71chPara.DutId);
                // Unlike Program flow, Verify flow requires at least one enabled region.
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    // A single Reading entry over the enabled regions; no pre- or post-region
                    // operation is added.
                    operationsToPerform.Enqueue(new DriverOperation(DriverOperationType.Reading, null, enabledRegions));
                }
                else
                {
                    // With no region there is nothing to read, so this is reported as
                    // InvalidConfiguration rather than a queue error.
                    throw new ViperException(ErrorCodes.InvalidConfiguration, "ConstructOperationQueue Error - No region enabled.");
                }
            }
            // Returns the filled queue for Program or Verify flow, or an empty queue when nothing
            // was added.
            return operationsToPerform;
        }

        /// <summary>
        /// Method for Validation that needs to be included into each driver.
        /// </summary>
        /// <param name="errors">Errors of validation to be returned.
        /// Note that when errors are added into the collection (coming from Viper)
        /// the collection needs to be initialized first: errors = new Collection&lt;DriverValidationError&gt;();</param>
        /// <returns>Flag that decides if there are error during validation (and where they are).</returns>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Returns true if ERROR(yellow bang) has occurred!!!
            var returnValue = false;

            // Each memory range is checked against both rules, so one range can add two errors.
            foreach (var range in MemoryRanges)
            {
                // With PageSize set to 1 the modulo is always 0, so only a zero-length range fails
                // this rule; for example, offset 0x300 with length 0 is rejected.
                if ((range.StartByteOffset % PageSize != 0) || (range.ByteLength == 0))
                {
                    // Error 32 is the number passed with every message in this method.
                    errors.Add(new DriverValidationError(32, "Memory range offset has to be multiple of " + PageSize +
                                                             " and length different than 0."));
                    // Sets the error flag and keeps checking, so every problem is reported in one
                    // pass.
                    returnValue = true;
                }
                // Range includes the Device Identity Cert in the first 640 bytes. Not allowed.
                if (range.StartByteOffset < ObsariaA71chData.DevCertMaxSize)
                {
                    // Builds the message from the data object's DevCertMaxSize, so it states the
                    // size in force.
                    errors.Add(
                        new DriverValidationError(32,
                            "First " + ObsariaA71chData.DevCertMaxSize + " bytes in GP memory are reserved for Device Identity Certificate."));
                    // Sets the flag; the next range is still checked.
                    returnValue = true;
                }
            }

            // Filled by ParseObjectTypeString below; the count check after it reads its Length.
            A71chObjectTypeP2[] objectTypeArray;

            // Basic format check for user input parameter in the 'Object Type' field.
            if (A71chApduErrorCodeP2.ERROR_OK != ObsariaA71chHelper.ParseObjectTypeString(out objectTypeArray, CertificatesAndDataMemoryRegion.ObjectType))
            {
                // This error says only that the format is wrong, not which entry.
                errors.Add(
                    new DriverValidationError(32,
                        "Wrong format of 'Object Type' input string."));
                // Parse failure sets the flag, and the count check still runs.
                returnValue = true;
            }

            // Every memory range needs exactly one object-type entry. For example, 3 ranges with 2
            // parsed types add this error.
            if (MemoryRanges.Count != objectTypeArray.Length)
            {
                // The message puts a literal dollar sign before the object count.
                errors.Add(
                    new DriverValidationError(32,
                        string.Format("Not all objects in Memory Region have corresponding setting in 'Object Type' field. (objects no.: ${0}; type no.: {1}).", MemoryRanges.Count, objectTypeArray.Length)));
                // Sets the flag for a count mismatch.
                returnValue = true;
            }

            // Adds the errors that the base class finds in all four operation lists to the same
            // collection.
            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2)) returnValue = true;

            // Ranges, object types and operations are all checked before the result is returned.
            return returnValue;
        }

        /// <summary>
        /// Method to Collect Device Information
        /// </summary>
        /// <returns></returns>
        public override string CollectDeviceInfo()
        {
            // ##START - Collect DeviceInfo for the Certificates
            // Retrieve the Device Cert and Clear the Certificate because it might contain something else. , also required when Syrera Module is locked.
            var obsariaFactoryDevCertData = ObsariaA71chData.DeviceCertData ?? new byte[1];
            // Builds a certificate buffer of CertSize bytes. A missing device certificate was
            // replaced by a one-byte array just above, so the copy below always has a source.
            var devCert = new byte[ObsariaA71chData.CertSize];

            // The buffer is cleared and then given the stored certificate. A longer source is cut
            // to CertSize, and a shorter one leaves a zero tail. For example, with CertSize 640
            // and a 500-byte certificate, bytes 500 to 639 stay zero.
            for (ushort i = 0; i < devCert.Length; i++) devCert[i] = 0x00;

            // Copy the Device Certificate Retrieved into the new Certificate.
            if (obsariaFactoryDevCertData.Length >= devCert.Length)
                Array.Copy(obsariaFactoryDevCertData, devCert, devCert.Length);
            else
                Array.Copy(obsariaFactoryDevCertData, devCert, obsariaFactoryDevCertData.Length);

            // Whether key pair 1 and the device certificate are provisioned decides which
            // certificate and public-key A values are reported.
            bool provisionDevice = ObsariaA71chData.Features.ProvisionKeypair1AndDevcert;
            // Factory values are reported when logging was requested or when this job does not
            // provision the device, since the device's own identity is then the one in use.
            bool readFactoryData = ObsariaA71chData.Features.LogAndReadDevice || !provisionDevice;

            // The gateway certificate is reported only if it has a size and factory data is read;
            // otherwise the field holds the placeholder "00".
            var obsariaFactoryGatewayCertificate = ObsariaA71chData.GwCertSize > 0 && readFactoryData
                ? ObsariaA71chData.ConvertByteToString(ObsariaA71chData.ObsariaFactoryGwCertData).Trim()
                : "00";
            // The factory device certificate follows the same rule, gated on CertSize.
            var obsariaFactoryDeviceCertificate = ObsariaA71chData.CertSize > 0 && readFactoryData
                ? ObsariaA71chData.ConvertByteToString(ObsariaA71chData.ObsariaFactoryDevCertData).Trim()
                : "00";

            // Without provisioning, the certificate copied above is replaced, so
            // DeviceCertificateA reports a single byte instead of the CertSize buffer.
            if (!provisionDevice )
            {
                // Drops the copied certificate in favour of the one-byte array.
                devCert = new byte[1];
            }
            
            // ##- Get all the Public Keys
            var eccPublicKeyA = ObsariaA71chHelper.GetEccPublicKey(ObsariaA71chData.PublicKeyASource, ObsariaA71chData.ObsariaA71ChEccPublicKeyA);
            // Each public key is chosen from its configured source together with the stored key
            // value.
            var eccPublicKeyB = ObsariaA71chHelper.GetEccPublicKey(ObsariaA71chData.PublicKeyBSource, ObsariaA71chData.ObsariaA71ChEccPublicKeyB);
            // Same lookup for public key C.
            var eccPublicKeyC = ObsariaA71chHelper.GetEccPublicKey(ObsariaA71chData.PublicKeyCSource, ObsariaA71chData.ObsariaA71ChEccPublicKeyC);

            // Gives the strings that record whether each public key came from the OEM
            // configuration.
            var eccPublicKeyAapplied = ObsariaA71chHelper.GetEccPublicKeyProvidedByOemStr(ObsariaA71chData.PublicKeyASource);
            // Same string for public key B.
            var eccPublicKeyBapplied = ObsariaA71chHelper.GetEccPublicKeyProvidedByOemStr(ObsariaA71chData.PublicKeyBSource);
            // Same string for public key C.
            var eccPublicKeyCapplied = ObsariaA71chHelper.GetEccPublicKeyProvidedByOemStr(ObsariaA71chData.PublicKeyCSource);

            // Prepared to get all of these.
            var obsariaAppletInfo = ObsariaA71chData.ObsariaA71ChAppletInfo;
            // These fields are read from the data object as the earlier operations left them, so
            // their values depend on which operations have run.
            var obsariaCredentialInfo = ObsariaA71chData.ObsariaA71ChCredentialInfo;
            // Comes from the configuration checkbox, not from a device read.
            var obsariaLockStatus = IsModuleLocked ? "Yes" : "No";
            // Unique id bytes, converted to text when they are added below.
            var obsariaUniqueId = ObsariaA71chData.ObsariaA71ChUniqueId;
            // MAC chaining value bytes, converted to text below.
            var obsariaMacChainigValue = ObsariaA71chData.ObsariaA71ChMacChainingValue;
            // Module-lock or SCP state, added as the string stored in the data object.
            var moduleLockOrScpState = ObsariaA71chData.ObsariaA71ChModuleLockAndScpState;
            // Lookup-table lock state, added as the stored string.
            var lookupTableLockState = ObsariaA71chData.ObsariaA71ChLookupTableLockState;
            // Without provisioning, this field reports fixed text instead of the stored source,
            // and ECCKeyPairA below reuses it.
            var sourceOfDeviceIdentity = provisionDevice ? ObsariaA71chData.ObsariaA71ChSourceOfDeviceIdentity : "Already provisioned by OBSARIA Factory";
            // TLS and shared-secret setting, added as the stored string.
            var obsariaTlsAndsymSecrets = ObsariaA71chData.ObsariaA71ChTlsAndSharedSecrets;
            // Entity 1 shared-secret count, converted to text below.
            var obsariaNumOfSharedSecretsForEntity1 = ObsariaA71chData.ObsariaA71ChNumOfSharedSecretsForEntity1;
            // Entity 2 shared-secret count, converted to text below.
            var obsariaNumOfSharedSecretsForEntity2 = ObsariaA71chData.ObsariaA71ChNumOfSharedSecretsForEntity2;
            // Id source for certificate A, added as stored.
            var keyPair1Cert1Id = ObsariaA71chData.ObsariaA71ChSourceOfDeviceCertificateId;
            // A nested conditional gives three outcomes: a disabled status gives "Unused", an
            // enabled status with a unique id gives "Device ID", and otherwise it gives "Serial
            // Number File".
            var keyPair2Cert1Id = ObsariaA71chData.KeyPair2Cert1Status ? ObsariaA71chData.KeyPair2Cert1UniqueId ? "Device ID" : "Serial Number File" : "Unused";
            // Same three-way choice for key pair 3.
            var keyPair3Cert1Id = ObsariaA71chData.KeyPair3Cert1Status ? ObsariaA71chData.KeyPair3Cert1UniqueId ? "Device ID" : "Serial Number File" : "Unused";
            // Same three-way choice for key pair 4.
            var keyPair4Cert1Id = ObsariaA71chData.KeyPair4Cert1Status ? ObsariaA71chData.KeyPair4Cert1UniqueId ? "Device ID" : "Serial Number File" : "Unused";
            // CredentialInfo is read by fixed index. Indexes 1 to 4 are the key pairs, 5 to 7 the
            // public keys, 8 to 10 the config keys and 11 to 18 the symmetric secrets, so the
            // array needs at least 19 bytes or an IndexOutOfRangeException is thrown. Index 0 is
            // not read.
            var statusOfConfigKeyModuleLock = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[8]);
            // Config key for private keys, at index 9.
            var statusOfConfigKeyPrivateKeys = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[9]);
            // Config key for public keys, at index 10.
            var statusOfConfigKeyPublicKeys = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[10]);
            // The eight symmetric secrets take indexes 11 to 18 in order.
            var statusOfSymSecret1 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[11]);
            // Symmetric secret 2, at index 12.
            var statusOfSymSecret2 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[12]);
            // Symmetric secret 3, at index 13.
            var statusOfSymSecret3 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[13]);
            // Symmetric secret 4, at index 14.
            var statusOfSymSecret4 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[14]);
            // Symmetric secret 5, at index 15.
            var statusOfSymSecret5 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[15]);
            // Symmetric secret 6, at index 16.
            var statusOfSymSecret6 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[16]);
            // Symmetric secret 7, at index 17.
            var statusOfSymSecret7 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[17]);
            // Symmetric secret 8, at index 18.
            var statusOfSymSecret8 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[18]);
            // The three public-key statuses come from indexes 5 to 7.
            var statusOfPublicKeyA = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[5]);
            // Public key B, at index 6.
            var statusOfPublicKeyB = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[6]);
            // Public key C, at index 7.
            var statusOfPublicKeyC = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[7]);
            // The four key-pair statuses come from indexes 1 to 4.
            var statusEccKeyPair1 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[1]);
            // Key pair 2, at index 2.
            var statusEccKeyPair2 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[2]);
            // Key pair 3, at index 3.
            var statusEccKeyPair3 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[3]);
            // Key pair 4, at index 4.
            var statusEccKeyPair4 = ObsariaA71chHelper.GetCredentialInfoStr(ObsariaA71chData.ObsariaA71ChCredentialInfo[4]);

            // Turns each configured key-pair source into text. Key pair 1 is reported through
            // sourceOfDeviceIdentity instead.
            var eccKeypair2Status = ObsariaA71chHelper.GetEccKeypairStatusStr(ObsariaA71chData.Features.EccKeyPair2Source);
            // Same conversion for key pair 3.
            var eccKeypair3Status = ObsariaA71chHelper.GetEccKeypairStatusStr(ObsariaA71chData.Features.EccKeyPair3Source);
            // Same conversion for key pair 4.
            var eccKeypair4Status = ObsariaA71chHelper.GetEccKeypairStatusStr(ObsariaA71chData.Features.EccKeyPair4Source);

            // True when a key pair is used; this gates whether its device public key below is read
            // or reported as "00".
            var eccKeypair2Region = ObsariaA71chData.Features.EccKeyPair2Source != A71chEccKeyPairSource.KEYPAIR_UNUSED;
            // Gate for key pair 3.
            var eccKeypair3Region = ObsariaA71chData.Features.EccKeyPair3Source != A71chEccKeyPairSource.KEYPAIR_UNUSED;
            // Gate for key pair 4.
            var eccKeypair4Region = ObsariaA71chData.Features.EccKeyPair4Source != A71chEccKeyPairSource.KEYPAIR_UNUSED;

            // Device public keys are stored by index 0 to 3 for key pairs 1 to 4. Index 0 is read
            // only when provisioning.
            var eccDevicePublicKeyA = provisionDevice ? ObsariaA71chData.ConvertByteToString(ObsariaA71chData.ObsariaA71ChDevicePublicKey[0]).Trim() : "00";
            // The factory public key follows the same readFactoryData gate as the factory
            // certificates.
            var eccFactoryDevPublicKey = readFactoryData ? ObsariaA71chData.ConvertByteToString(ObsariaA71chData.ObsariaFactoryDevPublicKey).Trim() : "00";

            // An unused key pair reports the placeholder "00" rather than reading its slot.
            var eccDevicePublicKeyB = eccKeypair2Region ? ObsariaA71chData.ConvertByteToString(ObsariaA71chData.ObsariaA71ChDevicePublicKey[1]).Trim() : "00";
            // Gated by key pair 3's source.
            var eccDevicePublicKeyC = eccKeypair3Region ? ObsariaA71chData.ConvertByteToString(ObsariaA71chData.ObsariaA71ChDevicePublicKey[2]).Trim() : "00";
            // Gated by key pair 4's source.
            var eccDevicePublicKeyD = eccKeypair4Region ? ObsariaA71chData.ConvertByteToString(ObsariaA71chData.ObsariaA71ChDevicePublicKey[3]).Trim() : "00";

            // Certificates B to D are looked up by fixed entry names in the stored certificate
            // entries, whether or not their key pairs are used.
            var deviceCertificateB = ObsariaA71chHelper.GetCertificate("Keypair2Cert1", ObsariaA71chData.CertificatesEntries);
            // Entry name for key pair 3's certificate.
            var deviceCertificateC = ObsariaA71chHelper.GetCertificate("Keypair3Cert1", ObsariaA71chData.CertificatesEntries);
            // Entry name for key pair 4's certificate.
            var deviceCertificateD = ObsariaA71chHelper.GetCertificate("Keypair4Cert1", ObsariaA71chData.CertificatesEntries);

            // Two maps keep the status fields apart from the general fields in the output. Each
            // key is added once, and Dictionary.Add throws ArgumentException on a duplicate key.
            var statusInformation = new Dictionary<string, string>();
            // Holds every field that is not a status field.
            var generalDeviceInformation = new Dictionary<string, string>();

            // Byte values are turned into text with ConvertByteToString and trimmed. Fields that
            // were already strings are added as they are.
            statusInformation.Add("ReceivedWithTransportLockEnabled", obsariaLockStatus);
            // Unique id as trimmed text.
            statusInformation.Add("UniqueId", ObsariaA71chData.ConvertByteToString(obsariaUniqueId).Trim());
            // Reports the prepared certificate buffer, or the single byte when not provisioning.
            generalDeviceInformation.Add("DeviceCertificateA", ObsariaA71chData.ConvertByteToString(devCert).Trim());
            // Device public key A, or "00" when not provisioning.
            generalDeviceInformation.Add("DevicePublicKeyA", eccDevicePublicKeyA);
            // Each OEM flag goes in just before its key.
            generalDeviceInformation.Add("EccPublicKeyAprovidedByOem", eccPublicKeyAapplied);
            // Public key A as trimmed text.
            generalDeviceInformation.Add("EccPublicKeyA", ObsariaA71chData.ConvertByteToString(eccPublicKeyA).Trim());
            // OEM flag for key B.
            generalDeviceInformation.Add("EccPublicKeyBprovidedByOem", eccPublicKeyBapplied);
            // Public key B as trimmed text.
            generalDeviceInformation.Add("EccPublicKeyB", ObsariaA71chData.ConvertByteToString(eccPublicKeyB).Trim());
            // OEM flag for key C.
            generalDeviceInformation.Add("EccPublicKeyCprovidedByOem", eccPublicKeyCapplied);
            // Public key C as trimmed text.
            generalDeviceInformation.Add("EccPublicKeyC", ObsariaA71chData.ConvertByteToString(eccPublicKeyC).Trim());
            // Applet info goes in the status map.
            statusInformation.Add("AppletInfo", ObsariaA71chData.ConvertByteToString(obsariaAppletInfo).Trim());
            // The whole credential-info array goes in the status map, alongside the per-index
            // strings in the general map.
            statusInformation.Add("CredentialInfo", ObsariaA71chData.ConvertByteToString(obsariaCredentialInfo).Trim());
            // MAC chaining value as trimmed text.
            generalDeviceInformation.Add("MacChainingValue", ObsariaA71chData.ConvertByteToString(obsariaMacChainigValue).Trim());
            // Module-lock or SCP state.
            generalDeviceInformation.Add("ModuleLockOrScp", moduleLockOrScpState);
            // Lookup-table lock state.
            generalDeviceInformation.Add("LookupTableLockState", lookupTableLockState);
            // The same string is reported again below as ECCKeyPairA.
            generalDeviceInformation.Add("SourceOfDeviceIdentity", sourceOfDeviceIdentity);
            // TLS and shared-secret setting.
            generalDeviceInformation.Add("TlsAndSharedSecrets", obsariaTlsAndsymSecrets);
            // Entity 1 count as trimmed text.
            generalDeviceInformation.Add("NumOfSharedSecretsForEntity1", ObsariaA71chData.ConvertByteToString(obsariaNumOfSharedSecretsForEntity1).Trim());
            // Entity 2 count as trimmed text.
            generalDeviceInformation.Add("NumOfSharedSecretsForEntity2", ObsariaA71chData.ConvertByteToString(obsariaNumOfSharedSecretsForEntity2).Trim());
            // Id sources for certificates A to D follow in order.
            generalDeviceInformation.Add("SourceOfDeviceCertificateAId", keyPair1Cert1Id);
            // Certificate B's id source.
            generalDeviceInformation.Add("SourceOfDeviceCertificateBId", keyPair2Cert1Id);
            // Certificate C's id source.
            generalDeviceInformation.Add("SourceOfDeviceCertificateCId", keyPair3Cert1Id);
            // Certificate D's id source.
            generalDeviceInformation.Add("SourceOfDeviceCertificateDId", keyPair4Cert1Id);
            // Config-key statuses come from indexes 8 to 10.
            generalDeviceInformation.Add("StatusOfConfigKeyModuleLock", statusOfConfigKeyModuleLock);
            // Private-key config status.
            generalDeviceInformation.Add("StatusOfConfigKeyPrivateKeys", statusOfConfigKeyPrivateKeys);
            // Public-key config status.
            generalDeviceInformation.Add("StatusOfConfigKeyPublicKeys", statusOfConfigKeyPublicKeys);
            // Symmetric-secret statuses 1 to 8 follow.
            generalDeviceInformation.Add("StatusOfSymSecret1", statusOfSymSecret1);
            // Symmetric secret 2.
            generalDeviceInformation.Add("StatusOfSymSecret2", statusOfSymSecret2);
            // Symmetric secret 3.
            generalDeviceInformation.Add("StatusOfSymSecret3", statusOfSymSecret3);
            // Symmetric secret 4.
            generalDeviceInformation.Add("StatusOfSymSecret4", statusOfSymSecret4);
            // Symmetric secret 5.
            generalDeviceInformation.Add("StatusOfSymSecret5", statusOfSymSecret5);
            // Symmetric secret 6.
            generalDeviceInformation.Add("StatusOfSymSecret6", statusOfSymSecret6);
            // Symmetric secret 7.
            generalDeviceInformation.Add("StatusOfSymSecret7", statusOfSymSecret7);
            // Symmetric secret 8.
            generalDeviceInformation.Add("StatusOfSymSecret8", statusOfSymSecret8);
            // Public-key statuses A to C follow.
            generalDeviceInformation.Add("StatusOfPublicKeyA", statusOfPublicKeyA);
            // Public key B status.
            generalDeviceInformation.Add("StatusOfPublicKeyB", statusOfPublicKeyB);
            // Public key C status.
            generalDeviceInformation.Add("StatusOfPublicKeyC", statusOfPublicKeyC);
            // Key pair A reuses the device-identity source text instead of a separate status
            // string.
            generalDeviceInformation.Add("ECCKeyPairA", sourceOfDeviceIdentity);
            // Key pairs B to D report their source text.
            generalDeviceInformation.Add("ECCKeyPairB", eccKeypair2Status);
            // Key pair C source.
            generalDeviceInformation.Add("ECCKeyPairC", eccKeypair3Status);
            // Key pair D source.
            generalDeviceInformation.Add("ECCKeyPairD", eccKeypair4Status);
            // Statuses of key pairs A to D follow, from indexes 1 to 4.
            generalDeviceInformation.Add("StatusOfKeyPairA", statusEccKeyPair1);
            // Key pair B status.
            generalDeviceInformation.Add("StatusOfKeyPairB", statusEccKeyPair2);
            // Key pair C status.
            generalDeviceInformation.Add("StatusOfKeyPairC", statusEccKeyPair3);
            // Key pair D status.
            generalDeviceInformation.Add("StatusOfKeyPairD", statusEccKeyPair4);
            // Certificates B to D as trimmed text.
            generalDeviceInformation.Add("DeviceCertificateB", ObsariaA71chData.ConvertByteToString(deviceCertificateB).Trim());
            // Certificate C.
            generalDeviceInformation.Add("DeviceCertificateC", ObsariaA71chData.ConvertByteToString(deviceCertificateC).Trim());
            // Certificate D.
            generalDeviceInformation.Add("DeviceCertificateD", ObsariaA71chData.ConvertByteToString(deviceCertificateD).Trim());
            // Device public keys B to D, or "00" for unused key pairs.
            generalDeviceInformation.Add("DevicePublicKeyB", eccDevicePublicKeyB);
            // Device public key C.
            generalDeviceInformation.Add("DevicePublicKeyC", eccDevicePublicKeyC);
            // Device public key D.
            generalDeviceInformation.Add("DevicePublicKeyD", eccDevicePublicKeyD);
            // Factory certificate, or "00" when the gate above was false.
            generalDeviceInformation.Add("ObsariaFactoryDeviceCertificate", obsariaFactoryDeviceCertificate);
            // Factory gateway certificate, or "00".
            generalDeviceInformation.Add("ObsariaFactoryGatewayCertificate", obsariaFactoryGatewayCertificate);
            // Factory public key, or "00".
            generalDeviceInformation.Add("ObsariaFactoryDevPublicKey", eccFactoryDevPublicKey);

            // An anonymous object sets the JSON shape: a format number and then the two maps.
            var completeDeviceInformation = new 
                                            {
                                                DeviceInformationFileFormat = 2,
                                                StatusInformation = statusInformation,
                                                GeneralDeviceInformation = generalDeviceInformation
                                            };
            // Json.NET writes the anonymous object's properties in declaration order and each
            // dictionary as a JSON object keyed by its field names.
            return JsonConvert.SerializeObject(completeDeviceInformation);
        }

        #endregion Methods
    }
}
