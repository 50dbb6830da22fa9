/*
 * SWD request bytes, one per debug-port (DP) or access-port (AP) register and direction, named by
 * register and by RD or WR.
 */
namespace AlgoSwd
{
    public class SwdCommand
    {
        public static uint SWD_DP_IDCODE_RD => 0xA5;
        public static uint SWD_DP_ABORT_WR => 0x81;
        public static uint SWD_DP_CTRLSTAT_RD => 0xB1;
        public static uint SWD_DP_CTRLSTAT_WR => 0x95;
        /// <summary>
        /// These are the same bytes as CTRLSTAT; the CTRLSEL bit in the SELECT register
        /// (SwdRegisterBits.SWD_DP_SELECT_CTRLSEL) decides which register is reached.
        /// </summary>
        public static uint SWD_DP_WCR_RD => 0xB1;
        public static uint SWD_DP_WCR_WR => 0x95;
        public static uint SWD_DP_RESEND_RD => 0xA9;
        public static uint SWD_DP_SELECT_WR => 0x8D;
        public static uint SWD_DP_RDBUFF_RD => 0xBD;

        public static uint SWD_AP_CSW_RD => 0xE1;
        public static uint SWD_AP_CSW_WR => 0xC5;
        public static uint SWD_AP_TAR_RD => 0xF5;
        public static uint SWD_AP_TAR_WR => 0xD1;
        public static uint SWD_AP_DRW_RD => 0xF9;
        public static uint SWD_AP_DRW_WR => 0xDD;
        public static uint SWD_AP_DROMT_RD => 0xED;
        /// <summary>
        /// Same byte as SWD_AP_DRW_RD; the AP bank chosen through SELECT decides which register
        /// answers.
        /// </summary>
        public static uint SWD_AP_IDR_RD => 0xF9;
    }
}
