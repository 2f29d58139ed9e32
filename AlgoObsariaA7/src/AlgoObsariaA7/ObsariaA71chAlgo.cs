/*
 * Describes one I2C secure-element part to a driver framework and builds the sequence of device
 * operations for it. The constructor sets only descriptive and configuration values and creates
 * the shared data and smart-card objects. Init must run before the device is used, because it
 * copies those values into one A7000Parameters object and creates every operation. The operations
 * share that parameter object, and most also share the data and smart-card objects. They are
 * grouped into a power-up step, a pre-region step, four memory regions with a write/read/verify
 * chain each, per-region freeze steps, a provisioning chain that ends in locking, and a power-down
 * step. The data object is filled during that chain, and CollectDeviceInfo later exports it as
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoI2CPhy;
using DataIO.Security;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using AlgoI2C;
using AlgoIO2;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;

namespace AlgoObsariaA7
{
    [Serializable]
    public class ObsariaA71chAlgo : BasicI2CAlgo
    {
        /// <summary>
        /// Makes no device access and returns false on every call.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return false;
        }
        public override bool DoEmptySocketTest()
        {
            Logger.Info(" *** Dut {0}: ALGO-EST - Start*** ", DutId);
            // This flag is the return value, so true here means at least one of the two device
            // calls reported a failure.
            bool esFailed = false;
            PowerUp.Run();

            // A failure only sets the flag, so the soft reset below still runs after a failed
            // send.
            if (ObsariaA71chSmartCard.ObsariaA71ChSendByte(0x0F, 200).Fail)
            {
                esFailed = true;
            }
            if (ObsariaA71chSmartCard.SoftReset().Fail)
            {
                esFailed = true;
            }
            // Runs after both calls whatever their results, so the part is powered down before the
            // result is logged.
            PowerDown.Run();

            Logger.Info(" *** Dut {0}: ALGO-EST - End, --- >>> Result {1}  <<< --- *** ", DutId, esFailed);
            return esFailed;
        }

        /// <summary>
        /// These integers are what JobProcessEnum holds and what Init copies into
        /// A71chPara.JobProcess. The numbering is not contiguous: 2 selects provisioning and 4
        /// selects data-only programming.
        /// </summary>
        public enum JobProgVerifyProcessDs2 { 
            [Description("Security Provisioning and Verification ")]
            SecureProgrammingVerify = 2,
            
            [Description("No Security Provisioning. Only Data Programming and Verification ")]
            DataProgrammingVerify = 4,
        }

        /// <summary>
        /// Reads JobProcessEnum, not A71chPara.JobProcess, so the 0xFF that Put writes does not
        /// change the result. The value 2 and the value 3 (which has no member in the enum above)
        /// return true, and 4 returns false.
        /// </summary>
        public override bool IsSecurityProgrammingEnabled()
        {
             return ((Convert.ToInt32(JobProcessEnum) == (int)ObsariaA71chAlgo.JobProgVerifyProcessDs2.SecureProgrammingVerify) || 
                (Convert.ToInt32(JobProcessEnum) == 3));
        }

        /// <summary>
        /// Makes no use of I2CApi. All device-facing objects except the data and smart-card holders
        /// are created later in Init.
        /// </summary>
        public ObsariaA71chAlgo()
        {
            FamilyFlag = DriverFamilyFlag.SecurityAlgo;
            ReleaseStatus = DriverReleaseStatus.ProductionQualified;

            Name = "OBSARIA Secure Element";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            DeviceId = 0x5EBD;
            MemorySize = "4096 bytes";
            Manufacturer = ManufacturerList.Obsaria;
            Keywords = "Provisioning Obsaria Secure Elements";

            DeviceMenuName = "A7101CHTK2";
            DevicePackage = "HVSON8";

            AdapterListString = "120103";	// Socket HVSON8
            // The device certificate fills bytes 0 to 639, which is why the first memory region in
            // Init starts at offset 640 (0x0280).
            CertificateSize = 640;
            DataObjectCount = 1;
            // With PageSize 1, the 4096 pages give the 4096 bytes named in MemorySize. The four
            // regions set up in Init end at byte 3968, inside that space.
            NumUserPages = 4096;
            PageSize = 1;
            ChipId = new byte[]{ 0x92};
            IoVoltage = I2CVoltage.V1P8;
            PartNamesString = "A7101CHTK2";

            // Packs the values into separate hex digit fields. For example, 0x5EBD * 0x10000000000
            // + 1 * 0x100000000 + 1 * 0x100000 + 0 * 0x100 gives 0x5EBD0100100000. The fields stay
            // separate only while Version is below 0x100 and AlgoTypeVersion and AlgoFlavor are
            // below 0x1000.
            DriverId = DeviceId * 0x10000000000 + Version * 0x100000000 + AlgoTypeVersion * 0x100000 + AlgoFlavor * 0x100;


            DriverFeature =
                "Locking Device, Key Generation, Certificate Creation, General Purpose data storage";
            // This text is shown to the user. The region offsets and maximum lengths it states are
            // the same numbers passed to the region constructors in Init, so a change to either
            // place must be repeated in the other.
            FootNotes =
                "This interface allows you to setup A71xx device." +
                "\n\n" +
                "CAUTION: The device will be LOCKED after security provisioning !!!" +
                "\n\n" +
                "Setting up A71xx device involves two set of operations:" +
                "\n" +
                "- The first set of operations is performed through the \"Job Process Selection\"." +
                "\n" +
                "  It allows you to provision the device with a number of security objects." +
                "\n" +
                "- (Optional) The second set of operations is performed through Memory Regions." +
                "\n" +
                "  It allows you to program the device's internal memory." +
                "\n\n" +
                "The \"Job Process Selection\" provides the following 2 operations:" +
                "\n" +
                "(1) Security Provisioning and Verification:" +
                "\n" +
                "  - The Algorithm will request product information from the Secure Appliance (SA)." +
                "\n" +
                "  - A new ECC Key Pair will be generated in the device.  " +
                "\n" +
                "  - The Algorithm will get the Public Key portion of the ECC Key Pair from the device, and" +
                "\n" +
                "    send a request to the SA to generate the device's X.509 Certificate." + 
                "\n" +
                "  - The Algorithm will provision the device with the following security objects:" +
                "\n" +
                "    * The device's certificate. It will be stored at offset 0x0000. The maximum length is 640 bytes." +
                "\n" +
                "    * Root CA Key A" +
                "\n" +
                "    * Root CA Key B if provided by OEM. Otherwise, the device will generate a random one"+
                "\n" +
                "    * Root CA Key C if provided by OEM. Otherwise, the device will generate a random one" +
                "\n" +
                "    * The device's AES Transport key" +
                "\n" +
                "  - During provisioning, the Algorithm will verify security objects are injected into the device." +
                "\n" +
                "    The Algorithm will also send the device's certificate to SA for verification." +
                "\n" +
                "  - After provisioning, the Algorithm will disable DEBUG MODE and then lock the device." +
                "\n" +
                "    Any attempt to re-provision the device or to read its contents will fail. " +
                "\n\n" +
                "(2) No Security Provisioning. Only Data Programming and Verification:" +
                "\n" +
                "  - Only data programming via Memory Regions is supported." +
                "\n" +
                "  - Security keys are not provisioned." +
                "\n" +
                "  - Debug Mode remains ON. Device remains UNLOCKED." +
                "\n\n" +
                "In order to connect to the SA and select a specific product, you will need to provide" +
                "\n" +
                "the following information:" +
                "\n" +
                "- OEM Id" +
                "\n" +
                "- Product Id" +
                "\n" +
                "- Serial Number File – Serial Number for the Certificate." +
                "\n\n" +
                "The Algorithm supports 4 Memory Regions:" +
                "\n" +
                "(1) Certificate2:" +
                "\n" +
                "        You can provide one certificate in this memory region. Certificate shall be provided in TLV format." +
                "\n" +
                "        The starting offset is at 0x0280." +
                "\n" +
                "        The maximum length is 1024 bytes." +
                "\n" +
                "(2) Certificate3:" +
                "\n" +
                "        You can provide one certificate in this memory region. Certificate shall be provided in TLV format." +
                "\n" +
                "        The starting offset is at 0x0680." +
                "\n" +
                "        The maximum length is 640 bytes." +
                "\n" +
                "(3) Logical Data:" +
                "\n" +
                "        You can provide data in one file in this memory region." +
                "\n" +
                "        The starting offset is at 0x0900." +
                "\n" +
                "        The maximum length is 1024 bytes." +
                "\n" +
                "(4) Logical Data 2:" +
                "\n" +
                "        You can provide data in one file in this memory region." +
                "\n" +
                "        The starting offset is at 0x0D00." +
                "\n" +
                "        The maximum length is 640 bytes." +
                "\n\n" +
                "(Note: Certificate1 is reserved for the device's X.509 Certificate).";

            ClockSpeed = I2CClock.S400;
            DelaytRm = 1000;
            DelaytWm = 15000;
            PinResourceFilter = new[] 
            {
                "EX2&SKIP", 
                "EX3&SKIP",
                "EX4&SKIP",
                "EX5&SKIP",
            };

            // The data object gets a reference to this algo. Its I2C connection and certificate
            // size are supplied later through Init.
            ObsariaA71chData = new ObsariaA71Data(this);
            ObsariaA71chSmartCard = new ObsariaA71chSmartCard();
            // The default job is full security provisioning, so IsSecurityProgrammingEnabled
            // returns true until the value is changed.
            JobProcessEnum = JobProgVerifyProcessDs2.SecureProgrammingVerify;
            AlgoVersioning = new AlgoVersioning();
        }

        /// <summary>
        /// Stays null until Init runs, so Put before Init would throw a NullReferenceException.
        /// </summary>
        public A7000Parameters A71chPara { get; set; }

        /// <summary>
        /// Read by Init. A change made after Init does not reach A71chPara or the memory region
        /// constructors.
        /// </summary>
        [Configurable("Smallest Possible amount of bytes that can be programmed", ConfigurationAccess.Custom,
          "Can be as small a one Byte.")]
        public long PageSize { get; set; }
        public uint DelaytRm { get; set; }
        public uint DelaytWm { get; set; }
        public int CertificateSize { get; set; }
        public long DataObjectCount { get; set; }

        /// <summary>
        /// The single instance that the operations built in Init read from and write to.
        /// CollectDeviceInfo reads its results.
        /// </summary>
        public ObsariaA71Data ObsariaA71chData { get; set; }
        public ObsariaA71chSmartCard ObsariaA71chSmartCard { get; set; }

        /// <summary>
        /// Each property name is one number below the name of the region it holds. For example,
        /// Certificate1MemoryRegion is the region named "Certificate2".
        /// </summary>
        public ObsariaA71chDataObjectOperation Certificate1MemoryRegion { get; set; }
        public ObsariaA71chDataObjectOperation Certificate2MemoryRegion { get; set; }
        public ObsariaA71chDataObjectOperation LogicalDataMemoryRegion { get; set; }
        public ObsariaA71chDataObjectOperation LogicalData2MemoryRegion { get; set; }

        /// <summary>
        /// Appends to the operation and region lists and does not clear them, so each call adds
        /// another full set of operations.
        /// </summary>
        public override void Init()
        {
            // CertificateSize is read at this point. The same value also sets the buffer length
            // that CollectDeviceInfo exports.
            ObsariaA71chData.Init(I2CApi, CertificateSize);
            ObsariaA71chSmartCard.Init(I2CApi, CertificateSize);
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Scalar settings are copied here, so property changes made after Init are not seen by
            // the operations. The only exception is JobProcess, which Put overwrites directly in
            // this object.
            A71chPara = new A7000Parameters()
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
                CertificateSize = CertificateSize,
                DelaytRm = DelaytRm,
                DelaytWm = DelaytWm,
            };

            // DoEmptySocketTest runs whatever PowerUp holds, so this Obsaria power-up operation is
            // in place only after Init.
            PowerUp = new ObsariaA7PowerUpOperation(I2CApi, A71chPara, ObsariaA71chSmartCard);

            PreRegionOperations.Add(new ObsariaA71chEnterProgMode(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard));

            // One dictionary is built and passed to all four region constructors below.
            IDictionary<String, String> tmpAlgoCustomProperty = new Dictionary<String, String>();

            tmpAlgoCustomProperty.Add("IsDataAlgoBound", "true");
            tmpAlgoCustomProperty.Add("RunConsumeOperationSerial", "true");

            // The second number is the region's maximum length and the fourth is its start offset.
            // The regions fit back to back: 640 + 1024 = 1664, 1664 + 640 = 2304, 2304 + 1024 =
            // 3328, and 3328 + 640 = 3968. A changed length must move every later start offset.
            Certificate1MemoryRegion = new ObsariaA71chDataObjectOperation("Certificate2", 1024, PageSize, 640, 1, 1, true, 0, tmpAlgoCustomProperty);
            MemoryRegions.Add(Certificate1MemoryRegion);
            // Each region lists its operations in the order write, read back, then verify. The
            // verify step comes after the read that it presumably compares against.
            Certificate1MemoryRegion.Operations.Add(new ObsariaA71chSetGPData(I2CApi, A71chPara, ObsariaA71chData, Certificate1MemoryRegion, ObsariaA71chSmartCard, A71chObjectType.CERTIFICATE));
            Certificate1MemoryRegion.Operations.Add(new ObsariaA71chReadGPMemoryRegion(I2CApi, A71chPara, ObsariaA71chData, Certificate1MemoryRegion, ObsariaA71chSmartCard));
            Certificate1MemoryRegion.Operations.Add(new ObsariaA71chVerifyGPData(I2CApi, A71chPara, ObsariaA71chData, Certificate1MemoryRegion, ObsariaA71chSmartCard, A71chObjectType.CERTIFICATE));
            // Freezing is kept out of the region's own list. Each region gets one entry in
            // PostRegionOperations, added in region order.
            PostRegionOperations.Add(new ObsariaA71chFreezeGpData(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard, Certificate1MemoryRegion));

            Certificate2MemoryRegion = new ObsariaA71chDataObjectOperation("Certificate3", 640, PageSize, 1664, 1, 1, true, 0, tmpAlgoCustomProperty);
            MemoryRegions.Add(Certificate2MemoryRegion);
            // Uses the certificate object type, like the first region, while the two logical data
            // regions use LOGICAL_DATA.
            Certificate2MemoryRegion.Operations.Add(new ObsariaA71chSetGPData(I2CApi, A71chPara, ObsariaA71chData, Certificate2MemoryRegion, ObsariaA71chSmartCard, A71chObjectType.CERTIFICATE));
            Certificate2MemoryRegion.Operations.Add(new ObsariaA71chReadGPMemoryRegion(I2CApi, A71chPara, ObsariaA71chData, Certificate2MemoryRegion, ObsariaA71chSmartCard));
            Certificate2MemoryRegion.Operations.Add(new ObsariaA71chVerifyGPData(I2CApi, A71chPara, ObsariaA71chData, Certificate2MemoryRegion, ObsariaA71chSmartCard, A71chObjectType.CERTIFICATE));
            PostRegionOperations.Add(new ObsariaA71chFreezeGpData(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard, Certificate2MemoryRegion));

            LogicalDataMemoryRegion = new ObsariaA71chDataObjectOperation("Logical Data", 1024, PageSize, 2304, 1, 1, true, 0, tmpAlgoCustomProperty);
            MemoryRegions.Add(LogicalDataMemoryRegion);
            LogicalDataMemoryRegion.Operations.Add(new ObsariaA71chSetGPData(I2CApi, A71chPara, ObsariaA71chData, LogicalDataMemoryRegion, ObsariaA71chSmartCard, A71chObjectType.LOGICAL_DATA));
            LogicalDataMemoryRegion.Operations.Add(new ObsariaA71chReadGPMemoryRegion(I2CApi, A71chPara, ObsariaA71chData, LogicalDataMemoryRegion, ObsariaA71chSmartCard));
            LogicalDataMemoryRegion.Operations.Add(new ObsariaA71chVerifyGPData(I2CApi, A71chPara, ObsariaA71chData, LogicalDataMemoryRegion, ObsariaA71chSmartCard, A71chObjectType.LOGICAL_DATA));
            // This is the third of the four freeze entries, one for each region.
            PostRegionOperations.Add(new ObsariaA71chFreezeGpData(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard, LogicalDataMemoryRegion));

            LogicalData2MemoryRegion = new ObsariaA71chDataObjectOperation("Logical Data 2", 640, PageSize, 3328, 1, 1, true, 0, tmpAlgoCustomProperty);
            MemoryRegions.Add(LogicalData2MemoryRegion);
            LogicalData2MemoryRegion.Operations.Add(new ObsariaA71chSetGPData(I2CApi, A71chPara, ObsariaA71chData, LogicalData2MemoryRegion, ObsariaA71chSmartCard, A71chObjectType.LOGICAL_DATA));
            LogicalData2MemoryRegion.Operations.Add(new ObsariaA71chReadGPMemoryRegion(I2CApi, A71chPara, ObsariaA71chData, LogicalData2MemoryRegion, ObsariaA71chSmartCard));
            LogicalData2MemoryRegion.Operations.Add(new ObsariaA71chVerifyGPData(I2CApi, A71chPara, ObsariaA71chData, LogicalData2MemoryRegion, ObsariaA71chSmartCard, A71chObjectType.LOGICAL_DATA));
            PostRegionOperations.Add(new ObsariaA71chFreezeGpData(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard, LogicalData2MemoryRegion));

            // The order of this list matters. Product properties are read first, then the key pair
            // and certificate are created and checked. Public keys and the lookup table are
            // written before the security objects are frozen. Debug mode is disabled next, and the
            // module is locked last. According to FootNotes, locking makes later re-provisioning
            // or reads fail, so no write step may move after ObsariaA71chLockModule.
            PostRegionOperationsSet2.Add(new ObsariaA71chReadProductProperties(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard));
            PostRegionOperationsSet2.Add(new ObsariaA71chGenKeyAndWriteCert(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard));
            PostRegionOperationsSet2.Add(new ObsariaA71chVerifyKeyAndCert(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard));
            PostRegionOperationsSet2.Add(new ObsariaA71chWriteVerifyPublicKeys(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard));

            PostRegionOperationsSet2.Add(new ObsariaA71chProgramLookupTable(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard));
            PostRegionOperationsSet2.Add(new ObsariaA71chFreezeSecurityObjects(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard));
            PostRegionOperationsSet2.Add(new ObsariaA71chDisableDebugMode(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard));
            // The reliability test runs once before locking and once after it, so the device is
            // checked in both states.
            PostRegionOperationsSet2.Add(new ObsariaA71chReliabilityTest(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard));
            PostRegionOperationsSet2.Add(new ObsariaA71chLockModule(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard));
            PostRegionOperationsSet2.Add(new ObsariaA71chReliabilityTest(I2CApi, A71chPara, ObsariaA71chData, ObsariaA71chSmartCard));
            // Power-down is given only the I2C interface and the parameters, not the data or
            // smart-card objects.
            PowerDown = new ObsariaA7PowerDownOperation(I2CApi, A71chPara);
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Checks all four operation lists together, including PreRegionOperationsSet2, which
            // Init does not add to.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
                PostRegionOperations, PostRegionOperationsSet2);
        }

        public override string Put(string cmd)
        {
            // Logs every command received, whether or not it is recognized.
            BasicI2CAlgo.Logger.Info("Dut {0}: AlgoEmmc --> Put(string cmd) is called with: '{1}'", DutId, cmd);
            string response = "unknown command";
            // The comparison is exact and case-sensitive. Any other string, including null, gets
            // the "unknown command" reply.
            if (String.Equals(cmd, "algo_read") || String.Equals(cmd, "algo_lfm"))
            {
                // Writes 0xFF into the shared parameter object, which is neither of the enum
                // values 2 and 4. JobProcessEnum is left unchanged.
                A71chPara.JobProcess = 0xFF;
                response = "ok";
            }
            return response;
        }

        public override string CollectDeviceInfo()
        {
            // A missing certificate becomes a one-byte array, so the copy below still runs and the
            // export is all zeros.
            var tmpDeviceCertificate = ObsariaA71chData.DeviceCertData ?? new Byte[1];

            // The exported certificate always has the data object's certificate size. Shorter
            // input is padded with zeros and longer input is cut off.
            Byte[] tmpCertificateByte = new Byte[ObsariaA71chData._certSize];
            for (ushort i = 0; i < tmpCertificateByte.Length; i++)
            {
                tmpCertificateByte[i] = 0;
            }

            // For example, with a size of 640, a 700-byte certificate keeps only its first 640
            // bytes. A 500-byte certificate fills bytes 0 to 499 and leaves the last 140 bytes
            // zero.
            if (tmpDeviceCertificate.Length >= tmpCertificateByte.Length)
            {
                Array.Copy(tmpDeviceCertificate, tmpCertificateByte, tmpCertificateByte.Length);
            }
            else
            {
                Array.Copy(tmpDeviceCertificate, tmpCertificateByte, tmpDeviceCertificate.Length);
            }

            // Null keys are replaced by a one-byte array, so they are converted the same way as
            // real keys.
            var tmpOemSigningKey = ObsariaA71chData.ObsariaA71ChOemSigningKey ?? new Byte[1];

            var tmpEccPublicKeyA = ObsariaA71chData.ObsariaA71ChEccPublicKeyA ?? new Byte[1];
            var tmpEccPublicKeyB = ObsariaA71chData.ObsariaA71ChEccPublicKeyB ?? new Byte[1];
            var tmpEccPublicKeyC = ObsariaA71chData.ObsariaA71ChEccPublicKeyC ?? new Byte[1];
            // These values, and the info and id values below, are passed on without a null
            // substitute. What they become when null depends on ConvertByteToString.
            var tmpEccPublicKeyAprovidedByOem = ObsariaA71chData.ObsariaA71ChEccPublicKeyAprovidedByOem;
            var tmpEccPublicKeyBprovidedByOem = ObsariaA71chData.ObsariaA71ChEccPublicKeyBprovidedByOem;
            var tmpEccPublicKeyCprovidedByOem = ObsariaA71chData.ObsariaA71ChEccPublicKeyCprovidedByOem;

            var tmpAppletInfo = ObsariaA71chData.ObsariaA71ChAppletInfo;
            var tmpCredentialInfo = ObsariaA71chData.ObsariaA71ChCredentialInfo;
            var tmpUniqueId = ObsariaA71chData.ObsariaA71ChUniqueId;

            // Newtonsoft.Json uses the property names of this anonymous object as the JSON keys,
            // so renaming a property changes the exported format.
            var tmpData = new
            {
                ObsariaA71ChUniqueId = ObsariaA71chData.ConvertByteToString(tmpUniqueId),
                ObsariaA71ChCertificate = ObsariaA71chData.ConvertByteToString(tmpCertificateByte),
                ObsariaA71ChEccPublicKeyAprovidedByOem = ObsariaA71chData.ConvertByteToString(tmpEccPublicKeyAprovidedByOem),
                ObsariaA71ChEccPublicKeyA = ObsariaA71chData.ConvertByteToString(tmpEccPublicKeyA),
                ObsariaA71ChEccPublicKeyBprovidedByOem = ObsariaA71chData.ConvertByteToString(tmpEccPublicKeyBprovidedByOem),
                ObsariaA71ChEccPublicKeyB = ObsariaA71chData.ConvertByteToString(tmpEccPublicKeyB),
                ObsariaA71ChEccPublicKeyCprovidedByOem = ObsariaA71chData.ConvertByteToString(tmpEccPublicKeyCprovidedByOem),
                ObsariaA71ChEccPublicKeyC = ObsariaA71chData.ConvertByteToString(tmpEccPublicKeyC),
                ObsariaA71ChAppletInfo = ObsariaA71chData.ConvertByteToString(tmpAppletInfo),
                ObsariaA71ChCredentialInfo = ObsariaA71chData.ConvertByteToString(tmpCredentialInfo),
            };

            // The signing key is kept apart from the device data, in its own MacInfo category.
            var tmpDataMac = new
            {
                ObsariaA71ChMacRgmacKey = ObsariaA71chData.ConvertByteToString(tmpOemSigningKey)
            };

            // CategoryCount is the number of category objects in this payload, DeviceInfo and
            // MacInfo, and it must be updated if one is added.
            var jsonData = new
            {
                CategoryCount = 2,
                DeviceInfo = tmpData,
                MacInfo = tmpDataMac
            };

            // Uses the default serializer settings, so the result is compact JSON with no
            // indentation.
            return (JsonConvert.SerializeObject(jsonData));
        }

    }
}
