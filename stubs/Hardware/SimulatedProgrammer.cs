// Stand-in for the programmer's hardware: one DUT socket with its FPGA (registers, BRAM, DRAM, UART, SWD and
// sequence engines, Microblaze), pins EX1..EX18, DUT power and the DMA data path, holding one simulated S32K1.
using System;
using System.Collections.Generic;
using System.Linq;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Signal;

namespace DataIO.Viper.Fpga
{
    /// <summary>
    /// One programmer socket: IHardware (the FPGA registers), IHardwareControl (pins, power, socket tests),
    /// IDut and IDutData (the DMA path) over one simulated FPGA and chip.
    /// </summary>
    public class SimulatedProgrammer : IHardware, IHardwareControl, IDut, IDutData
    {
        private const int MbControl = 0, BramAddress = 1, BramData = 2, SwdControl = 6, SwdStatus = 7, SwdWriteData = 8, SwdReadData = 9;
        private const int SeqControl = 12, SeqStatus = 13, UartData = 24, UartInterrupt = 25, UartFifoControl = 26, UartLineControl = 27;
        private const int UartLineStatus = 29, DramAddress = 32, DramData = 33;

        private readonly uint[] _registers = new uint[34];
        private readonly uint[] _bram = new uint[0x4000 / 4];
        private readonly uint[] _dram = new uint[0x10000 / 4];
        private readonly Queue<byte> _uartReceive = new Queue<byte>();
        private uint _uartDivisorLow, _uartDivisorHigh;
        private uint _sequenceResult;

        public SimulatedProgrammer(int dutId = 0, SimulatedS32K1 chip = null)
        {
            Id = dutId;
            Chip = chip ?? new SimulatedS32K1();
            Microblaze = new SimulatedMicroblaze(_bram, Chip);
            PinResources = Enumerable.Range(1, 18).Select(i => (IPinResource)new SimulatedPin("EX" + i)).ToList();
        }

        public int Id { get; }

        public SimulatedS32K1 Chip { get; }

        public SimulatedMicroblaze Microblaze { get; }

        public bool ChipInserted { get; set; } = true;

        /// <summary>A fault of the FPGA design: the Microblaze never leaves reset.</summary>
        public bool MicroblazeHeld { get; set; }

        public DutState? Display { get; private set; }

        public float VccVoltage { get; private set; }

        public float VioVoltage { get; private set; }

        public float VppVoltage { get; private set; }

        #region IHardware

        public IRegister GetRegister(int index)
        {
            return new Register(this, index);
        }

        private class Register : IRegister
        {
            private readonly SimulatedProgrammer _owner;
            private readonly int _index;

            public Register(SimulatedProgrammer owner, int index)
            {
                _owner = owner;
                _index = index;
            }

            public uint Read() => _owner.ReadRegister(_index);

            public void Write(uint value) => _owner.WriteRegister(_index, value);
        }

        private uint ReadRegister(int index)
        {
            bool divisorLatch = (_registers[UartLineControl] & 0x80) != 0;
            switch (index)
            {
                case BramData:
                    return _bram[NextWord(BramAddress, _bram.Length)];
                case DramData:
                    return _dram[NextWord(DramAddress, _dram.Length)];
                case SeqStatus:
                    return (_registers[SeqStatus] & ~0x5u) | (_sequenceResult << 2);
                case UartData:
                    return divisorLatch ? _uartDivisorLow : _uartReceive.Count > 0 ? _uartReceive.Dequeue() : 0u;
                case UartInterrupt:
                    return divisorLatch ? _uartDivisorHigh : _registers[UartInterrupt];
                case UartFifoControl:
                    return 0x01;
                case UartLineStatus:
                    return 0x60u | (_uartReceive.Count > 0 ? 1u : 0);
                default:
                    return _registers[index];
            }
        }

        private void WriteRegister(int index, uint value)
        {
            bool divisorLatch = (_registers[UartLineControl] & 0x80) != 0;
            switch (index)
            {
                case MbControl:
                    bool released = (value & 1) != 0 && (_registers[MbControl] & 1) == 0;
                    _registers[MbControl] = value;
                    if ((value & 2) != 0)
                    {
                        _uartReceive.Clear();
                    }
                    if ((value & 1) == 0)
                    {
                        Microblaze.Stop();
                    }
                    else if (released && !MicroblazeHeld && (_bram[0] == 0xB0000000 || _dram[0] == 0xB0003E00))
                    {
                        // The simulated Microblaze starts only on a 0-to-1 edge of bit 0, while
                        // MicroblazeHeld is false and the first BRAM or DRAM word matches one of
                        // two fixed values. Nothing else that was loaded is run, whereas a real
                        // Microblaze released from reset executes whatever code is in memory.
                        Microblaze.Start();
                    }
                    return;
                case BramData:
                    uint address = _registers[BramAddress];
                    _bram[NextWord(BramAddress, _bram.Length)] = value;
                    Microblaze.OnBramWrite(address);
                    return;
                case DramData:
                    _dram[NextWord(DramAddress, _dram.Length)] = value;
                    return;
                case SwdControl:
                    _registers[SwdControl] = value;
                    if ((value & 1) != 0)
                    {
                        byte ack = Chip.Transfer((byte)(value >> 8), _registers[SwdWriteData], out uint readData);
                        _registers[SwdReadData] = readData;
                        _registers[SwdStatus] = ((uint)ack << 4) | (ack == SimulatedS32K1.AckOk ? 0u : 2u);
                    }
                    return;
                case SeqControl:
                    _registers[SeqControl] = value;
                    if ((value & 1) != 0)
                    {
                        RunSequence(((value >> 20) & 0xFFF) * 4);
                    }
                    return;
                case UartData:
                    if (divisorLatch)
                    {
                        _uartDivisorLow = value;
                    }
                    else
                    {
                        // A byte written to the data register goes straight into the receive
                        // queue. The UART therefore echoes what the host sends instead of passing
                        // it on to the chip the way a real UART transmitter would.
                        _uartReceive.Enqueue((byte)value);
                    }
                    return;
                case UartInterrupt:
                    if (divisorLatch)
                    {
                        _uartDivisorHigh = value;
                    }
                    else
                    {
                        _registers[UartInterrupt] = value;
                    }
                    return;
                case UartFifoControl:
                    if ((value & 2) != 0)
                    {
                        _uartReceive.Clear();
                    }
                    return;
                default:
                    _registers[index] = value;
                    return;
            }
        }

        /// <summary>
        /// The word index behind an address register; each data access moves the address by 4.
        /// </summary>
        private int NextWord(int addressRegister, int words)
        {
            uint address = _registers[addressRegister];
            _registers[addressRegister] = address + 4;
            return (int)((address >> 2) % (uint)words);
        }

        /// <summary>
        /// Sequence engine in loopback (TDO = TDI): frames of six words run down from the start address until
        /// the last-frame flag; DataOut is DataIn masked to the shift length, compared with CompData under CompMask.
        /// </summary>
        private void RunSequence(uint start)
        {
            bool match = true;
            for (uint frame = start; frame >= 20 && frame <= start; frame -= 24)
            {
                uint control = _bram[(frame - 16) >> 2];
                uint bits = (control & 0xFFFF) + 1;
                uint dataOut = _bram[frame >> 2] & (bits >= 32 ? 0xFFFFFFFF : (1u << (int)bits) - 1);
                _bram[(frame - 20) >> 2] = dataOut;
                match &= (dataOut & _bram[(frame - 12) >> 2]) == (_bram[(frame - 8) >> 2] & _bram[(frame - 12) >> 2]);
                if ((control & (1u << 27)) != 0)
                {
                    break;
                }
            }
            _sequenceResult = match ? 1u : 0;
        }

        #endregion

        #region IHardwareControl

        public List<IPinResource> PinResources { get; }

        public List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins)
        {
            // Reports the pins whose Open flag the calling code set. Nothing is measured, and the
            // dut argument is ignored.
            return pins.Where(pin => ((SimulatedPin)pin).Open).ToList();
        }

        public void SetDutDisplay(IDut dut, DutState state)
        {
            Display = state;
        }

        public bool IsDutEmpty(IDut dut)
        {
            return !ChipInserted;
        }

        public void VccPowerUp(IDut dut, float voltage)
        {
            VccVoltage = voltage;
            // The chip powers up whatever the voltage, even zero. Vio and Vpp below are only
            // recorded and have no effect on the chip.
            Chip.PowerUp();
        }

        public void VioPowerUp(IDut dut, float voltage)
        {
            VioVoltage = voltage;
        }

        public void VppPowerUp(IDut dut, float voltage)
        {
            VppVoltage = voltage;
        }

        public void VccPowerDown(IDut dut)
        {
            VccVoltage = 0;
            Chip.PowerDown();
        }

        public void VioPowerDown(IDut dut)
        {
            VioVoltage = 0;
        }

        public void VppPowerDown(IDut dut)
        {
            VppVoltage = 0;
        }

        #endregion

        #region IDutData

        public void ReadFromDut(int dutId, byte[] data, int length)
        {
            // dutId is ignored because this object holds a single socket. The bytes come from the
            // last SWD_READ_BLK_DMA, not from a transfer started by this call.
            Microblaze.ReadDma(data, length);
        }

        public void ReadFromDut(int dutId, byte[] data)
        {
            Microblaze.ReadDma(data, data.Length);
        }

        /// <summary>
        /// The host pushes the bytes of a slice to the DUT for the pending DMA command.
        /// </summary>
        public void WriteToDut(int dutId, byte[] data, int length)
        {
            Microblaze.WriteDma(data, length);
        }

        #endregion
    }
}
