/*
 * Describes one S32K1 device for a programming driver and turns the chosen job into an ordered
 * queue of device steps. MemoryDescriptor records where one nonvolatile area lies and how it is
 * written. The constructor sets catalog data and default settings. Init builds the shared
 * S32K1Params and AlgoS32K1Data, four memory regions and position-indexed operation lists, which
 * ConstructOperationQueue then picks from. Init must run first, because the later methods index
 * those lists and read the objects it creates. Every region and operation gets the same
 * S32K1Params and AlgoS32K1Data instances, so values written in one place, such as Validate's
 * highest data-file addresses, are seen by all of them.
 */
#region namespaces

using System.Collections.Generic;

using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

using AlgoPhy;
using AlgoFoundation;
using AlgoBase;
using System;
using System.Collections.ObjectModel;

using Newtonsoft.Json;
#endregion namespaces

namespace AlgoObsariaS32K1
{
#region publicClasses

    /// <summary>
    /// Immutable geometry of one memory area, built in Init. The flash regions get SectorSize as
    /// their third constructor argument, while the EEPROM and IFR regions get MinWriteUnit there
    /// instead.
    /// </summary>
    public readonly struct MemoryDescriptor
    {
        public S32K1NvmTypes NvmType { get; }

        public uint BaseAddress { get; }

        public uint Size { get; }

        public uint SectorSize { get; }
        /// <summary>
        /// Init sets this to the phrase-size constant for both flash areas, and to the longword
        /// constant for the emulated EEPROM, whose SectorSize gets the same constant.
        /// </summary>
        public uint MinWriteUnit { get; }
        public bool Interleaved { get; }

        public MemoryDescriptor(S32K1NvmTypes nvmTypes, uint baseAddress, uint size, uint sectorSize, uint minWriteUnit, bool interleaved)
        {
            NvmType = nvmTypes;
            BaseAddress = baseAddress;
            Size = size;
            SectorSize = sectorSize;
            MinWriteUnit = minWriteUnit;
            Interleaved = interleaved;
        }
    }

    [Serializable]
    public class AlgoS32K1 : BaseAlgo, IDriverOperationQueue
    {
        #region autoPropertyWindowsIds

        /// <summary>
        /// ConstructOperationQueue adds the whole-device erase step only when this converts to 1,
        /// and only in the program-and-verify flow. The constructor sets it to Disable.
        /// </summary>
        [ProcessAttributes("Erase Selection:", "It will enable or disable the Erase All Blocks operation",
            typeof(JobBceProcess))]
        public System.Enum JobBceProcessEnum { get; set; }

        #endregion

        /// <summary>
        /// Passed only to the EnterDebugMode instance at PreRegionOperations index 1, which only
        /// the program-and-verify flow uses. The other flows use the instance at index 2, built
        /// with a fixed Disable.
        /// </summary>
        [ConfigurableAttribute("Mass Erase", ConfigurationAccess.ReadOnly,
            "If enabled and not restricted by device configuration, all flash content and configuration will be erased regardless of the protection settings.\nIt will leave the security byte in unsecure state. ")]
        public S32KAlgoFeatureSelection MassEraseSelection { get; set; }

        /// <summary>
        /// Not read anywhere else in this class; Init copies it into S32K1Params, where the
        /// operations pick it up.
        /// </summary>
        [ConfigurableAttribute("Margin Verify", ConfigurationAccess.ReadOnly,
            "If enabled, verifies the flash content at factory margin level.")]
        public S32KAlgoFeatureSelection MarginVerifySelection { get; set; }

        [ConfigurableAttribute("MCU F_SCK", ConfigurationAccess.Hidden,
            "max. SWD Clock frequency in MHz", presentationDataType: ConfigurationPresentation.IntegerTextField)]
        public uint McuSckFrequencyInMhz { get; set; }

        /// <summary>
        /// Init passes this to S32K1Helper.GetS32K1Subseries to choose per-subseries settings. A
        /// value that maps to neither handled subseries makes Init throw.
        /// </summary>
        [ConfigurableAttribute("MCU ID", ConfigurationAccess.Hidden,
            "SIM_SDID_ADDR Register 0x40048024 - Mask: 0xFFF00F80", presentationDataType: ConfigurationPresentation
                .HexTextField)]
        public uint SdId { get; set; }

        [ConfigurableAttribute("Code Flash area size", ConfigurationAccess.Hidden,
            "Program flash size in bytes, without shared FlexNVM", presentationDataType: ConfigurationPresentation
                .HexTextField)]
        public uint CodeFlashAreaSize { get; set; }

        [ConfigurableAttribute("Code Flash area sector size", ConfigurationAccess.Hidden,
            "Program flash sector size in bytes", presentationDataType: ConfigurationPresentation.HexTextField)]
        public uint CodeFlashAreaSectorSize { get; set; }

        [ConfigurableAttribute("Code Flash area interleaved ?", ConfigurationAccess.Hidden,
            "Program flash interleaved ?", presentationDataType: ConfigurationPresentation.CheckBox)]
        public bool CodeFlashAreaInterLeaved { get; set; }

        /// <summary>
        /// For the S32K14x subseries, Init accepts only 0x00010000 and 0x00080000 here and throws
        /// on any other size. The value also chooses the partition table and whether FlexNVM
        /// partitioning is required.
        /// </summary>
        [ConfigurableAttribute("Data Flash area size", ConfigurationAccess.Hidden, "FlexNVM max size in bytes",
            presentationDataType: ConfigurationPresentation.HexTextField)]
        public uint DataFlashAreaSize { get; set; }

        [ConfigurableAttribute("Data Flash area sector size", ConfigurationAccess.Hidden, "FlexNVM sector size in bytes",
            presentationDataType: ConfigurationPresentation.HexTextField)]
        public uint DataFlashAreaSectorSize { get; set; }

        [ConfigurableAttribute("Data Flash area interleaved ?", ConfigurationAccess.Hidden, "Data flash interleaved ?",
            presentationDataType: ConfigurationPresentation.CheckBox)]
        public bool DataFlashAreaInterLeaved { get; set; }

        /// <summary>
        /// Null until Init runs. After that, the one instance is shared by all regions and
        /// operations, so a change made through any of them is seen by the rest.
        /// </summary>
        public S32K1Params S32K1Params { get; set; }
        public AlgoS32K1Data AlgoS32K1Data { get; set; }

        /// <summary>
        /// Defaults describe one part, and the hidden configurable properties can override the
        /// memory sizes before Init. DriverId is computed once from DeviceId, Version,
        /// AlgoTypeVersion and AlgoFlavor, so those four must be set above it, and changing them
        /// later leaves DriverId stale.
        /// </summary>
        public AlgoS32K1()
        {
            FamilyFlag = DriverFamilyFlag.Dcf;
            ReleaseStatus = DriverReleaseStatus.Released;
            Manufacturer = ManufacturerList.Obsaria;
            Name = "S32K1 support";
            DriverFeature = "Program flash,FlexNVM,ProgramOnce";
            Keywords = "S32K1 NVM algorithm";
            DeviceId = 33887;
            MemorySize = "256kByte";
            DevicePackage = "LQFP100";
            AdapterListString = "240135,340135";
            
            // additional configurable properties
            SdId = 0x142F04E0; // SIM_SDID_ADDR Register 0x40048024 - Mask: 0xFFF00F80
            CodeFlashAreaSize = 0x00040000;
            CodeFlashAreaSectorSize = 2048;
            CodeFlashAreaInterLeaved = false;
            DataFlashAreaSize = 0x00010000;
            DataFlashAreaSectorSize = 2048;
            DataFlashAreaInterLeaved = false;
            
            DeviceMenuName = "FS32K142HAT0MLL";
            PartNamesString = "FS32K142HAT0MLL,FS32K142HAT0VLL,FS32K142UAT0VLL";
            AlgoTypeVersion = 1;
            Version = 2;
            AlgoFlavor = 0;
            McuSckFrequencyInMhz = 12;

            ChipId = new byte[1];
            IoVoltageLevels = VoltageLevels.PowerMeasurementDisabled;
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            InitTimeoutMs = 100L;
            BusyTimeoutMs = 100;
            IoVoltageLevels = VoltageLevels.PowerMeasurementDisabled;

            PinResourceFilter = new[] {"EX1&SKIP", "EX5", "EX6", "EX9", "EX7&SKIP", "EX8&SKIP", "EX10", "EX11&SKIP", "EX17", "EX18"};

            JobProcessEnum = JobProgVerifyProcess.ProgramAndVerify;
            JobBceProcessEnum = S32KAlgoFeatureSelection.Disable;
            MassEraseSelection = S32KAlgoFeatureSelection.Enable;
            MarginVerifySelection = S32KAlgoFeatureSelection.Disable;
            AlgoVersioning = new AlgoVersioning("MB_3_V03");
            AlgoPerformance = new AlgoPerformance();

            FootNotes =
                "Support for OBSARIA S32K1 series microcontrollers.\r\n\r\nThe program flash memory contains a 16-byte flash configuration field in the range 0x400 - 0x40F:\r\n0x400 - 0x407: Backdoor Comparison key.\r\n0x408 - 0x40B: Program flash protection bytes.\r\n0x40C: Flash security byte. CAUTION: certain bit combination disables the device access completely!\r\n       Bit#7-6: Backdoor Key Security Enable. \r\n                00b - Backdoor key access disabled\r\n                01b - Backdoor key access disabled (preferred to disable backdoor key access)\r\n                10b - Backdoor key access enabled\r\n                11b - Backdoor key access disabled (default)\r\n       Bit#5-4: Mass Erase Enable Bits\r\n                00b - Mass erase is enabled\r\n                01b - Mass erase is enabled\r\n                10b - Mass erase is disabled\r\n                11b - Mass erase is enabled (default)\r\n       Bit#3-2: Factory Failure Analysis Access Code\r\n                00b - Factory access granted\r\n                01b - Factory access denied\r\n                10b - Factory access denied\r\n                11b - Factory access granted (default)\r\n       Bit#1-0: Flash Security\r\n                00b - MCU security status is secure\r\n                01b - MCU security status is secure\r\n                10b - MCU security status is unsecure (default factory state)\r\n                11b - MCU security status is secure\r\n0x40D: Flash nonvolatile option byte.\r\n0x40E: EEPROM protection byte.\r\n0x40F: Data flash protection byte.\r\n\r\nThe corresponding settings should be included in the data file.\r\n\r\nIn order to use the Data Flash and Emulated EEPROM, the FlexNVM memory must first be partitioned. \r\nPlease make the appropriate settings in the menu below.\r\nThe displayed size of the Data Flash and Emulated EEPROM memory is always the maximum size, regardless of the actual partitioning.\r\nLoad data files that fit into the current FlexMemory partitions.\r\nDuring the read operation, only the valid areas are read, the rest is filled with zeros.\r\n\r\nThe Program Once field in the program flash IFR area can be programmed only if it is blank.\r\n\r\nNote:\r\nFor CSEc enabled parts, once Flash Keys are allocated (regardless of being initialized or not),\r\nErase All commands, including Mass Erase will not work.\r\nAuthentication (DBG_CHAL & DBG_AUTH) commands must be run and pass, however, this sequence is not yet supported.\r\n\r\n                         ";
        }


        #region autoPropMemRegion

        /// <summary>
        /// Validate treats region index 1 as data flash and index 2 as EEPROM. Those numbers match
        /// the order of the MemoryRegions.Add calls in Init, not the order of these properties.
        /// </summary>
        [MemoryRegion("S32K1")]
        public AlgoS32K1Nvm CodeFlash { get; set; }

        [MemoryRegion("S32K1")]
        public AlgoS32K1Nvm DataFlash { get; set; }

        [MemoryRegion("S32K1")]
        public AlgoS32K1EeeProm EeeProm { get; set; }

        [MemoryRegion("S32K1")]
        public AlgoS32K1PgmIfr PgmIfr { get; set; }
        #endregion

        /// <summary>
        /// Order matters throughout: FlexRamSize must be set by the subseries switch before the SWD
        /// design and EEPROM descriptor use it, and AlgoS32K1Data must be initialized before the
        /// regions receive it. An unsupported SdId or data flash size throws before any region or
        /// operation is created.
        /// </summary>
        public override void Init()
        {
            // create AdapterIds
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);


            // AlgoRef lets the shared parameter object reach back to this driver. JobProcess is
            // stored as the integer form of the job enum.
            S32K1Params = new S32K1Params
            {
                DutId = DutId,
                JobProcess = Convert.ToInt32(JobProcessEnum),
                SdId = SdId,
                NvicBaseAddress = 0xE000E000,
                McuSckFrequencyInMhz = McuSckFrequencyInMhz,
                MarginVerifySelection = MarginVerifySelection,
                AlgoRef = this
            };
            // DePartSettings and EeeSizeSettings are tables from a code byte to a byte count, for
            // example 0x00008000 = 32768 bytes. The S32K11x tables differ from the S32K14x ones,
            // so the subseries must be settled before any region uses them.
            switch (S32K1Helper.GetS32K1Subseries(SdId))
            {
                case S32K1Subseries.S32K11x:
                    S32K1Params.ApCswInitValue = S32K1Const.APCSW_INIT_S32K11X;
                    // 0x800 = 2048 bytes of FlexRAM. This branch never sets
                    // FlexNvmPartitioningRequired, so the value S32K1Params already holds is kept.
                    S32K1Params.FlexRamSize = 0x00000800;
                    S32K1Params.DePartSettings = new Dictionary<byte, uint>()
                    {
                        {0x0, 0x00008000},
                        {0x3, 0x00000000},
                        {0x8, 0x00000000},
                        {0x9, 0x00002000},
                        {0xb, 0x00008000},
                    };
                    S32K1Params.EeeSizeSettings = new Dictionary<byte, uint>()
                    {
                        {0x3, 0x00000800},
                        {0xf, 0x00000000},
                    };
                    break;
                case S32K1Subseries.S32K14x:
                    S32K1Params.ApCswInitValue = S32K1Const.APCSW_INIT_S32K14X;
                    // 0x1000 = 4096 bytes, twice the S32K11x FlexRAM. This value also sizes the
                    // emulated EEPROM descriptor further down.
                    S32K1Params.FlexRamSize = 0x00001000;
                    S32K1Params.EeeSizeSettings = new Dictionary<byte, uint>()
                    {
                        {0x2, 0x00001000},
                        {0xf, 0x00000000},
                    };
                    // differentiate between the S32K14x devices
                    switch (DataFlashAreaSize)
                    {
                        // 0x00010000 = 65536 bytes. This variant gets the longer partition table
                        // and needs no FlexNVM partitioning.
                        case 0x00010000: // 64kB DataFlash
                            S32K1Params.DePartSettings = new Dictionary<byte, uint>()
                            {
                                {0x0, 0x00010000},
                                {0x3, 0x00008000},
                                {0x4, 0x00000000},
                                {0x8, 0x00000000},
                                {0xa, 0x00004000},
                                {0xb, 0x00008000},
                                {0xc, 0x00010000},
                            };
                            S32K1Params.FlexNvmPartitioningRequired = false;
                            break;

                        // 0x00080000 = 524288 bytes. This is the only case in Init that sets
                        // FlexNvmPartitioningRequired to true.
                        case 0x00080000: // 512kB DataFlash
                            S32K1Params.DePartSettings = new Dictionary<byte, uint>()
                            {
                                {0x0, 0x00080000},
                                {0x4, 0x00070000},
                                {0xf, 0x00080000},
                            };
                            S32K1Params.FlexNvmPartitioningRequired = true;
                            break;

                        default:
                            throw new ViperException(ErrorCodes.FlowIncorrectSequence,
                                $"SdId=0x{SdId:X} not yet supported!");
                    }
                    break;

                default:
                    throw new ViperException(ErrorCodes.FlowIncorrectSequence,
                        $"SdId=0x{SdId:X} not yet supported!");
            }
            // The second argument is the FlexRAM size in 4-byte units, for example 0x1000 / 4 =
            // 1024 on S32K14x or 0x800 / 4 = 512 on S32K11x.
            S32K1Params.AlgoSwdDesignS32K1 =
                new AlgoSwdDesignObsariaS32K1.AlgoSwdDesignS32K1(FpgaApi, S32K1Params.FlexRamSize / 4);
            
            // Code flash starts at address 0 and takes its size, sector size and interleave flag
            // from the configurable properties, so overrides made before Init take effect here.
            S32K1Params.CodeFlashArea = new MemoryDescriptor(S32K1NvmTypes.ProgramFlash, 0x00000000, CodeFlashAreaSize,
                CodeFlashAreaSectorSize, S32K1Const.FTFC_PHRASE_SIZE, CodeFlashAreaInterLeaved);
            S32K1Params.DataFlashArea = new MemoryDescriptor(S32K1NvmTypes.DataFlash, S32K1Const.FLEXNVM_START_ADDRESS, DataFlashAreaSize,
                DataFlashAreaSectorSize, S32K1Const.FTFC_PHRASE_SIZE, DataFlashAreaInterLeaved);
            // The emulated EEPROM area is sized by FlexRamSize, not by DataFlashAreaSize, and is
            // never interleaved.
            S32K1Params.EmulatedEEPromArea = new MemoryDescriptor(S32K1NvmTypes.EeeProm, S32K1Const.FLEXRAM_START_ADDRESS, S32K1Params.FlexRamSize,
                S32K1Const.FTFC_LONGWORD_SIZE, S32K1Const.FTFC_LONGWORD_SIZE,
                false);
            S32K1Params.ProgramIfr = new MemoryDescriptor(S32K1NvmTypes.ProgramIfr, S32K1Const.PF_IFR_START_ADDRESS, S32K1Const.PF_IFR_SIZE,
                S32K1Const.PF_IFR_RECORD_SIZE, S32K1Const.PF_IFR_RECORD_SIZE,
                false);
            // Created fresh on each Init and initialized with this driver before the regions and
            // operations get it, so they all share the one instance.
            AlgoS32K1Data = new AlgoS32K1Data();
            AlgoS32K1Data.Init(this);

            // 131072 bytes (128 KB) is passed to both flash regions. The EEPROM and IFR regions
            // get an IsDataAlgoBound entry instead.
            var maxRangeSizeForMemRegion =
                new Dictionary<string, string>() {{"MaxSubRangeSize", "131072"}};
            CodeFlash = new AlgoS32K1Nvm("Code Flash Memory", S32K1Params.CodeFlashArea,
                S32K1Params.CodeFlashArea.SectorSize, maxRangeSizeForMemRegion, FpgaApi, S32K1Params, AlgoS32K1Data);
            DataFlash = new AlgoS32K1Nvm("Data Flash Memory", S32K1Params.DataFlashArea,
                S32K1Params.DataFlashArea.SectorSize, maxRangeSizeForMemRegion, FpgaApi, S32K1Params, AlgoS32K1Data);
            EeeProm = new AlgoS32K1EeeProm("Emulated EEPROM", S32K1Params.EmulatedEEPromArea,
                S32K1Params.EmulatedEEPromArea.MinWriteUnit, new Dictionary<string, string>() {{"IsDataAlgoBound", "true"}}, FpgaApi, S32K1Params,
                AlgoS32K1Data);
            PgmIfr = new AlgoS32K1PgmIfr("Program Once field", S32K1Params.ProgramIfr,
                S32K1Params.ProgramIfr.MinWriteUnit, new Dictionary<string, string>() {{"IsDataAlgoBound", "true"}}, FpgaApi, S32K1Params,
                AlgoS32K1Data);

            // The order of these Add calls fixes the region indices 0 to 3 that Validate and the
            // enabledRegions arrays refer to.
            MemoryRegions.Add(CodeFlash);
            MemoryRegions.Add(DataFlash);
            MemoryRegions.Add(EeeProm);
            MemoryRegions.Add(PgmIfr);

            PowerUp = new AlgoS32K1PowerUp(FpgaApi);
            PowerDown = new AlgoS32K1PowerDown(FpgaApi);

            // Positions are fixed: 0 SetupMb, 1 EnterDebugMode with MassEraseSelection, 2 with
            // Disable, 3 with Enable, 4 IdCheck, 5 InitDevice. ConstructOperationQueue indexes by
            // these numbers, so inserting or reordering an entry changes which step runs.
            PreRegionOperations.Add(new AlgoS32K1SetupMb(FpgaApi, S32K1Params));
            PreRegionOperations.Add(new AlgoS32K1EnterDebugMode(FpgaApi, S32K1Params, AlgoS32K1Data, MassEraseSelection));
            PreRegionOperations.Add(new AlgoS32K1EnterDebugMode(FpgaApi, S32K1Params, AlgoS32K1Data, S32KAlgoFeatureSelection.Disable));
            PreRegionOperations.Add(new AlgoS32K1EnterDebugMode(FpgaApi, S32K1Params, AlgoS32K1Data, S32KAlgoFeatureSelection.Enable));
            PreRegionOperations.Add(new AlgoS32K1IdCheck(FpgaApi, S32K1Params, AlgoS32K1Data));
            PreRegionOperations.Add(new AlgoS32K1InitDevice(FpgaApi, S32K1Params));

            // PartitionFlexNvm is the only entry in PreRegionOperationsSet2, and
            // ConstructOperationQueue reads it as index 0.
            EraseOperation = new AlgoS32K1Erase(FpgaApi, S32K1Params, AlgoS32K1Data);
            PreRegionOperationsSet2.Add(new AlgoS32K1PartitionFlexNvm(FpgaApi, S32K1Params, AlgoS32K1Data));
        }

        #region interfaceImplementation
        /// <summary>
        /// Standard flow with ProgramAndVerify queues setup, debug entry index 1, ID check, device
        /// init, an optional erase, partitioning, then region erase and program. JustProgram uses
        /// debug entry index 2 and never erases. Verify-only queues the setup steps then a verify.
        /// Any other flow type or job value returns an empty queue.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {

            Queue<DriverOperation> queue = new Queue<DriverOperation>();
            int jobType = Convert.ToInt32(JobProcessEnum); // program-verify (0) or program (1)
            if (type is ExecutionFlowType.StandardFlow)
            {
                if (jobType == Convert.ToInt32(JobProgVerifyProcess.ProgramAndVerify)) // if process = Program AND VERIFY
                {
                    int eraseAllEnabled = Convert.ToInt32(JobBceProcessEnum);
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[0])); // SetupMB
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[1])); // EnterDebugMode(MassEraseSelection)
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[4])); // IdCheck
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[5])); // InitDevice

                    // Only the value 1 queues the erase. Any other value skips it and goes
                    // straight on to partitioning.
                    if (eraseAllEnabled == 1) // if Erase All checkbox is enabled
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation)); // PerformEraseOperation
                    }
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperationsSet2[0])); // PartitionFlexNvm
                    // A null or empty enabledRegions still queues all the device setup steps and
                    // only leaves out the region steps, whereas the verify-only flow throws in the
                    // same case.
                    if (enabledRegions is {Length: > 0})
                    {
                        // Region erase is queued before region program. The null operation
                        // together with the region index array marks these as region-wide steps.
                        queue.Enqueue(new DriverOperation(DriverOperationType.MemoryRegionErase, null, enabledRegions));
                        queue.Enqueue(new DriverOperation(DriverOperationType.MemoryRegionProgram, null, enabledRegions));
                    }
                }
                if (jobType == Convert.ToInt32(JobProgVerifyProcess.JustProgram)) // if process = JUST Program
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[0])); // SetupMb
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[2])); // EnterDebugMode(2)
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[4])); // IdCheck
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[5])); // InitDevice
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperationsSet2[0])); // PartitionFlexNvm

                    if (enabledRegions is {Length: > 0})
                        queue.Enqueue(new DriverOperation(DriverOperationType.MemoryRegionProgram, null, enabledRegions));
                }
            }
            // The same four setup steps as JustProgram, with no partitioning, so the device's
            // existing FlexNVM layout is used as it is.
            if (type is ExecutionFlowType.VerifyOnlyFlow) // if VERIFY ONLY run execution flow
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[0])); // SetupMB
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[2])); // EnterDebugMode(2)
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[4])); // IdCheck
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[5])); // InitDevice
                if (enabledRegions is {Length: > 0})
                    queue.Enqueue(new DriverOperation(DriverOperationType.MemoryRegionVerify, null, enabledRegions));
                else
                    throw new ViperException(ErrorCodes.FlowIncorrectSequence,
                        "ConstructOperationQueue has been called without a region enabled.");

            }

            return queue;

        }
        #endregion

        #region Methods:PublicOverride

        /// <summary>
        /// Resets both highest-address values to 0 on every call, so a region with no data ranges
        /// ends up with 0. Each range's last byte is start plus length minus 1, for example start
        /// 0x100 and length 0x200 give 0x2FF. When a region has several ranges, the value from the
        /// last range visited is kept.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            S32K1Params.HighestAddressInDataFileForDataFlashRegion = 0;
            S32K1Params.HighestAddressInDataFileForEeePromRegion = 0;

            foreach (var mRange in MemoryRanges)
            {
                if (mRange.MemoryRegionIndex == 1)
                {
                    S32K1Params.HighestAddressInDataFileForDataFlashRegion =
                        (mRange.StartByteOffset + mRange.ByteLength - 1);
                }
                if (mRange.MemoryRegionIndex == 2)
                {
                    S32K1Params.HighestAddressInDataFileForEeePromRegion =
                        (mRange.StartByteOffset + mRange.ByteLength - 1);
                }
            }

            // Checks all four operation lists, including the post-region ones, which Init leaves
            // untouched.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
                PostRegionOperations, PostRegionOperationsSet2);
            
        }

        /// <summary>
        /// Logs every call. Returns "ok" only for the two exact strings "algo_read" and "algo_lfm"
        /// and "unknown command" for anything else, with no other effect.
        /// </summary>
        public override string Put(string cmd)
        {
            FpgaDesign.Logger.Info("DUT {0}: AlgoS32K1 --> Put(string cmd) is called with: '{1}'", DutId, cmd);
            string msg = "unknown command";

            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                msg = "ok";
            }

            return msg;
        }

        #endregion Methods:PublicOverride

        #region Methods:PublicOverride
        /// <summary>
        /// Reads AlgoS32K1Data, so it needs Init to have run first. A null UniqueDeviceId is
        /// replaced by a one-byte array. Zero IDs are reported as "0" and others as upper-case hex
        /// with a 0x prefix, for example 26 becomes "0x1A".
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var deviceIdentity = new {
                mcuId = S32K1Helper.ConvertByteArrayToString(AlgoS32K1Data.UniqueDeviceId ?? new byte[1], "").Trim(),
                systemDeviceId = AlgoS32K1Data.SystemDeviceId != 0 ? "0x" + AlgoS32K1Data.SystemDeviceId.ToString("X") : "0",
                fcfg1Value = AlgoS32K1Data.Fcfg1Value != 0 ? "0x" + AlgoS32K1Data.Fcfg1Value.ToString("X") : "0"
            };

            // Always null here, so with Newtonsoft's default settings the JSON carries
            // "securityStatus": null next to version 1 and deviceIdentity.
            Dictionary<string, string> result = null;
            
            return JsonConvert.SerializeObject(new {
                version = 1,
                deviceIdentity,
                securityStatus = result
            });
        }
        #endregion Methods:PublicOverride
    }

    #endregion publicClasses
}
