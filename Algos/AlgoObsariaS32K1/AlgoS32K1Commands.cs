/*
 * Drives flash erase, program, verify, read and program-once record operations on an S32K1 device
 * through the SWD design object held in the shared parameters. WriteUserObjectToMemory chains the
 * steps: a BlankCheckBlock pass that reads memory through ReadBlock, an erase through EraseBlock
 * and EraseSector, a second check, then WriteBlock with the buffer padded to the minimum write
 * unit. The write and program paths split data into packets no larger than a quarter of
 * FlexRamSize. Data flash addresses are moved from the FLEXNVM_START_ADDRESS window to
 * FLEXNVM_BASE_OFFSET before they are sent. The erase methods report failure as a true flag, while
 * the write, program, verify and read methods throw ViperException.
 */
using System;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using ViperExceptions;
using AlgoSwd;

namespace AlgoObsariaS32K1
{
    [Serializable]
    public class AlgoS32K1Commands
    {
        #region Variables

        /// <summary>
        /// Supplies the SWD design object that runs every command, plus DutId for messages,
        /// FlexRamSize for packet sizing and ApCswInitValue for ReadBlock.
        /// </summary>
        private S32K1Params _params;

        // This is the FPGA API object that is passed on at the S32K1Algo classRefs level
        // and passed on at the S32K1Commands object level.
        // As some support switching hardware API (such as DAK, Xiphos, FlexAdapter, etc.)
        // these are set on an algo-object level.
        private IAlgoFpgaApi _fpgaApi;

        /// <summary>
        /// Largest chunk given to one program command, set once in the constructor; for example, a
        /// FlexRamSize of 4096 gives 1024-byte packets.
        /// </summary>
        private readonly uint _maxDataPacketSize;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion

        #region Initialization

        /// <summary>
        /// Creates ObsariaAlgo specific commands object. 	/// 
        /// </summary>
        /// <param name="fpgaApi"></param>
        /// <param name="parameters"></param>
        public AlgoS32K1Commands(IAlgoFpgaApi fpgaApi, S32K1Params parameters)
        {
            _fpgaApi = fpgaApi;
            _params = parameters;

            _maxDataPacketSize = _params.FlexRamSize / 4;
        }

        #endregion

        #region Memory Commands

        //returns true if error.
        public bool EraseSector(MemoryDescriptor memDescriptor, uint sectorStartAddress)
        {
            // Data flash addresses are translated from the FLEXNVM_START_ADDRESS window to the
            // FLEXNVM_BASE_OFFSET window before the flash command is sent; program flash addresses
            // pass through unchanged.
            if (memDescriptor.NvmType == S32K1NvmTypes.DataFlash)
            {
                sectorStartAddress -= S32K1Const.FLEXNVM_START_ADDRESS;
                sectorStartAddress += S32K1Const.FLEXNVM_BASE_OFFSET;
            }

            return
                _params.AlgoSwdDesignS32K1.SWD_ExecuteFlashCommand((byte)FlashCommand.EraseSector, sectorStartAddress, 0, 0);
        }

        //returns true if error.
        //I maintained this function to gradually support deprecated functionality for human custom testing.
        public bool EraseBlock(MemoryDescriptor memDescriptor, uint sectorStartAddress, uint areaSize)
        {
            bool retError = false;
            // Any NVM type other than program or data flash is treated as nothing to do and
            // reports no error.
            if (memDescriptor.NvmType != S32K1NvmTypes.ProgramFlash && 
                memDescriptor.NvmType != S32K1NvmTypes.DataFlash) 
            {
                return false;
            }

            //Figure out how many sectors are required, divide by Sector-size... 
            uint numberOfSectorsToErase = (areaSize / memDescriptor.SectorSize);
            // Rounds the sector count up so that a partial trailing sector is still erased:
            // areaSize 5000 with SectorSize 4096 gives 1 plus 1, so two sectors. An areaSize of 0
            // erases nothing and returns false.
            if (areaSize % memDescriptor.SectorSize != 0)
            {
                numberOfSectorsToErase++;
            }

            // Sectors are addressed from sectorStartAddress in SectorSize steps, and EraseSector
            // does the data flash translation on each call, so callers pass the untranslated
            // address. The loop stops at the first failing sector and returns its error flag.
            for (uint loop = 0; loop < numberOfSectorsToErase; loop++)
            {
                retError = EraseSector(
                    memDescriptor,
                    sectorStartAddress + memDescriptor.SectorSize * (loop));
                if (retError)
                {
                    break;
                }
            }

            return retError;
        }


        /// <summary>
        /// Programs areaSize bytes of buffer from startAddress, with the path chosen by NVM type,
        /// and throws DeviceCommFail naming the failing chunk's range when any SWD step reports an
        /// error; buffer must hold at least areaSize bytes.
        /// </summary>
        public void WriteBlock(MemoryDescriptor memDescriptor, uint startAddress, uint areaSize, byte[] buffer)
        {
            bool retError = false;
            uint numBytes = 0;
            uint idxNo = 0;
            uint remainingBytes = areaSize;

            switch (memDescriptor.NvmType)
            {
                case S32K1NvmTypes.ProgramFlash:
                    while (remainingBytes > 0)
                    {
                        // With a 1024-byte cap, 2500 bytes go out as chunks of 1024, 1024 and 452.
                        numBytes = (remainingBytes > _maxDataPacketSize) ? _maxDataPacketSize : remainingBytes;

                        var buff = new byte[numBytes];
                        Array.Copy(buffer, idxNo, buff, 0, numBytes);

                        //Check to see if we should be sending a 4x32 or 2x64 pattern...
                        if (numBytes % 16 != 0)
                        {
                            // A chunk whose length is not a multiple of 16, such as a trailing 452
                            // bytes, uses the phrase command. Multiples of 16 use the section
                            // command with a word count of numBytes/16 when interleaved or
                            // numBytes/8 otherwise, so 1024 bytes gives 64 or 128.
                            retError = _params.AlgoSwdDesignS32K1.SWD_ExecutePgmPhraseCommand(startAddress + idxNo, buff);
                        }
                        else
                        {
                            //EXEC_PGM_SECTION..  We need to send the number of words (rounded up) to program.. 
                            uint currNumWords = memDescriptor.Interleaved ? (numBytes / 16) : (numBytes / 8);

                            //this should work.. checked with PE.. Could break if we want to combine multiple buffers .....
                            retError = _params.AlgoSwdDesignS32K1.SWD_ExecutePgmSectionCommand(startAddress + idxNo, buff, currNumWords);
                        }

                        // On failure, idxNo and numBytes are left pointing at the failing chunk,
                        // and the error message after the switch uses them.
                        if (retError)
                        {
                            break;
                        }

                        //increment counters... 
                        idxNo += numBytes;
                        remainingBytes -= numBytes;
                    }

                    break;

                // Data flash uses the same chunking as program flash once startAddress is
                // translated into the FLEXNVM_BASE_OFFSET window.
                case S32K1NvmTypes.DataFlash:
                    //Partition memory seems to end at 0x1003C5FF
                    //Valid address range are 0x1000_0000, 0x1003_C5FF
                    startAddress -= S32K1Const.FLEXNVM_START_ADDRESS;
                    startAddress += S32K1Const.FLEXNVM_BASE_OFFSET;

                    while (remainingBytes > 0)
                    {
                        numBytes = (remainingBytes > _maxDataPacketSize) ? _maxDataPacketSize : remainingBytes;

                        var buff = new byte[numBytes];
                        Array.Copy(buffer, idxNo, buff, 0, numBytes);

                        //Check to see if we should be sending a 4x32 or 2x64 pattern...
                        if (numBytes % 16 != 0)
                        {
                            retError = _params.AlgoSwdDesignS32K1.SWD_ExecutePgmPhraseCommand(startAddress + idxNo, buff);
                        }
                        else
                        {
                            //EXEC_PGM_SECTION..  We need to send the number of words (rounded up) to program.. 
                            uint currNumWords = memDescriptor.Interleaved ? (numBytes / 16) : (numBytes / 8);
                            retError = _params.AlgoSwdDesignS32K1.SWD_ExecutePgmSectionCommand(startAddress + idxNo, buff, currNumWords);
                        }

                        if (retError)
                        {
                            break;
                        }

                        //increment counters... 
                        idxNo += numBytes;
                        remainingBytes -= numBytes;
                    }

                    // startAddress is shifted by 0x0F800000 after the loop, and the error message
                    // below is built from this shifted value.
                    startAddress += 0x0F800000;

                    break;

                case S32K1NvmTypes.EeeProm:
                    // EEPROM is written one 32-bit word at a time: S32K1Helper turns each four
                    // bytes of buffer into a uint, and SWD_WriteMem writes it directly.
                    numBytes = 4;
                    
                    while (remainingBytes > 0)
                    {
                        uint buff = S32K1Helper.UintFromByteArray(buffer, idxNo);

                        retError = _params.AlgoSwdDesignS32K1.SWD_WriteMem(startAddress + idxNo, buff);
                        // After each successful word write, SWD_CompareMem checks FTFC_FSTAT with
                        // FSTAT32_EEERDY_MASK as both mask and expected value and 5 as its last
                        // argument; a write or check failure stops the loop.
                        if (!retError)
                        {
                            //wait for flash... 
                            retError = _params.AlgoSwdDesignS32K1.SWD_CompareMem(
                                S32K1Registers.FTFC_FSTAT_ADDRESS,
                                S32K1Const.FSTAT32_EEERDY_MASK,
                                S32K1Const.FSTAT32_EEERDY_MASK,
                                5);
                        }

                        if (retError)
                        {
                            break;
                        }

                        idxNo += numBytes;
                        remainingBytes -= numBytes;
                    }

                    break;

                // Any other NVM type is rejected with IncorrectParameter before anything is
                // written.
                default:
                    throw new ViperException(ErrorCodes.IncorrectParameter,
                        "Memory type not supported by WriteBlock command.");
            }

            if (retError)
            {
                // The range covers the failed chunk: with startAddress 0x1000, a failure on the
                // second 1024-byte program flash chunk reports 0x00001400-0x000017FF.
                uint startAddr = startAddress + idxNo;
                uint endAddr = startAddress + idxNo + numBytes - 1;

                throw new ViperException(ErrorCodes.DeviceCommFail,
                    $"Write command failed in address range: 0x{startAddr:X8}-0x{endAddr:X8}. ");
            }
        }

        /// <summary>
        /// Reads the area back through ReadBlock and compares it byte by byte with buffer. At the
        /// first mismatch it logs the whole read-back buffer and throws DeviceVerifyErased.
        /// </summary>
        public void VerifyBlock(uint startAddress, uint areaSize, byte[] buffer)
        {
            //Checking the last bytes of the file, that are NOT 4 byte aligned, causes problems..
            //only verify to the end of the areaSize
            //the device will verify the packet 4x byte aligned...
            //If it fails, it will gen an exception as we want. 

            uint deviceBytesToRead = areaSize;
            if (areaSize % 4 != 0)
            {
                // The read length is rounded up to whole 32-bit words, so 10 becomes 12, but only
                // the first areaSize bytes are compared.
                deviceBytesToRead = ((areaSize) / 4 + 1) * 4;
            }

            var readbuff = new byte[deviceBytesToRead];

            ReadBlock(startAddress, deviceBytesToRead, readbuff);

            for (int i = 0; i < areaSize; i++)
            {
                if (readbuff[i] == buffer[i])
                {
                    continue;
                }

                S32K1Helper.WriteBufferToLogFile($" **** DUT {_params.DutId}: Device Data: ", readbuff, true);
                // The reported address is startAddress plus the mismatching offset, so a mismatch
                // at index 5 from 0x2000 reports 0x2005.
                throw new ViperException(ErrorCodes.DeviceVerifyErased, 
                    $"DUT {_params.DutId} Verify Failed at Addr: 0x{startAddress + i:X} - Exp: 0x{buffer[i]:X2}   Data: 0x{readbuff[i]:X2} ");
            }
        }

        /// <summary>
        /// Reads areaSize bytes from a program-once record through the read-once command and
        /// compares them with buffer.
        /// </summary>
        public void VerifyPifr(uint startAddress, uint areaSize, byte[] buffer)
        {
            // The record index is the byte offset from PF_IFR_START_ADDRESS divided by
            // PF_IFR_RECORD_SIZE; integer division drops any offset within a record.
            uint readOnceAddress = (startAddress - S32K1Const.PF_IFR_START_ADDRESS) / S32K1Const.PF_IFR_RECORD_SIZE;
            byte[] readbuff = new byte[areaSize];

            // A failed read-once command throws before any comparison and reports the whole
            // requested range.
            bool retError = _params.AlgoSwdDesignS32K1.SWD_ExecuteRdOnceCommand(readOnceAddress, readbuff, areaSize);
            if (retError)
            {
                throw new ViperException(ErrorCodes.DeviceVerifyErased,
                    $"DUT {_params.DutId}ReadOnce command failed in address range: 0x{startAddress:X8}-0x{startAddress + areaSize - 1:X8}. ");
            }

            for (int i = 0; i < areaSize; i++)
            {
                if (readbuff[i] == buffer[i])
                {
                    continue;
                }

                S32K1Helper.WriteBufferToLogFile($" **** DUT {_params.DutId}: Device PIFR Data: ", readbuff, true);
                throw new ViperException(ErrorCodes.DeviceVerifyErased, 
                    $"DUT {_params.DutId} Verify Failed at Addr: 0x{startAddress + i:X} - Exp: 0x{buffer[i]:X2}   Data: 0x{readbuff[i]:X2} ");
            }
        }

        public void ProgramPifr(uint startAddress, uint areaSize, byte[] buffer)
        {
            // Uses the same record-index arithmetic as VerifyPifr and sends the first areaSize
            // bytes of buffer in a single program-once command; buffer must hold at least areaSize
            // bytes.
            uint progOnceAddress = (startAddress - S32K1Const.PF_IFR_START_ADDRESS) / S32K1Const.PF_IFR_RECORD_SIZE;
            byte[] progbuff = new byte[areaSize];
            Array.Copy(buffer, 0, progbuff, 0, areaSize);

            bool retError = _params.AlgoSwdDesignS32K1.SWD_ExecutePgmOnceCommand(progOnceAddress, progbuff);
            if (retError)
            {
                throw new ViperException(ErrorCodes.DeviceCommFail,
                    $"DUT {_params.DutId} ProgramOnce command failed in address range: 0x{startAddress:X8}-0x{startAddress + areaSize - 1:X8}. ");
            }
        }

        /// <summary>
        /// Sends the data through the program-check command in packets of at most
        /// _maxDataPacketSize and throws DeviceCommFail with the failing packet's range on the
        /// first error.
        /// </summary>
        public void ProgramCheckBlock(MemoryDescriptor memDescriptor, uint startAddress, uint areaSize, byte[] buffer)
        {
            bool retError = false;
            byte[] dataBuffer;
            uint deviceBytesToProgram;

            //Checking the last bytes of the file, that are NOT 4 byte aligned, causes problems..
            //We will need to pad the last bytes of the file with FF...
            if (areaSize % 4 != 0)
            {
                // The length is rounded up to whole 32-bit words and the buffer is extended to
                // that length with FLASH_BLANK_BYTE, so 10 bytes become 12 with two blank bytes.
                // Aligned input is used as is.
                deviceBytesToProgram = ((areaSize) / 4 + 1) * 4;
                dataBuffer = buffer.AppendPadding((int)deviceBytesToProgram, S32K1Const.FLASH_BLANK_BYTE).ToArray();
            }
            else
            {
                deviceBytesToProgram = areaSize;
                dataBuffer = buffer;
            }

            //Partition memory seems to end at 0x1003C5FF
            //Valid address range are 0x1000_0000, 0x1003_C5FF
            if (memDescriptor.NvmType == S32K1NvmTypes.DataFlash)
            {
                // Data flash addresses are translated in the same way as in WriteBlock.
                startAddress -= S32K1Const.FLEXNVM_START_ADDRESS;
                startAddress += S32K1Const.FLEXNVM_BASE_OFFSET;
            }

            uint numBytes = 0;
            uint idxNo = 0;
            uint remainingBytes = deviceBytesToProgram;

            while (remainingBytes > 0)
            {
                numBytes = (remainingBytes > _maxDataPacketSize) ? _maxDataPacketSize : remainingBytes;

                byte[] buff = new byte[numBytes];
                Array.Copy(dataBuffer, idxNo, buff, 0, numBytes);
                retError = _params.AlgoSwdDesignS32K1.SWD_ExecutePgmCheckCommand(startAddress + idxNo, buff);

                if (retError)
                {
                    break;
                }

                //increment counters... 
                idxNo += numBytes;
                remainingBytes -= numBytes;
            }

            if (retError)
            {
                if (memDescriptor.NvmType == S32K1NvmTypes.DataFlash)
                {
                    // Before the range is reported, a data flash address gets 0x0F800000 added,
                    // the same shift WriteBlock applies.
                    startAddress += 0x0F800000;
                }

                uint startAddr = startAddress + idxNo;
                uint endAddr = startAddress + idxNo + numBytes - 1;

                throw new ViperException(ErrorCodes.DeviceCommFail,
                    $"DUT {_params.DutId} ProgramCheckBlock command failed in address range: 0x{startAddr:X8}-0x{endAddr:X8}. ");
            }
        }

        /// <summary>
        /// Returns true as soon as any of the first areaSize bytes differs from FLASH_BLANK_BYTE,
        /// and false when all of them match or areaSize is 0. WriteUserObjectToMemory treats true
        /// as the signal to erase. Like VerifyBlock, it rounds the read up to whole 32-bit words.
        /// </summary>
        public bool BlankCheckBlock(uint startAddress, uint areaSize)
        {
            bool blockIsBlank = false;

            uint deviceBytesToRead = areaSize;
            if (areaSize % 4 != 0)
            {
                deviceBytesToRead = ((areaSize) / 4 + 1) * 4;
            }

            var readbuff = new byte[deviceBytesToRead];

            ReadBlock(startAddress, deviceBytesToRead, readbuff);

            for (int i = 0; i < areaSize; i++)
            {
                if (readbuff[i] != S32K1Const.FLASH_BLANK_BYTE)
                {
                    blockIsBlank = true;
                    break;
                }
            }

            return blockIsBlank;
        }

        /// <summary>
        /// Read Memory
        /// </summary>
        /// <param name="deviceStartAddress"></param>
        /// <param name="areaSize"></param>
        /// <param name="buffer"></param>
        public void ReadBlock(uint deviceStartAddress, uint areaSize, byte[] buffer)
        {
            // Sets the access port to 32-bit size with the ADDRINC bit before the loop. The final
            // write restores ApCswInitValue with 32-bit size and without ADDRINC.
            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);

            uint readBytes;
            for (uint i = 0; i < areaSize;)
            {
                //Similar to the skp model...  Write the address interval once every... 
                if ((i == 0) || (i % SwdRegisterBits.SWD_AP_INC_WINDOW == 0))
                {
                    // The target address is reloaded at offset 0 and at every SWD_AP_INC_WINDOW
                    // boundary, and each reload is followed by one DRW read whose value is
                    // discarded.
                    uint dummyData = 0;
                    _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, deviceStartAddress + i);

                    //Hack to make algo more robust...
                    //We can improve transaction speed by adding an (!=0) here... but this is the first data, 
                    //need to do the dummy read for the offset that's about to happen on the next time around the loop... 
                    _params.AlgoSwdDesignS32K1.SWD_Read32(SwdCommand.SWD_AP_DRW_RD, ref dummyData);
                }

                // Each pass reads up to the next window boundary or the end of the area; with a
                // window of 1024 and areaSize 2500, the passes cover 1024, 1024 and 452 bytes.
                readBytes = SwdRegisterBits.SWD_AP_INC_WINDOW;
                if (areaSize - i < SwdRegisterBits.SWD_AP_INC_WINDOW)
                {
                    readBytes = areaSize - i;
                }

                if (i % SwdRegisterBits.SWD_AP_INC_WINDOW != 0)
                {
                    readBytes = SwdRegisterBits.SWD_AP_INC_WINDOW - (i % SwdRegisterBits.SWD_AP_INC_WINDOW);
                }

                // SWD_ReadBlock fills buffer from offset i, so buffer must hold areaSize bytes; a
                // true result throws DeviceVerifyErased naming that pass's range.
                if (_params.AlgoSwdDesignS32K1.SWD_ReadBlock(SwdCommand.SWD_AP_DRW_RD, buffer, i, readBytes))
                {
                    uint startAddr = deviceStartAddress + i;
                    uint endAddr = deviceStartAddress + i + readBytes - 1;

                    throw new ViperException(ErrorCodes.DeviceVerifyErased,
                        $"DUT {_params.DutId} ReadBlock command failed in address range: 0x{startAddr:X8}-0x{endAddr:X8}. ");
                }

                i += readBytes;
            }

            _params.AlgoSwdDesignS32K1.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
        }

        /// <summary>
        /// Erases the area only when BlankCheckBlock finds non-blank content, checks the area again
        /// after erasing, then writes buffer padded to a multiple of MinWriteUnit.
        /// </summary>
        public void WriteUserObjectToMemory(MemoryDescriptor memDescriptor, uint startAddress, byte[] buffer)
        {

            if (BlankCheckBlock(startAddress, (uint)buffer.Length))
            {
                if (EraseBlock(memDescriptor, startAddress, (uint)buffer.Length))
                {
                    throw new ViperException(ErrorCodes.DeviceCommFail,
                        $"DUT {_params.DutId} EraseBlock command failed in address range: 0x{startAddress:X8}-0x{startAddress + buffer.Length - 1:X8}. ");
                }

                // Content still found after erasing throws DeviceCommFail, as an erase error does
                // above; both checks and the erase use the unpadded buffer length.
                if (BlankCheckBlock(startAddress, (uint)buffer.Length))
                {
                    throw new ViperException(ErrorCodes.DeviceCommFail,
                        $"DUT {_params.DutId} Blankcheck command failed in address range: 0x{startAddress:X8}-0x{startAddress + buffer.Length - 1:X8}. ");
                }
            }

            if (buffer.Length % memDescriptor.MinWriteUnit != 0)
            {
                // For example, a 10-byte buffer with MinWriteUnit 8 becomes 16 bytes, with the
                // extra six filled with FLASH_BLANK_BYTE.
                uint size = (((uint)buffer.Length / memDescriptor.MinWriteUnit) + 1) * memDescriptor.MinWriteUnit;
                var dataBuffer = buffer.AppendPadding((int)size, S32K1Const.FLASH_BLANK_BYTE).ToArray();

                WriteBlock(memDescriptor,
                    startAddress,
                    (uint)dataBuffer.Length,
                    dataBuffer);
            }
            else
            {
                WriteBlock(memDescriptor,
                    startAddress,
                    (uint)buffer.Length,
                    buffer);
            }
        }
 #endregion
    }
}
