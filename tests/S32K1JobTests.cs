/*
 * Runs the AlgoS32K1 jobs end to end: a ProgrammerHost drives SimulatedProgrammer with a
 * SimulatedS32K1 chip. Host settings are given as "Name=Value" strings, and each job returns a
 * bool. Every host in a test writes its messages to the shared _output, and the assertions search
 * that text. Tests in the "Standard error" collection do not run in parallel with one another.
 * Some tests also capture the log through HardwareTests.Logged. The first two tests check Init and
 * the operation queues directly, without a host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlgoObsariaS32K1;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using Newtonsoft.Json.Linq;
using S32K1Example;
using ViperExceptions;
using Xunit;

namespace AlgoTests
{
    /// <summary>
    /// The S32K1 jobs, driven the way the example host drives them, on the stand-in programmer and chip.
    /// </summary>
    [Collection("Standard error")]
    public class S32K1JobTests
    {
        /// <summary>
        /// These are region indices. The Init test shows their sizes: code 0x40000, data 0x10000,
        /// EEPROM 0x1000 and IFR 0x40 bytes.
        /// </summary>
        private const int Code = 0, Data = 1, Eeprom = 2, Ifr = 3;

        /// <summary>
        /// Every host in one test shares this writer, so a Contains check matches anything written
        /// earlier in the same test, not only the last job. It is also passed as the assertion
        /// message, so a failed job shows its log.
        /// </summary>
        private readonly StringWriter _output = new StringWriter();

        private ProgrammerHost NewHost(params string[] settings)
        {
            var host = new ProgrammerHost(_output);
            Add(host, settings);
            return host;
        }

        private static void Add(ProgrammerHost host, params string[] settings)
        {
            foreach (string setting in settings)
            {
                // A setting without '=' throws IndexOutOfRangeException. A value that itself
                // contains '=' keeps only the part before its second '='.
                string[] pair = setting.Split('=');
                host.Settings.Add(new KeyValuePair<string, string>(pair[0], pair[1]));
            }
        }

        /// <summary>
        /// Random bytes; a code image gets FSEC 0xFE (unsecure) at 0x40C.
        /// </summary>
        private static byte[] Image(int length, int seed)
        {
            byte[] image = new byte[length];
            // A fixed seed makes each image the same on every run, so read-backs can be compared
            // byte for byte.
            new Random(seed).NextBytes(image);
            // Images of 0x40C bytes or fewer are left fully random.
            if (length > 0x40C)
            {
                image[0x40C] = 0xFE;
            }
            return image;
        }

        private static string[] Names(Queue<DriverOperation> queue)
        {
            // Queue entries that wrap an operation show its Name. The others show their Type, such
            // as "MemoryRegionProgram".
            return queue.Select(op => op.Operation?.Name ?? op.Type.ToString()).ToArray();
        }

        // S1
        [Fact]
        public void InitConfiguresTheSubseries()
        {
            var hw = new SimulatedProgrammer();
            var algo = new AlgoS32K1();
            // The one SimulatedProgrammer fills all four hardware roles.
            algo.InitDut(hw, hw, hw, hw);
            algo.Init();

            Assert.IsType<VhdlMB3_V03Api>(algo.FpgaApi);
            // Each region's size is NumberOfSlices times SliceSizeBytes. For example, the code
            // region must total 0x40000 bytes.
            Assert.Equal(new long[] { 0x40000, 0x10000, 0x1000, 0x40 }, algo.MemoryRegions.Select(r => r.NumberOfSlices * r.SliceSizeBytes));
            Assert.Equal(0x23000040u, algo.S32K1Params.ApCswInitValue);
            Assert.False(algo.S32K1Params.FlexNvmPartitioningRequired);

            // Init reads SdId, so this different id yields a different ApCswInitValue and
            // FlexRamSize.
            var k11 = new AlgoS32K1 { SdId = 0x112F04E0 };
            k11.Init();
            Assert.Equal(0x03000040u, k11.S32K1Params.ApCswInitValue);
            Assert.Equal(0x800u, k11.S32K1Params.FlexRamSize);

            // With this larger data-flash size, Init turns partitioning on by itself.
            var k14Large = new AlgoS32K1 { DataFlashAreaSize = 0x80000 };
            k14Large.Init();
            Assert.True(((AlgoS32K1PartitionFlexNvm)k14Large.PreRegionOperationsSet2[0]).PartitioningSelect);

            // Init refuses both an SdId it does not accept and a data-flash size it does not
            // accept.
            Assert.Throws<ViperException>(() => new AlgoS32K1 { SdId = 0x152F04E0 }.Init());
            Assert.Throws<ViperException>(() => new AlgoS32K1 { DataFlashAreaSize = 0x20000 }.Init());
        }

        // S1
        [Fact]
        public void EachFlowQueuesItsOperations()
        {
            // Enabling BCE adds the "Erase" step to the standard flow.
            var algo = new AlgoS32K1 { JobBceProcessEnum = S32KAlgoFeatureSelection.Enable };
            algo.Init();
            string[] setup = { "Setup MicroBlaze support", "Enter debug mode", "ID Check", "Initialize device registers" };

            var standard = algo.ConstructOperationQueue(ExecutionFlowType.StandardFlow, new[] { Code, Data });
            Assert.Equal(setup.Concat(new[] { "Erase", "Partition FlexNVM", "MemoryRegionErase", "MemoryRegionProgram" }), Names(standard));
            // The standard flow queues PreRegionOperations[1]. Just-program queues
            // PreRegionOperations[2] at the same position instead.
            Assert.Same(algo.PreRegionOperations[1], standard.ElementAt(1).Operation);

            algo.JobProcessEnum = JobProgVerifyProcess.JustProgram;
            var justProgram = algo.ConstructOperationQueue(ExecutionFlowType.StandardFlow, new[] { Code });
            Assert.Equal(setup.Concat(new[] { "Partition FlexNVM", "MemoryRegionProgram" }), Names(justProgram));
            Assert.Same(algo.PreRegionOperations[2], justProgram.ElementAt(1).Operation);

            var verify = algo.ConstructOperationQueue(ExecutionFlowType.VerifyOnlyFlow, new[] { Code });
            Assert.Equal(setup.Concat(new[] { "MemoryRegionVerify" }), Names(verify));
            Assert.Equal(new[] { Code }, verify.Last().Regions);
            // A verify-only flow with no regions is refused rather than queued empty.
            Assert.Throws<ViperException>(() => algo.ConstructOperationQueue(ExecutionFlowType.VerifyOnlyFlow, new int[0]));
        }

        // S2, S5
        [Fact]
        public void ProgramAndVerifyThenReadBack()
        {
            var host = NewHost();
            byte[] code = Image(0x3000, 1), data = Image(0x900, 2);

            Assert.True(host.Program(new Dictionary<int, byte[]> { [Code] = code, [Data] = data }), _output.ToString());
            Assert.Contains("Verify Code Flash Memory: PASS", _output.ToString());

            var read = host.Read(new[] { Code, Data });
            Assert.Equal(code, read[Code][..code.Length]);
            Assert.Equal(data, read[Data][..data.Length]);
            // Bytes after the written image read back as 0xFF, so the region was erased before
            // programming.
            Assert.All(read[Code][code.Length..], b => Assert.Equal(0xFF, b));
        }

        // S3
        [Fact]
        public void JustProgramKeepsWhatIsThereAndChecksThePartition()
        {
            var host = NewHost();
            byte[] code = Image(0x1000, 3), data = Image(0x800, 4);
            Assert.True(host.Program(new Dictionary<int, byte[]> { [Code] = code }), _output.ToString());

            // A just-program job on data leaves the code region alone, so both images verify
            // afterwards.
            Assert.True(host.Program(new Dictionary<int, byte[]> { [Data] = data }, justProgram: true), _output.ToString());
            Assert.True(host.Verify(new Dictionary<int, byte[]> { [Code] = code, [Data] = data }), _output.ToString());

            // The host now asks for a partition code of 0x3, but the device reports 0xF. A
            // just-program job checks this and fails instead of repartitioning.
            Add(host, "PartitioningSelect=true", "DePartSetting=3", "EeeSizeSetting=2");
            Assert.False(host.Program(new Dictionary<int, byte[]> { [Data] = data }, justProgram: true));
            Assert.Contains("does not match partition code of the device: 0x3 <-> 0xF", _output.ToString());
        }

        // S4
        [Fact]
        public void VerifyOnlyFailsOnAChangedByteWithItsAddress()
        {
            var host = NewHost();
            byte[] code = Image(0x3000, 5);
            Assert.True(host.Program(new Dictionary<int, byte[]> { [Code] = code }), _output.ToString());
            Assert.True(host.Verify(new Dictionary<int, byte[]> { [Code] = code }), _output.ToString());

            // The changed byte lies inside 0x0-0x2FFF, the range of the 0x3000-byte image. The
            // console names only the range, and the exact address appears only in the captured
            // log.
            code[0x1234] ^= 0x55;
            bool verified = true;
            string log = HardwareTests.Logged(() => verified = host.Verify(new Dictionary<int, byte[]> { [Code] = code }));

            Assert.False(verified);
            Assert.Contains("Verify Code Flash Memory: FAIL - DUT 0: Verify Flash failed in address range 0x0-0x2FFF.", _output.ToString());
            Assert.Contains("err_addr: 0x00001234", log);
            // Even an empty buffer writes its label to the log.
            Assert.Contains("Device Data:", HardwareTests.Logged(() => S32K1Helper.WriteBufferToLogFile(" Device Data: ", new byte[0])));
        }

        // S2 (erase all blocks), S5, S6, S8
        [Fact]
        public void PartitionedEepromIsWrittenVerifiedAndRead()
        {
            // These three settings partition FlexNVM during the standard flow.
            var host = NewHost("PartitioningSelect=true", "DePartSetting=3", "EeeSizeSetting=2");
            byte[] code = Image(0x800, 6), data = Image(0x8000, 7), eeprom = Image(0x100, 8);

            Assert.True(host.Program(new Dictionary<int, byte[]> { [Code] = code, [Data] = data, [Eeprom] = eeprom }), _output.ToString());
            // After partitioning, fcfg1Value reads 0x23000 instead of the 0xFF000 of an
            // unpartitioned device.
            Assert.Equal("0x23000", (string)JObject.Parse(host.Algo.CollectDeviceInfo())["deviceIdentity"]["fcfg1Value"]);
            Assert.True(host.Verify(new Dictionary<int, byte[]> { [Eeprom] = eeprom }), _output.ToString());

            var read = host.Read(new[] { Code, Data, Eeprom, Ifr });
            Assert.Equal(eeprom, read[Eeprom][..eeprom.Length]);
            Assert.Equal(data, read[Data][..0x8000]);
            // In this partitioned layout, data bytes past the 0x8000-byte image read back as 0,
            // not 0xFF.
            Assert.All(read[Data][0x8000..], b => Assert.Equal(0, b));
            Assert.Equal(code, read[Code][..code.Length]);
            Assert.All(read[Ifr], b => Assert.Equal(0xFF, b));

            eeprom[0x10] ^= 1;
            // One flipped bit at EEPROM offset 0x10 makes verify fail with the expected-value
            // message.
            Assert.False(host.Verify(new Dictionary<int, byte[]> { [Eeprom] = eeprom }));
            Assert.Contains("Verify Fail - Expected=", _output.ToString());

            // With mass erase off and BCE on, the job still erases, through the "Erase" step.
            Add(host, "MassEraseSelection=Disable", "JobBceProcessEnum=Enable");
            Assert.True(host.Program(new Dictionary<int, byte[]> { [Code] = code }), _output.ToString());
            Assert.Contains("Erase: PASS", _output.ToString());
        }

        // S7
        [Fact]
        public void ProgramOnceRecordsAreWrittenOnce()
        {
            var host = NewHost();
            byte[] record = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // The 8-byte record goes to the IFR region in the same job as the code image.
            Assert.True(host.Program(new Dictionary<int, byte[]> { [Code] = Image(0x800, 9), [Ifr] = record }), _output.ToString());
            Assert.Equal(record, host.Read(new[] { Ifr })[Ifr][..8]);

            // Writing the same record again fails with the message below. The range
            // 0x180003C0-0x180003C7 is 8 bytes, and the first record stays in place.
            Assert.False(host.Program(new Dictionary<int, byte[]> { [Ifr] = new byte[8] }, justProgram: true));
            Assert.Contains("ProgramOnce command failed in address range: 0x180003C0-0x180003C7", _output.ToString());
            Assert.Equal(record, host.Read(new[] { Ifr })[Ifr][..8]);
        }

        // S9
        [Fact]
        public void DeviceFactsAreCollected()
        {
            var host = NewHost();
            Assert.True(host.Program(new Dictionary<int, byte[]> { [Code] = Image(0x800, 10) }), _output.ToString());

            JObject identity = (JObject)JObject.Parse(host.Algo.CollectDeviceInfo())["deviceIdentity"];
            // These identity values come from the chip the host talks to, and fcfg1Value is the
            // unpartitioned reading.
            Assert.Equal("78563412EEFFC000314B325301000000", (string)identity["mcuId"]);
            Assert.Equal("0x142F04E0", (string)identity["systemDeviceId"]);
            Assert.Equal("0xFF000", (string)identity["fcfg1Value"]);
            // Put answers "algo_read", but answers "algo_write" as unknown.
            Assert.Equal("ok", host.Algo.Put("algo_read"));
            Assert.Equal("unknown command", host.Algo.Put("algo_write"));
        }

        // S10
        [Fact]
        public void RefusalsEndTheJobWithTheAlgorithmsMessage()
        {
            var code = new Dictionary<int, byte[]> { [Code] = Image(0x800, 11) };

            // A just-program job on a fresh host stops at debug entry: the default chip is
            // secured, and only a job with mass erase recovers it.
            Assert.False(NewHost().Program(code, justProgram: true));
            Assert.Contains("Enter debug mode: FAIL -  DUT 0 is a secured device. MDM-AP status: 0x0000002E. Enable the option <Mass Erase> to recover it.", _output.ToString());

            // This host's chip reports a different SDID, so the ID Check step fails after debug
            // entry.
            var otherChip = new ProgrammerHost(_output, new SimulatedProgrammer(0, new SimulatedS32K1(0x148F04E0)));
            Assert.False(otherChip.Program(code));
            Assert.Contains("ID Check: FAIL - DUT 0 SDID error. Expected 0x142F04E0 - Received: 0x148F04E0", _output.ToString());

            var held = NewHost();
            // A held MicroBlaze fails the first queued step, before debug entry.
            held.Programmer.MicroblazeHeld = true;
            Assert.False(held.Program(code));
            Assert.Contains("Setup MicroBlaze support: FAIL - DUT 0: S32K1-SWD MB - ByteCode did not start up.", _output.ToString());

            var host = NewHost("PartitioningSelect=true", "DePartSetting=3", "EeeSizeSetting=2");
            Assert.True(host.Program(code), _output.ToString());
            // Once partitioned, the partition command fails without mass erase, and the message
            // asks the user to enable it.
            Add(host, "MassEraseSelection=Disable");
            Assert.False(host.Program(code));
            Assert.Contains("Program Partition command failed. Make sure that Mass Erase is enabled and try again.", _output.ToString());
        }
    }
}
