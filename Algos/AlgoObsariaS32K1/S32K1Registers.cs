/*
 * Lists absolute peripheral register addresses used by the S32K1 algorithm, plus two small flash
 * addresses for the FSEC byte and the phrase that contains it. The four SIM_UID words sit at
 * consecutive 32-bit addresses from 0x40048054 to 0x40048060. FTFC_FSTAT_ADDRESS is the status
 * register that WriteBlock checks after each EEPROM word.
 */
namespace AlgoObsariaS32K1
{
    public class S32K1Registers
    {
        public static uint SIM_UIDH_ADDR { get { return 0x40048054; } }
        public static uint SIM_UIDMH_ADDR { get { return 0x40048058; } }
        public static uint SIM_UIDML_ADDR { get { return 0x4004805C; } }
        public static uint SIM_UIDL_ADDR { get { return 0x40048060; } }
        public static uint SIM_FCFG1R_ADDR { get { return 0x4004804C; } }
        public static uint SIM_SDID_ADDR { get { return 0x40048024; } }
        public static uint MSCM_CP0TYPE_ADDR { get { return 0x40001020; } } //CPO_TYPE register.. HardFault... 

        public static uint WDOG_CS_ADDR { get { return 0x40052000; } }
        public static uint SCG_RCCR_ADDR { get { return 0x40064014; } }
        public static uint MSCM_OCMDR0_ADDR { get { return 0x40001400; } }
        public static uint MSCM_OCMDR1_ADDR { get { return 0x40001404; } }

        //Flash register..
        public static uint FLASH_FSEC_ADDR { get { return 0x40C; } } /* FSEC */
        public static uint FLASH_FSEC_PHRASE_ADDR { get { return 0x408; } } /* phrase */
        public static uint FTFC_FSTAT_ADDRESS { get { return 0x40020000; } }
    }
}
