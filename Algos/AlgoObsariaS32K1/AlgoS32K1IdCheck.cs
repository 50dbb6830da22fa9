/*
 * Reads and verifies an S32K1 device's identity over SWD and records it for later steps. Run reads
 * CPUID for the log only. It then reads SDID and compares it with the configured SdId under a mask
 * built from the IdSelect, RevisionIdSelect, RevId and FeaturesCheck settings. Last, it reads the
 * four unique ID words and stores them as bytes. Every failed read or mismatched compare throws
 * SwdReadError, and S32K1Helper.GetFlexMemoryInfo runs only after both IDs are stored in the
 * shared AlgoS32K1Data.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Signal;
using ViperExceptions;

namespace AlgoObsariaS32K1
{
    [Serializable]
    public class AlgoS32K1IdCheck : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaApi _fpgaApi;
        private S32K1Params _params;
        private AlgoS32K1Data _s32KData;
        private bool _enabled = true;

        public bool Enabled { get => _enabled; set => _enabled = value; }

        public bool Optional => false;

        public string Name => "ID Check";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        [Configurable("Check ID", ConfigurationAccess.Show, "If enabled, the main fields of SDID are checked - recommended.", ConfigurationPresentation.CheckBox)]
        public bool IdSelect { get; set; }

        [Configurable("Check device revision number", ConfigurationAccess.Show, "If enabled, REVID bits of SDID are also checked.", ConfigurationPresentation.CheckBox)]
        public bool RevisionIdSelect { get; set; }

        [Configurable("Device revision number", ConfigurationAccess.Show, "Enter the expected REVID of the device (4 bits)", ConfigurationPresentation.Deafult)]
        [DependentConfigurable("Check device revision number", Condition.Target, true)]
        public byte RevId
        {
            get { return _revId; }
            set
            {
                // Keeps only the low 4 bits, so 0x1A is stored as 0x0A, matching the 4-bit REVID
                // field it is shifted into in Run.
                value = (byte)(value & 0x0F);
                _revId = value;
            }
        }

        [Configurable("Check FEATURES field of SDID", ConfigurationAccess.Show, "If enabled, bit 7 of SDID is also checked.", ConfigurationPresentation.CheckBox)]
        public bool FeaturesCheck { get; set; }

        private byte _revId;

        public AlgoS32K1IdCheck(IAlgoFpgaApi fpgaApi, S32K1Params parameter, AlgoS32K1Data s32KData)
        {
            _fpgaApi = fpgaApi;
            _params = parameter;
            _s32KData = s32KData;
            _revId = 0;

            // Defaults: the main SDID fields are checked, while revision and FEATURES are not.
            IdSelect = true;
            FeaturesCheck = false;
            RevisionIdSelect = false;
            RevId = 0;
        }

        public void Run()
        {
            uint addr, data = 0;
            uint uidHigh = 0, uidMidHigh = 0, uidMidLow = 0, uidLow = 0;
            uint expected, mask;

            // Read CPUID
            addr = _params.NvicBaseAddress + SwdAddressOffset.CPUID_ADDR_OFFSET;
            // A true return from SWD_ReadMem means the read failed.
            if (_params.AlgoSwdDesignS32K1.SWD_ReadMem(ref data, addr, ""))
                throw new ViperException(ErrorCodes.SwdReadError, $"DUT {_params.DutId} CPUID read failed.");
            S32K1Helper.WriteDebugLine($" ### DUT {_params.DutId} CPUID: 0x{data:X8} ###");

            // Read SDID
            addr = S32K1Registers.SIM_SDID_ADDR;
            if (_params.AlgoSwdDesignS32K1.SWD_ReadMem(ref data, addr, ""))
                throw new ViperException(ErrorCodes.SwdReadError, $"DUT {_params.DutId} SDID read failed.");
            string msg = $" ### DUT {_params.DutId} SDID: 0x{data:X8} ###";

            // Verify SDID with expected
            expected = _params.SdId & 0xFFFF0FFF;
            // expected clears bits 12 to 15 of SdId, and the mask starts at 0xFFF00F80, comparing
            // bits 31:20 and 11:7; revision bits join both only when requested.
            mask = 0xFFF00F80;
            if (IdSelect)
            {
                if (RevisionIdSelect)
                {
                    expected |= ((uint)RevId << S32K1Const.SDID_REVISION_SHIFT);
                    mask |= S32K1Const.SDID_REVISION_MASK;
                }

                // FEATURES bits are removed from the mask by default, so a difference there passes
                // unless FeaturesCheck is on.
                if (!FeaturesCheck)
                    mask &= ~S32K1Const.SDID_FEATURES_MASK;
            }
            else
            {
                // A zero mask makes the compare accept any SDID, yet the value read is still
                // stored.
                mask = 0;
                msg = msg + " - not checked!";
            }
            Logger.Info(msg);

            // The compare reads SDID again, while the exception message shows the value from the
            // first read.
            if (_params.AlgoSwdDesignS32K1.SWD_CompareMem(S32K1Registers.SIM_SDID_ADDR, expected, mask, 1))
                throw new ViperException(ErrorCodes.SwdReadError, $"DUT {_params.DutId} SDID error. Expected 0x{expected:X8} - Received: 0x{data:X8}");
            _s32KData.SystemDeviceId = data;

            // Read unique ID
            if (_params.AlgoSwdDesignS32K1.SWD_ReadMem(ref uidHigh, S32K1Registers.SIM_UIDH_ADDR, ""))
                throw new ViperException(ErrorCodes.SwdReadError, $"DUT {_params.DutId} Unique ID127_96 read failed.");
            if (_params.AlgoSwdDesignS32K1.SWD_ReadMem(ref uidMidHigh, S32K1Registers.SIM_UIDMH_ADDR, ""))
                throw new ViperException(ErrorCodes.SwdReadError, $"DUT {_params.DutId} Unique ID95_64 read failed.");
            if (_params.AlgoSwdDesignS32K1.SWD_ReadMem(ref uidMidLow, S32K1Registers.SIM_UIDML_ADDR, ""))
                throw new ViperException(ErrorCodes.SwdReadError, $"DUT {_params.DutId} Unique ID63_32 read failed.");
            if (_params.AlgoSwdDesignS32K1.SWD_ReadMem(ref uidLow, S32K1Registers.SIM_UIDL_ADDR, ""))
                throw new ViperException(ErrorCodes.SwdReadError, $"DUT {_params.DutId} Unique ID31_0 read failed.");

            // Words are laid out lowest first at offsets 0, 4, 8 and 12, each in BitConverter's
            // host byte order, so UNIQUE_ID_SIZE must be at least 16 or Array.Copy throws.
            _s32KData.UniqueDeviceId = new byte[S32K1Const.UNIQUE_ID_SIZE];
            Array.Copy(BitConverter.GetBytes(uidLow), 0, _s32KData.UniqueDeviceId, 0, 4);
            Array.Copy(BitConverter.GetBytes(uidMidLow), 0, _s32KData.UniqueDeviceId, 4, 4);
            Array.Copy(BitConverter.GetBytes(uidMidHigh), 0, _s32KData.UniqueDeviceId, 8, 4);
            Array.Copy(BitConverter.GetBytes(uidHigh), 0, _s32KData.UniqueDeviceId, 12, 4);

            S32K1Helper.GetFlexMemoryInfo(_params, _s32KData);
        }

        /// <summary>
        /// Inert IOperation members: validation and test report false, and the data and string
        /// exchanges return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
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
    }
}
