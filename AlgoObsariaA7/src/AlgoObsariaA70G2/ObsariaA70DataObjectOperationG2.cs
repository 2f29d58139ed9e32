/*
 * Memory region type that passes every layout argument through to MemoryRegionV4 and adds a data
 * object number for the operations attached to it.
 */
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.Generic;

namespace AlgoObsariaA70G2
{
    public class ObsariaA70DataObjectOperationG2 : MemoryRegionV4
    {
        /// <summary>
        /// Set once by the constructor; the driver builds its only region with 0.
        /// </summary>
        public byte DataObjNumber;

        public ObsariaA70DataObjectOperationG2(string name, long numSlices, long sliceSize, long startAddress,
            byte blankState, long minSubRangeSize, bool singleImagePerRegion, long memoryMapOffset,
            IDictionary<string, string> regionFeature, byte dataObjNumber)
            : base(
                name, numSlices, sliceSize, startAddress, blankState, minSubRangeSize, singleImagePerRegion,
                memoryMapOffset, regionFeature)
        {
            DataObjNumber = dataObjNumber;
        }
    }
}
