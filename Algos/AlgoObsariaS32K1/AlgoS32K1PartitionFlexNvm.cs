/*
 * Programs the FlexNVM partition of an S32K1 device with a single flash command built from values
 * set in the user interface, and checks those values before the job runs. Validate works through
 * the DEPART and EEESIZE codes, their combination, the CSEc key size and whether the data file
 * fits the resulting partitions, stopping at the first problem. Run sends the ProgramPartition
 * command only for program-and-verify jobs and then reloads the flex memory info into the shared
 * AlgoS32K1Data that the memory operations read. For program-only jobs, Run instead checks that
 * the job's DEPART code matches the one held in that shared data.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

using AlgoBase;
using AlgoFoundation;
using AlgoPhy;


namespace AlgoObsariaS32K1
{
    /// <summary>
    /// The base class for the FlexNVM partitioning
    /// </summary>
    [Serializable]
    public class AlgoS32K1PartitionFlexNvm : IRun
    {
        private IAlgoFpgaApi _fpgaApi = null;
        private S32K1Params _params = null;
        /// <summary>
        /// This data object is shared with the NVM operations. Refreshing it after partitioning
        /// updates values such as the data flash partition size that they use.
        /// </summary>
        private AlgoS32K1Data _s32KData = null;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region IOperation Members

        private bool _enabled = true;
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public bool Optional { get { return true; } }
        public string Name { get { return "Partition FlexNVM"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        #endregion

        #region Local environment: Defining algorithm specific parameters in User Interface (UI)
        #region Parameters of 'PartitioningSettings' group

        /// <summary>
        /// Defaults to the parameter FlexNvmPartitioningRequired. When false, both Run and Validate
        /// do nothing.
        /// </summary>
        [Configurable("Do FlexNVM partitioning", ConfigurationAccess.WriteOnly, "If enabled, the settings below (DEPART, EEESIZE, etc.) are programmed.", ConfigurationPresentation.CheckBox)]
        public bool PartitioningSelect { get; set; }

        /// <summary>
        /// Only the low four bits are used, both in the command word and in validation; the default
        /// 0xFF gives code 0xF.
        /// </summary>
        [Configurable("DEPART", ConfigurationAccess.WriteOnly, "FlexNVM Partition Code", ConfigurationPresentation.Select)]
        [DependentConfigurable("Do FlexNVM partitioning", Condition.Isequal, true)]
        public byte DePartSetting { get; set; }

        [Configurable("EEESIZE", ConfigurationAccess.WriteOnly, "Emulated EEPROM Size", ConfigurationPresentation.Select)]
        [DependentConfigurable("Do FlexNVM partitioning", Condition.Isequal, true)]
        public byte EeeSizeSetting { get; set; }

        [Configurable("FlexRAM load during RESET", ConfigurationAccess.WriteOnly, "If enabled, FlexRAM is loaded with valid EEPROM data during reset sequence.", ConfigurationPresentation.CheckBox)]
        [DependentConfigurable("Do FlexNVM partitioning", Condition.Isequal, true)]
        public bool LoadFlexRam { get; set; }

        /// <summary>
        /// Validate allows at most 3 on parts with the security feature and requires 0 on parts
        /// without it.
        /// </summary>
        [Configurable("CSECc key size", ConfigurationAccess.WriteOnly, "Number of Flash Keys for CSEc enabled parts. (Change the setting only if you know what you're doing!)", ConfigurationPresentation.Select)]
        [DependentConfigurable("Do FlexNVM partitioning", Condition.Isequal, true)]
        public byte CsecKeySize { get; set; }

        [Configurable("SFE", ConfigurationAccess.WriteOnly, "If enabled, Flash Key 'Verify Only' attribute is enabled. (Change the setting only if you know what you're doing!)", ConfigurationPresentation.CheckBox)]
        [DependentConfigurable("Do FlexNVM partitioning", Condition.Isequal, true)]
        public bool Sfe { get; set; }

        #endregion // Descriptior of Parameters of "PartitioningSettings" group
        #endregion // locaL environment

        #region Constructors

        public AlgoS32K1PartitionFlexNvm(IAlgoFpgaApi fpgaApi, S32K1Params parameter, AlgoS32K1Data s32KData)
        {
            _fpgaApi = fpgaApi;
            _params = parameter;
            _s32KData = s32KData;
            PartitioningSelect = _params.FlexNvmPartitioningRequired;
            // These defaults apply until the UI sets other values.
            DePartSetting = 0xFF;
            EeeSizeSetting = 0xFF;
            LoadFlexRam = true;
            CsecKeySize = 0;
            Sfe = false;
        }

        #endregion // Constructors

        #region IRun Member

        /// <summary>
        /// Does nothing unless PartitioningSelect is set. A program-and-verify job writes the
        /// partition, and a program-only job compares DEPART with the device.
        /// </summary>
        public void Run()
        {
            if (PartitioningSelect)
            {
                if (_params.JobProcess == Convert.ToInt32(JobProgVerifyProcess.ProgramAndVerify))
                {
                    // Worked example for the first word: CsecKeySize 2, Sfe true and LoadFlexRam
                    // true give 0x020000 | 0x100 | 0 = 0x020100.
                    uint fccob1_3 = 0;
                    uint fccob4_5 = 0;

                    // DSIZE is used for the partitioning of the flash memory types
                    fccob1_3 |= (uint)(CsecKeySize << 16);                                          // FCCOB1
                    fccob1_3 |= (uint)((Sfe ? 1 : 0) << 8);                                         // FCCOB2
                    // The FlexRAM bit is inverted: it is 0 when loading at reset is enabled and 1
                    // when it is disabled.
                    fccob1_3 |= (uint)(LoadFlexRam ? 0 : 1);                                        // FCCOB3

                    // EEESIZE and DEPART are used for partitioning of spaces in FlexNVM
                    fccob4_5 |= (uint)(EeeSizeSetting & 0xF) << 24;                                 // FCCOB4
                    fccob4_5 |= (uint)(DePartSetting & 0xF) << 16;                                  // FCCOB5

                    S32K1Helper.WriteDebugLine($"   DUT {_params.DutId}  * FCCOB1_3 * =0x{fccob1_3:X6}, FCCOB4_5=0x{fccob4_5:X8}") ;
                    // A true return from the flash command means failure, so the job stops before
                    // the flex memory info is refreshed.
                    if (_params.AlgoSwdDesignS32K1.SWD_ExecuteFlashCommand((byte)FlashCommand.ProgramPartition, fccob1_3, fccob4_5, 0x00000000))
                    {
                        throw new ViperException(ErrorCodes.Failed, $"DUT {_params.DutId} Program Partition command failed. Make sure that Mass Erase is enabled and try again.");
                    }

                    // Evaluating whether partitioning of Dflash is successfull
                    S32K1Helper.GetFlexMemoryInfo(_params, _s32KData);
                }

                // Compares the job's low DEPART nibble with the DEPART value currently held in the
                // shared data and stops the job on a mismatch.
                if (_params.JobProcess == Convert.ToInt32(JobProgVerifyProcess.JustProgram) && ((DePartSetting & 0xF) != _s32KData.DePart))
                {
                    throw new ViperException(ErrorCodes.Failed, $"DUT {_params.DutId} The DEPART code of the job does not match partition code of the device: 0x{(DePartSetting & 0xF):X1} <-> 0x{_s32KData.DePart:X1} !");
                }
            }

            return;
        }

        #endregion // IRun Members

        #region IRunable Members

        /// <summary>
        /// Returns true when an error was added and false otherwise. Checks stop at the first
        /// error, so at most one error is added per call.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            if (PartitioningSelect)
            {
                byte depart = (byte)(DePartSetting & 0xF);

                // DEPART and EEESIZE codes are valid only if they are keys in the device parameter
                // tables. Those tables map each code to a size in bytes, which the later checks
                // compare.
                if (false == _params.DePartSettings.ContainsKey(depart))
                { // valid DEPART settings (0x0 - ... ) check
                    errors.Add(new DriverValidationError(500, "Invalid DEPART setting! For valid settings check the device reference manual."));
                    return true;
                }

                byte eeesize = (byte)(EeeSizeSetting & 0xF);
                if (false == _params.EeeSizeSettings.ContainsKey(eeesize))
                { // valid EEESIZE settings (0x0 - ... ) check
                    errors.Add(new DriverValidationError(501, "Invalid EEESIZE setting! For valid settings check the device reference manual."));
                    return true;
                }

                // A DEPART size equal to the whole data flash leaves no EEPROM backup, so a
                // nonzero EEESIZE is rejected. A smaller DEPART size reserves backup space, so
                // EEESIZE 0 is rejected.
                if ((_params.DePartSettings[depart] == _params.DataFlashArea.Size) && (_params.EeeSizeSettings[eeesize] > 0))
                { // parition: full DFlash
                    errors.Add(new DriverValidationError(502, "Invalid DEPART/EEESIZE combination (full data flash and emulated EEPROM not possible)! For valid settings check the device reference manual."));
                    return true;
                }
                else if ((_params.DePartSettings[depart] < _params.DataFlashArea.Size) && (_params.EeeSizeSettings[eeesize] == 0))
                { // partition: DFlash + EEPROM Backup
                    errors.Add(new DriverValidationError(503, "Invalid DEPART/EEESIZE combination (EEESize is 0, although DEPART allocates space for EE backup)! For valid settings check the device reference manual."));
                    return true;
                }

                // On a part without the security feature, any key size above 0 is rejected. On a
                // part with it, sizes 0 to 3 pass this check.
                if ((false == S32K1Helper.GetS32K1FeatureStatus(_params.SdId, S32K1Features.Security)) && (0 < CsecKeySize))
                { // CSEc disabled, but option set
                    errors.Add(new DriverValidationError(504, "Invalid CSEc Key Size setting for this device type! For valid settings check the device reference manual."));
                    return true;
                }
                else if ((true == S32K1Helper.GetS32K1FeatureStatus(_params.SdId, S32K1Features.Security)) && (3 < CsecKeySize))
                { // CSEc enabled, but invalid setting
                    errors.Add(new DriverValidationError(505, "Invalid CSEc Key Size setting! For valid settings check the device reference manual."));
                    return true;
                }
                // A nonzero key size also needs a nonzero emulated EEPROM and FlexRAM loading at
                // reset.
                if ((0 < CsecKeySize) && (_params.EeeSizeSettings[eeesize] == 0))
                { // CSEc enabled, but no Emulated EEPROM settings
                    errors.Add(new DriverValidationError(506, "Invalid CSEc Key Size/EEESize combination (no EEPROM backup)! For valid settings check the device reference manual."));
                    return true;
                }
                if ((0 < CsecKeySize) && false == LoadFlexRam)
                { // CSEc enabled but FlexRAM not loaded at reset
                    errors.Add(new DriverValidationError(507, "FlexRAM load during RESET must be enabled, if CSEc Key Size > 0! For valid settings check the device reference manual."));
                    return true;
                }

                // Checking whether the DataFlash partition and EmulatedEEPRom partition are big enough for storing the data.
                if (_params.HighestAddressInDataFileForDataFlashRegion > _params.DataFlashArea.BaseAddress + _params.DePartSettings[depart])
                {
                    errors.Add(new DriverValidationError(510,
                        $"The DataFlash partition size is 0x{_params.DePartSettings[depart]:X}. The datafile exceeds this area. Please unload the redundant data."));
                    return true;
                }

                if (_params.HighestAddressInDataFileForEeePromRegion > _params.EmulatedEEPromArea.BaseAddress + _params.EeeSizeSettings[eeesize])
                {
                    errors.Add(new DriverValidationError(511,
                        $"The Emulated EEPROM partition size is 0x{_params.EeeSizeSettings[eeesize]:X}. The datafile exceeds this area. Please unload the redundant data."));
                    return true;
                }
            }
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion // IRunable Members
    }
}
