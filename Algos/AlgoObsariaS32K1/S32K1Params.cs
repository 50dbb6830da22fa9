using System;
using System.Collections.Generic;
using AlgoFoundation;
using AlgoSwd;
using AlgoSwdDesignObsariaS32K1;

namespace AlgoObsariaS32K1
{
    /// <summary>
    /// S32K1 SWD parameters.
    /// </summary>
    [Serializable]
    public class S32K1Params : SwdParameters
    {
        /// <summary>
        /// Reference to loaded SWD-MicroBlaze design object.
        /// </summary>
        public AlgoSwdDesignS32K1 AlgoSwdDesignS32K1;

        /// <summary>
        /// System device identification (SDID) value. Default value 0.
        /// </summary>
        public uint SdId { get; set; }

        /// <summary>
        /// A reference to the algo object for use from within the region object(s). Default value null.
        /// </summary>
        public AlgoS32K1 AlgoRef { get; set; }

        /// <summary>
        /// FLEX_NVM Partitioning required in TestFlow(FlexRAM Enable (EEEPROM) and DataFlash Partitioning in <br/>
        /// case the target subseries doesn't have FLEX_NVM Partitioning in POR or the current partitioning doesn't match the user's settings).
        /// </summary>
        public Boolean FlexNvmPartitioningRequired { get; set; }

        /// <summary>
        /// Available DataFlash sizes options.
        /// </summary>
        public Dictionary<byte, uint> DePartSettings { get; set; }

        /// <summary>
        /// Available EE sizes options.
        /// </summary>
        public Dictionary<byte, uint> EeeSizeSettings { get; set; }

        /// <summary>
        /// Total allocated FlexRAM available.
        /// </summary>
        public uint FlexRamSize { get; set; }

        /// <summary>
        /// Utility Parameters.
        /// </summary>
        public S32KAlgoFeatureSelection MarginVerifySelection;

        /// <summary>
        /// Highest address in data file IDF.
        /// </summary>
        public Int64 HighestAddressInDataFileForDataFlashRegion { get; set; }

        /// <summary>
        /// Highest address in data file IDF.
        /// </summary>
        public Int64 HighestAddressInDataFileForEeePromRegion { get; set; }

        /// <summary>
        /// Full flash area data.
        /// </summary>
        public MemoryDescriptor CodeFlashArea { get; set; }

        /// <summary>
        /// Full data flash area data.
        /// </summary>
        public MemoryDescriptor DataFlashArea { get; set; }

        /// <summary>
        /// Full EE area data.
        /// </summary>
        public MemoryDescriptor EmulatedEEPromArea { get; set; }

        /// <summary>
        /// Full Program IFR area data.
        /// </summary>
        public MemoryDescriptor ProgramIfr { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public S32K1Params()
        {
            // These fields are not declared in this class. McuSckFrequencyInMhz is sent to the
            // MicroBlaze during setup, so it stays 0 unless assigned first.
            ApCswInitValue = 0;
            NvicBaseAddress = default(UInt32);
            McuSckFrequencyInMhz = default(UInt32);
            SdId = default(UInt32);
            AlgoSwdDesignS32K1 = null;
            AlgoRef = null;
            FlexNvmPartitioningRequired = false;
            // Both dictionaries start null. GetFlexMemoryInfo reads DePartSettings and needs it
            // assigned.
            DePartSettings = null;
            EeeSizeSettings = null;
        }
    }
}
