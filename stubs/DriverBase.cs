// Stand-in for the programmer host's SDK: DataIO.Viper.DriverBase.Driver and DataIO.Viper.Fpga.
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    /// <summary>
    /// A memory region of a device: its slices and the operations that program, read and verify it.
    /// </summary>
    public class MemoryRegionV3 : IMemoryRegion
    {
        public MemoryRegionV3(string name, long numberOfSlices, long sliceSizeBytes, byte initialValue, byte blankValue,
            long subRangeMinSize, bool readOnly, long memoryMapOffset, IDictionary<string, string> regionFeatures)
        {
            Name = name;
            NumberOfSlices = numberOfSlices;
            SliceSizeBytes = sliceSizeBytes;
            BlankValue = blankValue;
            SubRangeMinSize = subRangeMinSize;
            MemoryMapOffset = memoryMapOffset;
        }

        public string Name { get; }
        public long NumberOfSlices { get; }
        public long SliceSizeBytes { get; }
        public byte BlankValue { get; }
        public long SubRangeMinSize { get; }
        public long MemoryMapOffset { get; }
        public IList<IOperation> Operations { get; } = new List<IOperation>();
    }

    public class MemoryRegionV4 : MemoryRegionV3
    {
        public MemoryRegionV4(string name, long numberOfSlices, long sliceSizeBytes, byte initialValue, byte blankValue,
            long subRangeMinSize, bool readOnly, long memoryMapOffset, IDictionary<string, string> regionFeatures)
            : base(name, numberOfSlices, sliceSizeBytes, initialValue, blankValue, subRangeMinSize, readOnly, memoryMapOffset, regionFeatures)
        {
        }
    }
}

namespace DataIO.Viper.Fpga
{
    /// <summary>
    /// One 32-bit register of the DUT's FPGA.
    /// </summary>
    public interface IRegister
    {
        uint Read();

        void Write(uint value);
    }
}
