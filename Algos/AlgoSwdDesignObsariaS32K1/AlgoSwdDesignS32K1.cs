/*
 * Drives a MicroBlaze in the FPGA that carries out SWD accesses and flash operations on an S32K1
 * target, using a mailbox of 32-bit words that are read and written through the FPGA API. Each
 * operation writes its inputs into parameter words, MB_ADDRESS, MB_DATA_LENGTH and the data buffer
 * at 0x1000. It then writes a command code into MB_COMMAND_WORD and polls MB_STATUS_WORD until it
 * reads zero, after which results come from MB_DATA or the data buffer. All commands share the
 * same mailbox words, so each call overwrites the parameters of the one before and calls run one
 * after another. The DMA start methods wait only for the command word to clear and read no result.
 * Most bool methods return true on failure (timeout, nonzero status, refused size or compare
 * mismatch) and false on success.
 */
using System;
using System.Threading;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using ViperExceptions;

namespace AlgoSwdDesignObsariaS32K1
{
    /// <summary>
    /// Keeps only the API handle and the clamped buffer size, so all command state lives in the
    /// MicroBlaze mailbox; GetByteCode supplies the firmware image for the IMicroBlaze interface.
    /// </summary>
    public class AlgoSwdDesignS32K1 : IMicroBlaze
    {
        #region Sub Classes 
        /// <summary>
        /// Word addresses in MicroBlaze memory that form the host-to-firmware mailbox; they lie
        /// between 0x1FB4 and 0x1FFC, above the data buffer that starts at 0x1000 and, with the 1
        /// KiB cap, ends at 0x13FF.
        /// </summary>
        public class MbRegister
        {
            public const uint MB_STATUS_WORD = 0x1FFC;      // Status Word of Microblaze, representing the results of the executed command
            public const uint MB_COMMAND_WORD = 0x1FF8;     // Microblaze command word, to indicate/start the next command/action
            public const uint MB_DATA_LENGTH = 0x1FF4;      // Length of buffer/array data (number of bytes), as an input for the next Microblaze command
            public const uint MB_ADDRESS = 0x1FF0;          // Address of Block/Memory, as an input for the next Microblaze command
            public const uint MB_DATA = 0x1FEC;             // Data block memory or register data (read), as an output of the last Microblaze command
            public const uint MB_SPEED_PARAM = 0x1FE8;      // SWD speed parameter, value/magic number depends on the FPGA SWD hardware               
            public const uint MB_PARAM_A = 0x1FE4;          // Fifth value as parameter, required/used by Microblaze commands.                 
            public const uint MB_PARAM_B = 0x1FE0;          // Forth value as parameter, required/used by Microblaze commands.
            public const uint MB_PARAM_C = 0x1FDC;          // Third value as parameter, required/used by Microblaze commands.
            public const uint MB_PARAM_D = 0x1FD8;          // Second value as parameter, required/used by Microblaze commands.
            public const uint MB_PARAM_E = 0x1FD4;          // First value as parameter, required/used by Microblaze commands.
            public const uint MB_DRV_SP = 0x1FD0;           // Microblaze stack pointer for use when running the loaded flash driver
            public const uint MB_DRV_PC = 0x1FCC;           // Microblaze program counter for running the loaded flash driver
            public const uint MB_DRV_PARAM_START = 0x1FC8;  // Parameter area starting address of the loaded flash driver
            public const uint MB_DRV_BUFFER_START = 0x1FC4; // Buffer area starting address of the loaded flash driver
            public const uint MB_ERROR_CODE = 0x1FBC;       // Reports the error code of the last MB operation
            public const uint MB_ERROR_DATA = 0x1FB8;       // Reports the error value of the last MB operation
            public const uint MB_ERROR_ADDR = 0x1FB4;       // Reports the error address of the last MB operation  
            public const uint HS_CODE1 = 0x120055AA;        // Hand-Shake Code 1
            public const uint HS_CODE2 = 0x6700AA55;        // Hand-Shake Code 2
        }

        /// <summary>
        /// Codes written to MB_COMMAND_WORD to select an operation; the 0x5x codes are the ones
        /// whose callers wait for the command word to clear instead of polling the status word for
        /// completion.
        /// </summary>
        private class MbCommands
        {
            public const uint SWD_WRITE = 0x1;
            public const uint SWD_READ = 0x2;
            public const uint SWD_READ_BLK = 0x5;     // [AlgoSwdS32K1]
            public const uint SWD_COMPARE_BLK = 0x6;  // [AlgoSwdS32K1]         
            public const uint SWD_WRITE_MEM = 0x7;    // [AlgoSwdS32K1]
            public const uint SWD_READ_MEM = 0x8;     // [AlgoSwdS32K1]
            public const uint SWD_WRITE_CORE = 0xA;   // [AlgoSwdS32K1]
            public const uint SWD_COMPARE_CORE = 0xC; // [AlgoSwdS32K1]
            public const uint SWD_INIT = 0x10;        // [AlgoSwdS32K1]
            public const uint SWD_TRANSFER_DATA = 0x11; // [AlgoSwdS32K1]
            public const uint SWD_CALL_FLASH_DRIVER = 0x12; // [AlgoSwdS32K1]
            public const uint SWD_EXEC_FLASH_CMD = 0x13;    // [AlgoSwdS32K1]
            public const uint SWD_EXEC_PGMSEC_CMD = 0x14;   // [AlgoSwdS32K1]
            public const uint SWD_EXEC_PGMCHK_CMD = 0x15;   // [AlgoSwdS32K1]
            public const uint SWD_EXEC_PGM8_CMD = 0x16;     // [AlgoSwdS32K1]
            public const uint SWD_EXEC_RDONCE_CMD = 0x17;   // [AlgoSwdS32K1]
            public const uint SWD_EXEC_PGMONCE_CMD = 0x18;  // [AlgoSwdS32K1]

            public const uint SWD_EXEC_PGMSEC_DMA = 0x51;   // [AlgoSwdS32K1]
            public const uint SWD_EXEC_PGMCHK_DMA = 0x52;   // [AlgoSwdS32K1]
            public const uint SWD_READ_BLK_DMA = 0x55;      // [AlgoSwdS32K1]
            public const uint SWD_VERIFY_BLK_DMA = 0x56;    // [AlgoSwdS32K1]
        }

        /// <summary>
        /// Values the firmware can leave in the command word; SWD_VerifyBlock tests for
        /// STATUS_COMPARE_BLOCK_ERROR to know that PARAM_C..E hold mismatch details.
        /// </summary>
        private class MbErrors
        {
            public const uint STATUS_ERROR = 0xE000;
            public const uint STATUS_COMPARE_ERROR = 0xE010;
            public const uint STATUS_COMPARE_MEM_ERROR = 0xE011;
            public const uint STATUS_COMPARE_BLOCK_ERROR = 0xE012;
            public const uint STATUS_COMPARE_CORE_RDY_ERROR = 0xE013;
            public const uint STATUS_COMPARE_CORE_ERROR = 0xE014;

            public const uint STATUS_FLASH_CCIF_ERROR = 0xE110;
            public const uint STATUS_EEE_CCIF_ERROR = 0xE120;
            public const uint STATUS_FLASH_ERROR = 0xE130;

            public const uint STATUS_INVALID = 0xEEEE;
            public const uint STATUS_UNKNOWN_CMD_ERROR = 0xDEAD_C0DE;
        }
        #endregion

        /// <summary>
        /// MicroBlaze address of the data buffer used by block and program commands; with at most
        /// 1024 bytes it spans 0x1000..0x13FF and stays clear of the mailbox words.
        /// </summary>
        public const uint MB_DATA_BUFFER_START_ADDRESS = 0x1000;
        public const uint MB_MAX_BUFFER_SIZE_1kB = 1024;
        /// <summary>
        /// Timeouts in milliseconds for the polling helpers, which sleep 1 ms per attempt, so a
        /// timeout of n gives n+1 reads.
        /// </summary>
        public const uint TIMEOUT_DMA_OPERATION = 10000;
        public const uint TIMEOUT_100_MSEC = 100;

        private readonly IAlgoFpgaApi _api;
        /// <summary>
        /// Largest chunk staged in the data buffer per command; set once by the constructor and
        /// also passed to the firmware by SWD_StartWriteBlockDma.
        /// </summary>
        private uint _mbMaxDataBufferSize;

        public AlgoSwdDesignS32K1(IAlgoFpgaApi api, uint maxDataBufferSize)
        {
            _api = api;
            // Clamps to the 1 KiB buffer so no chunk can run into the mailbox words: 4096 becomes
            // 1024, 512 stays 512.
            _mbMaxDataBufferSize = maxDataBufferSize > MB_MAX_BUFFER_SIZE_1kB ? MB_MAX_BUFFER_SIZE_1kB : maxDataBufferSize;
            Logger.Debug($"AlgoSwdDesignS32K1 initialized with buffer size 0x{_mbMaxDataBufferSize:X}.");
        }
        /// <summary>
        /// Static, so it is initialized before any instance constructor runs and can be used by the
        /// constructor's log line.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        #region IMicroBlaze
        public byte[] GetByteCode()
        {
            // Returns the firmware image stored in the assembly resources.
            return AlgoSwdDesignObsariaS32K1.Properties.Resources.SdkSwdDesignS32K1;
        }
        /// <summary>
        /// Polls MB_STATUS_WORD every 1 ms until it reads zero, making timeoutMs+1 attempts (100 ms
        /// gives 101 reads, roughly 100 ms of sleep plus read time). A nonzero result means the
        /// firmware did not finish in time or reported an error; the error code, data and address
        /// words plus PARAM_E are then logged, and the last nonzero status is returned unchanged
        /// for the caller to treat as failure.
        /// </summary>
        public uint MbGetStatusWord(long timeoutMs)
        {
            // Starts nonzero so that a negative timeout, which runs no iteration, is returned as
            // failure.
            uint mbCommandWord = 1;
            int sleepMs = 1;
            var retryTimes = timeoutMs / sleepMs + 1;
            for (int i = 0; i < retryTimes; i++)
            {
                mbCommandWord = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (mbCommandWord == 0) break;
                Thread.Sleep(sleepMs);
            }
            if (mbCommandWord != 0)
            {
                uint errorCode = _api.MBReadMemory(MbRegister.MB_ERROR_CODE);
                uint errorData = _api.MBReadMemory(MbRegister.MB_ERROR_DATA);
                uint errorAddr = _api.MBReadMemory(MbRegister.MB_ERROR_ADDR);
                uint mbExpected = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                Logger.Info($" ### ErrLog: sts->0x{mbCommandWord:X8}, addr->0x{errorAddr:X8} (exp->0x{mbExpected:X8}, act->{errorData:X8}, ec->{errorCode:X8}) ###");
            }
            return mbCommandWord;
        }
        /// <summary>
        /// Waits for the firmware to clear MB_COMMAND_WORD after a DMA start command was written.
        /// Unlike MbGetStatusWord, it returns nothing and instead throws a ViperException with
        /// DeviceInitFailed if the word is still set after the timeout.
        /// </summary>
        public void MbGetControlWord(long timeoutMs = TIMEOUT_100_MSEC)
        {
            uint mbCommandWord = 1;
            int sleepMs = 1;
            var retryTimes = timeoutMs / sleepMs + 1;
            for (int i = 0; i < retryTimes; i++)
            {
                mbCommandWord = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (mbCommandWord == 0) break;
                Thread.Sleep(sleepMs);
            }
            if (mbCommandWord != 0)
            {
                throw new ViperException(ErrorCodes.DeviceInitFailed, "MB - DMA initialization failed. ");
            }
           
        }
        /// <summary>
        /// Waits up to 10 s for the status word. If it cleared, returns the firmware's error code
        /// instead and logs the error words when that code is nonzero. Zero therefore means
        /// finished with no recorded error, while a nonzero value is either the stuck status word
        /// or the error code.
        /// </summary>
        public uint MbWaitDma()
        {
            uint mbCommandWord = MbGetStatusWord(TIMEOUT_DMA_OPERATION);
            if (mbCommandWord == 0 )
            {
                mbCommandWord = _api.MBReadMemory(MbRegister.MB_ERROR_CODE);
                if (mbCommandWord != 0)
                {
                    uint errorCode = _api.MBReadMemory(MbRegister.MB_ERROR_CODE);
                    uint errorData = _api.MBReadMemory(MbRegister.MB_ERROR_DATA);
                    uint errorAddr = _api.MBReadMemory(MbRegister.MB_ERROR_ADDR);
                    Logger.Info($" ### err_code: 0x{errorCode:X8}, err_dat: 0x{errorData:X8}, err_addr: 0x{errorAddr:X8} ###"); 
                }
            }
            return mbCommandWord;
        }
        /// <summary>
        /// Passes apCswValue in PARAM_A and runs SWD_INIT; the status is not returned, so a failed
        /// init shows only in the log written by MbGetStatusWord.
        /// </summary>
        public void SwitchJtagToSwd(uint apCswValue)
        {
            _api.MBWriteMemory(apCswValue, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_INIT, MbRegister.MB_COMMAND_WORD);
            MbGetStatusWord(TIMEOUT_100_MSEC);
        }

        /// <summary>
        /// Performs one SWD transaction described by reqPacket, waiting up to 1000 ms. MB_DATA is
        /// copied into pReadData32 even after a failure, so check the return value before using it.
        /// </summary>
        public bool SWD_Read32(uint reqPacket, ref uint pReadData32)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_READ, MbRegister.MB_COMMAND_WORD);
            uint mbCommandWord = MbGetStatusWord(1000);
            pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);
            return mbCommandWord != 0 ? true : false;
        }

        /// <summary>
        /// Issues the same SWD_READ and compares only the masked bits on the host, returning true
        /// on timeout or mismatch. Example: expected 0x00000078 with mask 0x000000FF against a read
        /// of 0x12345678 gives 0x78 on both sides, so false (match) is returned.
        /// </summary>
        public bool SWD_Compare32(uint reqPacket, uint pCompareData32, uint pCompareMask32)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_READ, MbRegister.MB_COMMAND_WORD);
            uint mbCommandWord = MbGetStatusWord(TIMEOUT_100_MSEC);
            if (mbCommandWord != 0)
            {
                // A status failure is reported before MB_DATA is read, so no comparison takes
                // place.
                return mbCommandWord != 0 ? true : false;
            }
            var mbData = _api.MBReadMemory(MbRegister.MB_DATA);
            return ((mbData & pCompareMask32) == (pCompareData32 & pCompareMask32)) ? false : true;
        }

        /// <summary>
        /// Request goes in PARAM_A and data in PARAM_B before the command word is written; true
        /// means the status did not clear within 1000 ms.
        /// </summary>
        public bool SWD_Write32(uint reqPacket, uint dataPacket)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(dataPacket, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.SWD_WRITE, MbRegister.MB_COMMAND_WORD);
            uint mbCommandWord = MbGetStatusWord(1000);

            return mbCommandWord != 0 ? true : false;
        }

        /// <summary>
        /// Has the firmware read length bytes via SWD_READ_BLK into the MicroBlaze data buffer,
        /// then copies them out one 32-bit word at a time, least significant byte first. The loop
        /// steps by 4, so buffer needs room for offset plus length rounded up to a multiple of 4
        /// (length 6 writes 8 bytes). length is passed on as given and must fit the data buffer.
        /// </summary>
        public bool SWD_ReadBlock(uint reqPacket, byte[] buffer, uint offset, uint length)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.SWD_READ_BLK, MbRegister.MB_COMMAND_WORD);
            uint mbCommandWord = MbGetStatusWord(TIMEOUT_100_MSEC);
            if (mbCommandWord != 0)
            {
                Logger.Info($" SWD timeout detected at Read Block. MB status word: 0x{mbCommandWord:X}  ");
                return true;
            }
            for (uint i = 0; i < length; i += 4)
            {
                var readDword = _api.MBReadMemory(MB_DATA_BUFFER_START_ADDRESS + i);
                buffer[offset + i] = (byte)(readDword >> 0);
                buffer[offset + i + 1] = (byte)(readDword >> 8);
                buffer[offset + i + 2] = (byte)(readDword >> 16);
                buffer[offset + i + 3] = (byte)(readDword >> 24);
            }
            // Always false here, because a nonzero status has already returned true above.
            return mbCommandWord != 0 ? true : false;
        }

        /// <summary>
        /// Writes start address and length, issues SWD_READ_BLK_DMA, and only then starts the
        /// host-side DMA read of length bytes into data. Returns the raw status word after waiting
        /// up to 10 s, with zero meaning success.
        /// </summary>
        public uint SWD_ReadBlockDma(uint startAddress, uint length, byte[] data)
        {
            _api.MBWriteMemory(startAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(AlgoSwdDesignS32K1.MbCommands.SWD_READ_BLK_DMA, AlgoSwdDesignS32K1.MbRegister.MB_COMMAND_WORD);
            _api.StartReadDmaTransfer(data, (int)length);

            // Wait for MB and IP Block
            return MbGetStatusWord(TIMEOUT_DMA_OPERATION);
        }

        /// <summary>
        /// Starts a firmware-side verify of length bytes at startAddress and returns as soon as the
        /// command word clears, throwing if that takes over 100 ms. No result is read here;
        /// MbWaitDma is the method that collects status and error code after a DMA operation.
        /// </summary>
        public void SWD_StartVerifyBlockDma(uint startAddress, uint length)
        {
            _api.MBWriteMemory(startAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(AlgoSwdDesignS32K1.MbCommands.SWD_VERIFY_BLK_DMA, AlgoSwdDesignS32K1.MbRegister.MB_COMMAND_WORD);

            MbGetControlWord();
        }

        /// <summary>
        /// Same sequence as SWD_StartVerifyBlockDma, using the program-check DMA command.
        /// </summary>
        public void SWD_StartPgmChkBlockDma(uint startAddress, uint length)
        {
            _api.MBWriteMemory(startAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(AlgoSwdDesignS32K1.MbCommands.SWD_EXEC_PGMCHK_DMA, AlgoSwdDesignS32K1.MbRegister.MB_COMMAND_WORD);

            MbGetControlWord();
        }

        /// <summary>
        /// Packs length bytes into little-endian words in the data buffer and has the firmware
        /// compare them with target memory via SWD_COMPARE_BLK. It polls MB_COMMAND_WORD rather
        /// than the status word, since the block-compare error code appears there. Fail is set with
        /// expected, actual and offset on that error, or with the raw word if it has not cleared
        /// after 100 polls of 1 ms.
        /// </summary>
        public MbApiResponse SWD_VerifyBlock(uint reqPacket, byte[] buffer, uint offset, uint length)
        {
            MbApiResponse response = new MbApiResponse();
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);
            for (uint i = 0; i < length; i += 4)
            {
                // Example: bytes 0x78, 0x56, 0x34, 0x12 become 0x12345678. Four bytes are read per
                // step, so buffer must hold offset plus length rounded up to a multiple of 4.
                uint verifyDword = buffer[offset + i];
                verifyDword += (uint)(buffer[offset + i + 1] << 8);
                verifyDword += (uint)(buffer[offset + i + 2] << 16);
                verifyDword += (uint)(buffer[offset + i + 3] << 24);
                _api.MBWriteMemory(verifyDword, MB_DATA_BUFFER_START_ADDRESS + i);
            }
            _api.MBWriteMemory(MbCommands.SWD_COMPARE_BLK, MbRegister.MB_COMMAND_WORD);
            uint mbCommandWord = 1;
            for (int retryCount = 0; retryCount < 100; retryCount++)
            {
                mbCommandWord = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (mbCommandWord == 0) break;
                if (mbCommandWord == MbErrors.STATUS_COMPARE_BLOCK_ERROR)
                {
                    // For this error the firmware leaves the actual word in PARAM_C, the expected
                    // word in PARAM_D and the offset in PARAM_E.
                    var mbData = _api.MBReadMemory(MbRegister.MB_PARAM_C);
                    var mbVerify = _api.MBReadMemory(MbRegister.MB_PARAM_D);
                    var mbAddress = _api.MBReadMemory(MbRegister.MB_PARAM_E);
                    response.ResponseString = $"Verify Fail - Expected=0x{mbVerify:X8}, Actual=0x{mbData:X8}, Offset=0x{mbAddress:X8}";
                    response.Fail = true;
                    break;
                }
                Thread.Sleep(1);
            }
            // Any other nonzero word still set after the 100 polls is reported with its raw value;
            // a block-compare failure has already set Fail and keeps its detailed message.
            if (mbCommandWord != 0 && !response.Fail)
            {
                response.ResponseString = $"Verify Fail - MB command word: 0x{mbCommandWord:X}";
                response.Fail = true;
            }
            return response;
        }

        /// <summary>
        /// Reads one 32-bit word of target memory at address via SWD_READ_MEM with a 100 ms wait;
        /// like SWD_Read32, it copies MB_DATA even on failure.
        /// </summary>
        public bool SWD_ReadMem(ref uint pReadData32, uint address, string str = "")
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.SWD_READ_MEM, MbRegister.MB_COMMAND_WORD);
            uint mbCommandWord = MbGetStatusWord(TIMEOUT_100_MSEC);
            pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);
            return mbCommandWord != 0 ? true : false;
        }

        /// <summary>
        /// Writes data to target memory at address; true if the status does not clear within 100
        /// ms.
        /// </summary>
        public bool SWD_WriteMem(uint address, uint data)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MbCommands.SWD_WRITE_MEM, MbRegister.MB_COMMAND_WORD);
            uint mbCommandWord = MbGetStatusWord(TIMEOUT_100_MSEC);

            return mbCommandWord != 0 ? true : false;
        }

        /// <summary>
        /// Repeats the memory read until the masked value matches or maxRetries reads have been
        /// made, with no pause beyond the status polling. The address is written once because
        /// PARAM_A keeps it across the repeated commands. Returns true on a final mismatch or on
        /// the first status failure; maxRetries 0 runs no read and so returns true, logging zeros
        /// for status and data.
        /// </summary>
        public bool SWD_CompareMem(uint address, uint expected, uint mask, uint maxRetries = 1)
        {
            // Default values
            uint mbCommandWord = 0; 
            uint mbData = 0;
            bool retry = true;

            // Write address
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A);

            // Compare Register with Retries
            for (int i=0; (i < maxRetries) && retry; i++)
            {
                // Transfer */
                _api.MBWriteMemory(MbCommands.SWD_READ_MEM, MbRegister.MB_COMMAND_WORD);
                /* Wait to complete */
                mbCommandWord = MbGetStatusWord(TIMEOUT_100_MSEC);
                // A failed read returns at once and skips the mismatch log line below.
                if (mbCommandWord != 0)
                {
                    return mbCommandWord != 0 ? true : false;
                }
                mbData = _api.MBReadMemory(MbRegister.MB_DATA);
                // Example: expected 0x80, mask 0x80 and a read of 0x81 both mask to 0x80, so retry
                // becomes false and the loop ends.
                retry = ((expected & mask) == (mbData & mask)) ? false : true;
            }
            if (retry)
            {
                Logger.Info($" Status:0x{mbCommandWord:X} - CompareMem @ 0x{address:X8} - Actual:0x{mbData:X8} - Expected:0x{expected:X8} - Mask:0x{mask:X8}");
            }
            return retry;
        }

        /// <summary>
        /// Register number goes in PARAM_B and the value in PARAM_C, then SWD_WRITE_CORE runs;
        /// PARAM_A is not written by this command.
        /// </summary>
        public bool SWD_WriteCore(uint coreReg, uint data)
        {
            /* Write core reg address to write */
            _api.MBWriteMemory(coreReg, MbRegister.MB_PARAM_B);
            /*Write data to temporary register */
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_C);
            /* Write command SWD_WriteCore */
            _api.MBWriteMemory(MbCommands.SWD_WRITE_CORE, MbRegister.MB_COMMAND_WORD);
            /* Wait to complete */
            uint mbCommandWord = MbGetStatusWord(TIMEOUT_100_MSEC);

            return mbCommandWord != 0 ? true : false;
        }

        /// <summary>
        /// Hands register, expected value, mask and retry count to the firmware's SWD_COMPARE_CORE,
        /// then repeats the masked comparison on the host with the word left in MB_DATA. Returns
        /// true on status failure or mismatch.
        /// </summary>
        public bool SWD_CompareCore(uint coreReg, uint expected, uint mask, uint maxRetries = 0)
        {
            /* Write CODE_ADDR parameter */
            _api.MBWriteMemory(coreReg, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(expected, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_D);
            _api.MBWriteMemory(maxRetries, MbRegister.MB_PARAM_E);
            /* Write command SWD_CompareCore */
            _api.MBWriteMemory(MbCommands.SWD_COMPARE_CORE, MbRegister.MB_COMMAND_WORD);
            /* Wait to complete */
            uint mbCommandWord = MbGetStatusWord(TIMEOUT_100_MSEC);
            if (mbCommandWord != 0)
            {
                return mbCommandWord != 0 ? true : false;
            }
            /* Read error flags */
            uint mbData = _api.MBReadMemory(MbRegister.MB_DATA);

            return ((expected & mask) == (mbData & mask)) ? false : true; ;
        }

        /// <summary>
        /// Copies length bytes from buffer to target memory in chunks of at most
        /// _mbMaxDataBufferSize, each staged at 0x1000 and written by SWD_TRANSFER_DATA at the
        /// matching device address. Example with a 1024-byte limit: 2500 bytes go as 1024, 1024 and
        /// 452 at startAddress, +0x400 and +0x800. The first chunk whose status does not clear
        /// within 2 s stops the loop and is logged together with MB_DATA.
        /// </summary>
        public bool SWD_TransferData(uint startAddressInDeviceMemory, byte[] buffer, uint offset, uint length)
        {
            // Starts nonzero, so length 0 runs no chunk and is reported as failure.
            uint mbCommandWord = 1;
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            uint usedBufferLength = 0;
            uint remainingBufferLength = length;
            while (remainingBufferLength > 0)
            {
                uint currentBufferLength = remainingBufferLength > _mbMaxDataBufferSize ? _mbMaxDataBufferSize : remainingBufferLength;
                byte[] currentData = new byte[currentBufferLength];
                // offset plus the bytes already sent is cast to int for Array.Copy, so it must
                // stay within int range and within buffer.
                Array.Copy(buffer, (int)(offset+ usedBufferLength), currentData, 0, currentBufferLength);
                /* Write address */
                _api.MBWriteMemory(startAddressInDeviceMemory+ usedBufferLength, MbRegister.MB_PARAM_A);
                /* Write length */
                _api.MBWriteMemory(currentBufferLength, MbRegister.MB_DATA_LENGTH);
                /* Copy buffer data to MB data buffer */
                _api.MBWriteMemory(currentData, MB_DATA_BUFFER_START_ADDRESS, currentBufferLength);
                _api.MBWriteMemory(MbCommands.SWD_TRANSFER_DATA, MbRegister.MB_COMMAND_WORD);
                mbCommandWord = MbGetStatusWord(2000);
                // Counters advance before the failure check, but a failure leaves the loop right
                // after, so later chunks are not sent.
                usedBufferLength += currentBufferLength;
                remainingBufferLength -= currentBufferLength;
                if (mbCommandWord != 0)
                {
                    break;
                }
            }

            if (mbCommandWord != 0)
            {
                uint mbCommandStatus = _api.MBReadMemory(MbRegister.MB_DATA);
                Logger.Info($" SWD timeout detected at TransferData. MB status word: 0x{mbCommandWord:X}. (FOPT..FSTAT: 0x{mbCommandStatus:X})");
                return true; // Bail out
            }
            else
            {
                return mbCommandWord != 0 ? true : false;
            }
        }

        /// <summary>
        /// Reads the stack pointer and entry address from the first two little-endian words of the
        /// driver image and forces bit 0 of the entry address to 1. It stores both, plus the
        /// parameter and buffer base addresses, in the driver mailbox words, then copies the whole
        /// image with SWD_TransferData. The image must be at least 8 bytes long, and the mailbox
        /// words stay set even if the copy fails.
        /// </summary>
        public bool SWD_SetupFlashDriver(byte[] flashDriver, uint startAddressInDeviceMemory, uint prmBaseAddress, uint bufferBaseAddress)
        {
            // flashDriverSP = word[3:0] of flashDriver
            var flashDriverSP = (uint)((flashDriver[3] << 24) | (flashDriver[2] << 16) | (flashDriver[1] << 8) | flashDriver[0]);
            // Example: bytes 0x00, 0x04, 0x00, 0x20 at indexes 4..7 give 0x20000400, and the OR
            // makes it 0x20000401.
            var flashDriverPC = (uint)((flashDriver[7] << 24) | (flashDriver[6] << 16) | (flashDriver[5] << 8) | flashDriver[4] | 0x1);
            /* Setup stack pointer */
            _api.MBWriteMemory(flashDriverSP, MbRegister.MB_DRV_SP);
            /* Setup program counter */
            _api.MBWriteMemory(flashDriverPC, MbRegister.MB_DRV_PC);
            /* Setup parameter base address */
            _api.MBWriteMemory(prmBaseAddress, MbRegister.MB_DRV_PARAM_START);
            /* Setup buffer base address */
            _api.MBWriteMemory(bufferBaseAddress, MbRegister.MB_DRV_BUFFER_START);
            /* Save driver to device memory */
            return SWD_TransferData(startAddressInDeviceMemory, flashDriver, 0, (uint)flashDriver.Length);
        }

        /// <summary>
        /// Runs one flash command via SWD_EXEC_FLASH_CMD with the command byte in bits 31..24 of
        /// PARAM_A and the address in the low bits, plus two extra parameter words. Example:
        /// command 0x09 with address 0x1000 gives 0x09001000; address bits above 23 would be ORed
        /// into the command byte. Waits up to 5 s and logs MB_DATA on failure.
        /// </summary>
        public bool SWD_ExecuteFlashCommand(byte flashCommand, uint flashAddress = 0, uint fccob4_7 = 0, uint fccob8_b = 0)
        {
            /* Write CCOBIX + param address A */
            _api.MBWriteMemory((uint)(flashCommand << 24) | flashAddress, MbRegister.MB_PARAM_A);
            /* Write param Data B */
            _api.MBWriteMemory(fccob4_7, MbRegister.MB_PARAM_B);
            /* Write param Data C */
            _api.MBWriteMemory(fccob8_b, MbRegister.MB_PARAM_C);
            /* Write command SWD_EXEC_FLASH_CMD */
            _api.MBWriteMemory(MbCommands.SWD_EXEC_FLASH_CMD, MbRegister.MB_COMMAND_WORD);
            // Wait to complete
            uint mbCommandWord = MbGetStatusWord(5000);
            if (mbCommandWord != 0)
            {
                uint mbCommandStatus = _api.MBReadMemory(MbRegister.MB_DATA);
                Logger.Info($" SWD timeout detected at ExecuteFlashCommand. MB status word: 0x{mbCommandWord:X}. (FOPT..FSTAT: 0x{mbCommandStatus:X})");
                return true; // Bail out
            }
            else
            {
                return mbCommandWord != 0 ? true : false;
            }
        }

        /// <summary>
        /// Stages buffer in the data buffer and runs SWD_EXEC_PGMSEC_CMD for blockStartAddress,
        /// with phraseNr in the upper half of PARAM_C (phraseNr 4 becomes 0x00040000). Waits up to
        /// 5 s and logs MB_DATA on failure.
        /// </summary>
        public bool SWD_ExecutePgmSectionCommand(uint blockStartAddress, byte[] buffer, uint phraseNr)
        {
            uint bufferSize = (uint)buffer.Length;
            // Checked against the clamped size rather than the 1 KiB constant, so a smaller
            // configured buffer also refuses larger buffers; nothing is written to the mailbox
            // before this return.
            if (bufferSize > _mbMaxDataBufferSize)
            {
                Logger.Info($" Buffer size 0x{bufferSize:X} exceeds maximum (0x{_mbMaxDataBufferSize:X})!");
                return true;
            }

            /* Write Data Buffer Address */
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            /* Write param DataLength */
            _api.MBWriteMemory(bufferSize, MbRegister.MB_DATA_LENGTH);
            /* Write param Code Address */
            _api.MBWriteMemory(blockStartAddress, MbRegister.MB_PARAM_B);
            /* Write param Phrase Number */
            _api.MBWriteMemory(((phraseNr) << (16)), MbRegister.MB_PARAM_C);            
            /* Copy buffer data to MB data buffer */
            _api.MBWriteMemory(buffer, MB_DATA_BUFFER_START_ADDRESS);

            /* Write command SWD_EXEC_PGMSEC_CMD */
            _api.MBWriteMemory(MbCommands.SWD_EXEC_PGMSEC_CMD, MbRegister.MB_COMMAND_WORD);
            // Wait to complete
            uint mbCommandWord = MbGetStatusWord(5000);
            if (mbCommandWord != 0)
            {
                uint mbCommandStatus = _api.MBReadMemory(MbRegister.MB_DATA);
                Logger.Info($" SWD timeout detected at ExecutePgmSectionCommand. MB status word: 0x{mbCommandWord:X}. (FOPT..FSTAT: 0x{mbCommandStatus:X})");
                return true; // Bail out
            }
            else
            {
                return mbCommandWord != 0 ? true : false;
            }
        }

        /// <summary>
        /// Sends area start, area size, the clamped buffer size and the phrase size, then issues
        /// SWD_EXEC_PGMSEC_DMA. It returns once the command word clears and throws if that takes
        /// over 100 ms; the program result is not read here.
        /// </summary>
        public void SWD_StartWriteBlockDma(uint areaStartAddress, uint areaSize, uint phraseSize)
        {
            /* Write param Code Address */
            _api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A);
            /* Write param DataLength */
            _api.MBWriteMemory(areaSize, MbRegister.MB_DATA_LENGTH);
            /* Write param Buffer Size */
            _api.MBWriteMemory(_mbMaxDataBufferSize, MbRegister.MB_PARAM_B);
            /* Write param Phrase Size */
            _api.MBWriteMemory(phraseSize, MbRegister.MB_PARAM_C);
            /* Write command SWD_EXEC_PGMSEC_DMA */
            _api.MBWriteMemory(MbCommands.SWD_EXEC_PGMSEC_DMA, MbRegister.MB_COMMAND_WORD);

            // Wait to send readback and compare commands 
            MbGetControlWord();
        }

        /// <summary>
        /// Same size check and staging as SWD_ExecutePgmSectionCommand, but runs SWD_EXEC_PGM8_CMD
        /// and sends no phrase number.
        /// </summary>
        public bool SWD_ExecutePgmPhraseCommand(uint blockStartAddress, byte[] buffer)
        {
            uint bufferSize = (uint)buffer.Length;
            if (bufferSize > _mbMaxDataBufferSize)
            {
                Logger.Info($" Buffer size 0x{bufferSize:X} exceeds maximum (0x{_mbMaxDataBufferSize:X})!");
                return true;
            }

            /* Write Data Buffer Address */
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            /* Write param DataLength */
            _api.MBWriteMemory(bufferSize, MbRegister.MB_DATA_LENGTH);
            /* Write param Code Address */
            _api.MBWriteMemory(blockStartAddress, MbRegister.MB_PARAM_B);
            /* Copy buffer data to MB data buffer */
            _api.MBWriteMemory(buffer, MB_DATA_BUFFER_START_ADDRESS);

            /* Write command SWD_EXEC_PGM8_CMD */
            _api.MBWriteMemory(MbCommands.SWD_EXEC_PGM8_CMD, MbRegister.MB_COMMAND_WORD);
            // Wait to complete
            uint mbCommandWord = MbGetStatusWord(5000);
            if (mbCommandWord != 0)
            {
                uint mbCommandStatus = _api.MBReadMemory(MbRegister.MB_DATA);
                Logger.Info($" SWD timeout detected at ExecutePgmPhraseCommand. MB status word: 0x{mbCommandWord:X}. (FOPT..FSTAT: 0x{mbCommandStatus:X})");
                return true; // Bail out
            }
            else
            {
                return mbCommandWord != 0 ? true : false;
            }
        }

        /// <summary>
        /// Same sequence as SWD_ExecutePgmPhraseCommand with SWD_EXEC_PGMCHK_CMD; true covers a
        /// refused size as well as a status that does not clear within 5 s.
        /// </summary>
        public bool SWD_ExecutePgmCheckCommand(uint blockStartAddress, byte[] buffer)
        {
            uint bufferSize = (uint)buffer.Length;
            if (bufferSize > _mbMaxDataBufferSize)
            {
                Logger.Info($" Buffer size 0x{bufferSize:X} exceeds maximum (0x{_mbMaxDataBufferSize:X})!");
                return true;
            }

            /* Write Data Buffer Address */
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            /* Write param DataLength */
            _api.MBWriteMemory(bufferSize, MbRegister.MB_DATA_LENGTH);
            /* Write param Code Address */
            _api.MBWriteMemory(blockStartAddress, MbRegister.MB_PARAM_B);
            /* Copy buffer data to MB data buffer */
            _api.MBWriteMemory(buffer, MB_DATA_BUFFER_START_ADDRESS);

            /* Write command SWD_EXEC_PGMCHK_CMD */
            _api.MBWriteMemory(MbCommands.SWD_EXEC_PGMCHK_CMD, MbRegister.MB_COMMAND_WORD);
            // Wait to complete
            uint mbCommandWord = MbGetStatusWord(5000);
            if (mbCommandWord != 0)
            {
                uint mbCommandStatus = _api.MBReadMemory(MbRegister.MB_DATA);
                Logger.Info($" SWD timeout detected at SWD_ExecutePgmCheckCommand. MB status word: 0x{mbCommandWord:X}. (FOPT..FSTAT: 0x{mbCommandStatus:X})");
                return true; // Bail out
            }
            else
            {
                return mbCommandWord != 0 ? true : false;
            }
        }

        /// <summary>
        /// Stages buffer and runs SWD_EXEC_PGMONCE_CMD with startRecord in PARAM_A. Unlike the
        /// other program commands, the buffer length is not compared with the clamped size, so it
        /// must fit the 1 KiB data buffer. A 1 ms pause comes before the 100 ms status poll.
        /// </summary>
        public bool SWD_ExecutePgmOnceCommand(uint startRecord, byte[] buffer)
        {
            /* Write Start Record */
            _api.MBWriteMemory(startRecord, MbRegister.MB_PARAM_A);
            /* Write Data Buffer Address */
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            /* Write param DataLength */
            _api.MBWriteMemory((uint)buffer.Length, MbRegister.MB_DATA_LENGTH);
            /* Copy buffer data to MB data buffer */
            _api.MBWriteMemory(buffer, MB_DATA_BUFFER_START_ADDRESS);

            /* Write command SWD_EXEC_PGMONCE_CMD */
            _api.MBWriteMemory(MbCommands.SWD_EXEC_PGMONCE_CMD, MbRegister.MB_COMMAND_WORD);
            // FSTAT Wait
            Thread.Sleep(1);
            // Wait to complete
            uint mbCommandWord = MbGetStatusWord(TIMEOUT_100_MSEC);
            if (mbCommandWord != 0)
            {
                uint mbCommandStatus = _api.MBReadMemory(MbRegister.MB_DATA);
                Logger.Info($" SWD timeout detected at ExecutePgmOnceCommand. MB status word: 0x{mbCommandWord:X}. (FOPT..FSTAT: 0x{mbCommandStatus:X})");
                return true; // Bail out
            }
            else
            {
                return mbCommandWord != 0 ? true : false;
            }
        }

        /// <summary>
        /// Runs SWD_EXEC_RDONCE_CMD for areaSize bytes from startRecord, then copies the data
        /// buffer into buffer from index 0 in little-endian words. buffer must hold areaSize
        /// rounded up to a multiple of 4. On status failure, buffer is left unchanged and true is
        /// returned.
        /// </summary>
        public bool SWD_ExecuteRdOnceCommand(uint startRecord, byte[] buffer, uint areaSize)
        {
            /* Write Start Record */
            _api.MBWriteMemory(startRecord, MbRegister.MB_PARAM_A);
            /* Write Data Buffer Address */
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            /* Write param DataLength */
            _api.MBWriteMemory(areaSize, MbRegister.MB_DATA_LENGTH);

            /* Write command SWD_EXEC_RDONCE_CMD */
            _api.MBWriteMemory(MbCommands.SWD_EXEC_RDONCE_CMD, MbRegister.MB_COMMAND_WORD);
            // Wait to complete
            uint mbCommandWord = MbGetStatusWord(TIMEOUT_100_MSEC);
            if (mbCommandWord != 0)
            {
                uint mbCommandStatus = _api.MBReadMemory(MbRegister.MB_DATA);
                Logger.Info($" SWD timeout detected at ExecuteRdOnceCommand. MB status word: 0x{mbCommandWord:X}. (FOPT..FSTAT: 0x{mbCommandStatus:X})");
                return true; // Bail out
            }
            for (uint i = 0; i < areaSize; i += 4)
            {
                var readDword = _api.MBReadMemory(MB_DATA_BUFFER_START_ADDRESS + i);
                buffer[i] = (byte)(readDword >> 0);
                buffer[i + 1] = (byte)(readDword >> 8);
                buffer[i + 2] = (byte)(readDword >> 16);
                buffer[i + 3] = (byte)(readDword >> 24);
            }
            // Always false here, because a nonzero status has already returned true above.
            return mbCommandWord != 0 ? true : false;
        }
    }
    #endregion
}
