using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ViperExceptions;
using System.Collections.ObjectModel;

namespace AlgoPhy
{
    /// <summary>
    /// DriverMB3 class is in charge of providing the best user experience in
    /// programming a Viper System, including a DUT with VHDL Main Board 3 based FPGA.
    /// </summary>
    public class VhdlMB3Api : IAlgoFpgaMB3, IAlgoFpgaApi
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
                
        protected readonly IRegister _MBCCtrlReg0;
        protected readonly IRegister _BRAMAddr1;
        protected readonly IRegister _BRAMData2;
        protected readonly IRegister _MB_uSecTimer;
        protected readonly IRegister _MB_FIFOWRData;
        protected readonly IRegister _MB_FifoStatus;
        protected readonly IRegister _SwdCtrlReg6;
        protected readonly IRegister _SwdStatusReg7;
        protected readonly IRegister _SwdwriteDataReg8;
        protected readonly IRegister _SwdreadDataReg9;
        protected readonly IRegister _unused28;
        protected readonly IRegister _unused2C;
        protected readonly IRegister _MB_JTAG_CtrlReg;
        protected readonly IRegister _MB_JTAG_StatusReg;
        protected readonly IRegister _MB_DMA_TRANSFER_SIZE_REG;
        protected readonly IRegister _GPIO_inReg15;
        protected readonly IRegister _GPIO_triReg16;
        protected readonly IRegister _GPIO_outReg17;
        protected readonly IRegister _MB_CRC_INIT_REG;
        protected readonly IRegister _MB_CRC_VALUE_REG;
        protected readonly IRegister _MB_CRC_TRANSFER_SIZE_REG;
        protected readonly IRegister _MB_PIN_ROUTE_OUT_REGA;
        protected readonly IRegister _MB_PIN_ROUTE_OUT_REGB;
        protected readonly IRegister _MB_PIN_ROUTE_OUT_REGC;
        protected readonly IRegister _RegUartTHR;
        protected readonly IRegister _RegUartIER;
        protected readonly IRegister _RegUartFCR;
        protected readonly IRegister _RegUartLCR;
        protected readonly IRegister _RegUartMCR;
        protected readonly IRegister _RegUartLSR;
        protected readonly IRegister _RegUartMSR;
        protected readonly IRegister _RegUartSCR;

        /// <summary>
        /// This is a 12-bit field at bits 20-31 holding a word address up to 4095.
        /// </summary>
        protected uint JT_BRAM_start_addr_bitmask;

        protected const int JTAG_BASE_CLK = 100_000_000;
        protected const int JTAG_MAX_WAITSTATES = 255;
        /// <summary>
        /// ShiftLength - 1 must fit the 16-bit length field of the control word.
        /// </summary>
        protected const int MAX_NUM_BITS_PER_FRAME = 65536;
        protected const int JTAG_MAX_NUM_FRAMES = 1000;
        protected const int JTAG_MAX_BUSY_CNTR = 251658;




        protected static class JT_CtrlBits
        {
            public const uint start = 0x0001; //Setting bit to 1 will start engine 
            public const uint reset = 0x0002; //Setting bit to 1 resets SM; soft reset
            public const uint JTAG_continuous_cycle = 0x0004;
            public const uint JTAG_MSB_first = 0x0008;
            public const uint TCK_default_val = 0x0010;  // value to use in states where TCK must be disabled
            public const uint TMS_default_val = 0x0020;
            public const uint TDI_default_val = 0x0040;
            public const int waitstates_offset = 12;   //waitstates is 8 bits wide value
            public const uint waitstates_bitmask = 0xFF;
            public const int BRAM_start_addr_offset = 20;       //test vector location in BRAM         
        }

        protected static class JT_StatusBits
        {
            public const uint busy = 0x0001;
            public const uint toggleBusy = 0x0002; //once taken out of reset, this will toggle every clock period
            public const uint CompareResult = 0x0004; //the compare result
            public const int CompareResult_offset = 2;
            public const uint PollResult = 0x0008; //resulting TDO value after last time CheckResult was called
            public const int TDO_pin_sel_offset = 16;
            public const uint TDO_pin_sel_bitmask = 0x1F0000;
        }

        protected static class MBCtrlBits 
        {
            public const uint MB_nReset = 0x0001; //Setting bit to 0 holds the processor in reset
            public const uint UART_Reset = 0x0002; //Setting bit to 1 resets Uart FIFO
        }


        /// <summary>
        /// Codes must stay within 0-15 to fit the per-pin nibble.
        /// </summary>
        protected static class PinRouteOutFunction
        {
            public const uint PINROUTE_OUT_MANUAL = 0;
            public const uint PINROUTE_OUT_SWDIO = 1;
            public const uint PINROUTE_OUT_SWDCLK = 2;
            public const uint PINROUTE_OUT_UART_TXD = 3;
            public const uint PINROUTE_OUT_I2C_SCL = 4;
            public const uint PINROUTE_OUT_I2C_SDA = 5;
            public const uint PINROUTE_OUT_SPI_CS = 6;
            public const uint PINROUTE_OUT_SPI_CLK = 7;
            public const uint PINROUTE_OUT_SPI_DATA0 = 8;
            public const uint PINROUTE_OUT_SPI_DATAX = 9;
            public const uint PINROUTE_OUT_JTAG_TCK = 10;
            public const uint PINROUTE_OUT_JTAG_TMS = 11;
            public const uint PINROUTE_OUT_JTAG_TDI = 12;
            public const uint PINROUTE_OUT_PULSEGEN = 13;
            public const uint PINROUTE_OUT_SWIM = 14;
            public const uint PINROUTE_OUT_UNUSED0 = 15;
        }


        protected readonly IHardwareControl _control;
        protected readonly IDut _dut;
        protected readonly IDutData _dutData;
        protected readonly Stopwatch _timer;

        protected readonly System.Collections.ObjectModel.Collection<JT_SequenceInfo> _sequenceInfos = new System.Collections.ObjectModel.Collection<JT_SequenceInfo>();

        protected virtual int MB_BRAM_Sz { get => 16384; } // MB3 size bytes, child class will override

        protected virtual int JT_bramStartAddress { get => 16380; }//MB3 start address, child class will override

        /// <summary>
        /// On MB3 the sequence area is 8192..16383, the upper half of the 16384-byte BRAM.
        /// </summary>
        protected virtual int JT_bramEndAddress { get => 8192; } // MB3 max address+1, child class will override

        /// <summary>
        /// Time in Ms to wait for the Dut memory to be updated on the FPGA 
        /// and be available on the python environment.
        /// </summary>
        public Int32 DmaTimeoutMs { get; set; }




        /// <summary>
        /// AlgoFpga D759422 class constructor
        /// </summary>
        /// <param name="dutHardware">Viper Dut hardware instance object</param>
        /// <param name="control">Viper hardware reference object</param>
        /// <param name="dut">Device Under Test (DUT) object reference</param>
        /// <param name="data">Viper dutData instance object</param>
        public VhdlMB3Api(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data)
            : this(dutHardware, control, dut, data, true)
        {
        }

        /*
         * MB3 registers description from defines.v*/
        private const int TIMEOUT_SWD_POLL = 10000; //approx 200us @ 50MHz

        protected VhdlMB3Api(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data, bool RunTests)
        {
            // Register index i sits at byte offset 4 × i.
            _MBCCtrlReg0  = dutHardware.GetRegister(0); //0x0 R/W: data_in[0]=mb_nreset
            _BRAMAddr1    = dutHardware.GetRegister(1); //0x4 R/W: BRAM addr [15:0], R: writing to this register will increment the BRAM address, rwmask=0x0000FFFF
            _BRAMData2    = dutHardware.GetRegister(2); //0x8 R/W: BRAM data witing to this register will increment the BRAM address
            _MB_uSecTimer = dutHardware.GetRegister(3); //0xC RO: MB 1uS Counter
            _MB_FIFOWRData = dutHardware.GetRegister(4); // 0x10 W: Writing to this register will push data onto a fifo being used in the DMA code
            _MB_FifoStatus = dutHardware.GetRegister(5); // 0x14 R: R[8]: txfifo empty

            _SwdCtrlReg6     = dutHardware.GetRegister(6); // 0x18
            _SwdStatusReg7   = dutHardware.GetRegister(7); // 0x1C
            _SwdwriteDataReg8 = dutHardware.GetRegister(8); // 0x20
            _SwdreadDataReg9  = dutHardware.GetRegister(9); // 0x24
            _unused28 = dutHardware.GetRegister(10);
            _unused2C = dutHardware.GetRegister(11);
            _MB_JTAG_CtrlReg   = dutHardware.GetRegister(12);
            _MB_JTAG_StatusReg = dutHardware.GetRegister(13);
            _MB_DMA_TRANSFER_SIZE_REG = dutHardware.GetRegister(14); //0x38
            _GPIO_inReg15    = dutHardware.GetRegister(15); //0x3C
            _GPIO_triReg16   = dutHardware.GetRegister(16);//0x40
            _GPIO_outReg17   = dutHardware.GetRegister(17);//0x44

            _MB_CRC_INIT_REG = dutHardware.GetRegister(18); //0x48
            _MB_CRC_VALUE_REG = dutHardware.GetRegister(19);//0x4C
            _MB_CRC_TRANSFER_SIZE_REG = dutHardware.GetRegister(20);//0x50

            _MB_PIN_ROUTE_OUT_REGA = dutHardware.GetRegister(21); // bitmask of control bits assigning pin function
            _MB_PIN_ROUTE_OUT_REGB = dutHardware.GetRegister(22);// bitmask of control bits assigning pin function
            _MB_PIN_ROUTE_OUT_REGC = dutHardware.GetRegister(23);// bitmask of control bits assigning pin function

            _RegUartTHR = dutHardware.GetRegister(24);
            _RegUartIER = dutHardware.GetRegister(25);
            _RegUartFCR = dutHardware.GetRegister(26);
            _RegUartLCR = dutHardware.GetRegister(27);
            _RegUartMCR = dutHardware.GetRegister(28);
            _RegUartLSR = dutHardware.GetRegister(29);
            _RegUartMSR = dutHardware.GetRegister(30);
            _RegUartSCR = dutHardware.GetRegister(31);

            _timer = new Stopwatch();

            _dut = dut;
            _control = control;
            _dutData = data;

            // The self-tests run before the GPIO and pin-route reset. TestBRAM reads the virtual
            // MB_BRAM_Sz here, so a derived override runs before the derived constructor body has.
            if (RunTests)
            {
                TestUART();
                TestBRAM();
            }


            JT_BRAM_start_addr_bitmask = 0xFFF;
            // The result is 1000 ms.
            DmaTimeoutMs = JTAG_MAX_NUM_FRAMES;
            _GPIO_triReg16.Write(0x0);
            _GPIO_outReg17.Write(0x0);
            // Zero selects code 0 (manual) for every pin and clears the SWDIO and TXD pin-number
            // fields.
            _MB_PIN_ROUTE_OUT_REGA.Write(0x0);
            _MB_PIN_ROUTE_OUT_REGB.Write(0x0);
            _MB_PIN_ROUTE_OUT_REGC.Write(0x0);


        }

        public void TestUART()
        {
            //Test Uart by writing/reading uart scratch register
            _RegUartSCR.Write(0x55);
            // 0x55 and 0xAA drive each of the low 8 bits to both 0 and 1. A mismatch throws, which
            // aborts construction when the test is called from the constructor.
            if (_RegUartSCR.Read() != 0x55)
            {
                throw new ArgumentException("_RegUartSCR");
            }
            _RegUartSCR.Write(0xAA);
            if (_RegUartSCR.Read() != 0xAA)
            {
                throw new ArgumentException("_RegUartSCR");
            }
            _RegUartSCR.Write(0x0);
            if (_RegUartSCR.Read() != 0x0)
            {
                throw new ArgumentException("_RegUartSCR");
            }
        }




        public void TestBRAM()
        {
            _timer.Restart(); // start timer used for debug


            //Hold the processor in reset
            MBControl(MBControlE.Reset, true); 

            // Test #1 - Write then read from a Unique Value at Each Address
            uint val = 0x12345678;
            // Test 1 catches a cell that does not hold a value. Test 2 writes everything first, so
            // it also catches a write that lands on another address. A failure is only logged, and
            // the loop stops at the first one. The processor stays in reset after the test.
            for (uint offset = 0; offset < MB_BRAM_Sz; offset += 4) //BRAM test #1
            {
                MBWriteMemory(val, offset);
                uint actual = MBReadMemory(offset);
                if (actual != val)
                {
                    Logger.Info(" *****  BRAMTest #1 FAILED at offset {0:X}: Expected {1:X} actual {2:X}", offset, val, actual);
                    break;
                }
                val++;
            }

            // Test #2 - Write Unique Value to Each Address then read all back 
            val = 0x12345678;
            for (uint offset = 0; offset < MB_BRAM_Sz; offset += 4) //BRAM test #2
            {
                MBWriteMemory(val++, offset);
            }
            val = 0x12345678;
            for (uint offset = 0; offset < MB_BRAM_Sz; offset += 4) //BRAM test #2
            {
                uint actual = MBReadMemory(offset);
                if (actual != val)
                {
                    Logger.Info(" *****  BRAMTest #2 FAILED at offset {0:X}: Expected {1:X} actual {2:X}", offset, val, actual);
                    break;
                }
                val++;
            }
        }

        /// <summary>
        /// Sets the value of a pinName
        /// </summary>
        /// <param name="pinName">Name of the pin to drive
        /// Possible values are for the Dut4 : PIN_EX01, PIN_EX02,...</param>
        /// <param name="pinValue">Value of the pin: 0=ground, 1=high.</param>
        public void SetPin(string pinName, bool pinValue)
        {
            // The first pin with an exactly equal name is used. A missing pin only produces a
            // console message.
            IPinResource pin = _control.PinResources.Find(x => x.PinName == pinName);
            if (pin != null)
                pin.SetPin(_dut, _control, pinValue);
            else
                System.Console.WriteLine("DUT{0} - Pin does not exist - Value:{1} can not be set.", _dut.Id, pinValue);
        }


        public bool ReadPin(string pinName)
        {
            bool pinValue = false;
            IPinResource pin = _control.PinResources.Find(x => x.PinName == pinName);
            if (pin != null)
                pinValue = pin.ReadPin(_dut, _control);
            else
                System.Console.WriteLine("DUT{0} - Pin does not exist - Can not be read.", _dut.Id, pinValue);
            // A missing pin reads as false.
            return pinValue;
        }

        /// <summary>
        /// Control the MB3 digital pattern generator.
        /// </summary>
        /// <param name="control"> MBControlE value indicating which process to control</param>
        /// <param name="enable"> value indicating if pgen is off (0) or on (1) </param>
        public void MBControl(MBControlE control, bool enable)
        {
            uint curValue = _MBCCtrlReg0.Read();
            // Only MBControlE.Reset is acted on. enable true holds the processor in reset, and
            // false releases it. The other bits of the register are preserved.
            if (control == MBControlE.Reset)
            {
                curValue &= ~MBCtrlBits.MB_nReset;
                if (!enable)
                {
                    curValue |= MBCtrlBits.MB_nReset; //Un-reset microprocessor
                }
                _MBCCtrlReg0.Write(curValue);
            }
        }

        /* ------------------------------------------------ */
        /* Dma */
        /* ------------------------------------------------ */

        /// <summary>
        /// Writes a single 32-bit value to a BRAM location
        /// </summary>
        /// <param name="value">32-bit value to be write</param>
        /// <param name="address">BRAM address</param>
        public void MBWriteMemory(uint value, uint address, bool bDebugLog = false)
        {
           
            _BRAMAddr1.Write(address);
            _BRAMData2.Write(value);

            if (bDebugLog)
            {
                Logger.Info("DUT{0} MBWriteMemory 0x{1:X}=0x{2:X} ", _dut.Id, address, value);
            }
        }

        /// <summary>
        /// Writes a buffer of bytes to the BRAM
        /// </summary>
        /// <param name="buffer">buffer of bytes to be written to BRAM</param>
        /// <param name="startAddress">start address = 0</param>
        public void MBWriteMemory(byte[] buffer, uint startAddress, bool bDebugLog = false)
        {
            // Length is rounded up to whole words. A 5-byte buffer becomes 2 words, with bytes 5-7
            // zero. Array.Resize replaces only the local reference, so the caller's array keeps
            // its length.
            int num32Bits = buffer.Length / 4 + (buffer.Length % 4 == 0 ? 0 : 1);
            int busArraylen = 0;

            // Pad the buffer to be multiple of 32bit aka 4bytes
            if (buffer.Length % 4 != 0)
            {
                Array.Resize<byte>(ref buffer, num32Bits * 4);
            }

            if (bDebugLog)
            {
                _timer.Restart();   // start timer used for debug
            }

            // The address is set once, and each data write advances it by one word.
            _BRAMAddr1.Write(startAddress);
            while (num32Bits-- > 0)
            {
                // BitConverter uses the machine's byte order.
                uint value = BitConverter.ToUInt32(buffer, busArraylen);
                busArraylen += 4;
                _BRAMData2.Write(value);
            }
            if (bDebugLog)
            {
                Logger.Info("DUT{0} MBWriteMemory copy {1} bytes to 0x{2:X} in {3}ms in {4} ticks", _dut.Id, buffer.Length, startAddress, _timer.ElapsedMilliseconds, _timer.ElapsedTicks);
            }
        }

        /// <summary>
        /// write 32-bit value of an address
        /// </summary>
        /// <param name="buffer">buffer of bytes to be written to BRAM</param>
        /// <param name="startAddress">start address = 0</param>
        /// <param name="areaSize">Size of the memory area.Buffer will be padded to be equal to it.</param>
        public void MBWriteMemory(byte[] buffer, uint startAddress, uint areaSize)
        {
            int bufferSize = buffer.Length / 4 + (buffer.Length % 4 == 0 ? 0 : 1);
            // Words past the buffer up to areaSize are filled with zeros. A 10-byte buffer (3
            // words) in a 32-byte area adds 5 zero words. A buffer larger than the area adds none.
            int numZerosToPad = (int)(areaSize / 4) - bufferSize;

            MBWriteMemory(buffer, startAddress, false);

            while (numZerosToPad-- > 0)
            {
                _BRAMData2.Write(0);
            }
        }

        public uint MBReadRegister(uint address)
        {
            return MBReadMemory(address);
        }

        public void MBWriteRegister(uint value)
        {
            // Only the BRAM address register is written. value becomes the address of the next
            // data access.
            _BRAMAddr1.Write(value);
        }


        public uint MBReadMemory(uint address, bool bDebugLog = false)
        {
            _BRAMAddr1.Write(address);
            uint val = _BRAMData2.Read();
            if (bDebugLog)
            {
                Logger.Info("MBReadMemory 0x{0:X}=0x{1:X8}", address, val);
            }
            return val;
        }

        public byte[] MBReadMemory(uint startAddress, uint numBytes)
        {
            // Length is rounded up to whole words, so numBytes 6 returns 8 bytes. Each word is
            // addressed explicitly, so this does not depend on read auto-increment.
            int numWords = (int)numBytes / 4 + (numBytes % 4 == 0 ? 0 : 1);
            byte[] buffer = new byte[numWords * 4];
            int offset = 0;
            while (numWords-- > 0)
            {
                uint value = MBReadMemory(startAddress);
                startAddress += 4;
                BitConverter.GetBytes(value).CopyTo(buffer, offset);
                offset += 4;
            }
            return buffer;
        }
        /// <summary>
        /// Starts the retrieval of DUT memory value into passed byte array.
        /// (This method only returns after 'length' bytes have been transferred)
        /// </summary>
        /// <param name="data">The byte array to read the DUT memory which is filled by this method before returning.
        /// The array length should at least be equal to the number of bytes to transfer.</param>
        /// <param name="length">Specifies the number of bytes transferred from 
        /// the DUT.This length value should be bigger than 0 and smaller
        /// than the data array length.</param>
        public void StartReadDmaTransfer(byte[] data, int length)
        {
            _dutData.ReadFromDut(_dut.Id, data, length);
        }


        /// <summary>
        /// 0x1234 gives 0x34 here and 0x12 from HIBYTE.
        /// </summary>
        public byte LOBYTE(uint val)
        {
            return (byte)(val & 0xFF);
        }
        public byte HIBYTE(uint val)
        {
            return (byte)((val >> 8) & 0xFF);
        }


        /// <summary>
        /// UART Init Function:
        /// Is called by AlgoFPGAInit function 
        /// resets then enables the Tx and Rx fifos
        /// divides the SysClk by the divider value to get a uart clock of 400kHz
        /// Sets the default serial parameters:
        /// 1 stop bit, no parity, 8 bits
        /// </summary>
        public void UART_Setup(int baudRate, uint dataFormat)
        {
            UART_Setup(baudRate, dataFormat, "EX8", "EX7");
        }
        //AlgoFPGA_UARTInit @ 0xEC056164
        public void UART_Setup(int baudRate, uint dataFormat, string TxdPin, string RxdPin)
        {
            const float MB_BASE_CLK = 100_000_000.0f / 16.0f; // MB clock
            float rate16;
            float fRxBaudrate;
            float fError;
            uint RegValA;

            //apply reset to uart module
            uint MBCCtrlReg0Val = _MBCCtrlReg0.Read();
            MBCCtrlReg0Val |= MBCtrlBits.UART_Reset; //set bit to 1 to reset uart
            _MBCCtrlReg0.Write(MBCCtrlReg0Val);
            Logger.Info("UARTInit: _MBCCtrlReg0={0}", _MBCCtrlReg0.Read());

            //take uart module out of reset
            MBCCtrlReg0Val &= ~(MBCtrlBits.UART_Reset); //set bit to 0 to take out of reset
            _MBCCtrlReg0.Write(MBCCtrlReg0Val);
            Logger.Info("UARTInit: _MBCCtrlReg0={0}", _MBCCtrlReg0.Read());

            // MCR is zeroed before the divider branch, so a 0x40 left by an earlier 8-bit setup
            // does not survive when the 16-bit path is chosen. The reset pulse and this write
            // happen before the baud checks, so a rejected baudRate still leaves the UART reset.
            _RegUartMCR.Write(0);
            if (baudRate <= 0)
            {
                throw new ArgumentException("baudRate<=0");
            }
            // 6,250,000 is the base clock itself. At that rate rate16 is 0.
            if (baudRate > 6250000)
            {
                throw new ArgumentException("baudRate>UART_BASE_CLK");
            }

            // rate16 is the 16x divider minus one against a 6,250,000 Hz base. For 115200 baud,
            // 6,250,000 / 115200 - 1 = 53.25, so the 8-bit branch is taken. For 9600 baud it is
            // 650.04, so the 16-bit branch uses 650 and reaches 6,250,000 / 651 ≈ 9600.6 Hz.
            rate16 = MB_BASE_CLK / baudRate - 1; //calculate the divider for the clock, subtract 1 via spec
            //check if 16 bits are enough
            uint RegValA_Div;
            uint RegValA_Csel;
            float frate_bestfit;
            if (rate16 < 254)
            {
                //8-bits divider
                _RegUartMCR.Write(0x40);
                // The 8-bit path splits the divider into two bytes that differ by at most one, so
                // their mean can land on half steps. 10.5 gives 10 and 11, and 53.25 gives 53 and
                // 53 (0x3535). The best fit uses the mean plus one: 6,250,000 / 54 ≈ 115740.7 Hz
                // for 115200 baud.
                uint rate16_ev = (uint)(rate16 * 2);
                uint rate16_9 = rate16_ev / 2;
                uint rate16_8 = rate16_9 + rate16_ev % 2;
                RegValA_Div = LOBYTE(rate16_9) | ((uint)LOBYTE(rate16_8) << 8); //8-bits
                frate_bestfit = MB_BASE_CLK / (((float)(rate16_9 + rate16_8) / 2) + 1);
            }
            else
            {
                //16-bits divider
                RegValA_Div = (uint)rate16;
                // Requests below about 95.4 Hz (6,250,000 / 65536) all end up at the 0xFFFF
                // divider.
                if (RegValA_Div > 0xFFFF)
                {
                    RegValA_Div = 0xFFFF;
                }
                frate_bestfit = MB_BASE_CLK / ((float)RegValA_Div + 1);
            }

            fRxBaudrate = frate_bestfit / baudRate;
            rate16 = 1 / fRxBaudrate;

            /* RX sample is in the 24/16ths spot of the 16x clock, so the
                correction would be 24/16ths - 16/16ths or 0.5. */
            RegValA_Csel = (uint)Math.Round(512 * (1.0f - rate16)); //RX error correction

            // Csel is round(512 × (1 - requested/achieved)). For 115200 baud that is 512 × (1 -
            // 0.99533) ≈ 2.39, so 2. The corrected rate is then 115740.7 × (1 - 2/512) ≈ 115288.6
            // Hz, logged as +0.077 %. Csel is capped at 8 bits because it goes into bits 24-31 of
            // _MBCCtrlReg0.
            if (RegValA_Csel > 0xFF)
            {
                RegValA_Csel = 0xFF;
            }

            frate_bestfit *= (1.0f - (float)RegValA_Csel / 512); //uart_rx_clk = uart_clk*(0.5+0.125*uart_csel[7:0])
            fError = 100 * (frate_bestfit - baudRate) / baudRate;
            Logger.Info("UARTInit: baudrate={0}Hz Error={1}{2:F5}%", frate_bestfit, (fError >= 0) ? '+' : ' ', fError);

            // This read-modify-write keeps bits 0-23, including MB_nReset and UART_Reset, and
            // replaces only the correction byte in bits 24-31.
            RegValA = _MBCCtrlReg0.Read();
            RegValA &= 0x00FFFFFF;
            RegValA |= (RegValA_Csel & 0xFF) << 24;
            _MBCCtrlReg0.Write(RegValA);


            // LCR bit 7 is the divisor latch access bit, as in the 16550 layout these register
            // names follow. While it is set, the THR and IER addresses reach the divisor low and
            // high bytes, so the divisor has to be written between setting and clearing it.
            _RegUartLCR.Write(0x80);
            _RegUartTHR.Write(LOBYTE(RegValA_Div));
            _RegUartIER.Write(HIBYTE(RegValA_Div));
            _RegUartLCR.Write(0x00);
            // LCR bit 7 is set again around the FCR 0x20 write and cleared before the data format
            // is applied. Keep this order.
            _RegUartLCR.Write(0x80);

            _RegUartFCR.Write(0x20);
            _RegUartLCR.Write(0x00);
            // The 0x7F mask keeps bit 7 clear, so the divisor latch stays deselected whatever
            // dataFormat holds.
            _RegUartLCR.Write(LOBYTE(dataFormat & 0x7F));
            // 0x07 enables the FIFOs and clears both the receive and transmit FIFOs (FCR bits
            // 0-2).
            _RegUartFCR.Write(0x07);


            //route UART_TXD output pin to desired pin
            SetPinFunction(TxdPin, Pin_Function.UartTxd);

            //route UART_RXD input pin to desired pin
            SetPinFunction(RxdPin, Pin_Function.UartRxd);
        }

        /// <summary>
        /// Writes bytes to the UART.
        /// Waits for the transmit holding register to be empty before and after the transfer.
        /// </summary>
        /// <param name="data">bytes to send</param>
        /// <param name="length">number of bytes to send</param>
        public void UART_Write(byte[] data, int length)
        {
            //wait until transmit holding register is empty
            while ((_RegUartLSR.Read() & 0x20) == 0)
            {
            }

            // LSR bit 5 (THR empty) is polled before and after with no timeout or sleep. The bytes
            // in between are written back to back without checking between them.
            for (int i = 0; i < length; i++)
            {
                _RegUartTHR.Write(data[i]);
            }

            //wait until all bytes have been sent
            while ((_RegUartLSR.Read() & 0x20) == 0)
            {
            }
        }

        /// <summary>
        /// Reads bytes from the UART.
        /// With length 0 bytes are read until the timeout expires or the buffer is full,
        /// otherwise until 'length' bytes have been received or the timeout expires.
        /// </summary>
        /// <param name="data">buffer receiving the bytes</param>
        /// <param name="length">number of bytes expected, 0 for any</param>
        /// <param name="timeoutMs">timeout in ms</param>
        /// <param name="delay">yield the thread while waiting for data</param>
        /// <returns>number of bytes received</returns>
        public int UART_Read(byte[] data, int length, long timeoutMs, bool delay)
        {
            int received = 0;
            // _timer is shared with TestBRAM, DmaReadTransfer and the debug logging. The timeout
            // counts from here, and any other use of the instance during the read restarts it.
            _timer.Restart();

            if (length == 0)
            {
                bool bufferFull = false;
                while (!bufferFull && _timer.ElapsedMilliseconds < timeoutMs)
                {
                    while ((_RegUartLSR.Read() & 0x01) != 0)
                    {
                        // Reading the THR address returns received data, as the receive buffer
                        // does in the 16550 layout. LSR bit 0 means a byte is waiting.
                        data[received++] = (byte)_RegUartTHR.Read();
                        if (received >= data.Length)
                        {
                            bufferFull = true;
                            break;
                        }
                    }
                    if (!bufferFull && delay)
                    {
                        // Sleep(0) only gives the rest of the time slice to a thread that is ready
                        // to run.
                        System.Threading.Thread.Sleep(0);
                    }
                }
            }
            else
            {
                if (length > data.Length)
                {
                    throw new ViperException(ErrorCodes.ERR_INVALID_VALUE,
                        $" Expected packet size ({length}) exceeds buffer size ({data.Length})!");
                }

                // When the timeout expires the method returns fewer than length bytes, so callers
                // compare the return value.
                while (received < length)
                {
                    while (received < length && (_RegUartLSR.Read() & 0x01) != 0)
                    {
                        data[received++] = (byte)_RegUartTHR.Read();
                    }
                    if (received < length)
                    {
                        if (_timer.ElapsedMilliseconds > timeoutMs)
                        {
                            break;
                        }
                        if (delay)
                        {
                            System.Threading.Thread.Sleep(0);
                        }
                    }
                }
            }

            _timer.Stop();
            return received;
        }

        //Swd_Setup @ 0xEC056574
        /// <summary>
        /// Initializes the SWD controller.
        /// Requirements:
        /// 1. at least one Clk pulse must occur with SWD_Reset = 1 to get SM into Idle state
        /// eg. before activating SWDIO/SWD_CLK1 pins via SW_PinRoute..Make sure to call AlgoFPGA_Swd_Hard_Reset(). 
        /// This will issue several clk pulses to be sure to get the SM in Idle state.
        /// 2. SWD has no auto-acknowledge mechanism.  no further features in HW controller.
        /// 
        /// Reference: http://www.arm.com/files/pdf/DDI0316D_arm_coresight_components_techref.pdf#page=351&zoom=auto,-156,752
        /// </summary>
        public SWD_ERROR_CODE SWD_Setup(int FrequencyInHertz = 10_000_000, bool bExtraclocks = false, bool bAbortAfterNokResponse = false)
        {
            const int SWD_FREQUENCY_MIN_VAL = 10000;
            int WaitStatesWanted;
            uint WaitStates;
            uint wdata;

            // restrict frequency to minimum (something like 10Khz)
            if (FrequencyInHertz < SWD_FREQUENCY_MIN_VAL)
            {
                FrequencyInHertz = SWD_FREQUENCY_MIN_VAL;
            }

            // SWD wait states are (100 MHz / f - 4) / 2, and the clock is 100 MHz / (2W + 4). 10
            // MHz gives W = 3 and 1 MHz gives 48. Above 25 MHz W clamps to 0. Requests below about
            // 194.6 kHz all hit the 255 cap, so the 10 kHz floor above only keeps the division
            // positive.
            WaitStatesWanted = (JTAG_BASE_CLK / FrequencyInHertz - 4) / 2;

            if (WaitStatesWanted < 0)
            {
                WaitStates = 0;
            }
            else if (WaitStatesWanted > JTAG_MAX_WAITSTATES)
            {
                WaitStates = JTAG_MAX_WAITSTATES;
            }
            else
            {
                WaitStates = (uint)WaitStatesWanted;
            }
            // Wait states occupy bits 16-23. SwdOperation keeps them when it writes the command
            // into bits 8-15.
            wdata = WaitStates << 16;
            if (bExtraclocks)
            {
                wdata |= SWD_CtrlBits.EXTRA_CLOCKS;
            }
            if (bAbortAfterNokResponse)
            {
                wdata |= SWD_CtrlBits.ABORT_AFTER_NOK_RESPONSE;
            }
            _SwdCtrlReg6.Write(wdata);
            Logger.Info("SWD_Setup: _SwdCtrlReg6=0x{0:X8}", _SwdCtrlReg6.Read());
            float freq = (float)JTAG_BASE_CLK / (WaitStates * 2 + 4);
            Logger.Info("SWD_Setup: SWD-Frequency={0}Hz", freq);
            return SWD_ERROR_CODE.SWD_OK;
        }



        protected static class SWD_CtrlBits
        {
            public const uint START_OP = 0x0001;
            public const uint UNUSED_0x2 = 0x0002;
            public const uint ABORT_AFTER_NOK_RESPONSE = 0x0004;
            public const uint EXTRA_CLOCKS = 0x0008;
        }
        /// <summary>
        /// Status register layout: bit 0 busy, bit 1 error, bit 2 expected parity, bit 3 data
        /// parity, bits 4-6 ACK.
        /// </summary>
        public uint SWD_STATUS_BUSY(uint x) => (x & 0x01);
        public uint SWD_STATUS_SWD_ERROR(uint x) => (x >> 1) & 0x01;
        public uint SWD_STATUS_EXPECTED_PARITY(uint x) => (x >> 2) & 0x01;
        public uint SWD_STATUS_DATA_PARITY(uint x) => (x >> 3) & 0x01;
        public uint SWD_STATUS_ACK_BITS(uint x) => (x >> 4) & 0x07;

        /*=====================================================
            Core 32 bit SWD AP/DP Read/Write functions
        =====================================================
        */
        //Swd_Operation   @ 0xEC0560A0
        private SWD_ERROR_CODE SwdOperation(uint Command)
        {

            uint SwdStatusReadback;
            int cnt = 0;
            SWD_ERROR_CODE status;

            uint RegValA = _SwdCtrlReg6.Read();
            RegValA &= ~(SWD_CtrlBits.START_OP);
            // This clears only the command byte, bits 8-15, and keeps the wait states and flag
            // bits. Command bits above 8 are dropped.
            RegValA &= 0xFFFF00FF;
            RegValA |= (Command << 8) & 0xFF00;
            // A single write carries both the command and the start bit.
            RegValA |= SWD_CtrlBits.START_OP;
            _SwdCtrlReg6.Write(RegValA);

            // TIMEOUT_SWD_POLL counts polls, not time. On a timeout the status bits are not
            // decoded.
            while (SWD_STATUS_BUSY(SwdStatusReadback = _SwdStatusReg7.Read()) != 0)
            {
                if (cnt++ > TIMEOUT_SWD_POLL)
                {
                    return SWD_ERROR_CODE.SWD_TIMEOUT;
                }
            }

            // A clear error bit means OK whatever the ACK field holds. The ACK values follow the
            // SWD encoding: 2 is WAIT, 4 is FAULT, and 7 means no target drove the line. Parity is
            // compared only when the ACK is none of these.
            if (SWD_STATUS_SWD_ERROR(SwdStatusReadback) == 0)
            {
                status = SWD_ERROR_CODE.SWD_OK;
            }
            else if (SWD_STATUS_ACK_BITS(SwdStatusReadback) == 2)
            {
                status = SWD_ERROR_CODE.SWD_ACK_WAIT;
            }
            else if (SWD_STATUS_ACK_BITS(SwdStatusReadback) == 4)
            {
                status = SWD_ERROR_CODE.SWD_ACK_FAULT;
            }
            else if (SWD_STATUS_ACK_BITS(SwdStatusReadback) == 7)
            {
                status = SWD_ERROR_CODE.SWD_ACK_NONE;
            }
            else if (SWD_STATUS_DATA_PARITY(SwdStatusReadback) != SWD_STATUS_EXPECTED_PARITY(SwdStatusReadback))
            {
                status = SWD_ERROR_CODE.SWD_PARITY;
            }
            else
            {
                status = SWD_ERROR_CODE.SWD_ACK_OTHER;
            }
            return status;
        }

        public SWD_ERROR_CODE SwdWrite32(uint Command, uint wData)
        {
            // The write data must be in place before the operation starts.
            _SwdwriteDataReg8.Write(wData);
            return SwdOperation(Command);
        }
        public SWD_ERROR_CODE SwdRead32(uint Command, out uint rData)
        {
            SWD_ERROR_CODE status = SwdOperation(Command);
            // The read data register is read even after an error or timeout. rData is meaningful
            // only when the status is SWD_OK.
            rData = _SwdreadDataReg9.Read();
            return status;
        }



        /* ------------------------------------------------ */
        /* Dma */
        /* ------------------------------------------------ */

        /// <summary>
        /// Start a dma transfer FROM the DUT TO the FPGA.  The transfer rate in MegaBytes per second and FPGA waits loop until data is fetched from FPGA.
        /// </summary>
        public void DmaReadTransfer(byte[] data)
        {
            _timer.Restart(); 
            _dutData.ReadFromDut(_dut.Id, data);
        }


        /// <summary>
        /// Sets the Vcc level for a specified DUT. 
        /// This method is to be used instead of the SetValue when the current value is not known, 
        /// for example when AMC (ASIC MC) was not used to do the job before.
        /// To check if Vcc is up, the current might be sensed.
        /// </summary>
        /// <param name="vccVoltage">Voltage of the Vcc pin.</param>
        public void VccPowerUp(float vccVoltage)
        {
            _control.VccPowerUp(_dut, vccVoltage);
        }

        public void VioPowerUp(float vioVoltage)
        {
            _control.VioPowerUp(_dut, vioVoltage);
        }

        public void VppPowerUp()
        {
            // Vpp is always raised to 12 V.
            _control.VppPowerUp(_dut, 12f);
        }


        /// <summary>
        /// Turn off / deactivate Vcc supply.
        /// </summary>
        public void VccPowerDown()
        {
            _control.VccPowerDown(_dut);
        }

        /// <summary>
        /// Turn off / deactivate Vio supply.
        /// </summary>
        public void VioPowerDown()
        {
            _control.VioPowerDown(_dut);
        }

        /// <summary>
        /// Turn off / deactivate Vpp supply.
        /// </summary>
        public void VppPowerDown()
        {
            _control.VppPowerDown(_dut);
        }



        protected class JT_SequenceInfo
        {
            public int _bramStartAddr;  // from 7fffc down to 2000  
            public int _totalBytesUsed; // max 65536 bytes
            public int _totalframes;
        
            public JT_SequenceInfo(Seq_FrameData[] framesData, int bramStartAddr)
            {
                _bramStartAddr = bramStartAddr;
                _totalBytesUsed = 0;
                _totalframes = 0;
                foreach (var frame in framesData)
                {
                    // Every frame takes 24 bytes whatever its contents.
                    _totalBytesUsed += 24;
                    _totalframes++;
                }
            }
        }


        /// <summary>
        /// Initialize a sequence
        /// </summary>
        /// <param name="frequency">Frequency in Hz</param>
        /// <param name="bMSB_First">0:LSB first, !=0:MSB first</param>
        /// <param name="ClkDefaultValue">Idle value for TCK pin</param>
        /// <param name="CtrlInDefaultValue">Idle value for TMS pin (control input)</param>
        /// <param name="DataInDefaultValue">Idle value for TDI pin (data input)</param>
        /// <param name="DataOutPin">com pin name for DataOut</param>
        /// <param name="DataInPin">com pin name for DataIn</param>
        /// <param name="CtrlInPin">com pin name for CtrlInPin</param>
        /// <param name="ClkPin">com pin name for ClkPin</param>
        //Seq_Initialize @ 0xEC04D4FE
        public int Seq_Initialize(int frequency, bool bMSB_First = false,
            bool ClkDefaultValue = true, bool CtrlInDefaultValue = true,
            bool DataInDefaultValue = true, string DataOutPin = "EX6",
            string DataInPin = "EX5", string CtrlInPin = "EX9", string ClkPin = "EX17")
        {
            int value = JTAG_BASE_CLK;
            if (frequency > 0)
            {
                // Seq_Initialize waitstates = (100 MHz / frequency - 2) / 2. For 1 MHz that is 49
                // and for 10 MHz it is 4. Frequency ≤ 0 uses the 100 MHz divisor, which caps at
                // 255 wait states. Above 50 MHz it clamps to 0.
                value = JTAG_BASE_CLK / frequency;
            }
            int delayCount = value - 2;
            if (delayCount < 0)
            {
                delayCount = 0;
            }
            int waitstates = delayCount / 2;
            if (waitstates > JTAG_MAX_WAITSTATES)
            {
                waitstates = JTAG_MAX_WAITSTATES;
            }

            // The soft reset is pulsed before the configuration write. That write also zeroes the
            // BRAM start field in bits 20-31, which Seq_RunSequence sets later.
            _MB_JTAG_CtrlReg.Write(JT_CtrlBits.reset);
            _MB_JTAG_CtrlReg.Write(0);


            uint cmd = (uint)(waitstates << JT_CtrlBits.waitstates_offset);
            if (bMSB_First)
            {
                cmd |= JT_CtrlBits.JTAG_MSB_first;
            }
            if (ClkDefaultValue)
            {
                cmd |= JT_CtrlBits.TCK_default_val;
            }
            if (CtrlInDefaultValue)
            {
                cmd |= JT_CtrlBits.TMS_default_val;
            }
            if (DataInDefaultValue)
            {
                cmd |= JT_CtrlBits.TDI_default_val;
            }
            _MB_JTAG_CtrlReg.Write(cmd);

            SetPinFunction(ClkPin, Pin_Function.SeqClk);
            SetPinFunction(DataInPin, Pin_Function.SeqDataIn);
            SetPinFunction(CtrlInPin, Pin_Function.SeqCtrlin);
            // DataOut is routed last. Its routing stores the pin number in bits 16-20 of the JTAG
            // status register.
            SetPinFunction(DataOutPin, Pin_Function.SeqDataOut);
            return 0;    
        }


        /*--------------------------------------------------------
        Memory must be 4-byte aligned.
        One "frame" control data takes 6x4 = 24 bytes

        1 sequence -> "n" frames
        --------------------------------------------------------*/

        /// <summary>
        /// Add a sequence.
        /// Multiple add operations can be performed without actually running the sequence.
        /// New sequences are added into the BRAM one after the other.
        /// Throws a ExceptionViper exception when BRAM space is not enough.
        /// </summary>
        /// <param name="frames">Data of all frames to add.</param>
        /// <returns>Sequence Id</returns>
        public int Seq_AddSequence(Seq_FrameData[] frames)
        {
            int freeSpaceLeft;

            return Seq_AddSequence(frames, out freeSpaceLeft);
        }

        // Seq_AddSequence @ 0xEC0531DC
        /// <summary>
        /// Add a sequence. Returns also free space in BRAM.
        /// Multiple add operations can be performed without actually running the sequence.
        /// New sequences are added into the BRAM one after the other.
        /// Throws a ExceptionViper exception when BRAM space is not enough.
        /// </summary>
        /// <param name="frames">Data of all frames to add.</param>
        /// <param name="freeSpaceLeft">Space left to write more sequences into BRAM after this call.</param>
        /// <returns>Sequence Id</returns>
        public int Seq_AddSequence(Seq_FrameData[] frames, out int freeSpaceLeft)
        {
            // Frames grow downward from JT_bramStartAddress, and each sequence starts right below
            // the previous one. For each frame at base address A: A holds DataIn, A-4 CtrlIn, A-8
            // CompData, A-12 CompMask, A-16 the control word and A-20 DataOut.
            int bramStartAddr = JT_bramStartAddress;

            foreach (JT_SequenceInfo jsi in _sequenceInfos)
            {
                bramStartAddr -= jsi._totalBytesUsed;
            }

            JT_SequenceInfo jsi_New =
                new JT_SequenceInfo(frames, bramStartAddr);

            // On MB3 the area is 16380 - 8192 = 8188 bytes. That holds at most 341 frames across
            // all sequences: 341 × 24 = 8184 leaves the start at 8196, which is still above 8192.
            if ((bramStartAddr - jsi_New._totalBytesUsed) <= JT_bramEndAddress)
            {
                Logger.Error("Seq_AddSequence: ({0}) bytes already used," +
                  "\t({1}) bytes free", JT_bramStartAddress - bramStartAddr,
                  JT_bramStartAddress - JT_bramEndAddress);
                Logger.Error("Seq_AddSequence: \"frames\" requires additional"
                    + " ({0}) bytes", jsi_New._totalBytesUsed);

                throw new ViperException(ErrorCodes.ERR_INVALID_VALUE,
                    "Seq_AddSequence Not enough BRAM to add sequence !");
            }

            int currentAddr = bramStartAddr;

            // An empty frames array is not recorded. The returned id is then the address the next
            // added sequence will get.
            if (jsi_New._totalBytesUsed > 0)
            {
                // The sequence is recorded before its frames are written. A frame rejected by
                // Seq_SetFrameValues throws with the sequence already listed and the earlier
                // frames already in BRAM.
                _sequenceInfos.Add(jsi_New);

                for (int i = 0; i < frames.Length; i++)
                {
                    bool bIsLastFrame = (i == (frames.Length - 1));

                    Seq_SetFrameValues(frames[i], currentAddr, bIsLastFrame);
                    currentAddr -= 4 * 6;
                }
            }
            else
            {
                Logger.Info("Seq_AddSequence: ignoring empty parameter Seq_FrameData[]");
            }

            // For example, a first sequence of 10 frames ends at 16380 - 240 = 16140, leaving 7948
            // bytes.
            freeSpaceLeft = currentAddr - JT_bramEndAddress;
            // The sequence id is the BRAM byte address of its first frame, so the first sequence
            // after a clear is always 16380 on MB3.
            return bramStartAddr;
        }

        /// <summary>
        /// Writes the data/control of a single field of a frame of an existing sequence.
        /// </summary>
        /// <param name="sequenceId">Sequence ID which is returned by AddSequence function.</param>
        /// <param name="frameNumber">Frame number of the sequence.</param>
        /// <param name="frameField">Frame field name of which the data should be updated.</param>
        /// <param name="value">Value to write to the Frame field.</param>
        /// <returns>0: OK</returns>
        public int Seq_UpdateSequence(int sequenceId,
            int frameNumber,
            Seq_FrameFields frameField,
            uint value)
        {
            int dataOffset = 0;   //Seq_FrameFields.DataIn
            int currentAddr = -1;

            foreach (JT_SequenceInfo jsi in _sequenceInfos)
            {
                if (jsi._bramStartAddr == sequenceId)
                {
                    currentAddr = jsi._bramStartAddr;

                    switch (frameField)
                    {
                        case Seq_FrameFields.DataIn:
                            dataOffset = 0;
                            break;
                        case Seq_FrameFields.CtrlIn:
                            dataOffset = -4;
                            break;
                        case Seq_FrameFields.CompData:
                            dataOffset = -8;
                            break;
                        case Seq_FrameFields.CompMask:
                            dataOffset = -12;
                            break;
                        default: throw new ArgumentException("unknown frameField");
                    }
                    break;
                }
            }
            if (-1 == currentAddr)
            {
                throw new ArgumentException("sequenceId not found");
            }
            // For example, CompData of frame 2 in sequence 16380 is written at 16380 - 48 - 8 =
            // 16324.
            currentAddr -= frameNumber * 4 * 6;
            currentAddr += dataOffset;

            MBWriteMemory(value, (uint)currentAddr);

            return 0;
        }

        //Seq_SetFrameValues @ 0xEC04D5AA
        private int Seq_SetFrameValues(Seq_FrameData FrameData, int _BankNumber, bool bLastFrame)
        {
            uint currentAddr = (uint)_BankNumber;

            // Both limits are checked before any write, so a rejected frame writes none of its own
            // words.
            if (FrameData.ShiftLength == 0)
            {
                throw new ViperException(ErrorCodes.ERR_INVALID_VALUE,
                    "Parameter ShiftLength must be > 0");
            }
            if (FrameData.ShiftLength > MAX_NUM_BITS_PER_FRAME)
            {
                throw new ViperException(ErrorCodes.ERR_INVALID_VALUE,
                    $"Parameter ShiftLength={FrameData.ShiftLength} must be <= {MAX_NUM_BITS_PER_FRAME}");
            }

            //write data to BRAM
            MBWriteMemory(FrameData.DataIn, currentAddr);
            currentAddr -= 4;

            MBWriteMemory(FrameData.CtrlIn, currentAddr);
            currentAddr -= 4;

            MBWriteMemory(FrameData.CompData, currentAddr);
            currentAddr -= 4;

            MBWriteMemory(FrameData.CompMask, currentAddr);
            currentAddr -= 4;

            // Control word layout: bits 0-15 hold ShiftLength - 1 (1 → 0, 65536 → 0xFFFF), bit 23
            // tristates the clock, bit 24 DataIn, bit 25 CtrlIn, bit 26 enables the clock (the
            // inverse of bDisableClk), bit 27 marks the last frame, and bits 28-31 hold
            // OperationType. ShiftLength 32 on an enabled last frame with type 0 gives 0x0C00001F.
            uint value = (FrameData.ShiftLength - 1) & 0xFFFF;
            value |= (uint)((FrameData.bTristateClk ? 1 : 0) << 23);
            value |= (uint)((FrameData.bTristateDataIn ? 1 : 0) << 24);
            value |= (uint)((FrameData.bTristateCtrlIn ? 1 : 0) << 25);
            value |= (uint)((FrameData.bDisableClk ? 0 : 1) << 26);
            value |= (uint)((bLastFrame ? 1 : 0) << 27);
            value |= (FrameData.OperationType & 0xf) << 28;

            MBWriteMemory(value, currentAddr);

            return 0;
        }


        //Seq_GetResult @ 0xEC04D5E0
        /// <summary>
        /// Waits until the sequence engine is no longer busy and returns the compare result.
        /// </summary>
        /// <param name="bThreadSleep">sleep 1ms between polls of the status register</param>
        /// <returns>Sequence Result  0: FAIL  1: PASS</returns>
        public int Seq_GetResult(bool bThreadSleep = true)
        {
            int timeoutCnt = 0;
            uint RegValA;
            int MaxCntr = JTAG_MAX_BUSY_CNTR;

            if (bThreadSleep)
            {
                // With sleeping, the limit is 2000 polls of at least 1 ms each, so at least about
                // 2 s. Without sleeping, it is JTAG_MAX_BUSY_CNTR polls with no pause.
                MaxCntr = 2000;
            }

            while ((((RegValA = _MB_JTAG_StatusReg.Read()) & JT_StatusBits.busy) != 0))
            {
                if (bThreadSleep)
                {
                    System.Threading.Thread.Sleep(1);
                }

                if (timeoutCnt++ > MaxCntr)
                {
                    //the engine assisment PG is in ERROR state
                    if (((RegValA >> 4) & 0xF) == 1)
                    {
                        // Bits 4-7 of the status value equal to 1 mean the sequence state machine
                        // is in its error state. In either case the timeout throws.
                        Logger.Error("Seq_GetResult: Seq SM is in ERROR state");
                    }
                    Logger.Info("JTAG_StatusReg=0x{0:X} JTAG_CtrlReg=0x{1:X} ",
                        RegValA, _MB_JTAG_CtrlReg.Read());
                    throw new ViperException(ErrorCodes.ERR_INVALID_VALUE,
                        "Seq_GetResult: Seq SM timeout");
                }
            }

            // CompareResult is bit 2, so the shift yields 0 or 1.
            return (int)(RegValA & JT_StatusBits.CompareResult) >> JT_StatusBits.CompareResult_offset;
        }

        /// <summary>
        /// Gets the DataOut value of the frame.
        /// </summary>
        /// <param name="sequenceId">Sequence Id to look for.</param>
        /// <param name="frameNumber">Frame number of the sequence.</param>
        public uint Seq_GetDataOut(int sequenceId, int frameNumber)
        {
            int currentAddr = -1;

            foreach (JT_SequenceInfo jsi in _sequenceInfos)
            {
                if (jsi._bramStartAddr == sequenceId)
                {
                    currentAddr = jsi._bramStartAddr;

                    if (frameNumber > (jsi._totalframes - 1))
                    {
                        throw new ViperException(ErrorCodes.ERR_INVALID_VALUE,
                            $"frameNumber {frameNumber} not found in sequenceId 0x{sequenceId:X}");
                    }

                    currentAddr -= frameNumber * 4 * 6;
                    // DataOut is the sixth word of the frame. For sequence 16380, frame 1 it is
                    // read from 16380 - 24 - 20 = 16336.
                    currentAddr -= 20;

                    return MBReadMemory((uint)currentAddr);
                }
            }

            throw new ViperException(ErrorCodes.ERR_INVALID_VALUE,
                $"sequenceId not found");
        }

        //Seq_RunSequence @ 0xEC04D6C0
        /// <summary>
        /// Runs the actual sequence according to given Id.
        /// </summary>
        /// <param name="sequenceId">Sequence ID which is returned by AddSequence function.</param>
        /// <returns>
        /// 0. Compared Ok or no comparing done
        /// 1. Compare Error
        /// </returns>
        public int Seq_RunSequence(int sequenceId, bool bWaitBusy = true)
        {
            int bramStartAddr = -1;
            int bramStartAddr32bits = -1;
            uint RegValA;

            foreach (JT_SequenceInfo jsi in _sequenceInfos)
            {
                if (jsi._bramStartAddr == sequenceId)
                {
                    bramStartAddr = jsi._bramStartAddr;
                }
            }

            if (-1 != bramStartAddr)
            {
                // The engine takes a 32-bit word address. 16380 / 4 = 4095 = 0xFFF, the largest
                // value the 12-bit field at bits 20-31 holds.
                bramStartAddr32bits = bramStartAddr / 4;
            }
            else
            {
                throw new ViperException(ErrorCodes.ERR_INVALID_VALUE,
                    $"sequenceId 0x{sequenceId:X} not found");
            }

            RegValA = _MB_JTAG_CtrlReg.Read();
            RegValA &= ~(JT_BRAM_start_addr_bitmask << JT_CtrlBits.BRAM_start_addr_offset);
            RegValA |= (uint)(bramStartAddr32bits << JT_CtrlBits.BRAM_start_addr_offset);
            _MB_JTAG_CtrlReg.Write(RegValA);

            // The start bit goes out in a second write, after the address field has been written.
            RegValA |= JT_CtrlBits.start; // start the pgen now
            _MB_JTAG_CtrlReg.Write(RegValA);


            if (!bWaitBusy)
            {
                // With bWaitBusy false, the caller collects the result later through
                // Seq_GetResult.
                return 0; // No status to collect
            }

            return Seq_GetResult(); //collect results from pgen_sm
        }

        //Seq_PrintSequences @ 0xEC04D5A0
        /// <summary>
        /// Prints the sequences added before with AlgoFPGA.Seq_AddSequence
        /// </summary>
        /// <param name="sequenceId">Sequence id to be printed. 0 for all sequences.</param>
        public void Seq_PrintSequences(int sequenceId = 0)
        {
            Logger.Info("Seq_PrintSequences: {0} sequences", _sequenceInfos.Count);

            uint[] data = new uint[6];

            foreach (JT_SequenceInfo jsi in _sequenceInfos)
            {
                if ((sequenceId == 0) || (jsi._bramStartAddr == sequenceId))
                {
                    Logger.Info("Seq 0x{0:X} with {1} frames", jsi._bramStartAddr, jsi._totalframes);
                    uint currentAddr = (uint)jsi._bramStartAddr;

                    Logger.Info("  Frame    DataIn    CtrlIn  CompData  CompMask   DataOut  Len ");
                    for (int j = 0; j < jsi._totalframes; j++)
                    {
                        for (int i = 0; i < 6; i++)
                        {
                            data[i] = MBReadMemory(currentAddr);
                            currentAddr -= 4;
                        }
                        // DataOut (data[5]) is printed before Len. Len is the low 16 bits of the
                        // control word plus one.
                        Logger.Info("\t[{0,3}]  {1,8:X}  {2,8:X}  {3,8:X}  {4,8:X}  {5,8:X}  {6,3} ",
                            j, data[0], data[1], data[2], data[3], data[5], (data[4] & 0xFFFF) + 1);
                    }
                }
            }
        }


        //Seq_ClearSequences   @ 0xEC04D6A8
        /// <summary>
        /// Clears the sequences added before with AlgoFPGA.Seq_AddSequence
        /// </summary>
        public void Seq_ClearSequences()
        {
            _sequenceInfos.Clear();

            _BRAMAddr1.Write((uint)(JT_bramEndAddress));
            // On MB3 this writes (16380 - 8192) / 4 + 1 = 2048 zero words from 8192 up through
            // 16380. It relies on the BRAM address advancing after each data write. Memory below
            // JT_bramEndAddress is not touched.
            int end = (JT_bramStartAddress - JT_bramEndAddress) / 4 + 1;
            for (int i = 0; i < end; i++)
            {
                _BRAMData2.Write(0);
            }
        }

        /// <summary>
        /// Select a pin function
        /// Internal function called by UART_Setup and Seq_Initialize
        /// All Pin accesses should come via this routine
        /// </summary>
        /// <param name="pinName">Listed in Pin Indexes originator IGXLScope project 68390-resourceMappigngShort.ixs</param>
        /// <param name="pinFunction">Description.  enum "Pin_Function" should be standin for bit values.</param>
        //SetPinFunction @ 0xEC04F9B8
        public void SetPinFunction(string pinName, Pin_Function pinFunction)
        {
            uint RegValA = _MB_PIN_ROUTE_OUT_REGA.Read();
            uint RegValB = _MB_PIN_ROUTE_OUT_REGB.Read();
            uint RegValC = _MB_PIN_ROUTE_OUT_REGC.Read();

            int pinNumber = 0;

            
            if ("ALLPINS" == pinName && pinFunction == 0)
            {
                RegValC = RegValB = RegValA = 0;
            }
            else
            {
                // "EX1".."EX18" map to pin numbers 0-17.
                pinNumber = PinName2BitNumber(pinName) - 1; //convert pin name to bit number
                Trace.Assert(pinNumber >= 0);
                Trace.Assert(pinNumber < 18);

                PinRouteOut_CalcRegVal(pinNumber, GetPinRouteOutFunctionBit(pinFunction),
                    ref RegValA, ref RegValB, ref RegValC);
            }

            // The route registers are written before the function-specific fields below. Those
            // blocks re-read REGC, so the nibble just written is kept.
            _MB_PIN_ROUTE_OUT_REGA.Write(RegValA);
            _MB_PIN_ROUTE_OUT_REGB.Write(RegValB);
            _MB_PIN_ROUTE_OUT_REGC.Write(RegValC);


            //set any additional control bits for specific functions

            //JTAG SeqDataOut
            if (pinFunction == Pin_Function.SeqDataOut)
            {
                uint RegValE = _MB_JTAG_StatusReg.Read();
                RegValE &= ~JT_StatusBits.TDO_pin_sel_bitmask;  //clear out old pin number
                RegValE |= (uint)pinNumber << JT_StatusBits.TDO_pin_sel_offset;    //set pin number
                _MB_JTAG_StatusReg.Write(RegValE);
            }



            //SWD bidir data
            if (pinFunction == Pin_Function.SWDIO)
            {
                // SWDIO's pin number also goes into REGC bits 8-12, which is the 0x1F00 field the
                // mask clears.
                uint RegValF = _MB_PIN_ROUTE_OUT_REGC.Read();
                RegValF &= 0xFFFFE0FF;  //clear out old pin number
                RegValF |= (uint)pinNumber << 8;    //set pin number
                _MB_PIN_ROUTE_OUT_REGC.Write(RegValF);
            }


            //UART TXD
            if (pinFunction == Pin_Function.UartTxd)
            {
                // The UART TXD pin number goes into REGC bits 13-17, the 0x3E000 field the mask
                // clears.
                uint RegValF = _MB_PIN_ROUTE_OUT_REGC.Read();
                RegValF &= 0xFFFC1FFF;  //clear out old pin number
                RegValF |= (uint)pinNumber << 13;    //set pin number
                _MB_PIN_ROUTE_OUT_REGC.Write(RegValF);
            }


        }

        private int PinName2BitNumber(string pinName)
        {
            if (!pinName.StartsWith("EX"))
            {
                throw new ViperException(ErrorCodes.ERR_INVALID_VALUE,
                    "unexpected pinName " + pinName + ", expecting \"EX1\"..\"EX18\"");
            }

            // Int32.Parse throws on a non-numeric suffix. "EX0" becomes -1 once the caller
            // subtracts one.
            return Int32.Parse(pinName.Substring(2));
        }
        private void PinRouteOut_CalcRegVal(int pinNumber, uint pinFunction, ref uint regA, ref uint regB, ref uint regC)
        {
            uint temp = pinFunction;

            // Each pin has a 4-bit function code. Pins 0-7 are in REGA, 8-15 in REGB and 16-17 in
            // the low byte of REGC. For example, EX10 is pin 9, which is REGB bits 4-7.
            if (pinNumber < 8)
            {
                regA = (regA & ~(0xFu << (pinNumber * 4))) | (temp << (pinNumber * 4));
            }
            else if (pinNumber < 16)
            {
                regB = (regB & ~(0xFu << ((pinNumber - 8) * 4))) | (temp << ((pinNumber - 8) * 4));
            }
            else
            {
                regC = (regC & ~(0xFu << ((pinNumber - 16) * 4))) | (temp << ((pinNumber - 16) * 4));
            }
        }

        private uint GetPinRouteOutFunctionBit(Pin_Function pinFunction)
        {
            uint result = 0;

            // The mapping is not one to one. UartTxd and SeqDataOut get code 0 and are selected
            // through their pin-number fields instead, while UartRxd gets code 3. Any value not
            // listed yields 0.
            switch (pinFunction)
            {
                case Pin_Function.MANUAL: result = PinRouteOutFunction.PINROUTE_OUT_MANUAL; break;
                case Pin_Function.SWDIO: result = PinRouteOutFunction.PINROUTE_OUT_SWDIO; break;
                case Pin_Function.SWDCLK: result = PinRouteOutFunction.PINROUTE_OUT_SWDCLK; break;
                case Pin_Function.UartRxd: result = PinRouteOutFunction.PINROUTE_OUT_UART_TXD; break;
                case Pin_Function.UartTxd: result = PinRouteOutFunction.PINROUTE_OUT_MANUAL; break; // UART through M16
                case Pin_Function.I2C_SCL: result = PinRouteOutFunction.PINROUTE_OUT_I2C_SCL; break;
                case Pin_Function.I2C_SDA: result = PinRouteOutFunction.PINROUTE_OUT_I2C_SDA; break;
                case Pin_Function.SPI_CS: result = PinRouteOutFunction.PINROUTE_OUT_SPI_CS; break;
                case Pin_Function.SPI_CLK: result = PinRouteOutFunction.PINROUTE_OUT_SPI_CLK; break;
                case Pin_Function.SPI_DATA0: result = PinRouteOutFunction.PINROUTE_OUT_SPI_DATA0; break;
                case Pin_Function.SPI_DATAX: result = PinRouteOutFunction.PINROUTE_OUT_SPI_DATAX; break;
                case Pin_Function.SeqClk: result = PinRouteOutFunction.PINROUTE_OUT_JTAG_TCK; break;
                case Pin_Function.SeqCtrlin: result = PinRouteOutFunction.PINROUTE_OUT_JTAG_TMS; break;
                case Pin_Function.SeqDataIn: result = PinRouteOutFunction.PINROUTE_OUT_JTAG_TDI; break;
                case Pin_Function.SeqDataOut: result = PinRouteOutFunction.PINROUTE_OUT_MANUAL; break;

                case Pin_Function.PULSEGEN: result = PinRouteOutFunction.PINROUTE_OUT_PULSEGEN; break;
                case Pin_Function.SWIM: result = PinRouteOutFunction.PINROUTE_OUT_SWIM; break;
                case Pin_Function.UNUSED0: result = PinRouteOutFunction.PINROUTE_OUT_UNUSED0; break;
            }
            return result;
        }
    }
}
