// Stand-in for the host framework's memory region base (DataIO.Viper.DriverBase.Driver).
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long sliceCount, long sliceSizeBytes, long sliceOverheadBytes, byte eraseValue,
            long addressableSliceSize, bool permanentDataChanges, uint layer, IDictionary<string, string> regionFeature)
        {
            SliceCount = sliceCount;
            SliceSizeBytes = sliceSizeBytes;
            EraseValue = eraseValue;
        }

        public long SliceCount { get; }
        public long SliceSizeBytes { get; }
        public byte EraseValue { get; }
        public List<IMemoryOperation> Operations { get; } = new();
        public List<IRepeatDataV3> BlankCheckOperation { get; } = new();
    }
}
