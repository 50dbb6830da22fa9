/*
 * Holds the enumerations and fixed values the S32K1 driver shares: target subseries, flash command
 * codes, memory types, status codes and job choices, plus the register masks, shifts, addresses
 * and sizes that S32K1Helper uses to pick fields out of SDID, FCFG1 and FSTAT words.
 */
using System;
using System.ComponentModel;

namespace AlgoObsariaS32K1
{
    #region Enumerations

    /// <summary>
    /// Target subseries.
    /// </summary>
    public enum S32K1Subseries
    {
        /// <summary>
        /// These values equal the SDID subseries nibble: GetS32K1Subseries masks the SDID with
        /// SDID_SUBSERIES_MASK and shifts it right by 24, so an SDID of 0x04000000 gives S32K14x.
        /// </summary>
        S32K11x = 0x1,
        S32K14x = 0x4,
    };

    /// <summary>
    /// FTFC commands.
    /// </summary>
    public enum FlashCommand : byte
    {
        Read1Block = 0x00,
        Read1Section = 0x01,
        ProgramCheck = 0x02,
        ProgramPhrase = 0x07,
        EraseBlock = 0x08,
        EraseSector = 0x09,
        ProgramSection = 0x0B,
        Read1AllBlock = 0x40,
        ReadOnce = 0x41,
        ProgramOnce = 0x43,
        EraseAllBlock = 0x44,
        EraseAllBlockUnsecure = 0x49,
        ProgramPartition = 0x80,
        SetFlexRam = 0x81
    };

    /// <summary>
    /// SDID features.
    /// </summary>
    public enum S32K1Features
    {
        /// <summary>
        /// GetS32K1FeatureStatus casts these to byte before testing them against the SDID, so only
        /// the low eight bits count, and Security tests bit 7, the same bit as SDID_FEATURES_MASK.
        /// </summary>
        Security = 0x80,
        Reserved = 0x7F,
    };

    /// <summary>
    /// S32K1 non-volatile memory types.
    /// </summary>
    public enum S32K1NvmTypes
    {
        ProgramFlash = 0,
        DataFlash,
        EeeProm,
        ProgramIfr
    };

    /// <summary>
    /// Feature selection.
    /// </summary>
    public enum S32KAlgoFeatureSelection
    {
        [Description("Disable")]
        Disable = 0,
        [Description("Enable")]
        Enable = 1,
    };

    /// <summary>
    /// Status codes.
    /// </summary>
    public enum S32KStatusCode : UInt32
    {
        STATUS_OK = 0x00000000,
        STATUS_ERROR = 0xE0000000,
        STATUS_COMPARE_ERROR = 0xE0100000,
        STATUS_COMPARE_MEM_ERROR = 0xE0110000,
        STATUS_COMPARE_BLOCK_ERROR = 0xE0120000,
        STATUS_COMPARE_CORE_RDY_ERROR = 0xE0130000,
        STATUS_COMPARE_CORE_ERROR = 0xE0140000,
        STATUS_READ_BLOCK_ERROR = 0xE0150000,
        STATUS_MARGIN_COMPARE_ERROR = 0xE0160000,
        STATUS_FLASH_CCIF_ERROR = 0xE1100000,
        STATUS_EEE_CCIF_ERROR = 0xE1200000,
        STATUS_FLASH_ERROR = 0xE1300000,
        STATUS_PIFR_BLANK_ERROR = 0xE1400000,
        STATUS_INVALID = 0xEEEE0000,
        STATUS_UNKNOWN_CMD_ERROR = 0xDEADC0DE,
    };

    /// <summary>
    /// Job processes: program and verify (with mass erase and partitioning) or just program.
    /// </summary>
    public enum JobProgVerifyProcess
    {
        [Description("Program and Verify")]
        ProgramAndVerify = 0,
        [Description("Just Program")]
        JustProgram = 1,
    };

    #endregion
    public static class S32K1Const
    {
        /* Size of the UID in bytes. */
        public const uint UNIQUE_ID_SIZE = 16;

        public const byte FLASH_BLANK_BYTE = 0xFF;

        /* SDID */
        public const uint SDID_SUBSERIES_MASK = 0xF000000;
        public const uint SDID_DERIVATE_MASK = 0xF00000;
        public const uint SDID_REVISION_MASK = 0xF000;
        public const uint SDID_PKG_MASK = 0xF00;
        public const uint SDID_FEATURES_MASK = 0x80;
        public const uint SDID_FEATURES_RES_MASK = 0xF007F;
        /// <summary>
        /// Each shift moves its masked field down to bit 0; for example (sdId &amp;
        /// SDID_REVISION_MASK) &gt;&gt; 12 gives the revision as a value from 0 to 15.
        /// </summary>
        public const int SDID_SUBSERIES_SHIFT = 24;
        public const int SDID_DERIVATE_SHIFT = 20;
        public const int SDID_REVISION_SHIFT = 12;

        /* MDM-AP Identification. */
        public const uint MDMAP_ID_COMP_MASK = 0x0FFFFFFF;
        public const uint MDMAP_ID_S32K11X = 0x001C0020;
        public const uint MDMAP_ID_S32K14X = 0x001C0000;

        /* APCSW_INIT value */
        public const uint APCSW_INIT_S32K11X = 0x03000040;
        public const uint APCSW_INIT_S32K14X = 0x23000040;

        /* FLEXNVM masks and shifts */
        public const uint FCFG1_EEERAMSIZE_MASK = 0x000F0000;
        public const uint FCFG1_DEPART_MASK = 0x0000F000;
        public const int FCFG1_EEERAMSIZE_SHIFT = 16;
        /// <summary>
        /// GetS32K1DePart takes (FCFG1 &amp; 0xF000) &gt;&gt; 12 and GetFlexMemoryInfo looks the
        /// result up in S32K1Params.DePartSettings; a code with no entry falls back to the full
        /// data flash area size.
        /// </summary>
        public const int FCFG1_DEPART_SHIFT = 12;

        /* FTFC_FSTAT masks and shifts */
        public const int FSTAT32_EEERDY_SHIFT = 8;
        /// <summary>
        /// GetFlexMemoryInfo reads FSTAT and sets EeeReady from bit 8 and RamReady from bit 9, each
        /// shifted down and compared with 1.
        /// </summary>
        public const int FSTAT32_RAMRDY_SHIFT = 9;
        public const int FSTAT32_EEERDY_MASK = 0x100;

        /* Addresses */
        public const uint FLEXNVM_BASE_OFFSET = 0x00800000;
        public const uint FLEXNVM_START_ADDRESS = 0x10000000;
        public const uint FLEXRAM_START_ADDRESS = 0x14000000;
        public const uint PF_IFR_START_ADDRESS = 0x180003C0;

        /* Masks */
        public const byte DF_IFR_MASK = 0xF;

        /* Size of various memory elements */
        public const uint PF_IFR_RECORD_SIZE = 0x08;
        public const uint PF_IFR_RECORD_NR = 8;
        /// <summary>
        /// Eight records of 8 bytes give 64 bytes.
        /// </summary>
        public const uint PF_IFR_SIZE = PF_IFR_RECORD_SIZE * PF_IFR_RECORD_NR;
        public const uint FTFC_LONGWORD_SIZE = 0x04;
        public const uint FTFC_PHRASE_SIZE = 0x08;
        /// <summary>
        /// Longword, phrase and double phrase sizes are 4, 8 and 16 bytes, each twice the one
        /// before.
        /// </summary>
        public const uint FTFC_DPHRASE_SIZE = 0x10;

        public const uint EEE_ENABLE = 0x00;
        public const uint EEE_DISABLE = 0xFF;
    }
}
