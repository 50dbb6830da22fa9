using System;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;

namespace AlgoPhy
{
    /// <summary>
    /// VHDL Main Board 3 design, version 03: the MB3 design with a DRAM for the Microblaze code.
    /// </summary>
    public class VhdlMB3_V03Api : VhdlMB3Api, IAlgoFpgaMB3_V03
    {
        protected readonly IRegister _DRAMAddr32;
        protected readonly IRegister _DRAMData33;

        public VhdlMB3_V03Api(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data, bool runTests)
            : base(dutHardware, control, dut, data, runTests)
        {
            // Register 32 takes the DRAM start address and register 33 takes each data word.
            _DRAMAddr32 = dutHardware.GetRegister(32);
            _DRAMData33 = dutHardware.GetRegister(33);
        }

        /// <summary>
        /// Writes a buffer of bytes to the DRAM
        /// </summary>
        /// <param name="buffer">buffer of bytes to be written to DRAM</param>
        /// <param name="startAddress">DRAM start address</param>
        public void MBWriteDRAM(byte[] buffer, uint startAddress)
        {
            // The word count rounds up, so a 10-byte buffer gives 2 + 1 = 3 words.
            int num32Bits = buffer.Length / 4 + (buffer.Length % 4 == 0 ? 0 : 1);
            int busArraylen = 0;

            // Pad the buffer to be multiple of 32bit aka 4bytes
            if (buffer.Length % 4 != 0)
            {
                // Array.Resize makes a longer copy filled with zero bytes, and only this local
                // reference sees it. The caller's array keeps its length.
                Array.Resize<byte>(ref buffer, num32Bits * 4);
            }

            // The address is written only once. An empty buffer writes the address and no data.
            _DRAMAddr32.Write(startAddress);
            while (num32Bits-- > 0)
            {
                // The bytes are packed in host byte order.
                _DRAMData33.Write(BitConverter.ToUInt32(buffer, busArraylen));
                busArraylen += 4;
            }
        }
    }
}
