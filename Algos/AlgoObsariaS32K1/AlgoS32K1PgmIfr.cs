using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using AlgoPhy;
using ViperExceptions;
using AlgoBase;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Logger;


namespace AlgoObsariaS32K1
{
    /// <summary>
    /// This class encapsulates the Program IFR
    /// </summary>
    public class AlgoS32K1PgmIfr : MemoryRegionV4, IRegionValidation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">Region Name</param>
        /// <param name="memDescriptor">Memory area description.</param>
        /// <param name="minSubRangeSize">Minimum sub range size</param>
        /// <param name="regionFeature">Region Feature.</param>
        /// <param name="api">FPGA API.</param>
        /// <param name="parameters">S32K1 SWD parameters.</param>
        /// <param name="s32KData">S32K1 internal driver data.</param>
        public AlgoS32K1PgmIfr(string name,
            MemoryDescriptor memDescriptor,
            long minSubRangeSize,
            System.Collections.Generic.IDictionary<string, string> regionFeature,
            IAlgoFpgaApi api,
            S32K1Params parameters,
            AlgoS32K1Data s32KData)
            : base(name, memDescriptor.Size / memDescriptor.SectorSize,
                memDescriptor.SectorSize, 0, 0xFF, minSubRangeSize, false,
                memDescriptor.BaseAddress, regionFeature)
        {
            // Size / SectorSize in the base call is integer division, so a trailing partial sector
            // is not counted: Size 0x1000 with SectorSize 0x400 gives 4, and Size 0x1100 also
            // gives 4. The three operations added below all get the same api, parameters, data and
            // descriptor. Each one builds its own AlgoS32K1Commands over them.
            Operations.Add(new AlgoS32K1WriteProgramIfr(api, parameters, s32KData, memDescriptor));
            Operations.Add(new AlgoS32K1ReadProgramIfr(api, parameters, s32KData, memDescriptor));
            Operations.Add(new AlgoS32K1VerifyProgramIfr(api, parameters, s32KData, memDescriptor));
        }

        public bool Validate(ref Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Test(ref Collection<DriverValidationError> errors)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Write Program IFR.
        /// </summary>
        [Serializable]
        public class AlgoS32K1WriteProgramIfr : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            /// <summary>
            /// Starts true, so the operation is active until a caller switches it off through
            /// Enabled.
            /// </summary>
            private bool _enabled = true;

            public bool Enabled { get => _enabled; set => _enabled = value; }
            public bool Optional => true;
            public string Name => "Program";
            /// <summary>
            /// Programming changes device contents, unlike the Read and Verify operations of this
            /// region, which report false.
            /// </summary>
            public bool ModifiesDevice => true;
            public bool RunSerial => false;
            /// <summary>
            /// Starts at the descriptor's sector size, the same slice size handed to the region's
            /// base constructor. A caller can overwrite it.
            /// </summary>
            public long SliceSize { get; set; }

            /// <summary>
            /// Private members to hold constructed data
            /// </summary>
            private IAlgoFpgaApi _fpgaApi;
            private S32K1Params _params;
            private AlgoS32K1Data _s32KData;
            private readonly AlgoS32K1Commands _s32KCommands;
            private MemoryDescriptor _memDescriptor;
            /// <summary>
            /// Byte offset from the start of the region, not an absolute address; BaseAddress is
            /// never added. It is set only in BeginRange, so BeginRange must run before BeginWrite.
            /// Otherwise BeginWrite programs at 0 on a fresh instance, or at the previous range's
            /// offset.
            /// </summary>
            private uint _startOffset;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="fpgaApi">FPGA API.</param>
            /// <param name="parameters">S32K1 SWD parameters.</param>
            /// <param name="s32KData">Driver internal data.</param>
            /// <param name="memDescriptor">Memory area description.</param>
            public AlgoS32K1WriteProgramIfr(IAlgoFpgaApi fpgaApi,
                S32K1Params parameters,
                AlgoS32K1Data s32KData,
                MemoryDescriptor memDescriptor)
            {
                _params = parameters;
                _fpgaApi = fpgaApi;
                _s32KData = s32KData;
                _memDescriptor = memDescriptor;
                _s32KCommands = new AlgoS32K1Commands(fpgaApi, parameters);
                // Keeps one slice equal to one sector.
                SliceSize = _memDescriptor.SectorSize;
            }

            /// <summary>
            /// Implementation of interface IConsumeData method BeginWrite.
            /// </summary>
            /// <param name="slice"></param>
            public void BeginWrite(IMultiSlice slice)
            {
                // Programs slice.Length bytes of slice.Data starting at the offset fixed by
                // BeginRange. slice.SliceOffset is only logged, not used as the target. Length
                // must fit in a uint for the cast.
                S32K1Helper.WriteDebugLine(
                    $"   DUT {_params.DutId}  BeginWrite: startOffset=0x{_startOffset:X} NumberOfSlices=0x{slice.NumberOfSlices:X} Length=0x{slice.Length:X}, SliceOffset=0x{slice.SliceOffset:X}");
                /* Run sector Program */
                _s32KCommands.ProgramPifr(_startOffset, (uint)slice.Length, slice.Data);
            }

            /// <summary>
            /// Implementation of interface IConsumeData method EndWrite.
            /// </summary>
            /// <param name="slice"></param>
            public void EndWrite(IMultiSlice slice)
            {
                // Only logs; all programming happens in BeginWrite.
                S32K1Helper.WriteDebugLine(
                    $"   DUT {_params.DutId}  EndWrite: NumberOfSlices=0x{slice.NumberOfSlices:X} Length=0x{slice.Length:X}, SliceOffset=0x{slice.SliceOffset:X}");
            }

            /// <summary>
            /// Implementation of interface IConsumeData method BeginRange.
            /// </summary>
            /// <param name="region"></param>
            /// <param name="startSliceIndex"></param>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  * SWD Write * - BeginRange {region.Name}, " +
                                           $"SliceIndex=0x{startSliceIndex:X}, SliceSize=0x{region.SliceSizeBytes:X}, " +
                                           $"ProgMinSize=0x{region.SubRangeMinSize:X}");
                // The product is computed as long, then narrowed to uint. For example, slice index
                // 3 with 0x400-byte slices gives offset 0xC00.
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            }

            /// <summary>
            /// Implementation of interface IConsumeData method EndRange.
            /// </summary>
            /// <param name="rangeCrcs"></param>
            public void EndRange(Int32[] rangeCrcs)
            {
                // Only logs; rangeCrcs is not checked here.
                S32K1Helper.WriteDebugLine(
                    $"   DUT {_params.DutId}  ****   SWD Write **** - EndRange ");
            }
            public void EndRange()
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="errors"></param>
            /// <returns></returns>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="errors"></param>
            /// <returns></returns>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="msg"></param>
            /// <returns></returns>
            public String Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="cmd"></param>
            /// <returns></returns>
            public String Put(string cmd)
            {
                return null;
            }
        }

        /// <summary>
        /// Verify Program IFR.
        /// </summary>
        [Serializable]
        public class AlgoS32K1VerifyProgramIfr : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private bool _enabled = true;

            public bool Enabled { get => _enabled; set => _enabled = value; }
            public bool Optional => true;
            public string Name => "Verify";
            /// <summary>
            /// Verification only compares, so it reports no device change.
            /// </summary>
            public bool ModifiesDevice => false;
            public bool RunSerial => false;

            public long SliceSize { get; set; }

            /// <summary>
            /// Private members to hold constructed data
            /// </summary>
            private IAlgoFpgaApi _fpgaApi;
            private S32K1Params _params;
            private AlgoS32K1Data _s32KData;
            private readonly AlgoS32K1Commands _s32KCommands;
            private MemoryDescriptor _memDescriptor;
            /// <summary>
            /// Same rule as the write operation: this offset is relative to the region and is set
            /// only by BeginRange, which must come before BeginWrite.
            /// </summary>
            private uint _startOffset;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="fpgaApi">FPGA API.</param>
            /// <param name="parameters">S32K1 SWD parameters.</param>
            /// <param name="s32KData">Driver internal data.</param>
            /// <param name="memDescriptor">Memory area description.</param>
            public AlgoS32K1VerifyProgramIfr(IAlgoFpgaApi fpgaApi,
                S32K1Params parameters,
                AlgoS32K1Data s32KData,
                MemoryDescriptor memDescriptor)
            {
                _params = parameters;
                _fpgaApi = fpgaApi;
                _memDescriptor = memDescriptor;
                // Keeps one slice equal to one sector, matching the write and read operations.
                SliceSize = _memDescriptor.SectorSize;
                _s32KCommands = new AlgoS32K1Commands(fpgaApi, parameters);
            }

            /// <summary>
            /// Implementation of interface IConsumeData method BeginWrite.
            /// </summary>
            /// <param name="slice"></param>
            public void BeginWrite(IMultiSlice slice)
            {
                // Compares slice.Length bytes of slice.Data against the region starting at the
                // BeginRange offset. slice.SliceOffset appears only in the log line.
                S32K1Helper.WriteDebugLine(
                    $"   DUT {_params.DutId}  BeginWrite(PIFR Verify): startOffset=0x{_startOffset:X} NumberOfSlices=0x{slice.NumberOfSlices:X} Length=0x{slice.Length:X}, SliceOffset=0x{slice.SliceOffset:X}");
                /* Run sector Verify */
                _s32KCommands.VerifyPifr(_startOffset, (uint)slice.Length, slice.Data);
            }

            /// <summary>
            /// Implementation of interface IConsumeData method EndWrite.
            /// </summary>
            /// <param name="slice"></param>
            public void EndWrite(IMultiSlice slice)
            {
            }

            /// <summary>
            /// Implementation of interface IConsumeData method BeginRange.
            /// </summary>
            /// <param name="region"></param>
            /// <param name="startSliceIndex"></param>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                S32K1Helper.WriteDebugLine(
                    $"   DUT {_params.DutId}  ****   SWD Verify **** - BeginRange ");
                // Relative offset: startSliceIndex × SliceSizeBytes, computed as long and narrowed
                // to uint.
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            }

            /// <summary>
            /// Implementation of interface IConsumeData method EndRange.
            /// </summary>
            /// <param name="rangeCrcs"></param>
            public void EndRange(Int32[] rangeCrcs)
            {
                // Only logs; rangeCrcs is not checked here.
                S32K1Helper.WriteDebugLine(
                    $"   DUT {_params.DutId}  ****   SWD Verify **** - EndRange ");
            }
            public void EndRange()
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="errors"></param>
            /// <returns></returns>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="errors"></param>
            /// <returns></returns>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="msg"></param>
            /// <returns></returns>
            public String Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="cmd"></param>
            /// <returns></returns>
            public String Put(string cmd)
            {
                return null;
            }
            
            /// <summary>
            /// Noop for data IO pipeline compatibility.
            /// </summary>
            /// <param name="dat"></param>
            /// <returns>Always null.</returns>
            public byte[] GetData(byte[] dat) => null;

            /// <summary>
            /// Noop for data IO pipeline compatibility.
            /// </summary>
            /// <param name="dat"></param>
            /// <returns>Always null.</returns>
            public byte[] PutData(byte[] dat) => null;
        }

        /// <summary>
        /// Read Program IFR.
        /// </summary>
        [Serializable]
        public class AlgoS32K1ReadProgramIfr : IProduceDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private bool _enabled = true;

            public bool Enabled { get => _enabled; set => _enabled = value; }
            public bool Optional => true;
            public string Name => "Read";
            /// <summary>
            /// Reading leaves the device unchanged.
            /// </summary>
            public bool ModifiesDevice => false;
            public long SliceSize { get; set; }

            /// <summary>
            /// Private members to hold constructed data
            /// </summary>
            private IAlgoFpgaApi _fpgaApi;
            private S32K1Params _params;
            private AlgoS32K1Data _s32KData;
            private readonly AlgoS32K1Commands _s32KCommands;
            private IMemoryRegion _currentRegion;
            private uint _startOffset;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="fpgaApi">FPGA API.</param>
            /// <param name="parameters">S32K1 SWD parameters.</param>
            /// <param name="s32KData">Driver internal data.</param>
            /// <param name="memDescriptor">Memory area description.</param>
            public AlgoS32K1ReadProgramIfr(IAlgoFpgaApi fpgaApi,
                S32K1Params parameters,
                AlgoS32K1Data s32KData,
                MemoryDescriptor memDescriptor)
            {
                _fpgaApi = fpgaApi;
                _params = parameters;
                _s32KCommands = new AlgoS32K1Commands(fpgaApi, parameters);
                // One slice equals one sector, as in the write and verify operations.
                SliceSize = memDescriptor.SectorSize;
            }

            /// <summary>
            /// Read data from program IFR starting from specified offset in the IDF.
            /// </summary>
            /// <param name="dataSlice">Selected data slice.</param>
            public void Read(IMultiSlice dataSlice)
            {
                S32K1Helper.WriteDebugLine(
                    $"   DUT {_params.DutId}  ****   SWD Read **** - Length:0x{dataSlice.Length:X}, NumOfSlice:0x{dataSlice.NumberOfSlices:X}, SliceOffset:{dataSlice.SliceOffset:X} ");
                // The read goes straight through AlgoSwdDesignS32K1 rather than the per-operation
                // AlgoS32K1Commands. It is addressed by dataSlice.SliceOffset, and dataSlice.Data
                // is the buffer handed to the command. A true return is taken as failure and
                // raised as an ExecuteError ViperException that names the DUT.
                if (_params.AlgoSwdDesignS32K1.SWD_ExecuteRdOnceCommand((uint)dataSlice.SliceOffset, dataSlice.Data, (uint)dataSlice.Length))
                {
                    throw new ViperException(ErrorCodes.ExecuteError,
                        $"DUT {_params.DutId} ReadOnce command failed in Program IFR area. ");
                }
            }

            /// <summary>
            /// Implementation of interface IProduceData method BeginRange.
            /// </summary>
            /// <param name="region"></param>
            /// <param name="startSliceIndex"></param>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                S32K1Helper.WriteDebugLine(
                    $"   DUT {_params.DutId}  ****   SWD Read **** - BeginRange ");
                _currentRegion = region;
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
            }

            /// <summary>
            /// Implementation of interface IProduceData method EndRange.
            /// </summary>
            /// <param name="rangeCrcs"></param>
            public void EndRange(Int32[] rangeCrcs)
            {
                S32K1Helper.WriteDebugLine(
                    $"   DUT {_params.DutId}  ****   SWD Read **** - EndRange ");
                throw new NotImplementedException();
            }
            public void EndRange()
            {
                S32K1Helper.WriteDebugLine(
                    $"   DUT {_params.DutId}  ****   SWD Read **** - EndRange ");
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="errors"></param>
            /// <returns></returns>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="errors"></param>
            /// <returns></returns>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="msg"></param>
            /// <returns></returns>
            public String Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Noop.
            /// </summary>
            /// <param name="cmd"></param>
            /// <returns></returns>
            public String Put(string cmd)
            {
                return null;
            }
            /// <summary>
            /// Noop for data IO pipeline compatibility.
            /// </summary>
            /// <param name="dat"></param>
            /// <returns>Always null.</returns>
            public byte[] GetData(byte[] dat) => null;

            /// <summary>
            /// Noop for data IO pipeline compatibility.
            /// </summary>
            /// <param name="dat"></param>
            /// <returns>Always null.</returns>
            public byte[] PutData(byte[] dat) => null;
        }
    }
}
