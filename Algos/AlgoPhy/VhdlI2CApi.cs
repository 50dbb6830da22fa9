/*
 * Drives a per-DUT FPGA design through numbered hardware registers: word access to a block RAM
 * through an address and a data register, a reset bit and a baud-tuning byte in control register
 * 0, and a UART whose receive and transmit bytes share one register. The constructor checks the
 * UART scratch register and fills and reads back the whole block RAM before it stores the DUT and
 * control objects, so only members that don't touch them can run during construction. Pin access
 * and power switching are delegated to the control object for the stored DUT.
 */
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using System;
using System.Diagnostics;
using System.Linq;


namespace AlgoPhy
{

    /// <summary>
    /// Register fields are fetched once by index in the constructor, and all later calls go through
    /// them.
    /// </summary>
    public class VhdlI2CApi : IAlgoFpgaApi
	{
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly IRegister _MBCCtrlReg0;
        private readonly IRegister _BRAMAddr1;
        private readonly IRegister _BRAMData2;
        private readonly IRegister _slvReg3;
        private readonly IRegister _slvReg4;
        private readonly IRegister _slvReg5;

        private readonly IRegister _SwdCtrlReg6;
        private readonly IRegister _SwdStatusReg7;
        private readonly IRegister _SwdwriteDataReg8;
        private readonly IRegister _SwdreadDataReg9;

        private readonly IRegister _GPIO_inReg15;
        private readonly IRegister _GPIO_triReg16;
        private readonly IRegister _GPIO_outReg17;

        // UART
        private readonly IRegister _RegUartTHR;
        private readonly IRegister _RegUartIER;
        private readonly IRegister _RegUartFCR;
        private readonly IRegister _RegUartLCR;
        private readonly IRegister _RegUartMCR;
        private readonly IRegister _RegUartLSR;
        private readonly IRegister _RegUartMSR;
        private readonly IRegister _RegUartSCR;


        private readonly IDutData _dutData;

        private readonly IHardwareControl _control;
        private readonly IDut _dut;
        private readonly Stopwatch _timer = new();

        enum MBCtrlBits
        {
            /// <summary>
            /// Bit 0 of control register 0; MBControl clears it when enabling reset and sets it
            /// when disabling.
            /// </summary>
            Reset = 0x1,
            // 2-31 Value in UART registers.
        };

        enum MBMemoryBits
        {
            /// <summary>
            /// 0x4000 bytes, the same span the constructor's block RAM test walks in 4-byte steps.
            /// </summary>
            FullMemSize = 0x4000,
        }

        public int DmaTimeoutMs { get; set; }




        public VhdlI2CApi(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data)
        {
            // Indices 0 to 9, 15 to 17 and 24 to 31 are fetched; the other indices aren't used
            // here.
            _MBCCtrlReg0 = dutHardware.GetRegister(0);
            _BRAMAddr1 = dutHardware.GetRegister(1);
            _BRAMData2 = dutHardware.GetRegister(2);
            _slvReg3 = dutHardware.GetRegister(3);
            _slvReg4 = dutHardware.GetRegister(4);
            _slvReg5 = dutHardware.GetRegister(5);

            _SwdCtrlReg6 = dutHardware.GetRegister(6);
            _SwdStatusReg7 = dutHardware.GetRegister(7);
            _SwdwriteDataReg8 = dutHardware.GetRegister(8);
            _SwdreadDataReg9 = dutHardware.GetRegister(9);

            _GPIO_inReg15 = dutHardware.GetRegister(15);
            _GPIO_triReg16 = dutHardware.GetRegister(16);
            _GPIO_outReg17 = dutHardware.GetRegister(17);
            Logger.Info(" *****  GPIO_inReg15 Address {0} ",_GPIO_inReg15);
            _RegUartTHR = dutHardware.GetRegister(24);
            _RegUartIER = dutHardware.GetRegister(25);
            _RegUartFCR = dutHardware.GetRegister(26);
            _RegUartLCR = dutHardware.GetRegister(27);
            _RegUartMCR = dutHardware.GetRegister(28);
            _RegUartLSR = dutHardware.GetRegister(29);
            _RegUartMSR = dutHardware.GetRegister(30);
            _RegUartSCR = dutHardware.GetRegister(31);

            _dutData = data;
            // test _RegUartSCR, d8b/o8b feedback loop will mask some problem like hang.
            {
                // Writing 0x55, 0xAA and then 0 and reading each back exercises every bit in both
                // states; any mismatch throws ArgumentException and construction fails.
                _RegUartSCR.Write(0x55);
                if (_RegUartSCR.Read() != 0x55)
                {
                    throw new ArgumentException("_RegUartSCR");
                }
                _RegUartSCR.Write(0xAA);
                if (_RegUartSCR.Read() != 0xAA)
                {
                    throw new ArgumentException("_RegUartSCR");
                }
                _RegUartSCR.Write(0);
                if (_RegUartSCR.Read() != 0)
                {
                    throw new ArgumentException("_RegUartSCR");
                }
                Logger.Info(" *****  _RegUartSCR PASSED");
            }

            // test BRAM & MBC
            {
                // Debug printing of BRAM
                UInt32 pattern = 0x12345678;
                Logger.Info(" *****  VhdlI2CApi test BRAM ");
                _timer.Restart();
                // Enable is true here, so bit 0 of control register 0 is cleared before the memory
                // test.
                MBControl(MBControlE.Reset, true);
                Logger.Info(" *****  VhdlI2CApi Reset FPGA ");

                // Writes 4096 words with an incrementing pattern, one address write and one data
                // write per word.
                for (UInt32 addr = 0; addr < 0x4000; addr += 4)
                {
                    MBWriteMemory(pattern++, addr);
                }
                Logger.Info(" *****  VhdlI2CApi BRAM filled with pattern. ");
                pattern = 0x12345678;
                for (UInt32 addr = 0; addr < 0x4000; addr += 4)
                {
                    UInt32 actual = MBReadMemory(addr);
                    // A mismatch is only logged and ends the check at the first bad offset; it
                    // doesn't throw.
                    if (actual != pattern)
                    {
                        Logger.Info(" *****  BRAMTest FAILED at offset {0:X}: Expected {1:X} actual {2:X}", addr, pattern, actual);
                        break;
                    }
                    pattern++;
                }
                Logger.Info("*****  VhdlI2CApi test BRAM took {0}ms", _timer.ElapsedMilliseconds);
            }

            _dut = dut;
            _control = control;
            DmaTimeoutMs = 1000;
            // The stopwatch is replaced with a fresh, stopped one once the tests are done.
            _timer = new Stopwatch();
        }

        public void SetPin(string pinName, bool pinValue)
        {
            // Matches the first pin whose name is exactly equal; an unknown name is printed to the
            // console and nothing is set.
            IPinResource pin = _control.PinResources.Find(x => x.PinName == pinName);
            if (pin != null)
                pin.SetPin(_dut, _control, pinValue);
            else
                Console.WriteLine("DUT{0} - Pin does not exist - Value:{1} can not be set.", _dut.Id, pinValue);
        }

        /// <summary>
        /// Returns false when no pin has that name, as well as when the pin reads low.
        /// </summary>
        public bool ReadPin(string pinName)
        {
            bool retVal = false;
            IPinResource pin = _control.PinResources.Find(x => x.PinName == pinName);
            if (pin != null)
                retVal = pin.ReadPin(_dut, _control);
            else
                Console.WriteLine("DUT{0} - Pin does not exist - Can not be read.", _dut.Id, retVal);
            return retVal;
        }

        /// <summary>
        /// Only the reset option is handled; any other value leaves the register untouched. The
        /// read-modify-write keeps the other 31 bits, including the baud-tuning byte UART_Setup
        /// stores in bits 24 to 31.
        /// </summary>
        public void MBControl(MBControlE control, bool enable)
        {
            UInt32 ctrlRegVal = _MBCCtrlReg0.Read();
            if (control == MBControlE.Reset)
            {
                ctrlRegVal &= ~((UInt32)MBCtrlBits.Reset);
                if (!enable)
                {
                    ctrlRegVal |= (UInt32)MBCtrlBits.Reset;
                }
                _MBCCtrlReg0.Write(ctrlRegVal);
            }
        }

        /// <summary>
        /// Writes the address and then the data; the data write must come second so the word lands
        /// at the new address.
        /// </summary>
        public void MBWriteMemory(UInt32 value, UInt32 address, bool bDebugLog = false)
        {
            _BRAMAddr1.Write(address);
            _BRAMData2.Write(value);
        }

        /// <summary>
        /// Pads the length up to whole words: a 10-byte buffer gives 3 iterations and is resized to
        /// 12 bytes, the last two zero. The resize makes a new array, so the caller's buffer is
        /// left as it was.
        /// </summary>
        public void MBWriteMemory(byte[] buffer, UInt32 startAddress, bool bDebugLog = false)
        {
            var iterations = (buffer.Length / sizeof(UInt32)) + ((buffer.Length % sizeof(UInt32) == 0) ? 0 : 1);
            int i = 0;
            UInt32 value;

            if ((buffer.Length % sizeof(UInt32)) != 0)
            {
                Array.Resize(ref buffer, iterations * sizeof(UInt32));
            }

            if(bDebugLog)
            {
                _timer.Restart();
            }
            // The address is written only once and the words follow on the data register, so where
            // later words land depends on how the hardware handles successive data writes.
            _BRAMAddr1.Write(startAddress);
            while (iterations-- > 0)
            {
                value = BitConverter.ToUInt32(buffer, i);
                i += sizeof(UInt32);
                _BRAMData2.Write(value);
            }
            if (bDebugLog)
            {
                // Uses _dut, so debug logging must not be requested before the constructor has
                // stored the DUT; the byte count logged is the padded length.
                Logger.Info("DUT{0} MBWriteMemory copy {1} bytes to 0x{2:X} in {3}ms in {4} ticks", _dut.Id, buffer.Length, startAddress, _timer.ElapsedMilliseconds, _timer.ElapsedTicks);
            }
        }

        /// <summary>
        /// Writes the buffer and then zero words up to areaSize. With 10 bytes and areaSize 32, 3
        /// words are written and 8 - 3 = 5 zeros follow; if areaSize is smaller than the buffer,
        /// rem is negative and nothing is padded.
        /// </summary>
        public void MBWriteMemory(byte[] buffer, UInt32 startAddress, UInt32 areaSize)
        {
            var iterations = (buffer.Length / sizeof(UInt32)) + ((buffer.Length % sizeof(UInt32) == 0) ? 0 : 1);
            var rem = (int)(areaSize / sizeof(UInt32)) - iterations;

            MBWriteMemory(buffer, startAddress);

            while (rem-- > 0)
            {
                _BRAMData2.Write(0);
            }
        }

        /// <summary>
        /// Each read sets the address first, so a single word read doesn't depend on earlier
        /// accesses.
        /// </summary>
        public UInt32 MBReadMemory(UInt32 address, bool bDebugLog = false)
        {
            _BRAMAddr1.Write(address);
            UInt32 retVal = _BRAMData2.Read();
            if(bDebugLog)
            {
                Logger.Info("MBReadMemory 0x{0:X}=0x{1:X}", address, retVal);
            }
            return retVal;
        }

        /// <summary>
        /// Rounds the size up to whole words, so asking for 6 bytes reads 2 words and returns 8
        /// bytes. BitConverter puts each word's bytes in the machine's byte order.
        /// </summary>
        public byte[] MBReadMemory(UInt32 startAddress, UInt32 numBytes)
        {
            var iterations = (int)(numBytes / sizeof(UInt32)) + ((numBytes % sizeof(UInt32) == 0) ? 0 : 1);
            byte[] buffer = new byte[iterations * sizeof(UInt32)];
            int i = 0;

            while (iterations-- > 0)
            {
                UInt32 value = MBReadMemory(startAddress);
                startAddress += sizeof(UInt32);
                BitConverter.GetBytes(value).CopyTo(buffer, i);
                i += sizeof(UInt32);
            }

            return buffer;
        }

        /// <summary>
        /// Hands the read to the data object for this DUT's id; no register is touched here.
        /// </summary>
        public void StartReadDmaTransfer(byte[] data, int length)
        {
            _dutData.ReadFromDut(_dut.Id, data, length);
        }
        #region Jedecapi

        #region UART

        /// <summary>
        /// For 0x3535, LOBYTE gives 0x35 and HIBYTE gives 0x35; bits above 15 are dropped.
        /// </summary>
        public byte LOBYTE(uint val) { return (byte)((val) & 0xFF); }
        public byte HIBYTE(uint val) { return (byte)(((val) >> 8) & 0xFF); }

        public void UART_Setup(int baudRate, uint dataFormat)
        {
            Logger.Info(" *****  VhdlI2CApi UART_Setup DUT{0}  ", _dut.Id);
            // 1. Configure IRQ to none : keep UART_RXD as high Z to DUT.
            {
                // Bit 1 of control register 0 is pulsed, set and then cleared, with the other bits
                // kept.
                UInt32 GPIORegVal = _MBCCtrlReg0.Read();
                GPIORegVal |= (1 << 1);
                _MBCCtrlReg0.Write(GPIORegVal);
                GPIORegVal &= ~(1u << 1);
                _MBCCtrlReg0.Write(GPIORegVal);
            }

            // 2. Configure MCR[CR].since Clock is Clibrate to 6.25 Mhz, must disable regTTL
            _RegUartMCR.Write(0);

            // 3. Configure Divisor
            if (baudRate <= 0)
            {
                throw new ArgumentException("baudRate<=0");
            }
            if (baudRate > 6250000)
            {
                throw new ArgumentException("baudRate>UART_BASE_CLK");
            }

            // Divisors are based on a 6,250,000 Hz clock, so rates outside 1 to 6,250,000 were
            // rejected above.
            float divisor = (float)6250000 / (float)baudRate - 1;
            UInt32 DLCValue;
            float baudrate;
            // Small divisors keep half-step precision. For 115200 the divisor is 53.25, Div is
            // 106, Div1 and Div2 are both 53, DLCValue is 0x3535 and the achieved rate is 6250000
            // / 54 ≈ 115740.7. If Div were 107, the bytes would hold 53 and 54, averaging 53.5.
            if (divisor < 0xFE)
            {
                _RegUartMCR.Write(0x40); //REG_UART_MCR_CR
                UInt32 Div = (UInt32)(divisor * 2);
                UInt32 Div1 = Div / 2;
                UInt32 Div2 = Div1 + (Div % 2);
                DLCValue = LOBYTE(Div1) | ((UInt32)LOBYTE(Div2) << 8);
                baudrate = (float)6250000 / (((float)(Div1 + Div2) / 2) + 1);
            }
            else
            {
                // Large divisors are truncated to an integer and clamped to 16 bits. For 9600 the
                // divisor is about 650.04, so DLCValue is 650 and the rate is 6250000 / 651 ≈
                // 9600.6.
                DLCValue = (UInt32)divisor;
                if (DLCValue > 0xFFFF)
                {
                    DLCValue = 0xFFFF;
                }
                baudrate = (float)6250000 / (DLCValue + 1);
            }

            float n = baudrate / baudRate;
            float f = 1.0f / n;
            // g scales the rate down by g/512 to bring it nearer the request. For 115200, n ≈
            // 1.00469 and g = round(512 × 0.00467) = 2, so the rate becomes 115740.7 × 510/512 ≈
            // 115288.6, an error of about +0.077%. g is capped at 255.
            UInt32 g = (UInt32)Math.Round(512 * (1 - f));
            if (g > 255)
            {
                g = 255;
            }
            if (g == 0)
            {
                f = 1.0f;
            }
            baudrate *= 1 - (float)g / 512;

            float Error = 100 * (baudrate - baudRate) / baudRate;
            Logger.Info("UARTInit: baudrate={0}Hz Error={1}{2:F5}%", baudrate, (Error >= 0) ? '+' : ' ', Error);

            {
                // g goes into the top byte of control register 0; the lower 24 bits, including the
                // reset bit, are kept.
                UInt32 MBControlReg = _MBCCtrlReg0.Read();
                MBControlReg &= ~(0xFF000000); // Clear 4th Byte
                MBControlReg |= (g & 0xFF) << 24;
                _MBCCtrlReg0.Write(MBControlReg); // Update 4th byte
            }

            // Set DLC
            _RegUartLCR.Write(0x80); //REG_UART_LCR_RDL
            // With LCR bit 7 set by the previous write, the THR and IER offsets load the low and
            // high divisor bytes; clearing LCR afterwards returns them to data and interrupt use.
            _RegUartTHR.Write(LOBYTE(DLCValue));
            _RegUartIER.Write(HIBYTE(DLCValue));
            _RegUartLCR.Write(0);

            // 4. Set 8:odd:1 - frame  as default
            _RegUartLCR.Write(0x80);
            _RegUartFCR.Write(1 << 5); //REG_UART_FCR_TXFR
            _RegUartLCR.Write(0);

            // Masking to 7 bits keeps bit 7 clear, so a data format can't leave the divisor latch
            // selected.
            _RegUartLCR.Write(LOBYTE(dataFormat & (0x7F)));//REG_UART_LCR_WPAR

            //REG_UART_FCR_TXRST | REG_UART_FCR_RXRST | REG_UART_FCR_FEN
            _RegUartFCR.Write((1 << 2) | (1 << 1) | (1));// 0x7; //clean the both TX/RX FIFO
        }

        /// <summary>
        /// Both waits poll LSR bit 5 with no time limit. Bytes are written back to back without
        /// checking the FIFO between them, and the bUseTimeout flag is always true.
        /// </summary>
        public void UART_Write(byte[] data, int length)
        {
            UInt32 i;
            bool bUseTimeout = true;

            // Wait for TX buffer ready ?
            for (i = 0; (_RegUartLSR.Read() & (1 << 5)/*REG_UART_LSR_THRE*/) == 0; i++)
            {
            }

            for (i = 0; i < length; i++)
            {
                byte value = data[i];

                _RegUartTHR.Write(value);

            }
            // Wait for TX buffer empty, required for passing test_throughput()
            // Note: GMB enforce 9 uS time here, but this method will suffice
            if (bUseTimeout)
            {
                for (i = 0; (_RegUartLSR.Read() & (1 << 5)/* REG_UART_LSR_THRE*/) == 0;i++)
                {
                }
            }
        }

        /// <summary>
        /// Reads the device response from the UART receive FIFO.
        /// With a length of 0 the FIFO is drained into the buffer until the timeout expires.
        /// </summary>
        /// <param name="data">Device response data array</param>
        /// <param name="length">NumberBytesToRead</param>
        /// <param name="timeoutMs">Receive timeout in milliseconds</param>
        /// <param name="delay">Yield the thread while waiting for data</param>
        /// <returns>len = actual length of device response, usually = length unless timeout occurred</returns>
        public int UART_Read(byte[] data, int length, long timeoutMs, bool delay)
        {
            int Rxlen = 0;

            _timer.Restart();
            if (length == 0)
            {
                //***************************************
                //dirty fix for some reason the last byte is stuck in the
                //the FIFO of the UART
                bool bufferFull = false;
                // In drain mode only a full buffer ends the loop early; otherwise it keeps polling
                // until timeoutMs has passed, even after data stops arriving.
                while (!bufferFull && _timer.ElapsedMilliseconds < timeoutMs)
                {
                    while ((_RegUartLSR.Read() & 0x1) == 0x1)
                    {
                        // Received bytes are read from the same register that transmit writes use.
                        byte value = (byte)_RegUartTHR.Read();
                        data[Rxlen++] = value;
                        if (Rxlen >= data.Length)
                        {
                            bufferFull = true;
                            break;
                        }
                    }
                    if (!bufferFull && delay)
                        System.Threading.Thread.Sleep(0);
                }
                //********************************
            }
            else
            {
                if (length > data.Length)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.BufferOverflow, $" Expected packet size ({length}) exceeds buffer size ({data.Length})!");
                }

                // The timeout is checked only while no byte is ready, so a steady stream of data
                // keeps the loop reading until length bytes are in. Thread.Sleep(0) only gives up
                // the rest of the time slice.
                while (Rxlen < length)
                {
                    if ((_RegUartLSR.Read() & 0x1) == 0x1)//REG_UART_LSR_DR
                    {
                        byte value = (byte)_RegUartTHR.Read();
                        data[Rxlen++] = value;
                        if (Rxlen >= length)
                            break;
                    }
                    else
                    {
                        // Slow down a bit!
                        if (Rxlen < length)
                        {
                            if (_timer.ElapsedMilliseconds > timeoutMs)
                            {
                                break;
                            }
                            if (delay)
                                System.Threading.Thread.Sleep(0);
                        }
                    }
                }
            }
            _timer.Stop();

            // In drain mode this is the number of bytes drained; otherwise it falls short of
            // length only when the timeout expired.
            return Rxlen;
        }
        #endregion UART

        #endregion Jedecapi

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
            // Vpp is always raised to a fixed 12, with no caller-chosen voltage.
            _control.VppPowerUp(_dut, 12);
        }

        public void VccPowerDown()
        {
            _control.VccPowerDown(_dut);
        }

        public void VioPowerDown()
        {
            _control.VioPowerDown(_dut);
        }

        public void VppPowerDown()
        {
            _control.VppPowerDown(_dut);
        }

    }
}
