/*
 * Presents an S32K1 non-volatile memory area as a sector-sliced memory region and attaches three
 * operations to it: program, read and verify. Each operation gets BeginRange first, which stores
 * the byte offset of the range's first slice. Per batch of slices, program and verify call
 * BeginWrite to start an SWD DMA transfer and EndWrite to collect its status, while read does the
 * whole transfer in Read. A nonzero status becomes a ViperException. All three operations share
 * the same S32K1Params and AlgoS32K1Data instances: program can set FlexRAM and refresh the flex
 * memory info in that data, and read depends on the data flash partition size stored there.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using ViperExceptions;

using AlgoBase;
using AlgoFoundation;
using AlgoPhy;

namespace AlgoObsariaS32K1
{
    public class AlgoS32K1Nvm : MemoryRegionV4, IRegionValidation
    {
        #region Constructors

        /// <summary>
        /// Constructor to load the NVM algorithm process
        /// </summary>
        /// <param name="name">Name of the algorithm</param>
        /// <param name="memDescriptor">Memory region of the device</param>
        /// <param name="minSubRangeSize">Subrange size of the algorithm for programming</param>
        /// <param name="regionFeature">Region featurs of the device</param>
        /// <param name="fpgaApi">API to access FPGA object</param>
        /// <param name="params">Overall algorith parameters from UI</param>
        public AlgoS32K1Nvm(string name, MemoryDescriptor memDescriptor, long minSubRangeSize, IDictionary<string, string> regionFeature, IAlgoFpgaApi fpgaApi, S32K1Params parameters, AlgoS32K1Data s32K1Data)
            : base(name, memDescriptor.Size / memDescriptor.SectorSize, memDescriptor.SectorSize, 0x00, 0xff, minSubRangeSize, false, memDescriptor.BaseAddress, regionFeature)
        {
            // The base call above derives the sector count as Size / SectorSize, so 0x80000 bytes
            // in 0x1000-byte sectors gives 0x80 sectors. The operations are added in the order
            // program, read, verify. Each one receives the same parameter and data objects, so
            // state written by one is visible to the others.
            Operations.Add(new AlgoS32K1WriteNvm(fpgaApi, parameters, s32K1Data, memDescriptor));
            Operations.Add(new AlgoS32K1ReadNvm(fpgaApi, parameters, s32K1Data, memDescriptor));
            Operations.Add(new AlgoS32K1VerifyNvm(fpgaApi, parameters, s32K1Data, memDescriptor));
        }


        #region IRegionValidation Members

        /// <summary>
        /// Always reports success and adds nothing to errors, so this region never blocks a job at
        /// validation.
        /// </summary>
        public bool Validate(ref Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Test(ref Collection<DriverValidationError> errors)
        {
            throw new NotImplementedException();
        }

        #endregion IRegionValidation Members

        #endregion Constructors

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();



        #region AlgoS32K1Nvm

        #region Write Operation for NVM

        /// <summary>
        /// The "Program" operation consumes data slices and writes them through DMA. It erases
        /// before the first write of a range and may set FlexRAM once per run.
        /// </summary>
        [Serializable]
        public class AlgoS32K1WriteNvm : IConsumeDataV3
        {
            #region IOperation Members

            private bool _enabled = true;
            public bool Enabled { get { return _enabled; } set { _enabled = value; } }
            public bool Optional { get { return true; } }
            public string Name { get { return "Program"; } }
            public bool ModifiesDevice { get { return true; } }
            public bool RunSerial { get { return false; } }

            #endregion

            #region Member Variables

            private IAlgoFpgaApi _fpgaApi;
            private S32K1Params _params;
            private AlgoS32K1Data _s32KData;
            private AlgoS32K1Commands _s32KCommands;
            private MemoryDescriptor _memDescriptor;
            /// <summary>
            /// This is the DMA phrase size in bytes: 16 for interleaved memory and 8 otherwise,
            /// fixed in the constructor.
            /// </summary>
            private uint _phraseSize;
            /// <summary>
            /// This is the byte offset of the current range start, set by BeginRange. Both the
            /// write address and the error message are based on it.
            /// </summary>
            private uint _startOffset;
            private IMemoryRegion _currentRegion;

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            #endregion

            #region Constructors

            public AlgoS32K1WriteNvm(IAlgoFpgaApi fpgaApi, S32K1Params parameters, AlgoS32K1Data s32KData, MemoryDescriptor memDescriptor)
            {
                _params = parameters;
                _fpgaApi = fpgaApi;
                _s32KData = s32KData;
                _memDescriptor = memDescriptor;
                _s32KCommands = new AlgoS32K1Commands(fpgaApi, parameters);
                // Slices are one sector long, matching the sector geometry the enclosing region
                // was built with.
                SliceSize = _memDescriptor.SectorSize;
                _phraseSize = (uint)(_memDescriptor.Interleaved == true ? 16 : 8);

            }

            #endregion Constructors

            #region IConsumeDataV3 Members

            /// <summary>
            /// Starts the DMA write and returns without waiting. EndWrite must follow to collect
            /// the result before the next transfer.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  BeginWrite: Length: 0x{slice.Length:X}, NumOfSlices:0x{slice.NumberOfSlices:X}, SliceOffset:0x{slice.SliceOffset:X} ");

                // The offset is held in a long so that the data flash translation below is done in
                // signed arithmetic before the uint cast in the DMA call.
                long startOffset = _startOffset;
                uint length = (uint)slice.Length;

                // Translate the address into the flash command address space, if DataFlash
                if (_memDescriptor.NvmType == S32K1NvmTypes.DataFlash)
                {
                    // Data flash offsets are moved from the FlexNVM memory-map base onto the base
                    // the flash command interface expects. Code flash offsets pass through
                    // unchanged.
                    startOffset -= S32K1Const.FLEXNVM_START_ADDRESS;
                    startOffset += S32K1Const.FLEXNVM_BASE_OFFSET;
                }

                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  WRITE: startAddress:0x{startOffset:X} - endAddress=0x{startOffset + length - 1:X8}");

                _params.AlgoSwdDesignS32K1.SWD_StartWriteBlockDma((uint)startOffset, length, _phraseSize);
            }

            public void EndWrite(IMultiSlice slice)
            {
                // This collects the status of the DMA started in BeginWrite; zero means success.
                uint ret = _params.AlgoSwdDesignS32K1.MbWaitDma();

                if (ret != 0)
                { // Check for potential errors in SWD_MbWaitDma command
                    // Enum.GetName returns null for a status with no S32KStatusCode member, so the
                    // name can be empty, but the hex value is always included.
                    throw new ViperException(ErrorCodes.ProgrammingFailed, $"DUT {_params.DutId}: Program Flash failed with error {Enum.GetName(typeof(S32KStatusCode), ret)} (0x{ret:X}) in address range 0x{_startOffset:X}-0x{_startOffset + slice.Length - 1:X}.");
                }

                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  EndWrite: NumberOfSlices=0x{slice.NumberOfSlices:X} Length=0x{slice.Length:X}, SliceOffset=0x{slice.SliceOffset:X}");
            }

            public long SliceSize { get; set; }

            #endregion // IConsumeDataV3 Members

            #region ISupervisorCommands Members
            /// <summary>
            /// Runs once per range before any BeginWrite. It records the range's start offset,
            /// erases if the range lies below the FSEC address, and sets up FlexRAM if the shared
            /// data is not yet marked ready.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  * SWD Write * - BeginRange {region.Name}, SliceIndex=0x{startSliceIndex:X}, SliceSize=0x{region.SliceSizeBytes:X}, ProgMinsize=0x{region.SubRangeMinSize:X}");

                // The offset is the slice index times the slice size; for example, index 3 with
                // 0x1000-byte slices gives 0x3000.
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);

                // Erase Flash block before programming, if it corresponds to flash area (skip this step if it corresponds to FSEC-area to avoid missing modifications to security byte):
                if (startSliceIndex * region.SliceSizeBytes < S32K1Registers.FLASH_FSEC_ADDR && _s32KCommands.EraseSector(_params.CodeFlashArea, 0))
                {
                    throw new ViperException(ErrorCodes.Failed, $"DUT {_params.DutId} Operation <EraseSector> failed.");
                }

                // FlexRAM must only be changed once per programming run because EEPROM data would be lost otherwise.
                // If FlexRAM was already set (together with Data Flash Partitioning), the flag RamReady is set to "true" which inhibits changing FlexRAM during algorithm execution.
                // Otherwise, FlexRAM is set here.
                if (!_s32KData.RamReady)
                {
                    // A true return from the flash command is treated as failure. On success,
                    // GetFlexMemoryInfo reloads the flex memory details into the shared data.
                    if (_params.AlgoSwdDesignS32K1.SWD_ExecuteFlashCommand((byte)FlashCommand.SetFlexRam, 0xFF0000, 0x00000000, 0x00000000))
                    {
                        throw new ViperException(ErrorCodes.Failed, $"DUT {_params.DutId} Operation <SetFlexRam> failed.");
                    }
                    S32K1Helper.GetFlexMemoryInfo(_params, _s32KData);
                }
            }

            /// <summary>
            /// Only logs; the range CRCs are not used.
            /// </summary>
            public void EndRange(int[] rangeCrcs)
            {
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  ****   SWD Write **** - EndRange ");
            }

            #endregion

            #region IConsumeData Members

            public void EndRange()
            {
                throw new NotImplementedException();
            }
            #endregion // ISupervisorCommands Members

            #region IRunable Members

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }

            #endregion IRunable Members
        }
        #endregion Write Operation

        #region Verify operation for NVM
        /// <summary>
        /// The "Verify" operation checks device contents per slice batch through DMA and never
        /// modifies the device. BeginRange only records the start offset and does no erase.
        /// </summary>
        [Serializable]
        public class AlgoS32K1VerifyNvm : IConsumeDataV3
        {
            #region IOperation Members

            private bool _enabled = true;
            public bool Enabled { get { return _enabled; } set { _enabled = value; } }
            public bool Optional { get { return true; } }
            public string Name { get { return "Verify"; } }
            public bool ModifiesDevice { get { return false; } }
            public bool RunSerial { get { return false; } }

            #endregion

            #region Member Variables

            private IAlgoFpgaApi _fpgaApi;
            private S32K1Params _params;
            private AlgoS32K1Data _s32KData;
            private AlgoS32K1Commands _s32KCommands;
            private MemoryDescriptor _memDescriptor;
            private uint _startOffset;

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            #endregion

            #region Constructors
            public AlgoS32K1VerifyNvm(IAlgoFpgaApi fpgaApi, S32K1Params parameters, AlgoS32K1Data s32KData, MemoryDescriptor memDescriptor)
            {
                _params = parameters;
                _fpgaApi = fpgaApi;
                _s32KData = s32KData;
                _memDescriptor = memDescriptor;
                _s32KCommands = new AlgoS32K1Commands(fpgaApi, parameters);
                SliceSize = _memDescriptor.SectorSize;
            }

            #endregion

            #region IConsumeDataV3 Members

            /// <summary>
            /// When margin verify is disabled, a plain verify DMA is started at the untranslated
            /// offset. Otherwise a program-check DMA is started, and for data flash it uses the
            /// same address translation as the write path. Either way the call returns immediately
            /// and EndWrite collects the result.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  ****   SWD Verify **** - Verify @ 0x{_startOffset:X} ");
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  ****   SWD Verify **** - Length:0x{slice.Length:X}, NumOfSlices:0x{slice.NumberOfSlices:X}, SliceOffset:0x{slice.SliceOffset:X} ");

                // Unlike the write path, the offset here is a uint, so the data flash translation
                // below is done in unsigned arithmetic.
                uint startOffset = _startOffset;
                uint length = (uint)slice.Length;
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  ****   SWD Verify **** - startAddress:0x{startOffset:X} - endAddress=0x{startOffset + length - 1:X8}");

                if (_params.MarginVerifySelection == S32KAlgoFeatureSelection.Disable)
                {
                    _params.AlgoSwdDesignS32K1.SWD_StartVerifyBlockDma(startOffset, length);
                    return;
                }
                else
                {
                    // Translate the address into the flash command address space, if DataFlash
                    if (_memDescriptor.NvmType == S32K1NvmTypes.DataFlash)
                    {
                        startOffset -= S32K1Const.FLEXNVM_START_ADDRESS;
                        startOffset += S32K1Const.FLEXNVM_BASE_OFFSET;
                    }
                    S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  PGMCHK: startAddress=0x{startOffset:X}, areaLength=0x{length:X}");
                    _params.AlgoSwdDesignS32K1.SWD_StartPgmChkBlockDma(startOffset, length);
                    return;
                }
            }

            public void EndWrite(IMultiSlice slice)
            {
                // A nonzero DMA status is reported as ErrorCodes.Failed, whereas the write path
                // uses ProgrammingFailed.
                uint ret = _params.AlgoSwdDesignS32K1.MbWaitDma();

                if (ret != 0)
                {
                    // Check for potential errors in SWD_MbWaitDma command
                    throw new ViperException(ErrorCodes.Failed, $"DUT {_params.DutId}: Verify Flash failed in address range 0x{_startOffset:X}-0x{_startOffset + slice.Length - 1:X}.");
                }
            }

            public long SliceSize { get; set; }

            #endregion // IConsumeDataV3 Members

            #region ISupervisorCommands Members
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  ****   SWD Verify **** - BeginRange ");
                // Only the offset is recorded; verify needs neither an erase nor a FlexRAM setup.
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            }

            public void EndRange(int[] rangeCrcs)
            {
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  ****   SWD Verify **** - EndRange ");
            }

            #endregion

            #region IConsumeData Members

            public void EndRange()
            {
                throw new NotImplementedException();
            }
            #endregion // ISupervisorCommands Members

            #region IRunable Members

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }

            #endregion IRunable Members

            #region IDataBuffer Members

            public byte[] GetData(byte[] dat)
            {
                return null;
            }

            public byte[] PutData(byte[] dat)
            {
                return null;
            }
            #endregion

        }
        #endregion Verify Operation

        #region Read operation for NVM

        /// <summary>
        /// The "Read" operation fills each slice's Data buffer from the device in one blocking DMA
        /// call per Read.
        /// </summary>
        [Serializable]
        public class AlgoS32K1ReadNvm : IProduceDataV3
        {
            #region IOperation Members

            private bool _enabled = true;
            public bool Enabled { get { return _enabled; } set { _enabled = value; } }
            public bool Optional { get { return true; } }
            public string Name { get { return "Read"; } }
            public bool ModifiesDevice { get { return false; } }
            #endregion

            #region Member Variables

            private IAlgoFpgaApi _fpgaApi;
            private S32K1Params _params;
            private AlgoS32K1Data _s32KData;
            private AlgoS32K1Commands _s32KCommands;
            private MemoryDescriptor _memDescriptor;
            /// <summary>
            /// The region passed to BeginRange is kept because Read adds its MemoryMapOffset to the
            /// range offset. Read therefore depends on BeginRange having run first.
            /// </summary>
            private IMemoryRegion _currentRegion;
            private uint _startOffset;

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            #endregion

            #region Constructors
            public AlgoS32K1ReadNvm(IAlgoFpgaApi fpgaApi, S32K1Params parameters, AlgoS32K1Data s32KData, MemoryDescriptor memDescriptor)
            {
                _fpgaApi = fpgaApi;
                _params = parameters;
                _s32KCommands = new AlgoS32K1Commands(fpgaApi, parameters);
                _s32KData = s32KData;
                _memDescriptor = memDescriptor;
                SliceSize = _memDescriptor.SectorSize;
            }

            #endregion

            #region IProduceDataV3 Members

            /// <summary>
            /// Unlike program and verify, the address here is the region's memory-map offset plus
            /// the range offset, with no FlexNVM translation.
            /// </summary>
            public void Read(IMultiSlice dataSlice)
            {
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  ****   SWD Read **** - Read @ 0x{_startOffset:X} ");
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  ****   SWD Read **** - Length:0x{dataSlice.Length:X}, NumOfSlice:0x{dataSlice.NumberOfSlices:X}, SliceOffset:{dataSlice.SliceOffset:X} ");

                uint startOffset = (uint)(_currentRegion.MemoryMapOffset) + _startOffset;
                uint length = (uint)dataSlice.Length;

                // relevant for DataFlash
                if (_memDescriptor.NvmType == S32K1NvmTypes.DataFlash)
                {

                    // For data flash, the read length is capped at the partition size. For
                    // example, a 0x8000-byte slice with a 0x2000-byte partition reads 0x2000
                    // bytes, and this call does not write the rest of the buffer.
                    if ((uint)dataSlice.Length > _s32KData.DataFlashPartitionSize)
                    {       // Read length > partitioned DataFlash. Set read length to partition size.
                        length = _s32KData.DataFlashPartitionSize;
                    }
                }

                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  READ: startAddress=0x{startOffset:X}, areaLength=0x{length:X}");

                uint ret = _params.AlgoSwdDesignS32K1.SWD_ReadBlockDma(startOffset, length, dataSlice.Data);
                // A nonzero read status is reported as VerificationFailed, with the address range
                // that was actually requested.
                if (ret != 0)
                {
                    throw new ViperException(ErrorCodes.VerificationFailed, $"DUT {_params.DutId}: Failed reading Flash in address range 0x{startOffset:X}-0x{(uint)(startOffset + length - 1):X}.");
                }
            }

            public long SliceSize { get; set; }

            #endregion // IProduceDataV3 Members

            #region ISupervisorCommands Members
            /// <summary>
            /// Data flash with a zero partition size is rejected here, before any Read, because
            /// there is nothing readable to transfer.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                if (_memDescriptor.NvmType == S32K1NvmTypes.DataFlash && _s32KData.DataFlashPartitionSize == 0)
                {
                    throw new ViperException(ErrorCodes.VerificationFailed, $"DUT {_params.DutId}: The current size of the data flash partition is 0, reading is not possible.");
                }
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  ****   SWD Read **** - BeginRange ");
                _currentRegion = region;
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            }

            public void EndRange(int[] rangeCrcs)
            {
                // This mirrors the BeginRange check, so a range over an unpartitioned data flash
                // ends with an early return.
                if (_memDescriptor.NvmType == S32K1NvmTypes.DataFlash && _s32KData.DataFlashPartitionSize == 0)
                {
                    return;
                }
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  ****   SWD Read **** - EndRange ");
                throw new NotImplementedException();
            }
            /// <summary>
            /// The parameterless overload only logs.
            /// </summary>
            public void EndRange()
            {
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  ****   SWD Read **** - EndRange ");
            }

            #endregion


            #region IRunable Members

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }

            #endregion

            #region IDataBuffer Members

            public byte[] GetData(byte[] dat)
            {
                return null;
            }

            public byte[] PutData(byte[] dat)
            {
                return null;
            }

            #endregion

        }

        #endregion Read Operation
        #endregion // AlgoS32K1Nvm
    }
}
