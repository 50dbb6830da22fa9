using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;


namespace AlgoObsariaS32K1
{
    /// <summary>
    /// This class extends class MemoryRegion and implements the validation interface
    /// </summary>
    public class AlgoS32K1EeeProm : MemoryRegionV4, IRegionValidation
    {
        /// <summary>
        /// Region for the emulated EEPROM, with one slice per sector, served by the write, read and
        /// verify operations added in the constructor.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Constructor
        /// <summary>
        /// Adds the program, read and verify operations for the emulated EEPROM
        /// </summary>
        /// <param name="name"></param>
        /// <param name="memDescriptor"></param>
        /// <param name="minSubRangeSize"></param>
        /// <param name="regionFeature"></param>
        /// <param name="api"></param>
        /// <param name="parameters"></param>
        /// <param name="s32KData"></param>
        public AlgoS32K1EeeProm(string name,
                                                MemoryDescriptor memDescriptor,
                                                long minSubRangeSize,
                                                IDictionary<string, string> regionFeature,
                                                IAlgoFpgaApi api,
                                                S32K1Params parameters,
                                                AlgoS32K1Data s32KData) :
                                                 base(name, memDescriptor.Size / memDescriptor.SectorSize, memDescriptor.SectorSize, 0, 0xFF, minSubRangeSize, false,
                                                     memDescriptor.BaseAddress, regionFeature)
        {
            // The region gets Size / SectorSize slices, so a Size of 0x1000 with 0x400-byte
            // sectors gives 4. The write and read operations build their own AlgoS32K1Commands,
            // while verify drives the SWD design object directly.
            Operations.Add(new AlgoS32K1WriteEmulatedEeprom(api, parameters, s32KData, memDescriptor));
            Operations.Add(new AlgoS32K1ReadEmulatedEeprom(api, parameters, s32KData, memDescriptor));
            Operations.Add(new AlgoS32K1VerifyEmulatedEeprom(api, parameters, s32KData, memDescriptor));
        }
        #endregion

        #region Interface IRegionValidation
        /// <summary>
        /// This method is used to validate when opeening the configuration file during a run.
        /// </summary>
        public bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Always reports valid; nothing is checked.
            return true;
        }

        /// <summary>
        /// Used for custom test
        /// </summary>
        public bool Test(ref Collection<DriverValidationError> errors)
        {
            throw new System.NotImplementedException();
        }
        #endregion

        /// <summary>
        /// Class to implement consumer interface
        /// </summary>
        /// 
        [Serializable]
        public class AlgoS32K1WriteEmulatedEeprom : IConsumeDataV3
        {
            /// <summary>
            /// Writes slices to emulated EEPROM. Every step returns quietly when EeePartitionSize
            /// is 0, so nothing is written and no error is raised.
            /// </summary>
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private bool _enabled = true;
            private AlgoS32K1Data _s32KData;
            private readonly string _regionName;
            private IAlgoFpgaApi _fpgaApi;
            private S32K1Params _params;
            private readonly AlgoS32K1Commands _s32KCommands;
            private MemoryDescriptor _memDescriptor;

            /// <summary>
            /// Indicates or specifies if the operation is enabled for processing.
            /// </summary>
            public bool Enabled { get { return _enabled; } set { _enabled = value; } }

            /// <summary>
            /// Indicates if the operation is optional to the arrangement.
            /// </summary>
            public bool Optional { get { return true; } }

            /// <summary>
            /// Gets the name of the operation.
            /// </summary>
            public string Name { get { return "Program"; } }

            /// <summary>
            /// Indicates if the operation modifies the device on which it operates (programming operations such as write and boot operations that program NVM).
            /// A true value alerts the debugger to save context to a checkpoint context file.
            /// </summary>
            public bool ModifiesDevice { get { return true; } }

            /// <summary>
            /// Gets a value indicating whether a serial operation can run in parallel with other operations in an arrangement.
            /// </summary>
            public bool RunSerial { get { return false; } }

            /// <summary>
            /// Gets or sets the size of the slice in bytes. One sector of the memory
            /// </summary>
            public long SliceSize { get; set; }

            /// <summary>
            /// Constructor
            /// </summary>
            /// 
            public AlgoS32K1WriteEmulatedEeprom(IAlgoFpgaApi api, S32K1Params parameters,
                                AlgoS32K1Data s32KData,
                                MemoryDescriptor memDescriptor)
            {
                _params = parameters;
                _fpgaApi = api;
                _s32KData = s32KData;
                _memDescriptor = memDescriptor;
                _s32KCommands = new AlgoS32K1Commands(api, parameters);
                // One sector per slice, matching the slice size the region was built with.
                SliceSize = _memDescriptor.SectorSize;
            }

            /// <summary>
            /// The Begin method writes the slice to the device
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                if (_s32KData.EeePartitionSize == 0)
                {
                    return;
                }

                var count = (uint)slice.Length;

                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  BeginWrite: NumberOfSlices=0x{slice.NumberOfSlices:X} Length=0x{slice.Length:X}, SliceOffset=0x{slice.SliceOffset:X}");
                // Slice offset times slice size gives a region-relative start, so slice 3 of
                // 0x400-byte slices starts at 0xC00. The long result is cast to uint for
                // WriteBlock.
                var startAddress = slice.SliceOffset * SliceSize;
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  BeginWrite: startAddress=0x{startAddress:X}, endAddress=0x{startAddress + count - 1:X8}");

                // WriteBlock picks its path from _memDescriptor.NvmType and throws on the first
                // failing word or packet.
                _s32KCommands.WriteBlock(
                    _memDescriptor,
                    (uint)startAddress,
                    count,
                    slice.Data);
            }
            /// <summary>
            /// The End method is used to perform any cleanup of the operation 
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
                if (_s32KData.EeePartitionSize == 0)
                {
                    return;
                }
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  EndWrite: NumberOfSlices=0x{slice.NumberOfSlices:X} Length=0x{slice.Length:X}, SliceOffset=0x{slice.SliceOffset:X}");

            }
            /// <summary>
            /// BeginRange defines the actions that needs to be done when the Range is started
            /// </summary>
            /// <param name="region"></param>
            /// <param name="startSliceIndex"></param>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                if (_s32KData.EeePartitionSize == 0)
                {
                    return;
                }
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  * SWD Write * - BeginRange {region.Name}, SliceIndex=0x{startSliceIndex:X}, SliceSize=0x{region.SliceSizeBytes:X}, ProgMinsize=0x{region.SubRangeMinSize:X}");
                // SetFlexRam is issued only while EeeReady is false, and a true result means
                // failure. Afterwards the flex memory info is read again into _s32KData.
                if (!_s32KData.EeeReady)
                {
                    var resp = _params.AlgoSwdDesignS32K1.SWD_ExecuteFlashCommand((byte)FlashCommand.SetFlexRam, 0, 0, 0);
                    if (resp)
                    {
                        throw new ViperException(ErrorCodes.ExceptionDB, $"DUT {_params.DutId} Operation <SetFlexRam> failed.");
                    }
                    S32K1Helper.GetFlexMemoryInfo(_params, _s32KData);
                }
            }

            /// <summary>
            /// EndRange defines the actions that needs to be done when the Range is finished
            /// </summary>
            /// <param name="rangeCrcs"></param>
            public void EndRange(int[] rangeCrcs)
            {
                if (_s32KData.EeePartitionSize == 0)
                {
                    return;
                }
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  ****   SWD Write **** - EndRange ");
            }

            /// <summary >
            /// EndRange defines the actions that needs to be done when the Range is finished
            /// </summary >
            public void EndRange()
            {
                throw new System.NotImplementedException();
            }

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

        } //end of class AlgoS32K1WriteEmulatedEeprom

        /// <summary>
        /// Class to implement Read/Verify interface
        /// </summary>
        /// 
        [Serializable]
        public class AlgoS32K1VerifyEmulatedEeprom : IConsumeDataV3
        {
            /// <summary>
            /// Compares slices with device memory over the SWD access port. BeginRange must run
            /// first to set _startOffset and turn on CSW auto-increment; EndRange turns it off
            /// again.
            /// </summary>
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private bool _enabled = true;
            private IAlgoFpgaApi _fpgaApi;
            private S32K1Params _params;
            private AlgoS32K1Data _s32KData;
            private uint _startOffset;
            private MemoryDescriptor _memDescriptor;

            /// <summary>
            /// Indicates or specifies if the operation is enabled for processing.
            /// </summary>
            public bool Enabled { get { return _enabled; } set { _enabled = value; } }

            /// <summary>
            /// Indicates if the operation is optional to the arrangement.
            /// </summary>
            public bool Optional { get { return true; } }

            /// <summary>
            /// Gets the name of the operation.
            /// </summary>
            public string Name { get { return "Verify"; } }

            /// <summary>
            /// Indicates if the operation modifies the device on which it operates (programming operations such as write and boot operations that program NVM).
            /// A true value alerts the debugger to save context to a checkpoint context file.
            /// </summary>
            public bool ModifiesDevice { get { return false; } }

            /// <summary>
            /// Gets a value indicating whether a serial operation can run in parallel with other operations in an arrangement.
            /// </summary>
            public bool RunSerial { get { return false; } }

            /// <summary>
            /// One sector per slice, although the verify offset in BeginRange comes from
            /// region.SliceSizeBytes.
            /// </summary>
            public long SliceSize { get; set; }

            /// <summary>
            /// Constructor
            /// </summary>
            /// 
            public AlgoS32K1VerifyEmulatedEeprom(IAlgoFpgaApi api, S32K1Params parameters, AlgoS32K1Data s32KData, MemoryDescriptor memDescriptor)
            {
                _params = parameters;
                _fpgaApi = api;
                _s32KData = s32KData;
                _memDescriptor = memDescriptor;
                SliceSize = _memDescriptor.SectorSize;
            }
            /// <summary>
            /// The Begin method is used to initialize the operation
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                if (_s32KData.EeePartitionSize == 0)
                {
                    return;
                }

                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  ****   SWD Verify **** - Verify @ 0x{_startOffset:X} ");
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  ****   SWD Verify **** - Length:0x{slice.Length:X}, NumOfSlice:0x{slice.NumberOfSlices:X}, SliceOffset:0x{slice.SliceOffset:X} ");

                // Starts from the range offset computed in BeginRange.
                var verifyAddress = _startOffset;
                var dataLen = (uint)slice.Length;
                var rx = 0u;
                Logger.Info($"   DUT { _params.DutId}  ****   SWD Verify **** - Start address: 0x{verifyAddress:X8} - EndAddress 0x{verifyAddress + dataLen - 1:X8} ");
                var windowSize = SwdRegisterBits.SWD_AP_INC_WINDOW;
                // Same window scheme as ReadBlock: at each window boundary TAR is rewritten and
                // one DRW read is discarded, and windowSize shrinks for the tail. With a window of
                // 0x400, 0x900 bytes go as 0x400, 0x400, 0x100.
                for (var ingestedBytes = 0u; ingestedBytes < dataLen; ingestedBytes += windowSize)
                {
                    if (ingestedBytes == 0 || ingestedBytes % SwdRegisterBits.SWD_AP_INC_WINDOW == 0)//if we go above the autoincrement window, set the target address again.
                    {
                        _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, verifyAddress + ingestedBytes);
                        _params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_AP_DRW_RD, ref rx);
                    }
                    if (ingestedBytes + SwdRegisterBits.SWD_AP_INC_WINDOW > dataLen)
                    {
                        windowSize = dataLen - ingestedBytes;
                    }
                    if (ingestedBytes % SwdRegisterBits.SWD_AP_INC_WINDOW != 0)
                    {
                        windowSize = SwdRegisterBits.SWD_AP_INC_WINDOW - (ingestedBytes % SwdRegisterBits.SWD_AP_INC_WINDOW);
                    }
                    // A failed response throws with the text the SWD layer returned.
                    MbApiResponse resp = _params.AlgoSwdDesignS32K1.SWD_VerifyBlock(SwdCommand.SWD_AP_DRW_RD, slice.Data, ingestedBytes, windowSize);
                    if (resp.Fail)
                    {
                        throw new ViperException(ErrorCodes.ExceptionDB, $"DUT {_params.DutId} {resp.ResponseString}");
                    }
                }
            }
            /// <summary>
            /// The End method is used to perform any cleanup of the operation 
            /// </summary>
            /// 
            public void EndWrite(IMultiSlice slice)
            {
            }

            /// <summary>
            /// BeginRange defines the actions that needs to be done when the Range is started
            /// </summary>
            /// <param name="region"></param>
            /// <param name="startSliceIndex">first slice index of the range in the device's memory map, as the writer takes it</param>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // Unlike the writer, a zero-size partition throws here, so a verify never passes
                // by doing nothing.
                if (_s32KData.EeePartitionSize == 0)
                {
                    throw new ViperException(ErrorCodes.ExceptionDB, $"DUT {_params.DutId}: The current size of the emulated EEPROM partition is 0, reading is not possible.");
                }
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  ****   SWD Verify **** - BeginRange ");
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  BeginRange {region.Name}, SliceIndex=0x{startSliceIndex:X}, SliceSize=0x{region.SliceSizeBytes:X}, ProgMinsize=0x{region.SubRangeMinSize:X}");
                // The product is taken in long before the cast, so startSliceIndex 2 with
                // 0x400-byte slices gives 0x800.
                _startOffset = (uint)(startSliceIndex * (long)region.SliceSizeBytes);

                if (!_s32KData.EeeReady)
                {
                    var resp = _params.AlgoSwdDesignS32K1.SWD_ExecuteFlashCommand((byte)FlashCommand.SetFlexRam, 0, 0, 0);
                    if (resp)
                    {
                        throw new ViperException(ErrorCodes.ExceptionDB, $"DUT {_params.DutId} Operation <SetFlexRam> failed.");
                    }
                    S32K1Helper.GetFlexMemoryInfo(_params, _s32KData);
                }
                // Auto-increment stays on for the whole range because BeginWrite's burst compares
                // rely on it.
                _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
            }
            /// <summary>
            /// EndRange defines the actions that needs to be done when the Range is finished
            /// </summary>
            /// 
            public void EndRange(int[] rangeCrcs)
            {
                if (_s32KData.EeePartitionSize == 0)
                {
                    return;
                }
                    S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  ****   SWD Verify **** - EndRange ");
                    // Restores CSW without auto-increment, ending what BeginRange set up.
                    _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
            }

            /// <summary >
            /// EndRange defines the actions that needs to be done when the Range is finished
            /// </summary >
            public void EndRange()
            {
                throw new System.NotImplementedException();
            }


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

            public byte[] GetData(byte[] dat)
            {
                return null;
            }

            public byte[] PutData(byte[] dat)
            {
                return null;
            }
        } //end of class AlgoS32K1VerifyEmulatedEeprom

        /// <summary>
        /// Class to implement producer interface
        /// </summary>
        /// 
        [Serializable]
        public class AlgoS32K1ReadEmulatedEeprom : IProduceDataV3
        {
            /// <summary>
            /// Reads slices from emulated EEPROM at the region's MemoryMapOffset plus the range
            /// offset. BeginRange must run before Read, since Read uses the region it stores.
            /// </summary>
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private bool _enabled = true;
            private IAlgoFpgaApi _fpgaApi;
            private S32K1Params _params;
            private AlgoS32K1Data _s32KData;
            private readonly AlgoS32K1Commands _s32KCommands;
            private IMemoryRegion _currentRegion;
            private uint _startOffset;

            /// <summary>
            /// Indicates or specifies if the operation is enabled for processing.
            /// </summary>
            public bool Enabled { get { return _enabled; } set { _enabled = value; } }

            /// <summary>
            /// Indicates if the operation is optional to the arrangement.
            /// </summary>
            public bool Optional { get { return true; } }

            /// <summary>
            /// Gets the name of the operation.
            /// </summary>
            public string Name { get { return "Read"; } }

            /// <summary>
            /// Indicates if the operation modifies the device on which it operates (programming operations such as write and boot operations that program NVM).
            /// A true value alerts the debugger to save context to a checkpoint context file.
            /// </summary>
            public bool ModifiesDevice { get { return false; } }

            public long SliceSize { get; set; }

            /// <summary>
            /// Constructor
            /// </summary>
            /// 
            public AlgoS32K1ReadEmulatedEeprom(IAlgoFpgaApi api, S32K1Params parameters, AlgoS32K1Data s32KData, MemoryDescriptor memDescriptor)
            {
                _fpgaApi = api;
                _params = parameters;
                _s32KData = s32KData;
                _s32KCommands = new AlgoS32K1Commands(api, parameters);
                SliceSize = memDescriptor.SectorSize;
            }

            /// <summary>
            /// This method reads data from the device.
            /// </summary>
            /// <param name="dataSlice"></param> The producer loads the DataSlice with the data read from the device.
            public void Read(IMultiSlice dataSlice)
            {
                // Unreachable through BeginRange with a zero-size partition, because BeginRange
                // throws first.
                if (_s32KData.EeePartitionSize == 0)
                {
                    return;
                }
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  ****   SWD Read **** - Read @ 0x{_startOffset:X} ");
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  ****   SWD Read **** - Length:0x{dataSlice.Length:X}, NumOfSlice:0x{dataSlice.NumberOfSlices:X}, SliceOffset:{dataSlice.SliceOffset:X} ");

                // Unlike the writer and verifier, this adds MemoryMapOffset to the range offset
                // computed in BeginRange.
                var readAddress = (uint)(_currentRegion.MemoryMapOffset) + _startOffset;
                uint dataLen = (uint)dataSlice.Length;
                // A zero-length slice skips all SWD traffic, including the CSW setup inside
                // ReadBlock.
                if (dataLen > 0)
                {
                    _s32KCommands.ReadBlock(readAddress, dataLen, dataSlice.Data);
                }
            }

            /// <summary>
            /// The Begin method initializes the operation and performs any device specific setup.
            /// </summary>
            /// <param name="region"></param>
            /// <param name="startSliceIndex"></param> is the first slice index for this data range
            /// <exception cref="Exception"></exception>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // A zero-size partition stops the read before any device access.
                if (_s32KData.EeePartitionSize == 0)
                {
                    throw new ViperException(ErrorCodes.UnsupportedMemoryOperation, $"DUT {_params.DutId}: The current size of the emulated EEPROM partition is 0, reading is not possible.");
                }
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  ****   SWD Read **** - BeginRange ");
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  BeginRange {region.Name}, SliceIndex=0x{startSliceIndex:X}, SliceSize=0x{region.SliceSizeBytes:X}, ProgMinsize=0x{region.SubRangeMinSize:X}");
                _currentRegion = region;
                _startOffset = (uint)(startSliceIndex * (long)region.SliceSizeBytes);
                // Same SetFlexRam step as the writer, run only while EeeReady is false.
                if (!_s32KData.EeeReady)
                {
                    var resp = _params.AlgoSwdDesignS32K1.SWD_ExecuteFlashCommand((byte)FlashCommand.SetFlexRam, 0, 0, 0);
                    if (resp)
                    {
                        throw new ViperException(ErrorCodes.ExceptionDB, $"DUT {_params.DutId} Operation <SetFlexRam> failed.");
                    }
                    S32K1Helper.GetFlexMemoryInfo(_params, _s32KData);
                }
            }

            /// <summary>
            /// EndRange cleans data and events after read memory opearation finishes
            /// </summary>
            /// <param name="rangeCrcs"></param>
            /// 
            public void EndRange(int[] rangeCrcs)
            {
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  ****   SWD Read **** - EndRange ");
                throw new System.NotImplementedException();
            }

            /// <summary >
            /// EndRange cleans data and events after read memory opearation finishes
            /// </summary >
            public void EndRange()
            {
                if (_s32KData.EeePartitionSize == 0)
                {
                    return;
                }
                S32K1Helper.WriteDebugLine($"   DUT { _params.DutId}  ****   SWD Read **** - EndRange ");
            }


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

            public byte[] GetData(byte[] dat)
            {
                return null;
            }

            public byte[] PutData(byte[] dat)
            {
                return null;
            }
        } //end of class AlgoS32K1ReadEmulatedEeprom

    } //end of class AlgoS32K1EeeProm

} //end of namespace AlgoObsariaS32K1
