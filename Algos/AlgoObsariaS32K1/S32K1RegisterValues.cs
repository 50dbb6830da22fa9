/*
 * Collects constant register values for the S32K1 algorithm: masks for the MDMAP control and
 * status registers, the WDOG_CS value, the MSCM_OCMDR value and FSEC data. S32K1SwdCommand holds
 * the SWD command codes used to reach the MDMAP registers.
 */
namespace AlgoObsariaS32K1
{
    public class S32K1RegisterValues
    {
        public static byte FLASH_FSEC_INITIAL_VAL { get { return 0xFE; } }
        /// <summary>
        /// The eight-byte phrase is all 0xFF except its fifth byte, which equals
        /// FLASH_FSEC_INITIAL_VAL. With the phrase at 0x408 and FSEC at 0x40C in S32K1Registers,
        /// that byte falls on FSEC.
        /// </summary>
        public static byte[] FLASH_FSEC_PHRASE = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFE, 0xFF, 0xFF, 0xFF };
        /// <summary>
        /// Each control mask and each status mask is a single distinct bit, so several can be OR-ed
        /// into one write or tested one at a time.
        /// </summary>
        public static uint MDMAP_CTRL_MASS_ERASE { get { return 0x01; } }
        public static uint MDMAP_CTRL_DEBUG_REQ { get { return 0x04; } }
        public static uint MDMAP_CTRL_SYSRES_REQ { get { return 0x08; } }
        public static uint MDMAP_CTRL_COREHOLD { get { return 0x10; } }

        public static uint MDMAP_STATUS_MASS_ERASE { get { return 0x01; } }
        public static uint MDMAP_STATUS_FLASH_RDY { get { return 0x02; } }
        public static uint MDMAP_STATUS_SECURITY { get { return 0x04; } }
        public static uint MDMAP_STATUS_SYS_RST { get { return 0x08; } }
        public static uint MDMAP_STATUS_MEREN { get { return 0x20; } }
        public static uint MDMAP_STATUS_BDKEN { get { return 0x40; } }


        public static uint WDOG_CS_WDDIS { get { return 0x2900; } }

        //Enable Data Memory
        public static uint MSCM_OCMDR_OCM1_11 { get { return 0x30; } } // select 64k to become data flash
    }

    public class S32K1SwdCommand
    {
        public static uint MDMAP_CTRL_WR { get { return 0xD1; } }
        public static uint MDMAP_CTRL_RD { get { return 0xF5; } }
        public static uint MDMAP_STATUS_RD { get { return 0xE1; } }
    }
}
