// Stand-in for the chip in the socket: an Obsaria S32K1 (S32K14x defaults) seen through its SWD debug port.
using System;
using System.Collections.Generic;

namespace DataIO.Viper.Fpga
{
    /// <summary>
    /// A simulated S32K1: SW-DP, MEM-AP 0, MDM-AP 1, program flash, FlexNVM, FlexRAM, the program-once
    /// field, the FTFC flash command engine, SIM identification and the debug registers of the core.
    /// </summary>
    public class SimulatedS32K1
    {
        #region Constants

        public const byte AckOk = 1;
        public const byte AckNone = 7;

        private const uint DpIdCode = 0x2BA01477;
        private const uint MemApIdr = 0x24770011;
        private const uint FlexNvmBase = 0x10000000;
        internal const uint FlexRamBase = 0x14000000;
        private const uint FlexNvmCommandBase = 0x00800000;
        internal const uint FtfcBase = 0x40020000;
        private const uint SimSdId = 0x40048024;
        private const uint SimFcfg1 = 0x4004804C;
        private const uint SimUidH = 0x40048054;
        private const uint CpuIdAddress = 0xE000ED00;
        private const uint AircrAddress = 0xE000ED0C;
        private const uint DhcsrAddress = 0xE000EDF0;
        internal const uint DcrsrAddress = 0xE000EDF4;
        internal const uint DcrdrAddress = 0xE000EDF8;
        private const uint DemcrAddress = 0xE000EDFC;
        private const int FsecOffset = 0x40C;
        private const byte NoPartition = 0xF;

        private const byte FstatCcif = 0x80;
        private const byte FstatAccerr = 0x20;
        private const byte FstatFpviol = 0x10;
        private const byte FstatMgstat0 = 0x01;

        #endregion

        #region Chip state

        private readonly byte[] _programFlash;
        private readonly byte[] _dataFlash;
        private readonly byte[] _flexRam;
        private readonly byte[] _eepromBackup;
        private readonly byte[] _programOnce = new byte[64];
        private readonly bool[] _programOnceWritten = new bool[8];
        private readonly Dictionary<uint, uint> _ram = new Dictionary<uint, uint>();
        private readonly uint[] _coreRegisters = new uint[128];

        private byte _depart = NoPartition;
        private byte _eeeSize = NoPartition;
        private bool _loadFlexRamAtReset;
        private bool _flexRamIsEeprom;
        private byte _fsecLatched;
        private byte _fstatErrors;
        private readonly uint[] _fccob = new uint[3];

        private uint _dpCtrlStat;
        private uint _dpSelect;
        private uint _rdBuff;
        private uint _csw;
        private uint _tar;
        private uint _mdmCtrl;
        private bool _halted;
        private uint _dhcsrControl;
        private uint _dcrdr;
        private uint _demcr;

        #endregion

        public SimulatedS32K1(uint sdId = 0x142F04E0, int programFlashSize = 0x40000, int dataFlashSize = 0x10000, int flexRamSize = 0x1000)
        {
            SdId = sdId;
            _programFlash = Blank(programFlashSize);
            _dataFlash = Blank(dataFlashSize);
            _flexRam = Blank(flexRamSize);
            _eepromBackup = Blank(flexRamSize);
            Array.Fill(_programOnce, (byte)0xFF);
        }

        /// <summary>System device identification, as read from SIM_SDID.</summary>
        public uint SdId { get; set; }

        /// <summary>The 128-bit unique identification, SIM_UIDH first.</summary>
        public uint[] UniqueId { get; set; } = { 0x00000001, 0x5332_4B31, 0x00C0_FFEE, 0x1234_5678 };

        public bool Powered { get; private set; }

        public int SectorSize { get; set; } = 2048;

        #region Power and reset

        public void PowerUp()
        {
            Powered = true;
            _dpCtrlStat = _dpSelect = _rdBuff = _csw = _tar = _mdmCtrl = _dhcsrControl = _demcr = 0;
            Reset();
        }

        public void PowerDown()
        {
            Powered = false;
            Array.Fill(_flexRam, (byte)0xFF);
        }

        /// <summary>
        /// System reset: latches the security byte and loads the FlexRAM with the EEPROM data when partitioned for it.
        /// </summary>
        private void Reset()
        {
            _fsecLatched = _programFlash[FsecOffset];
            _flexRamIsEeprom = HasEepromPartition && _loadFlexRamAtReset;
            if (_flexRamIsEeprom)
            {
                Array.Copy(_eepromBackup, _flexRam, _flexRam.Length);
            }
            _halted = (_demcr & 1) != 0 && (_dhcsrControl & 1) != 0;
            _fstatErrors = 0;
        }

        private bool HasEepromPartition => _eeeSize != NoPartition;

        private bool Secured => (_fsecLatched & 0x3) != 0x2;

        private bool MassEraseEnabled => (_fsecLatched & 0x30) != 0x20;

        #endregion

        #region SWD debug port

        /// <summary>
        /// One SWD transfer. The request byte is sent MSB first: start, APnDP, RnW, A2, A3, parity, stop, park.
        /// </summary>
        /// <returns>The acknowledge: 1 for OK, 7 when nothing answers.</returns>
        public byte Transfer(byte request, uint writeData, out uint readData)
        {
            readData = 0;
            bool apNdp = (request & 0x40) != 0;
            bool read = (request & 0x20) != 0;
            uint a2 = (uint)(request >> 4) & 1;
            uint a3 = (uint)(request >> 3) & 1;
            uint parity = (uint)(request >> 2) & 1;
            bool framed = (request & 0x80) != 0 && (request & 0x02) == 0 && (request & 0x01) != 0;
            // Every framed request to a powered chip gets OK here, so no WAIT or FAULT ever
            // reaches the host; a real SW-DP can answer with either.
            if (!Powered || !framed || parity != (((apNdp ? 1u : 0u) + (read ? 1u : 0u) + a2 + a3) & 1))
            {
                return AckNone;
            }

            uint address = (a3 << 3) | (a2 << 2);
            if (!apNdp)
            {
                if (read)
                {
                    readData = address switch
                    {
                        0x0 => DpIdCode,
                        0x4 => _dpCtrlStat | ((_dpCtrlStat & 0x40000000) << 1) | ((_dpCtrlStat & 0x10000000) << 1),
                        _ => _rdBuff,
                    };
                }
                else if (address == 0x4)
                {
                    _dpCtrlStat = writeData;
                }
                else if (address == 0x8)
                {
                    _dpSelect = writeData;
                }
                // A DP write to address 0, the ABORT register of a real SW-DP, reaches here and
                // changes nothing.
                return AckOk;
            }

            // MEM-AP accesses work here even while Secured is true; on a secured S32K1 the
            // debugger can reach only the MDM-AP.
            uint apSel = _dpSelect >> 24;
            uint register = (_dpSelect & 0xF0) | address;
            if (read)
            {
                // AP reads are posted: this one answers the previous read and starts the next.
                readData = _rdBuff;
                _rdBuff = apSel == 0 ? MemApRead(register) : apSel == 1 ? MdmApRead(register) : 0;
            }
            else if (apSel == 0)
            {
                MemApWrite(register, writeData);
            }
            else if (apSel == 1)
            {
                MdmApWrite(register, writeData);
            }
            return AckOk;
        }

        private uint MemApRead(uint register)
        {
            // Every DRW access is a 32-bit word whatever size CSW selects, while a real MEM-AP
            // honours the CSW size field for byte and halfword access. The banked BD0..BD3
            // registers at 0x10..0x1C read as zero here.
            switch (register)
            {
                case 0x00: return _csw;
                case 0x04: return _tar;
                case 0x0C:
                    uint value = BusRead(_tar);
                    IncrementTar();
                    return value;
                case 0xFC: return MemApIdr;
                default: return 0;
            }
        }

        private void MemApWrite(uint register, uint value)
        {
            switch (register)
            {
                case 0x00: _csw = value; break;
                case 0x04: _tar = value; break;
                case 0x0C:
                    BusWrite(_tar, value);
                    IncrementTar();
                    break;
            }
        }

        /// <summary>
        /// Single auto-increment moves TAR by a word within its 1 KiB window.
        /// </summary>
        private void IncrementTar()
        {
            if ((_csw & 0x30) == 0x10)
            {
                _tar = (_tar & ~0x3FFu) | ((_tar + 4) & 0x3FF);
            }
        }

        private uint MdmApRead(uint register)
        {
            switch (register)
            {
                case 0x00:
                    return 0x02u | (Secured ? 0x04u : 0) | ((_mdmCtrl & 0x08) != 0 ? 0x08u : 0) | (MassEraseEnabled ? 0x20u : 0);
                case 0x04: return _mdmCtrl;
                case 0xFC: return ((SdId >> 24) & 0xF) == 1 ? 0x001C0020u : 0x001C0000u;
                default: return 0;
            }
        }

        private void MdmApWrite(uint register, uint value)
        {
            if (register != 0x04)
            {
                return;
            }
            bool resetRequested = (value & 0x08) != 0 && (_mdmCtrl & 0x08) == 0;
            _mdmCtrl = value;
            if (resetRequested)
            {
                Reset();
            }
            if ((value & 0x01) != 0 && MassEraseEnabled)
            {
                MassErase();
                // The erase finishes during the write, so the request bit clears at once; on the
                // chip it stays set until the mass erase ends.
                _mdmCtrl &= ~1u;
            }
        }

        /// <summary>
        /// Mass erase through the MDM-AP: both flashes, the partition and the EEPROM data; FSEC left unsecure.
        /// </summary>
        private void MassErase()
        {
            EraseAllBlocks();
            _programFlash[FsecOffset] = 0xFE;
            _fsecLatched = 0xFE;
        }

        #endregion

        #region Memory map

        private uint BusRead(uint address)
        {
            if (TryArray(address, out byte[] array, out int offset))
            {
                return BitConverter.ToUInt32(array, offset);
            }
            switch (address)
            {
                case FtfcBase:
                    uint fcnfg = _flexRamIsEeprom ? 1u : 2u; // EEERDY or RAMRDY
                    // Commands finish during the FSTAT write, so CCIF always reads set, while a
                    // real FTFC clears it until the command ends. FPVIOL is never raised here,
                    // since flash protection is not modeled.
                    return ((uint)_fsecLatched << 16) | (fcnfg << 8) | FstatCcif | _fstatErrors;
                case FtfcBase + 4:
                case FtfcBase + 8:
                case FtfcBase + 12:
                    return _fccob[(address - FtfcBase) / 4 - 1];
                case SimSdId: return SdId;
                case SimFcfg1: return ((uint)_eeeSize << 16) | ((uint)_depart << 12);
                case CpuIdAddress: return 0x410FC241;
                case DhcsrAddress: return (_halted ? 0x00020000u : 0) | 0x00010000u | _dhcsrControl;
                case DcrdrAddress: return _dcrdr;
                case DemcrAddress: return _demcr;
            }
            if (address >= SimUidH && address < SimUidH + 16)
            {
                return UniqueId[(address - SimUidH) / 4];
            }
            return _ram.TryGetValue(address, out uint value) ? value : 0;
        }

        private void BusWrite(uint address, uint value)
        {
            if (TryArray(address, out byte[] array, out int offset))
            {
                if (array == _flexRam)
                {
                    BitConverter.GetBytes(value).CopyTo(_flexRam, offset);
                    if (_flexRamIsEeprom)
                    {
                        BitConverter.GetBytes(value).CopyTo(_eepromBackup, offset);
                    }
                }
                return;
            }
            switch (address)
            {
                case FtfcBase:
                    _fstatErrors &= (byte)~(value & (FstatAccerr | FstatFpviol));
                    if ((value & FstatCcif) != 0)
                    {
                        LaunchFlashCommand();
                    }
                    return;
                case FtfcBase + 4:
                case FtfcBase + 8:
                case FtfcBase + 12:
                    _fccob[(address - FtfcBase) / 4 - 1] = value;
                    return;
                case DhcsrAddress:
                    if ((value >> 16) == 0xA05F)
                    {
                        _dhcsrControl = value & 0xF;
                        _halted = (value & 0x3) == 0x3;
                    }
                    return;
                case DcrsrAddress:
                    // Core registers move whether or not the core is halted, and DHCSR always
                    // shows S_REGRDY; on a Cortex-M a DCRSR transfer is defined only in Debug
                    // state, with S_REGRDY reporting its completion.
                    if ((value & 0x10000) != 0)
                    {
                        _coreRegisters[value & 0x7F] = _dcrdr;
                    }
                    else
                    {
                        _dcrdr = _coreRegisters[value & 0x7F];
                    }
                    return;
                case DcrdrAddress: _dcrdr = value; return;
                case DemcrAddress: _demcr = value; return;
                case AircrAddress:
                    if ((value >> 16) == 0x05FA && (value & 0x4) != 0)
                    {
                        Reset();
                    }
                    return;
            }
            _ram[address] = value;
        }

        private bool TryArray(uint address, out byte[] array, out int offset)
        {
            array = null;
            offset = 0;
            if (address < _programFlash.Length)
            {
                array = _programFlash;
                offset = (int)address;
            }
            else if (address >= FlexNvmBase && address < FlexNvmBase + _dataFlash.Length)
            {
                array = _dataFlash;
                offset = (int)(address - FlexNvmBase);
            }
            else if (address >= FlexRamBase && address < FlexRamBase + _flexRam.Length)
            {
                array = _flexRam;
                offset = (int)(address - FlexRamBase);
            }
            offset &= ~3;
            return array != null;
        }

        #endregion

        #region Flash command engine

        /// <summary>
        /// Runs the command in FCCOB0 (bits 31..24 of the first FCCOB word); FCCOB1..3 hold the address or
        /// the command's options, the second and third words the data (little-endian bytes).
        /// </summary>
        private void LaunchFlashCommand()
        {
            byte command = (byte)(_fccob[0] >> 24);
            uint address = _fccob[0] & 0xFFFFFF;
            byte fccob1 = (byte)(address >> 16);
            byte[] data = new byte[8];
            BitConverter.GetBytes(_fccob[1]).CopyTo(data, 0);
            BitConverter.GetBytes(_fccob[2]).CopyTo(data, 4);
            bool ok;

            switch (command)
            {
                case 0x09: // Erase Flash Sector
                    ok = TryFlash(address, SectorSize, SectorSize, out byte[] sector, out int sectorOffset);
                    if (ok)
                    {
                        Array.Fill(sector, (byte)0xFF, sectorOffset, SectorSize);
                    }
                    break;
                case 0x44: // Erase All Blocks
                    EraseAllBlocks();
                    ok = true;
                    break;
                case 0x07: // Program Phrase
                    ok = Program(address, data, 8);
                    break;
                case 0x0B: // Program Section, data from the FlexRAM in RAM mode
                    int length = (int)(_fccob[1] >> 16) * 8;
                    ok = !_flexRamIsEeprom && length <= _flexRam.Length && Program(address, _flexRam, length);
                    break;
                case 0x02: // Program Check of one longword
                    ok = TryFlash(address, 4, 4, out byte[] checkArray, out int checkOffset);
                    if (ok && BitConverter.ToUInt32(checkArray, checkOffset) != _fccob[2])
                    {
                        _fstatErrors |= FstatMgstat0;
                    }
                    break;
                case 0x41: // Read Once
                    ok = fccob1 < _programOnceWritten.Length;
                    if (ok)
                    {
                        _fccob[1] = BitConverter.ToUInt32(_programOnce, fccob1 * 8);
                        _fccob[2] = BitConverter.ToUInt32(_programOnce, fccob1 * 8 + 4);
                    }
                    break;
                case 0x43: // Program Once, each record only once
                    ok = fccob1 < _programOnceWritten.Length && !_programOnceWritten[fccob1];
                    if (ok)
                    {
                        data.CopyTo(_programOnce, fccob1 * 8);
                        _programOnceWritten[fccob1] = true;
                    }
                    break;
                case 0x80: // Program Partition, only while unpartitioned
                    ok = _depart == NoPartition && _eeeSize == NoPartition;
                    if (ok)
                    {
                        _loadFlexRamAtReset = (address & 0xFF) == 0;
                        _eeeSize = (byte)(data[3] & 0xF);
                        _depart = (byte)(data[2] & 0xF);
                    }
                    break;
                case 0x81: // Set FlexRAM function
                    ok = fccob1 == 0xFF || (fccob1 == 0x00 && HasEepromPartition);
                    if (ok)
                    {
                        _flexRamIsEeprom = fccob1 == 0x00;
                        if (_flexRamIsEeprom)
                        {
                            Array.Copy(_eepromBackup, _flexRam, _flexRam.Length);
                        }
                    }
                    break;
                default:
                    ok = false;
                    break;
            }

            if (!ok)
            {
                _fstatErrors |= FstatAccerr;
            }
        }

        private void EraseAllBlocks()
        {
            Array.Fill(_programFlash, (byte)0xFF);
            Array.Fill(_dataFlash, (byte)0xFF);
            Array.Fill(_eepromBackup, (byte)0xFF);
            Array.Fill(_flexRam, (byte)0xFF);
            _depart = NoPartition;
            _eeeSize = NoPartition;
            _flexRamIsEeprom = false;
        }

        /// <summary>
        /// Programs phrases; programming only clears bits.
        /// </summary>
        private bool Program(uint address, byte[] source, int length)
        {
            if (!TryFlash(address, length, 8, out byte[] array, out int offset))
            {
                return false;
            }
            for (int i = 0; i < length; i++)
            {
                array[offset + i] &= source[i];
            }
            return true;
        }

        /// <summary>
        /// Resolves a flash command address: program flash from 0, FlexNVM from 0x800000.
        /// </summary>
        private bool TryFlash(uint address, int length, int alignment, out byte[] array, out int offset)
        {
            array = _programFlash;
            offset = (int)address;
            if (address >= FlexNvmCommandBase)
            {
                array = _dataFlash;
                offset = (int)(address - FlexNvmCommandBase);
            }
            return length > 0 && offset % alignment == 0 && offset + length <= array.Length;
        }

        #endregion

        private static byte[] Blank(int size)
        {
            byte[] array = new byte[size];
            Array.Fill(array, (byte)0xFF);
            return array;
        }
    }
}
