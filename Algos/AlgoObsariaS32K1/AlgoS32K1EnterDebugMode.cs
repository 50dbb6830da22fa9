/*
 * Brings an S32K1 target under debugger control over SWD and leaves its core halted after a reset.
 * Run switches the link from JTAG to SWD and powers up the debug port. It then logs the MDM-AP and
 * debug AP identification registers and, if selected, performs a mass erase through the MDM-AP.
 * After that it checks flash readiness, security and the MDM-AP ID, arms a reset vector catch,
 * resets the core and confirms both halt and the Thumb bit. Every SWD helper call that is checked
 * treats a true return as failure and raises a ViperException with SwdInitError.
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
    public class AlgoS32K1EnterDebugMode : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaApi _fpgaApi;
        private S32K1Params _params;
        private AlgoS32K1Data _s32K1Data;
        /// <summary>
        /// Only S32KAlgoFeatureSelection.Enable turns on the mass erase block in Run; any other
        /// value skips it.
        /// </summary>
        private S32KAlgoFeatureSelection _massEraseSelection;
        private bool _enabled = true;

        public bool Enabled { get => _enabled; set => _enabled = value; }

        public bool Optional => false;

        public string Name => "Enter debug mode";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public AlgoS32K1EnterDebugMode(IAlgoFpgaApi fpgaApi, S32K1Params parameter, AlgoS32K1Data s32K1Data, S32KAlgoFeatureSelection massEraseSelection)
        {
            _fpgaApi = fpgaApi;
            _params = parameter;
            _s32K1Data = s32K1Data;
            _massEraseSelection = massEraseSelection;
        }

        public void Run()
        {
            // id is reused as scratch for every identification read; data holds MDM-AP status
            // words.
            uint id = 0, data = 0;

            // Reset is called on the shared data object before this run records DeviceErased into
            // it; AlgoS32K1Erase later reads that flag from the same object.
            _s32K1Data.Reset();

            // The JTAG-to-SWD switch must come first, and the IDCODE read that follows is the
            // first transaction that shows the SWD link answers.
            _params.AlgoSwdDesignS32K1.SwitchJtagToSwd(_params.ApCswInitValue);
            if (_params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_DP_IDCODE_RD, ref id))
                throw new ViperException(ErrorCodes.SwdInitError, $" DUT {_params.DutId}: Error while reading IDCODE! ");
            S32K1Helper.WriteDebugLine($" ### DUT {_params.DutId} DP IDCODE:  0x{id:X8} ###");

            // Requests system and debug power-up on the DP; the compare below needs both
            // acknowledge bits under CSYSDBGPWRUP_MSK, and a mismatch aborts before any AP is
            // touched.
            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_DP_CTRLSTAT_WR,
                SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSPWRUPREQ | SwdRegisterBits.SWD_DP_CTRLSTAT_CDBGPWRUPREQ | SwdRegisterBits.SWD_DP_CTRLSTAT_ORUNDETECT);
            bool result = _params.AlgoSwdDesignS32K1.SWD_Compare32(SwdCommand.SWD_DP_CTRLSTAT_RD, SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK, SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK);
            if (result)
                throw new ViperException(ErrorCodes.SwdInitError, $"DUT {_params.DutId} SWD init error: Expected 0x{SwdRegisterBits.SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK:X8}");

            // Check MDMAP-AP IDR Register
            uint apSel = 1;
            // DP SELECT takes the AP number in bits 31:24 and the register bank in bits 7:4, so (1
            // << 24) | 0xF0 gives 0x010000F0, the MDM-AP bank that holds IDR.
            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, (apSel << 24) | 0xF0);
            // AP reads are posted: this read only starts the transfer, and the IDR value arrives
            // from the RDBUFF read on the next line, which overwrites id.
            _params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref id);
            _params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref id);
            S32K1Helper.WriteDebugLine($" ### DUT {_params.DutId} MDM-AP IDR: 0x{id:X8} ###");

            // Check Debug-AP IDR Register
            apSel = 0;
            // Same posted-read pair for AP 0; these IDR values are only logged, not checked.
            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, (apSel << 24) | 0xF0);
            _params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref id);
            _params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref id);
            S32K1Helper.WriteDebugLine($" ### DUT {_params.DutId} AP IDR:     0x{id:X8} ###");

            // Returns AP 0 to bank 0 so the CSW write lands on the control/status word, set to
            // ApCswInitValue plus 32-bit access size.
            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, apSel << 24);
            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);

            if (_massEraseSelection == S32KAlgoFeatureSelection.Enable)
            {
                Logger.Info($"DUT {_params.DutId} +++ Mass Erase +++ Mass Erase +++ Mass Erase +++");

                // Asserting SYSRESETREQ request
                apSel = 1;
                // Selects the MDM-AP at bank 0 and asserts the system reset request before polling
                // its status.
                _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, (apSel << 24));
                _params.AlgoSwdDesignS32K1.SWD_Write32(S32K1SwdCommand.MDMAP_CTRL_WR, S32K1RegisterValues.MDMAP_CTRL_SYSRES_REQ);

                // Poll on mdm-ap status register until Flash Ready or timeout
                for (int i = 0; i < 100; i++)
                {
                    _params.AlgoSwdDesignS32K1.SWD_Compare32(S32K1SwdCommand.MDMAP_STATUS_RD, 0, 0); // no check, only issue read
                    // The status word from RDBUFF is compared under the FLASH_RDY mask; false
                    // means the bit is set and ends the loop early, while 100 passes without it
                    // leave result true and the check below throws.
                    result = _params.AlgoSwdDesignS32K1.SWD_Compare32(SwdCommand.SWD_DP_RDBUFF_RD, S32K1RegisterValues.MDMAP_STATUS_FLASH_RDY, S32K1RegisterValues.MDMAP_STATUS_FLASH_RDY);
                    if (!result)
                        break;
                }
                if (result)
                    throw new ViperException(ErrorCodes.SwdInitError, $"DUT {_params.DutId} SWD init error: Flash not ready.");

                // Status is read again, as a posted read followed by RDBUFF, to test MEREN; with
                // MEREN clear the device refuses mass erase, so the run stops here.
                _params.AlgoSwdDesignS32K1.SWD_Read32(S32K1SwdCommand.MDMAP_STATUS_RD, ref data);
                _params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref data);
                if ((data & S32K1RegisterValues.MDMAP_STATUS_MEREN) == 0)
                    throw new ViperException(ErrorCodes.SwdInitError, $"DUT {_params.DutId} Mass Erase is disabled !!! MDM-AP status: 0x{data:X8}");
                S32K1Helper.WriteDebugLine($" DUT {_params.DutId} MDM-AP Status: 0x{data:X8}");

                // Request Mass Erase
                _params.AlgoSwdDesignS32K1.SWD_Write32(S32K1SwdCommand.MDMAP_CTRL_WR, S32K1RegisterValues.MDMAP_CTRL_SYSRES_REQ | S32K1RegisterValues.MDMAP_CTRL_MASS_ERASE);
                // Poll for completion - blocking !
                for (int i = 0; i < 200; i++)
                {
                    // Each pass waits 100 ms, so 200 passes bound the wait at about 20 s plus
                    // transfer time, and the calling thread is blocked throughout.
                    System.Threading.Thread.Sleep(100);
                    _params.AlgoSwdDesignS32K1.SWD_Compare32(S32K1SwdCommand.MDMAP_CTRL_RD, 0, 0); // no check, only issue read
                    // Expected ~MASS_ERASE masked by MASS_ERASE is 0, so the compare passes once
                    // the MASS_ERASE bit reads back clear.
                    result = _params.AlgoSwdDesignS32K1.SWD_Compare32(SwdCommand.SWD_DP_RDBUFF_RD, ~S32K1RegisterValues.MDMAP_CTRL_MASS_ERASE, S32K1RegisterValues.MDMAP_CTRL_MASS_ERASE);
                    if (!result)
                        break;
                }
                // Still mismatched after the last pass: the status word is fetched here only to
                // report it in the exception.
                if (result)
                {
                    _params.AlgoSwdDesignS32K1.SWD_Read32(S32K1SwdCommand.MDMAP_STATUS_RD, ref id);
                    _params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref data);
                    throw new ViperException(ErrorCodes.SwdInitError, $"DUT {_params.DutId} Mass Erase error. Flash not ready. MDM_AP status: 0x{data:X8}");
                }

                // Negate CORE hold
                _params.AlgoSwdDesignS32K1.SWD_Write32(S32K1SwdCommand.MDMAP_CTRL_WR, S32K1RegisterValues.MDMAP_CTRL_COREHOLD);
                System.Threading.Thread.Sleep(1);

                // Set only on this path; AlgoS32K1Erase returns without erasing when it sees this
                // flag.
                _s32K1Data.DeviceErased = true;
            }

            // Read MDM-AP control register
            apSel = 1;
            // Whether or not a mass erase ran, the MDM-AP again asserts system reset and the same
            // 100-pass flash-ready poll runs before the security checks.
            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, apSel << 24);
            _params.AlgoSwdDesignS32K1.SWD_Write32(S32K1SwdCommand.MDMAP_CTRL_WR, S32K1RegisterValues.MDMAP_CTRL_SYSRES_REQ);

            // Poll on mdm-ap status register until Flash Ready or timeout
            for (int i = 0; i < 100; i++)
            {
                _params.AlgoSwdDesignS32K1.SWD_Compare32(S32K1SwdCommand.MDMAP_STATUS_RD, 0, 0); // no check, only issue read
                result = _params.AlgoSwdDesignS32K1.SWD_Compare32(SwdCommand.SWD_DP_RDBUFF_RD, S32K1RegisterValues.MDMAP_STATUS_FLASH_RDY, S32K1RegisterValues.MDMAP_STATUS_FLASH_RDY);
                if (!result)
                    break;
            }
            if (result)
                throw new ViperException(ErrorCodes.SwdInitError, $"DUT {_params.DutId} SWD init error: Flash not ready.");

            _params.AlgoSwdDesignS32K1.SWD_Read32(S32K1SwdCommand.MDMAP_STATUS_RD, ref id);
            _params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref data);
            // MEREN clear with SECURITY set leaves no way in and throws. MEREN clear without
            // SECURITY only logs. MEREN set with SECURITY throws and points to the Mass Erase
            // option. MEREN set without SECURITY passes silently.
            if ((data & S32K1RegisterValues.MDMAP_STATUS_MEREN) == 0)
            {
                if ((data & S32K1RegisterValues.MDMAP_STATUS_SECURITY) != 0)
                {
                    throw new ViperException(ErrorCodes.SwdInitError, $" DUT {_params.DutId} is a secured device with Mass Erase disabled !!! MDM-AP status: 0x{data:X8}. No access.");
                }
                Logger.Info($" DUT {_params.DutId} Mass Erase disabled. MDM-AP Status: 0x{data:X8}");
            }
            else
            {
                if ((data & S32K1RegisterValues.MDMAP_STATUS_SECURITY) != 0)
                {
                    throw new ViperException(ErrorCodes.SwdInitError, $" DUT {_params.DutId} is a secured device. MDM-AP status: 0x{data:X8}. Enable the option <Mass Erase> to recover it.");
                }
            }

            uint expectedId;
            // The expected MDM-AP ID follows the subseries derived from the configured SdId:
            // S32K11x has its own constant, and every other subseries uses the S32K14x one.
            if (S32K1Helper.GetS32K1Subseries(_params.SdId) == S32K1Subseries.S32K11x)
                expectedId = S32K1Const.MDMAP_ID_S32K11X;
            else
                expectedId = S32K1Const.MDMAP_ID_S32K14X;

            // apSel is still 1 here, so this selects the MDM-AP IDR bank; the posted IDR read is
            // consumed by the compare from RDBUFF under MDMAP_ID_COMP_MASK.
            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, (apSel << 24) | 0xF0);
            _params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref id);

            result = _params.AlgoSwdDesignS32K1.SWD_Compare32(SwdCommand.SWD_DP_RDBUFF_RD, expectedId, S32K1Const.MDMAP_ID_COMP_MASK);
            if (result)
            {
                // On mismatch, RDBUFF is read once more only to put the received value into the
                // message.
                _params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref id);
                throw new ViperException(ErrorCodes.SwdInitError, $"DUT {_params.DutId} MDMAP ID Error. Expected: 0x{expectedId:X8} - Received: 0x{id:X8}");
            }

            apSel = 0;
            // Selects AP 0 at bank 0 before the memory writes to the core debug registers.
            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, 0);

            // Order matters: vector catch on core reset is armed in DEMCR first, DHCSR then
            // enables debug and halts, and only then does AIRCR request a system reset, so the
            // core stops at the reset vector.
            _params.AlgoSwdDesignS32K1.SWD_WriteMem(_params.NvicBaseAddress + SwdAddressOffset.DEMCR_ADDR_OFFSET, SwdRegisterBits.DEMCR_VC_CORERESET);
            _params.AlgoSwdDesignS32K1.SWD_WriteMem(_params.NvicBaseAddress + SwdAddressOffset.DHCSR_ADDR_OFFSET, SwdRegisterBits.DHCSR_C_DEBUGEN | SwdRegisterBits.DHCSR_C_HALT);
            _params.AlgoSwdDesignS32K1.SWD_WriteMem(_params.NvicBaseAddress + SwdAddressOffset.AIRCR_ADDR_OFFSET, SwdRegisterBits.AIRCR_SYSRESETREQ);
            System.Threading.Thread.Sleep(1);

            // Drives FPGA pin EX18 high after the reset request; the 1 ms sleeps separate each
            // step from the next.
            _fpgaApi.SetPin("EX18", true);
            System.Threading.Thread.Sleep(1);

            apSel = 1;
            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, apSel << 24);
            // Writing 0 to the MDM-AP control register clears every control bit set earlier in
            // this method, including SYSRES_REQ.
            _params.AlgoSwdDesignS32K1.SWD_Write32(S32K1SwdCommand.MDMAP_CTRL_WR, 0);
            System.Threading.Thread.Sleep(1);

            apSel = 0;
            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, apSel << 24);

            /********************************************************/
            /* Check if DUT is in Halt mode                         */
            result = _params.AlgoSwdDesignS32K1.SWD_CompareMem(_params.NvicBaseAddress + SwdAddressOffset.DHCSR_ADDR_OFFSET, SwdRegisterBits.DHCSR_S_HALT, SwdRegisterBits.DHCSR_S_HALT, 1);
            if (result)
                throw new ViperException(ErrorCodes.SwdInitError, $"DUT {_params.DutId} S_HALT bit is not set 0x{SwdRegisterBits.DHCSR_S_HALT:X8}");

            // - Set thumb bit in CORE register
            _params.AlgoSwdDesignS32K1.SWD_WriteCore(SwdRegisterBits.CORTEXMX_WR_XPSR, SwdRegisterBits.XPSR_THUMB_BIT);

            // - Check thumb bit got set.
            result = _params.AlgoSwdDesignS32K1.SWD_CompareCore(SwdRegisterBits.CORTEXMX_RD_XPSR, SwdRegisterBits.XPSR_THUMB_BIT, SwdRegisterBits.XPSR_THUMB_BIT, 0);
            if (result)
                throw new ViperException(ErrorCodes.SwdInitError, $"DUT {_params.DutId} Failed to set CORE bit 0x{SwdRegisterBits.XPSR_THUMB_BIT:X8}");

            // Stop resetting core after SysResetReq operations
            _params.AlgoSwdDesignS32K1.SWD_WriteMem(_params.NvicBaseAddress + SwdAddressOffset.DEMCR_ADDR_OFFSET, 0x00000000);
        }

        /// <summary>
        /// The remaining IOperation members are inert: validation and test report false, and the
        /// data and string exchanges return null.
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
