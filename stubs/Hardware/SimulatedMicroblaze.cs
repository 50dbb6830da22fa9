// Stand-in for the Microblaze SWD firmware that runs in the programmer's FPGA: the mailbox side of AlgoSwdDesignS32K1.
using System;
using System.Collections.Generic;

namespace DataIO.Viper.Fpga
{
    /// <summary>
    /// Serves the mailbox commands in BRAM against the simulated chip. Writing the command word runs the command at once.
    /// </summary>
    public class SimulatedMicroblaze
    {
        #region Mailbox (the firmware's own copy)

        private const uint StatusWord = 0x1FFC;
        private const uint CommandWord = 0x1FF8;
        private const uint DataLength = 0x1FF4;
        private const uint Address = 0x1FF0;
        private const uint Data = 0x1FEC;
        private const uint ParamA = 0x1FE4;
        private const uint ParamB = 0x1FE0;
        private const uint ParamC = 0x1FDC;
        private const uint ParamD = 0x1FD8;
        private const uint ParamE = 0x1FD4;
        private const uint ErrorCode = 0x1FBC;
        private const uint ErrorData = 0x1FB8;
        private const uint ErrorAddress = 0x1FB4;

        private const uint HandshakeReady = 0x120055AA;
        private const uint HandshakeAnswer = 0x6700AA55;
        private const uint Busy = 1;

        private const uint StatusError = 0xE0000000;
        private const uint StatusCompareBlockError = 0xE0120000;
        private const uint StatusMarginCompareError = 0xE0160000;
        private const uint StatusFlashError = 0xE1300000;
        private const uint StatusUnknownCommand = 0xDEADC0DE;
        private const uint CompareBlockFailed = 0xE012;

        private const byte DpIdCodeRead = 0xA5;
        private const byte ApTarWrite = 0xD1;
        private const byte ApDrwRead = 0xF9;
        private const byte ApDrwWrite = 0xDD;
        private const byte DpRdBuffRead = 0xBD;
        private const uint FtfcStatus = SimulatedS32K1.FtfcBase;
        private const uint FtfcCommand = SimulatedS32K1.FtfcBase + 4;
        private const uint FlexRam = SimulatedS32K1.FlexRamBase;
        private const uint Dcrsr = SimulatedS32K1.DcrsrAddress;
        private const uint Dcrdr = SimulatedS32K1.DcrdrAddress;

        #endregion

        private readonly uint[] _bram;
        private readonly SimulatedS32K1 _chip;
        private uint _dmaCommand;
        private readonly List<byte> _dmaData = new List<byte>();
        private byte[] _readData = Array.Empty<byte>();

        public SimulatedMicroblaze(uint[] bram, SimulatedS32K1 chip)
        {
            _bram = bram;
            _chip = chip;
        }

        public bool Running { get; private set; }

        public void Start()
        {
            Running = true;
            _dmaCommand = 0;
            // Start only posts the ready handshake. The loaded code is never executed: the
            // commands below are fixed C# logic, whatever the host wrote to BRAM or DRAM. A real
            // Microblaze released from reset runs the code it finds in memory.
            Set(StatusWord, HandshakeReady);
        }

        public void Stop()
        {
            Running = false;
        }

        private uint Get(uint address) => _bram[(address & 0x3FFF) >> 2];

        private void Set(uint address, uint value) => _bram[(address & 0x3FFF) >> 2] = value;

        /// <summary>
        /// Called for every BRAM word the host writes; a write of the command word runs the command.
        /// </summary>
        public void OnBramWrite(uint address)
        {
            // Each command finishes before this BRAM write returns, so the host never sees a busy
            // status for the synchronous commands. Firmware on a real Microblaze works alongside
            // the host instead.
            if (Running && (address & 0x3FFC) == CommandWord)
            {
                Execute(Get(CommandWord));
            }
        }

        #region Commands

        private void Execute(uint command)
        {
            if (command == 0xF || command == 0)
            {
                Set(StatusWord, command == 0 ? 0 : HandshakeAnswer);
                return;
            }

            uint a = Get(ParamA), b = Get(ParamB), c = Get(ParamC);
            uint length = Get(DataLength), buffer = Get(Address);
            uint status = 0;
            switch (command)
            {
                case 0x01: // SWD_WRITE
                    status = Swd(a, b, out _);
                    break;
                case 0x02: // SWD_READ
                    status = Swd(a, 0, out uint read);
                    Set(Data, read);
                    break;
                case 0x05: // SWD_READ_BLK
                    for (uint i = 0; i < length && status == 0; i += 4)
                    {
                        status = Swd(a, 0, out uint word);
                        Set(buffer + i, word);
                    }
                    break;
                case 0x06: // SWD_COMPARE_BLK
                    for (uint i = 0; i < length && status == 0; i += 4)
                    {
                        status = Swd(a, 0, out uint word);
                        if (status == 0 && word != Get(buffer + i))
                        {
                            Set(ParamC, word);
                            Set(ParamD, Get(buffer + i));
                            Set(ParamE, i);
                            Set(StatusWord, StatusCompareBlockError);
                            Set(CommandWord, CompareBlockFailed);
                            return;
                        }
                    }
                    break;
                case 0x07: // SWD_WRITE_MEM
                    status = WriteMem(a, b);
                    break;
                case 0x08: // SWD_READ_MEM
                    status = ReadMem(a, out uint memory);
                    Set(Data, memory);
                    break;
                case 0x0A: // SWD_WRITE_CORE
                    status = WriteMem(Dcrdr, c) | WriteMem(Dcrsr, b);
                    break;
                case 0x0C: // SWD_COMPARE_CORE
                    status = WriteMem(Dcrsr, b) | ReadMem(Dcrdr, out uint core);
                    Set(Data, core);
                    break;
                case 0x10: // SWD_INIT
                    status = Swd(DpIdCodeRead, 0, out _);
                    break;
                case 0x11: // SWD_TRANSFER_DATA
                    for (uint i = 0; i < length && status == 0; i += 4)
                    {
                        status = WriteMem(a + i, Get(buffer + i));
                    }
                    break;
                case 0x13: // SWD_EXEC_FLASH_CMD
                    status = FlashCommand(a, b, c);
                    break;
                case 0x14: // SWD_EXEC_PGMSEC_CMD
                    status = ProgramSection(b, BramBytes(buffer, length));
                    break;
                case 0x15: // SWD_EXEC_PGMCHK_CMD
                    status = ProgramCheck(b, BramBytes(buffer, length));
                    break;
                case 0x16: // SWD_EXEC_PGM8_CMD
                    for (uint i = 0; i < length && status == 0; i += 8)
                    {
                        status = FlashCommand((0x07u << 24) | (b + i), Get(buffer + i), Get(buffer + i + 4));
                    }
                    break;
                case 0x17: // SWD_EXEC_RDONCE_CMD
                    for (uint i = 0; i < length && status == 0; i += 8)
                    {
                        status = FlashCommand((0x41u << 24) | ((a + i / 8) << 16), 0, 0);
                        ReadMem(FtfcCommand + 4, out uint low);
                        ReadMem(FtfcCommand + 8, out uint high);
                        Set(buffer + i, low);
                        Set(buffer + i + 4, high);
                    }
                    break;
                case 0x18: // SWD_EXEC_PGMONCE_CMD
                    for (uint i = 0; i < length && status == 0; i += 8)
                    {
                        status = FlashCommand((0x43u << 24) | ((a + i / 8) << 16), Get(buffer + i), Get(buffer + i + 4));
                    }
                    break;
                case 0x51: // SWD_EXEC_PGMSEC_DMA
                case 0x52: // SWD_EXEC_PGMCHK_DMA
                case 0x56: // SWD_VERIFY_BLK_DMA
                    _dmaCommand = command;
                    _dmaData.Clear();
                    Set(ErrorCode, 0);
                    status = Busy;
                    break;
                case 0x55: // SWD_READ_BLK_DMA
                    _readData = new byte[length];
                    for (uint i = 0; i < length && status == 0; i += 4)
                    {
                        status = ReadMem(a + i, out uint word);
                        Array.Copy(BitConverter.GetBytes(word), 0, _readData, i, Math.Min(4, length - i));
                    }
                    break;
                default:
                    status = StatusUnknownCommand;
                    break;
            }
            Set(StatusWord, status);
            Set(CommandWord, 0);
        }

        #endregion

        #region DMA

        /// <summary>
        /// Hands the bytes read by the last SWD_READ_BLK_DMA to the host.
        /// </summary>
        public void ReadDma(byte[] data, int length)
        {
            Array.Copy(_readData, data, Math.Min(length, Math.Min(_readData.Length, data.Length)));
        }

        /// <summary>
        /// Takes bytes the host pushes for a pending DMA command; once the area is complete the command runs
        /// and reports through the status word and MB_ERROR_CODE.
        /// </summary>
        public void WriteDma(byte[] data, int length)
        {
            if (_dmaCommand == 0)
            {
                return;
            }
            for (int i = 0; i < length; i++)
            {
                _dmaData.Add(data[i]);
            }
            uint areaSize = Get(DataLength);
            if (_dmaData.Count < areaSize)
            {
                return;
            }

            byte[] area = _dmaData.GetRange(0, (int)areaSize).ToArray();
            uint start = Get(ParamA);
            uint error = 0;
            if (_dmaCommand == 0x51)
            {
                uint chunk = Get(ParamB);
                for (uint i = 0; i < areaSize && error == 0; i += chunk)
                {
                    byte[] part = new byte[(Math.Min(chunk, areaSize - i) + 7) / 8 * 8];
                    Array.Fill(part, (byte)0xFF);
                    Array.Copy(area, i, part, 0, Math.Min(chunk, areaSize - i));
                    error = ProgramSection(start + i, part);
                }
            }
            else if (_dmaCommand == 0x52)
            {
                error = ProgramCheck(start, area) == 0 ? 0 : StatusMarginCompareError;
            }
            else
            {
                error = VerifyArea(start, area);
            }
            if (error != 0 && Get(ErrorCode) == 0)
            {
                Set(ErrorCode, error);
            }
            _dmaCommand = 0;
            Set(StatusWord, 0);
        }

        private uint VerifyArea(uint start, byte[] area)
        {
            for (uint i = 0; i < area.Length; i += 4)
            {
                if (ReadMem(start + i, out uint word) != 0)
                {
                    return StatusError;
                }
                byte[] actual = BitConverter.GetBytes(word);
                for (int k = 0; k < 4 && i + k < area.Length; k++)
                {
                    if (actual[k] != area[i + k])
                    {
                        Set(ErrorAddress, start + i + (uint)k);
                        Set(ErrorData, word);
                        Set(ParamE, BitConverter.ToUInt32(Padded(area, i), 0));
                        return StatusCompareBlockError;
                    }
                }
            }
            return 0;
        }

        #endregion

        #region SWD and flash helpers

        private uint Swd(uint request, uint writeData, out uint readData)
        {
            // The transfer goes straight to the simulated chip without driving any SWD line. Any
            // acknowledge other than OK, WAIT included, becomes StatusError at once, with no
            // retry.
            return _chip.Transfer((byte)request, writeData, out readData) == SimulatedS32K1.AckOk ? 0 : StatusError;
        }

        private uint ReadMem(uint address, out uint value)
        {
            value = 0;
            return Swd(ApTarWrite, address, out _) | Swd(ApDrwRead, 0, out _) | Swd(DpRdBuffRead, 0, out value);
        }

        private uint WriteMem(uint address, uint value)
        {
            return Swd(ApTarWrite, address, out _) | Swd(ApDrwWrite, value, out _);
        }

        /// <summary>
        /// Loads FCCOB0..B, launches the command and waits for CCIF; MB_DATA gets FOPT..FSTAT.
        /// </summary>
        private uint FlashCommand(uint fccob0To3, uint fccob4To7, uint fccob8ToB)
        {
            uint status = WriteMem(FtfcStatus, 0x30)
                | WriteMem(FtfcCommand, fccob0To3)
                | WriteMem(FtfcCommand + 4, fccob4To7)
                | WriteMem(FtfcCommand + 8, fccob8ToB)
                | WriteMem(FtfcStatus, 0x80)
                | ReadMem(FtfcStatus, out uint fstat);
            Set(Data, fstat);
            if (status == 0 && (fstat & 0x31) != 0)
            {
                Set(ErrorCode, StatusFlashError);
                Set(ErrorAddress, fccob0To3 & 0xFFFFFF);
                Set(ErrorData, fstat);
                status = StatusFlashError;
            }
            return status;
        }

        /// <summary>
        /// Copies the data into the FlexRAM and programs it as one section.
        /// </summary>
        private uint ProgramSection(uint address, byte[] data)
        {
            uint status = 0;
            for (uint i = 0; i < data.Length && status == 0; i += 4)
            {
                status = WriteMem(FlexRam + i, BitConverter.ToUInt32(Padded(data, i), 0));
            }
            return status != 0 ? status : FlashCommand((0x0Bu << 24) | address, (uint)(data.Length / 8) << 16, 0);
        }

        private uint ProgramCheck(uint address, byte[] data)
        {
            uint status = 0;
            for (uint i = 0; i < data.Length && status == 0; i += 4)
            {
                status = FlashCommand((0x02u << 24) | (address + i), 0x01u << 24, BitConverter.ToUInt32(Padded(data, i), 0));
            }
            return status;
        }

        private byte[] BramBytes(uint address, uint length)
        {
            byte[] bytes = new byte[length];
            for (uint i = 0; i < length; i += 4)
            {
                Array.Copy(BitConverter.GetBytes(Get(address + i)), 0, bytes, i, Math.Min(4, length - i));
            }
            return bytes;
        }

        private static byte[] Padded(byte[] data, uint offset)
        {
            byte[] word = { 0xFF, 0xFF, 0xFF, 0xFF };
            Array.Copy(data, offset, word, 0, Math.Min(4, data.Length - offset));
            return word;
        }

        #endregion
    }
}
