/*
 * Describes a memory region that carries one extra byte, the data object number; every other
 * constructor argument passes unchanged to MemoryRegionV4.
 */
using System.Collections.Generic;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Logger;

namespace AlgoObsariaA7
{
    public class ObsariaA70DataObjectOperation : MemoryRegionV4
    {
        /// <summary>
        /// Set once by the constructor but publicly writable; nothing in this class reads it.
        /// </summary>
        public byte DataObjNumber;

        public ObsariaA70DataObjectOperation(string name, long numSlices, long sliceSize,
            long startAddress, byte blankState, long minSubRangeSize, bool singleImagePerRegion,
            long memoryMapOffset, IDictionary<string, string> regionFeature, byte dataObjNumber)
        : base(name, numSlices,
            sliceSize, startAddress, blankState, minSubRangeSize, singleImagePerRegion,
            memoryMapOffset, regionFeature)
        {
			DataObjNumber = dataObjNumber;
        }
    }
}
