/*
 * Drives BaseAlgo, the FPGA design APIs, MicroBlazeHandler, the S32K1 SWD design and
 * ProgrammerHost against a SimulatedProgrammer, whose pins, registers, display and MicroBlaze
 * state the assertions read. Logged swaps standard error for a StringWriter so a test can read
 * what the algorithms logged. Open marks a simulated pin open to make continuity fail. Each test
 * builds its own programmer, and the continuity test reuses one instance so an opened pin stays
 * open.
 */
using System;
using System.IO;
using System.Text;
using AlgoBase;
using AlgoFoundation;
using AlgoObsariaS32K1;
using AlgoPhy;
using AlgoSwdDesignObsariaS32K1;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Signal;
using DataIO.Viper.Fpga;
using S32K1Example;
using ViperExceptions;
using Xunit;

namespace AlgoTests
{
    /// <summary>
    /// One collection with S32K1JobTests: Logged swaps the process's standard error.
    /// </summary>
    [Collection("Standard error")]
    public class HardwareTests
    {
        /// <summary>
        /// The image is 128 bytes: the first four hold the given start code in BitConverter's byte
        /// order and the rest are zero, so a test chooses the start code the loader sees.
        /// </summary>
        private class Image : IMicroBlaze
        {
            private readonly uint _startCode;

            public Image(uint startCode)
            {
                _startCode = startCode;
            }

            public byte[] GetByteCode()
            {
                byte[] image = new byte[128];
                BitConverter.GetBytes(_startCode).CopyTo(image, 0);
                return image;
            }
        }

        /// <summary>
        /// The algorithm is bound to design MB_3_V02, which InitDut maps to VhdlMB3Api, with a pin
        /// filter that DoContinuityTest reads.
        /// </summary>
        private class FilteredAlgo : BaseAlgo
        {
            public FilteredAlgo(params string[] filter)
            {
                AlgoVersioning = new AlgoVersioning("MB_3_V02");
                PinResourceFilter = filter;
            }
        }

        /// <summary>
        /// Runs the action and returns what it logged on standard error.
        /// </summary>
        internal static string Logged(Action action)
        {
            var log = new StringWriter();
            TextWriter standardError = Console.Error;
            // Console.SetError acts on the whole process, so the previous writer is put back in
            // finally even when the action throws. The captured text is returned only when the
            // action did not throw.
            Console.SetError(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(standardError);
            }
            return log.ToString();
        }

        /// <summary>
        /// Finds the pin by name and sets it open. The name must exist, because Find gives null
        /// otherwise.
        /// </summary>
        private static void Open(SimulatedProgrammer hw, string pin)
        {
            ((SimulatedPin)hw.PinResources.Find(p => p.PinName == pin)).Open = true;
        }

        // B1
        [Fact]
        public void InitDutPicksTheApiOfTheDesign()
        {
            // MB_2_V01 and MB_3_V01 share VhdlI2CApi, while MB_3_V02 and MB_3_V03 each get their
            // own API class.
            var designs = new (string Id, Type Api)[]
            {
                ("MB_2_V01", typeof(VhdlI2CApi)),
                ("MB_3_V01", typeof(VhdlI2CApi)),
                ("MB_3_V02", typeof(VhdlMB3Api)),
                ("MB_3_V03", typeof(VhdlMB3_V03Api)),
            };
            foreach (var design in designs)
            {
                var hw = new SimulatedProgrammer(3);
                var algo = new BaseAlgo { AlgoVersioning = new AlgoVersioning(design.Id) };
                algo.InitDut(hw, hw, hw, hw);
                Assert.IsType(design.Api, algo.FpgaApi);
                // The 3 passed to SimulatedProgrammer becomes the DutId that InitDut takes over.
                Assert.Equal(3, algo.DutId);
            }

            var unknown = new BaseAlgo();
            var programmer = new SimulatedProgrammer();
            // Without AlgoVersioning set, InitDut throws ViperException.
            Assert.Throws<ViperException>(() => unknown.InitDut(programmer, programmer, programmer, programmer));
        }

        // B3
        [Fact]
        public void ContinuityTestsTheFilteredPins()
        {
            var hw = new SimulatedProgrammer();
            // The &SKIP suffix keeps EX18 out of the report even when that pin is open, as the
            // checks below show.
            var algo = new FilteredAlgo("EX5", "EX6", "EX18&SKIP");
            algo.InitDut(hw, hw, hw, hw);
            // With every pin closed the test returns false, meaning no failure.
            Assert.False(algo.DoContinuityTest());

            Open(hw, "EX5");
            Open(hw, "EX18");
            bool failed = false;
            string report = Logged(() => failed = algo.DoContinuityTest());

            Assert.True(failed);
            Assert.Contains("DUT 0:EX5", report);
            Assert.DoesNotContain("EX18", report);
            // A failed continuity test also sets the programmer display to InsertionFailed.
            Assert.Equal(DutState.InsertionFailed, hw.Display);

            // hw is reused with EX5 still open, and the suffix &16G makes DoContinuityTest throw
            // ViperException.
            var badSuffix = new FilteredAlgo("EX5&16G");
            badSuffix.InitDut(hw, hw, hw, hw);
            Assert.Throws<ViperException>(() => badSuffix.DoContinuityTest());
        }

        // B3
        [Fact]
        public void EmptySocketIsSeen()
        {
            var hw = new SimulatedProgrammer();
            var algo = new FilteredAlgo();
            algo.InitDut(hw, hw, hw, hw);
            // False means a chip is seen, and clearing ChipInserted makes the socket test report
            // it empty.
            Assert.False(algo.DoEmptySocketTest());

            hw.ChipInserted = false;
            Assert.True(algo.DoEmptySocketTest());
        }

        // B4, F3
        [Fact]
        public void MicroblazeStartsFromBramAndFromDram()
        {
            var hw = new SimulatedProgrammer();
            var api = new VhdlMB3Api(hw, hw, hw, hw);
            // The MB3 API loads the SWD design's own byte code and completes the handshake without
            // throwing.
            MicroBlazeHandler.LoadByteCode(new AlgoSwdDesignS32K1(api, 1024), api);
            MicroBlazeHandler.HandshakeWithMbCodeAtStartup(0x1FEC, 0x1FFC, 0x1FF8, api);

            var hwV03 = new SimulatedProgrammer();
            var apiV03 = new VhdlMB3_V03Api(hwV03, hwV03, hwV03, hwV03, false);
            // The V03 API accepts an image starting with 0xB0003E00, which VhdlMB3Api refuses in
            // the next test, and its MicroBlaze is left running after the handshake.
            MicroBlazeHandler.LoadByteCode(new Image(0xB0003E00), apiV03);
            MicroBlazeHandler.HandshakeWithMbCodeAtStartup(0x1FEC, 0x1FFC, 0x1FF8, apiV03);
            Assert.True(hwV03.Microblaze.Running);
        }

        // B4
        [Fact]
        public void MicroblazeImagesThatCannotStartAreRefused()
        {
            var hw = new SimulatedProgrammer();
            var api = new VhdlMB3Api(hw, hw, hw, hw);

            // Start code 0x12345678 gives ViperException, while 0xB0003E00 gives ArgumentException
            // on this API.
            Assert.Throws<ViperException>(() => MicroBlazeHandler.LoadByteCode(new Image(0x12345678), api));
            Assert.Throws<ArgumentException>(() => MicroBlazeHandler.LoadByteCode(new Image(0xB0003E00), api));
            // After both loads have failed, the handshake throws ViperException.
            Assert.Throws<ViperException>(() => MicroBlazeHandler.HandshakeWithMbCodeAtStartup(0x1FEC, 0x1FFC, 0x1FF8, api));
        }

        // F1
        [Fact]
        public void I2CApiUartAndMicroblazeMemory()
        {
            var hw = new SimulatedProgrammer();
            var api = new VhdlI2CApi(hw, hw, hw, hw);

            api.UART_Setup(115200, 0x03);
            byte[] sent = Encoding.ASCII.GetBytes("S32K1");
            api.UART_Write(sent, sent.Length);
            byte[] received = new byte[8];
            // Reading 5 bytes into an 8-byte buffer returns the count 5, and the first five bytes
            // equal what was written.
            Assert.Equal(sent.Length, api.UART_Read(received, sent.Length, 100, false));
            Assert.Equal(sent, received[..sent.Length]);

            byte[] words = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
            // Twelve bytes written at 0x100 read back unchanged.
            api.MBWriteMemory(words, 0x100u);
            Assert.Equal(words, api.MBReadMemory(0x100u, 12u));
        }

        // F2
        [Fact]
        public void MB3ApiReadsTheChipIdOverSwd()
        {
            var hw = new SimulatedProgrammer();
            var api = new VhdlMB3Api(hw, hw, hw, hw);
            api.VccPowerUp(3.3f);

            Assert.Equal(SWD_ERROR_CODE.SWD_OK, api.SWD_Setup());
            Assert.Equal(SWD_ERROR_CODE.SWD_OK, api.SwdRead32(0xA5, out uint idCode));
            // With power on, SWD setup succeeds and reading 0xA5 returns the id code 0x2BA01477.
            Assert.Equal(0x2BA01477u, idCode);

            api.VccPowerDown();
            // After power down the same read gets SWD_ACK_NONE.
            Assert.Equal(SWD_ERROR_CODE.SWD_ACK_NONE, api.SwdRead32(0xA5, out _));

            api.SetPinFunction("EX17", Pin_Function.SWDCLK);
            api.SetPinFunction("EX18", Pin_Function.SWDIO);
            api.SetPinFunction("EX17", Pin_Function.SWDIO);
            api.SetPinFunction("EX2", Pin_Function.UartTxd);
            // After the four calls, which move EX17 from SWDCLK to SWDIO, register 23 must hold
            // 0x3011 (1 + 0x10 + 0x1000 + 0x2000).
            Assert.Equal(0x1u | 0x1u << 4 | 16u << 8 | 1u << 13, hw.GetRegister(23).Read());
        }

        // F2
        [Fact]
        public void MB3ApiSequenceComparesDataOut()
        {
            var hw = new SimulatedProgrammer();
            var api = new VhdlMB3Api(hw, hw, hw, hw);
            api.Seq_Initialize(1_000_000);
            // Frame 1 shifts only 8 bits of 0x1234, so its data out is 0x34 and matches CompData
            // under mask 0xFF.
            int sequence = api.Seq_AddSequence(new[]
            {
                new Seq_FrameData { DataIn = 0xA5, ShiftLength = 8, CompData = 0xA5, CompMask = 0xFF },
                new Seq_FrameData { DataIn = 0x1234, ShiftLength = 8, CompData = 0x34, CompMask = 0xFF },
            });

            // RunSequence returns 1 when every frame matches.
            Assert.Equal(1, api.Seq_RunSequence(sequence));
            Assert.Equal(0x34u, api.Seq_GetDataOut(sequence, 1));

            api.Seq_UpdateSequence(sequence, 1, Seq_FrameFields.CompData, 0x35);
            // Changing frame 1's CompData to 0x35 makes the run return 0, while frame 0 still
            // reads 0xA5.
            Assert.Equal(0, api.Seq_RunSequence(sequence));
            Assert.Equal(0xA5u, api.Seq_GetDataOut(sequence, 0));
            // The sequence number also addresses a MicroBlaze register that holds frame 0's data
            // out.
            Assert.Equal(0xA5u, api.MBReadRegister((uint)sequence));

            api.Seq_ClearSequences();
            // Clearing the sequences zeroes the memory at that same address.
            Assert.Equal(0u, api.MBReadMemory((uint)sequence));
        }

        // F4
        [Fact]
        public void SwdDesignTalksToTheChipThroughTheFirmware()
        {
            var hw = new SimulatedProgrammer();
            var api = new VhdlMB3_V03Api(hw, hw, hw, hw, false);
            api.VccPowerUp(3.3f);
            var design = new AlgoSwdDesignS32K1(api, 1024);
            // The MicroBlaze is set up with the design and a 12 MHz SCK before any SWD call.
            new AlgoS32K1SetupMb(api, new S32K1Params { AlgoSwdDesignS32K1 = design, McuSckFrequencyInMhz = 12 }).Run();

            design.SwitchJtagToSwd(0x23000040);
            uint idCode = 0;
            // The design's SWD calls return false on success, and reading 0xA5 gives the id code
            // 0x2BA01477.
            Assert.False(design.SWD_Read32(0xA5, ref idCode));
            Assert.Equal(0x2BA01477u, idCode);

            Assert.False(design.SWD_Write32(0x8D, 0));
            // The words 0xCAFE0000 to 0xCAFE0003 go to consecutive addresses from 0x20000000, so
            // the word at 0x20000004 reads 0xCAFE0001.
            for (uint i = 0; i < 4; i++)
            {
                Assert.False(design.SWD_WriteMem(0x20000000 + 4 * i, 0xCAFE0000 + i));
            }
            uint word = 0;
            Assert.False(design.SWD_ReadMem(ref word, 0x20000004));
            Assert.Equal(0xCAFE0001u, word);

            design.SWD_Write32(0xC5, 0x23000052);
            design.SWD_Write32(0xD1, 0x20000000);
            design.SWD_Read32(0xF9, ref word);
            // The expected block matches memory except byte 10, which is 0xFF where memory holds
            // 0xFE. That byte lies in the word at offset 8, the offset the report names.
            byte[] expected = { 0, 0, 0xFE, 0xCA, 1, 0, 0xFE, 0xCA, 2, 0, 0xFF, 0xCA, 3, 0, 0xFE, 0xCA };
            MbApiResponse response = design.SWD_VerifyBlock(0xF9, expected, 0, 16);

            Assert.True(response.Fail);
            Assert.Contains("Offset=0x00000008", response.ResponseString);

            // After a MicroBlaze reset, the same verify still reports a failure.
            api.MBControl(MBControlE.Reset, true);
            Assert.True(design.SWD_VerifyBlock(0xF9, expected, 0, 16).Fail);
        }

        // W1
        [Fact]
        public void SwdAlgoRunsItsIdCheckAndNamesRealPins()
        {
            var output = new StringWriter();
            var host = new ProgrammerHost(output);
            // A run with every pin closed returns true, logs SWD ID CHECK on standard error and
            // writes the pass line to the host's output.
            Assert.Contains("SWD ID CHECK", Logged(() => Assert.True(host.Swd())));
            Assert.Contains("ID Check: PASS", output.ToString());
            var swd = new AlgoSwd.AlgoSwd();
            swd.Init();
            // Init fills the parameters, with a flash size of 64 here.
            Assert.Equal(64u, swd.Parameters.McuFlashSize);

            Open(host.Programmer, "EX5");
            Open(host.Programmer, "EX9");
            // With EX5 and EX9 open the run fails, and the report names EX5 as Reset but never
            // names EX9.
            string report = Logged(() => Assert.False(host.Swd()));
            Assert.Contains("EX5 - Reset", report);
            Assert.DoesNotContain("EX9", report);
        }
    }
}
