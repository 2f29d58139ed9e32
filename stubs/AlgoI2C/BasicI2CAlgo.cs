// Stand-in for the host's I2C algorithm base (AlgoI2C): the class every I2C driver derives from.
// The host reads the driver's identity from it, hands it the bus, the appliance and the HSM, and
// runs the operations it lists.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Security;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoI2C
{
    /// <summary>
    /// Answers the requests a driver sends to the Secure Appliance or the host's crypto services.
    /// </summary>
    public interface IProvideChipData
    {
        byte[] ProvideChipData(int dutId, string command, string flags, byte[] data);
    }

    /// <summary>
    /// Base of an I2C device driver.
    /// </summary>
    [Serializable]
    public abstract class BasicI2CAlgo
    {
        public static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        protected BasicI2CAlgo()
        {
            PreRegionOperations = new Collection<IRun>();
            PreRegionOperationsSet2 = new Collection<IRun>();
            PostRegionOperations = new Collection<IRun>();
            PostRegionOperationsSet2 = new Collection<IRun>();
            MemoryRegions = new Collection<IMemoryRegion>();
            MemoryRanges = new Collection<MemoryRange>();
        }

        #region Identity

        public string Name { get; set; }
        public string MemorySize { get; set; }
        public string Keywords { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public string PartNamesString { get; set; }
        public string DriverFeature { get; set; }
        public string FootNotes { get; set; }
        public DeviceManufacturer Manufacturer { get; set; }
        public DriverFamilyFlag FamilyFlag { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public string[] PinResourceFilter { get; set; }
        public string[] FileNameList { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public List<string> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }
        public ulong DeviceId { get; set; }
        public ulong Version { get; set; }
        public ulong AlgoTypeVersion { get; set; }
        public ulong AlgoFlavor { get; set; }
        public ulong DriverId { get; set; }

        #endregion

        #region Device and bus

        /// <summary>
        /// The socket's bus; the host sets it before Init.
        /// </summary>
        public IAlgoI2CApi I2CApi { get; set; }
        public int DutId { get; set; }
        public long NumUserPages { get; set; }
        public byte[] ChipId { get; set; }
        public I2CVoltage IoVoltage { get; set; }
        public I2CClock ClockSpeed { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }

        #endregion

        #region Job

        /// <summary>
        /// The job the user selected, a value of the driver's own job-process enum.
        /// </summary>
        public Enum JobProcessEnum { get; set; }

        /// <summary>
        /// Blank-check/erase selection, a value of the driver's own enum.
        /// </summary>
        public Enum JobBceProcessEnum { get; set; }

        /// <summary>
        /// The ranges of the job's image in the memory region; the host sets them.
        /// </summary>
        public Collection<MemoryRange> MemoryRanges { get; set; }

        #endregion

        #region Operations

        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public Collection<IRun> PreRegionOperations { get; }
        public Collection<IRun> PreRegionOperationsSet2 { get; }
        public Collection<IRun> PostRegionOperations { get; }
        public Collection<IRun> PostRegionOperationsSet2 { get; }
        public Collection<IMemoryRegion> MemoryRegions { get; }

        #endregion

        #region Services

        /// <summary>
        /// The appliance and crypto services behind InvokeProvideChipData; the host sets it.
        /// </summary>
        public IProvideChipData ChipDataProvider { get; set; }

        /// <summary>
        /// The host's HSM; the host sets it.
        /// </summary>
        public IHsmCall HsmCall { get; set; }

        /// <summary>
        /// Sends a request to the Secure Appliance or a host crypto service and gives its answer.
        /// </summary>
        public byte[] InvokeProvideChipData(int dutId, string command, string flags = null, byte[] data = null)
        {
            if (ChipDataProvider == null)
            {
                throw new InvalidOperationException(string.Format("Dut {0}: no chip data provider for '{1}'", dutId, command));
            }

            return ChipDataProvider.ProvideChipData(dutId, command, flags, data);
        }

        #endregion

        #region Driver entry points

        public virtual void Init()
        {
        }

        public virtual bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        public virtual bool DoContinuityTest()
        {
            return false;
        }

        public virtual bool DoEmptySocketTest()
        {
            return false;
        }

        public virtual bool IsSecurityProgrammingEnabled()
        {
            return false;
        }

        public virtual string Put(string cmd)
        {
            return "unknown command";
        }

        public virtual string CollectDeviceInfo()
        {
            return string.Empty;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Packs the identity fields into one id: DeviceId in bits 40 and up, Version in 32-39,
        /// AlgoTypeVersion in 20-31 and AlgoFlavor in 8-19.
        /// </summary>
        protected ulong CalculateDriverId(ulong deviceId, ulong version, ulong algoTypeVersion, ulong algoFlavor)
        {
            return (deviceId << 40) | (version << 32) | (algoTypeVersion << 20) | (algoFlavor << 8);
        }

        /// <summary>
        /// Splits a list of adapter ids such as "120102,120103".
        /// </summary>
        protected List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return SplitList(adapters);
        }

        /// <summary>
        /// Splits a list of part names such as "A7101CHTK2;A7102CHTK2".
        /// </summary>
        protected List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return SplitList(partNames);
        }

        /// <summary>
        /// Validates every operation of the four lists; true when any error was added.
        /// </summary>
        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, Collection<IRun> pre, Collection<IRun> pre2,
            Collection<IRun> post, Collection<IRun> post2)
        {
            if (errors == null)
            {
                errors = new Collection<DriverValidationError>();
            }

            int before = errors.Count;
            foreach (IRun operation in pre.Concat(pre2).Concat(post).Concat(post2))
            {
                operation.Validate(errors);
            }

            return errors.Count > before;
        }

        private static List<string> SplitList(string text)
        {
            return (text ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        #endregion
    }
}
