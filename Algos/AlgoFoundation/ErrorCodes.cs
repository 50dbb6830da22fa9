using System;
using System.Linq;
using System.ComponentModel;
using ViperExceptions;

namespace AlgoFoundation
{
    /// <summary>
    /// Enum defines various Error Conditions.
    /// </summary>
    [ViperExceptions.ErrorCodeDeclaration(FacilityType = ViperException.Facilities.ALGORITHM)]
    public enum ErrorCodes
    {
        /// <summary>
        /// Hardware Error
        /// </summary>
        [Description("Hardware Error")]
        HARDWARE_ERR = 1,
        /// <summary>
        /// Algorithm Logic Error
        /// </summary>
        [Description("Algorithm Logic Error")]
        ALGORITHM_ERR = 2,
        /// <summary>
        /// Dut failed BlankCheck
        /// </summary>
        [Description("Dut failed BlankCheck")]
        BLANKCHECK_ERR = 3,
        /// <summary>
        /// DUT is not responding - Timed out
        /// </summary>
        [Description("DUT is not responding - Timed out")]
        WSM_BUSY_ERR = 4,
        /// <summary>
        /// VPP is out of range
        /// </summary>
        [Description("VPP is out of range")]
        VPP_RANGE_ERR = 5,
        /// <summary>
        /// Dut failed Programming
        /// </summary>
        [Description("Dut failed Programming")]
        PROGRAM_ERR = 6,
        /// <summary>
        /// Dut failed Protection
        /// </summary>
        [Description("Dut failed Protection")]
        PROTECT_ERR = 7,
        /// <summary>
        /// Error, attempted to program a locked block
        /// </summary>
        [Description("Error, attempted to program a locked block")]
        LOCKED_BLOCK_ERR = 8,
        /// <summary>
        /// Error, command seqence error
        /// </summary>
        [Description("Error, command seqence error")]
        COMMAND_SEQ_ERR = 9,
        /// <summary>
        /// Dut failed Erase
        /// </summary>
        [Description("Dut failed Erase")]
        BLOCK_ERASE_ERR = 10,
        /// <summary>
        /// Dut failed Verify
        /// </summary>
        [Description("Dut failed Verify")]
        VERIFY_ERR = 11,
        /// <summary>
        /// Dut failed Load from Master
        /// </summary>
        [Description("Dut failed Load from Master")]
        READ_ERR = 12,
        /// <summary>
        /// Dut failed ID Check
        /// </summary>
        [Description("Dut failed ID Check")]
        IDCHECK_ERR = 13,
        /// <summary>
        /// Checksum error
        /// </summary>
        [Description("Checksum error")]
        CHECKSUM_ERR = 14,
        /// <summary>
        /// Error while accessing a file
        /// </summary>
        [Description("Error while accessing a file")]
        FILE_IO_ERR = 15,
        /// <summary>
        /// Error, SN not available
        /// </summary>
        [Description("Error, SN not available")]
        SERIALIZE_ERR = 16,
        /// <summary>
        /// Dut failed Secure
        /// </summary>
        [Description("Dut failed Secure")]
        SECURE_ERR = 17,
        /// <summary>
        /// Dut failed during Power Up
        /// </summary>
        [Description("Dut failed during Power Up")]
        POWERUP_ERR = 18,
        /// <summary>
        /// Dut failed during Power Down
        /// </summary>
        [Description("Dut failed during Power Down")]
        POWERDOWN_ERR = 19,
        /// <summary>
        /// Invalid data range specified
        /// </summary>
        [Description("Invalid data range specified")]
        DATARANGE_ERR = 20,
        /// <summary>
        /// Invalid data length
        /// </summary>
        [Description("Invalid data length")]
        DATALENGTH_ERR = 21,

        /// <summary>
        /// Unsupported certificate type
        /// </summary>
        [Description("Unsupported certificate type")]
        CERT_TYPE_ERR = 22,

        /// <summary>
        /// Invalid value from Dut
        /// </summary>
        [Description("Invalid value from Dut")]
        DUT_PARAMETER_ERR = 23,

        #region Continuity Error Codes
        /// <summary>
        /// Dut failed continuity
        /// </summary>
        [Description("Dut failed continuity")]
        DutContinuityFailed = 100,
        /// <summary>
        /// A defined pin in the driver was not found
        /// </summary>
        [Description("A defined pin in the driver was not found")]
        ContinuityPinNotFound = 101,
        #endregion

        #region Dut Communication Error Codes
        /// <summary>
        /// Dut failed communication
        /// </summary>
        [Description("Dut failed communication")]
        DUT_COMM_ERR = 200,
        #endregion

        #region Algorithm Error Codes
        /// <summary>
        /// Adaptor or FPGA design does not match
        /// </summary>
        [Description("Adaptor or FPGA design does not match")]
        AdaptorNotMatching = 300,
        /// <summary>
        /// Buffer overflow
        /// </summary>
        [Description("Buffer overflow")]
        BufferOverflow = 301,
        /// <summary>
        /// Communication with the Microblaze failed
        /// </summary>
        [Description("Communication with the Microblaze failed")]
        CommunicationFail = 302,
        /// <summary>
        /// Dut command failed
        /// </summary>
        [Description("Dut command failed")]
        DeviceCommFail = 303,
        /// <summary>
        /// Dut initialization failed
        /// </summary>
        [Description("Dut initialization failed")]
        DeviceInitFailed = 304,
        /// <summary>
        /// Dut failed Verify or Read
        /// </summary>
        [Description("Dut failed Verify or Read")]
        DeviceVerifyErased = 305,
        /// <summary>
        /// Invalid value
        /// </summary>
        [Description("Invalid value")]
        ERR_INVALID_VALUE = 306,
        /// <summary>
        /// Emulated EEPROM operation failed
        /// </summary>
        [Description("Emulated EEPROM operation failed")]
        ExceptionDB = 307,
        /// <summary>
        /// Dut command execution failed
        /// </summary>
        [Description("Dut command execution failed")]
        ExecuteError = 308,
        /// <summary>
        /// Operation failed
        /// </summary>
        [Description("Operation failed")]
        Failed = 309,
        /// <summary>
        /// Dut flash information could not be read
        /// </summary>
        [Description("Dut flash information could not be read")]
        FileImportError = 310,
        /// <summary>
        /// Incorrect flow or unsupported device
        /// </summary>
        [Description("Incorrect flow or unsupported device")]
        FlowIncorrectSequence = 311,
        /// <summary>
        /// HSM operation returned no result
        /// </summary>
        [Description("HSM operation returned no result")]
        HSM_RET_OPER_ISSUE = 312,
        /// <summary>
        /// Incorrect parameter
        /// </summary>
        [Description("Incorrect parameter")]
        IncorrectParameter = 313,
        /// <summary>
        /// Insufficient memory allocation
        /// </summary>
        [Description("Insufficient memory allocation")]
        InsufficientMemoryAllocation = 314,
        /// <summary>
        /// Pin resource not found
        /// </summary>
        [Description("Pin resource not found")]
        PinResourceIndexOutOfRange = 315,
        /// <summary>
        /// Dut failed Programming
        /// </summary>
        [Description("Dut failed Programming")]
        ProgrammingFailed = 316,
        /// <summary>
        /// SWD initialization error
        /// </summary>
        [Description("SWD initialization error")]
        SwdInitError = 317,
        /// <summary>
        /// SWD read error
        /// </summary>
        [Description("SWD read error")]
        SwdReadError = 318,
        /// <summary>
        /// SWD write error
        /// </summary>
        [Description("SWD write error")]
        SwdWriteError = 319,
        /// <summary>
        /// Unsupported memory operation
        /// </summary>
        [Description("Unsupported memory operation")]
        UnsupportedMemoryOperation = 320,
        /// <summary>
        /// Dut failed Verify or Read
        /// </summary>
        [Description("Dut failed Verify or Read")]
        VerificationFailed = 321,
        #endregion
    }
}
