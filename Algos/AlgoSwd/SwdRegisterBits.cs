/*
 * Bit masks for the SWD DP CTRL/STAT, ABORT and SELECT registers, the AP CSW register, and the
 * Cortex-M AIRCR, DEMCR, DHCSR and DCRSR values. Callers combine them with OR and test read-back
 * words with AND.
 */
namespace AlgoSwd
{
    public class SwdRegisterBits
    {
        public static uint SWD_DP_CTRLSTAT_ORUNDETECT => 0x00000001;
        public static uint SWD_DP_CTRLSTAT_STICKYORUN => 0x00000002;

        public static uint SWD_DP_CTRLSTAT_STICKYERR => 0x00000020;
        public static uint SWD_DP_CTRLSTAT_READOK => 0x00000040;
        public static uint SWD_DP_CTRLSTAT_MASKLANE => 0x00000F00;
        public static uint SWD_DP_CTRLSTAT_WDATAERR => 0x00000080;
        public static uint SWD_DP_CTRLSTAT_CDBGPWRUPREQ => 0x10000000;
        public static uint SWD_DP_CTRLSTAT_CSYSPWRUPREQ => 0x40000000;
        public static uint SWD_DP_CTRLSTAT_CSYSPWRUPACK => 0x80000000;
        public static uint SWD_DP_CTRLSTAT_CDBGPWRUPACK => 0x20000000;
        /// <summary>
        /// OR of the four power request and acknowledge bits above:
        /// 0x10000000|0x20000000|0x40000000|0x80000000 = 0xF0000000.
        /// </summary>
        public static uint SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK2 => 0xF0000000;
        /// <summary>
        /// MSK2 plus ORUNDETECT: 0xF0000000|0x00000001 = 0xF0000001.
        /// </summary>
        public static uint SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK => 0xF0000001;
        /// <summary>
        /// Written through SWD_DP_ABORT_WR; all four clear bits together give 0x1E.
        /// </summary>
        public static uint SWD_DP_ABORT_DAPABORT => 0x00000001;
        public static uint SWD_DP_ABORT_STKCMPCLR => 0x00000002;
        public static uint SWD_DP_ABORT_STKERRCLR => 0x00000004;
        public static uint SWD_DP_ABORT_WDERRCLR => 0x00000008;
        public static uint SWD_DP_ABORT_ORUNERRCLR => 0x00000010;
        public static uint SWD_DP_SELECT_CTRLSEL => 0x00000001;
        public static uint SWD_AP_CSW_ADDRINC => 0x00000010;
        public static uint SWD_AP_CSW_16BIT => 0x00000001;
        public static uint SWD_AP_CSW_32BIT => 0x00000002;
        public static uint SWD_AP_CSW_DEVENABLE => 0x00000040;
        public static uint SWD_AP_CSW_PROT_CNTL => 0x23000000;
        public static uint SWD_AP_INC_WINDOW => 0x00000400;

        /// <summary>
        /// The upper half carries the 0x05FA key that AIRCR writes need, and the low value 0x4 is
        /// the reset request bit.
        /// </summary>
        public static uint AIRCR_SYSRESETREQ => 0x05FA0004;
        public static uint AIRCR_SYSRESETREQ2 => 0xFA050004;
        public static uint DEMCR_VC_CORERESET => 0x00000001;
        public static uint DEMCR_VC_MMERR => 0x00000010;
        public static uint DEMCR_VC_BUSERR => 0x00000100;
        public static uint DEMCR_VC_HARDERR => 0x00000400;
        public static uint DEMCR_TRCENA => 0x01000000;
        /// <summary>
        /// Control writes to DHCSR must carry this key in bits 31:16, so each C_ value below
        /// already includes it; for example, C_DEBUGEN|C_HALT gives 0xA05F0003.
        /// </summary>
        public static uint DHCSR_KEY => 0xa05f0000;
        public static uint DHCSR_C_DEBUGEN => 0xa05f0001;
        public static uint DHCSR_C_HALT => 0xa05f0002;
        public static uint DHCSR_C_STEP => 0xa05f0004;
        /// <summary>
        /// Status bits read back from DHCSR carry no key; test them with AND.
        /// </summary>
        public static uint DHCSR_S_HALT => 0x00020000;
        public static uint DHCSR_S_REGRDY => 0x00010000;
        public static uint XPSR_THUMB_BIT => 0x01000000;
        /// <summary>
        /// DCRSR selector for xPSR; the write form adds bit 16 (0x10000), which requests a register
        /// write.
        /// </summary>
        public static uint CORTEXMX_RD_XPSR => 0x00000010;
        public static uint CORTEXMX_WR_XPSR => 0x00010010;
    }
}
