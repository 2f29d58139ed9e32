// Stand-in for the host framework's driver base (DataIO.Viper.DriverBase.Driver): the memory
// regions a driver shows the host, each with the slice operations that run on its data.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    /// <summary>
    /// A memory region of the third interface generation and its operations.
    /// </summary>
    public class MemoryRegionV3 : IMemoryRegion
    {
        public MemoryRegionV3(string name, long numSlices, long sliceSize, long startAddress)
        {
            Name = name;
            NumSlices = numSlices;
            SliceSizeBytes = sliceSize;
            StartAddress = startAddress;
            Operations = new Collection<ISliceOperationV3>();
        }

        public string Name { get; }

        public long NumSlices { get; }

        public long SliceSizeBytes { get; }

        /// <summary>
        /// Device address of the region's first byte.
        /// </summary>
        public long StartAddress { get; }

        /// <summary>
        /// The slice operations the host runs on the region's data, in order.
        /// </summary>
        public Collection<ISliceOperationV3> Operations { get; }
    }

    /// <summary>
    /// A memory region with the layout details and features of the fourth interface generation.
    /// </summary>
    public class MemoryRegionV4 : MemoryRegionV3
    {
        public MemoryRegionV4(string name, long numSlices, long sliceSize, long startAddress, byte blankState, long minSubRangeSize,
            bool singleImagePerRegion, long memoryMapOffset, IDictionary<string, string> regionFeature)
            : base(name, numSlices, sliceSize, startAddress)
        {
            BlankState = blankState;
            MinSubRangeSize = minSubRangeSize;
            SingleImagePerRegion = singleImagePerRegion;
            MemoryMapOffset = memoryMapOffset;
            RegionFeature = regionFeature;
        }

        /// <summary>
        /// Value of an erased byte.
        /// </summary>
        public byte BlankState { get; }

        public long MinSubRangeSize { get; }

        public bool SingleImagePerRegion { get; }

        public long MemoryMapOffset { get; }

        /// <summary>
        /// Features such as "IsDataAlgoBound", "RunConsumeOperationSerial", "SpecialData".
        /// </summary>
        public IDictionary<string, string> RegionFeature { get; }
    }
}
