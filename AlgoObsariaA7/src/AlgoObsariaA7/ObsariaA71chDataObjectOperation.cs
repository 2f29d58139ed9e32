namespace AlgoObsariaA7
{
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using AlgoI2CPhy;
    using DataIO.Viper.DriverBase.Driver;
    using DataIO.Viper.DriverInterface.Driver;
    using AlgoFoundation;
    using Viper;

    /// <summary>
    /// The memory region of the Global Purpose data object storage.
    /// </summary>
    public class ObsariaA71chDataObjectOperation : MemoryRegionV4
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ObsariaA71chDataObjectOperation"/> class.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="numSlices">
        /// The num slices.
        /// </param>
        /// <param name="sliceSize">
        /// The slice size.
        /// </param>
        /// <param name="startAddress">
        /// The start address.
        /// </param>
        /// <param name="blankState">
        /// The blank state.
        /// </param>
        /// <param name="minSubRangeSize">
        /// The min sub range size.
        /// </param>
        /// <param name="singleImagePerRegion">
        /// The single image per region.
        /// </param>
        /// <param name="memoryMapOffset">
        /// The memory Map Offset.
        /// </param>
        /// <param name="regionFeature">
        /// The region Feature.
        /// </param>
        public ObsariaA71chDataObjectOperation(
            string name,
            long numSlices,
            long sliceSize,
            long startAddress,
            byte blankState,
            long minSubRangeSize,
            bool singleImagePerRegion,
            long memoryMapOffset,
            IDictionary<string, string> regionFeature)
            : base(
                name,
                numSlices,
                sliceSize,
                startAddress,
                blankState,
                minSubRangeSize,
                singleImagePerRegion,
                memoryMapOffset,
                regionFeature)
        {
            // Freezing is off by default. gpDataLength starts as numSlices and gpDataSliceOffset
            // as 0, until a write or verify updates them per slice.
            this.EnableGPDataFreeze = false;
            this.gpDataLength = numSlices;
            this.gpDataSliceOffset = 0;
        }

        #endregion

        [Configurable("Freeze Global Purpose storage ", ConfigurationAccess.ReadWrite, "Set checkbox in order to dissalow further modification of GP storage area", "DataObjectConfig")]
        public bool EnableGPDataFreeze { get; set; }

        /// <summary>
        /// Holds the length of the last slice written or verified, in bytes. Set by
        /// ObsariaA71chSetGPData and ObsariaA71chVerifyGPData.
        /// </summary>
        public long gpDataLength { get; set; }

        /// <summary>
        /// Holds the SliceOffset of the last slice handled. The region StartAddress is not added
        /// here.
        /// </summary>
        public long gpDataSliceOffset { get; set; }
    }
}
