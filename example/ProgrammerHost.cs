/*
 * Drives an S32K1 or SWD algorithm through one job on the simulated programmer. Load creates and
 * configures the algorithm, runs Init and the socket tests, then validates memory ranges sized
 * from the images. RunFlow powers up, builds the operation queue for a flow and runs each queued
 * operation, handing region entries to a Consume or Produce callback, and powers down whenever
 * power-up passed. Every step goes through Report, which turns an exception into a FAIL line and
 * false, so the first failure ends the job. Algo, replaced by each S32K1 job, is the state
 * RunFlow, Consume and Produce read, so Load must run before them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoObsariaS32K1;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;

namespace S32K1Example
{
    /// <summary>
    /// Does the programmer host's part for AlgoS32K1 and AlgoSwd on the stand-in programmer: loads the algorithm for a job,
    /// applies the settings, runs the operation queues and reports each operation with PASS or FAIL.
    /// </summary>
    public class ProgrammerHost
    {
        /// <summary>Region names, by region index.</summary>
        public static readonly string[] RegionNames = { "code", "data", "eeprom", "ifr" };

        private readonly TextWriter _output;

        public ProgrammerHost(TextWriter output, SimulatedProgrammer programmer = null)
        {
            _output = output;
            Programmer = programmer ?? new SimulatedProgrammer();
        }

        public SimulatedProgrammer Programmer { get; }

        /// <summary>Name=Value settings of the algorithm (before Init) or of its operations (after Init).</summary>
        public IList<KeyValuePair<string, string>> Settings { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>The algorithm of the last S32K1 job.</summary>
        public AlgoS32K1 Algo { get; private set; }

        #region Jobs

        /// <summary>
        /// Standard flow, then the verify-only flow when the job process is program-and-verify.
        /// </summary>
        public bool Program(IDictionary<int, byte[]> images, bool justProgram = false)
        {
            if (!Load(justProgram ? JobProgVerifyProcess.JustProgram : JobProgVerifyProcess.ProgramAndVerify, images))
            {
                return false;
            }
            // Regions are handled in ascending index order, whatever order the dictionary holds
            // them in.
            int[] regions = images.Keys.OrderBy(i => i).ToArray();
            // The || short-circuits, so justProgram skips the verify flow, and && skips it too
            // when programming failed; each flow powers the DUT up and down on its own.
            return RunFlow(ExecutionFlowType.StandardFlow, regions, "Program", index => Consume(index, "Program", images[index]))
                && (justProgram || RunFlow(ExecutionFlowType.VerifyOnlyFlow, regions, "Verify", index => Consume(index, "Verify", images[index])));
        }

        public bool Verify(IDictionary<int, byte[]> images)
        {
            return Load(JobProgVerifyProcess.ProgramAndVerify, images)
                && RunFlow(ExecutionFlowType.VerifyOnlyFlow, images.Keys.OrderBy(i => i).ToArray(), "Verify", index => Consume(index, "Verify", images[index]));
        }

        /// <summary>
        /// Runs the verify-only flow's operations with each region's Read in place of its verify.
        /// </summary>
        /// <returns>The bytes read by region index, or null when the job failed.</returns>
        public IDictionary<int, byte[]> Read(IEnumerable<int> regionIndexes)
        {
            var result = new SortedDictionary<int, byte[]>();
            // With no images the validated memory ranges are empty, and a reply to algo_read other
            // than "ok" gives null before any power-up.
            if (!Load(JobProgVerifyProcess.ProgramAndVerify, new Dictionary<int, byte[]>()) || Algo.Put("algo_read") != "ok")
            {
                return null;
            }
            // The callback fills result as a side effect; the dictionary is returned only when
            // every operation passed, so partial data is dropped.
            return RunFlow(ExecutionFlowType.VerifyOnlyFlow, regionIndexes.OrderBy(i => i).ToArray(), "Read", index => result[index] = Produce(index)) ? result : null;
        }

        /// <summary>
        /// The STM32 SWD algorithm: it has no power operations, regions or queue, so its pre-region, then
        /// post-region operations run in turn.
        /// </summary>
        public bool Swd()
        {
            var algo = new AlgoSwd.AlgoSwd();
            // This overload of Load never assigns Algo, so Algo still holds the last S32K1 job's
            // algorithm; All stops at the first operation that fails.
            return Load(algo, new Dictionary<int, byte[]>())
                && algo.PreRegionOperations.Concat(algo.PreRegionOperationsSet2).Concat(algo.PostRegionOperations)
                    .Concat(algo.PostRegionOperationsSet2).All(operation => Report(operation.Name, operation.Run));
        }

        #endregion

        #region Host steps

        private bool Load(JobProgVerifyProcess job, IDictionary<int, byte[]> images)
        {
            // A new algorithm each job, so no settings or state carry over from an earlier job.
            Algo = new AlgoS32K1 { JobProcessEnum = job };
            return Load(Algo, images);
        }

        private bool Load(AlgoBase.BaseAlgo algo, IDictionary<int, byte[]> images)
        {
            // The || chain stops at the first Report that returns false, so later checks run only
            // after earlier ones passed.
            if (!Report("Init", () =>
                {
                    // ToList runs TrySet on every setting here, before InitDut; left lazy, these
                    // sets would happen inside the loop below, after Init. Settings matching an
                    // algorithm property are applied now, and the rest are kept for the
                    // operations.
                    var operationSettings = Settings.Where(setting => !TrySet(algo, setting)).ToList();
                    // The one SimulatedProgrammer serves as all four hardware interfaces the
                    // algorithm takes.
                    algo.InitDut(Programmer, Programmer, Programmer, Programmer);
                    algo.Init();
                    foreach (var setting in operationSettings)
                    {
                        // Count runs TrySet on every operation, so a setting sets each operation
                        // that has that property. A setting matching none throws, and so does a
                        // value TrySet cannot parse; either one fails Init.
                        Check(Operations(algo).Count(op => TrySet(op, setting)) > 0, $"unknown setting '{setting.Key}'");
                    }
                })
                || !Report("Empty socket test", () => Check(!algo.DoEmptySocketTest(), "the socket is empty"))
                || !Report("Continuity test", () => Check(!algo.DoContinuityTest(), "continuity failed")))
            {
                return false;
            }

            // One range per image, starting at the region's place in the memory map, with its
            // length rounded up to whole slices.
            algo.MemoryRanges = images.Select(image => new MemoryRange
            {
                MemoryRegionIndex = image.Key,
                StartByteOffset = algo.MemoryRegions[image.Key].MemoryMapOffset,
                ByteLength = PaddedLength(algo.MemoryRegions[image.Key], image.Value.Length),
            }).ToList();
            var errors = new Collection<DriverValidationError>();
            // A true result counts as failure here: each collected error is printed and Load
            // returns false.
            if (algo.Validate(ref errors))
            {
                foreach (var error in errors)
                {
                    _output.WriteLine($"Validate: error {error.Code}: {error.Message}");
                }
                return false;
            }
            return true;
        }

        private bool RunFlow(ExecutionFlowType flow, int[] regions, string regionJobName, Action<int> regionJob)
        {
            // Assigned inside the Report lambda below, so it is declared outside it.
            Queue<DriverOperation> queue = null;
            // A failed power-up returns before the try, so Power Down does not run for it.
            if (!Report("Power Up", Algo.PowerUp.Run))
            {
                return false;
            }
            try
            {
                if (!Report("Construct operation queue", () => queue = Algo.ConstructOperationQueue(flow, regions)))
                {
                    return false;
                }
                foreach (DriverOperation operation in queue)
                {
                    // Plain and erase operations run by themselves. MemoryRegionErase entries are
                    // skipped, and any other entry runs the region callback once per listed region
                    // until one fails.
                    if (operation.Type == DriverOperationType.Operation || operation.Type == DriverOperationType.Erase)
                    {
                        if (!Report(operation.Operation.Name, operation.Operation.Run))
                        {
                            return false;
                        }
                    }
                    else if (operation.Type != DriverOperationType.MemoryRegionErase
                        && operation.Regions.Any(index => !Report($"{regionJobName} {Algo.MemoryRegions[index].Name}", () => regionJob(index))))
                    {
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                // Runs on every exit after a passed power-up, including early returns and
                // exceptions; its own result is only printed.
                Report("Power Down", Algo.PowerDown.Run);
            }
        }

        /// <summary>
        /// Program or verify one region: absolute slice indexes, data padded to whole slices, the slice's bytes
        /// pushed to the DUT after BeginWrite.
        /// </summary>
        private void Consume(int index, string name, byte[] image)
        {
            IMemoryRegion region = Algo.MemoryRegions[index];
            // First throws when the region has no consuming operation of that name, and Report
            // turns that into FAIL.
            var operation = region.Operations.OfType<IConsumeDataV3>().First(op => op.Name == name);
            byte[] data = Padded(region, image);
            // Slice numbers are absolute across the memory map: an offset of 0x10000 with
            // 2048-byte slices gives first slice 65536 / 2048 = 32.
            long firstSlice = region.MemoryMapOffset / region.SliceSizeBytes;
            var slice = new MultiSlice(data, firstSlice, region.SliceSizeBytes);

            operation.BeginRange(region, firstSlice);
            operation.BeginWrite(slice);
            // The whole padded image goes out in one push on the DMA path, between BeginWrite and
            // EndWrite.
            Programmer.WriteToDut(Programmer.Id, data, data.Length);
            operation.EndWrite(slice);
            operation.EndRange(new int[0]);
        }

        /// <summary>
        /// Read one whole region: region-relative slice indexes.
        /// </summary>
        private byte[] Produce(int index)
        {
            IMemoryRegion region = Algo.MemoryRegions[index];
            // The region's first producing operation is used, whatever its name.
            var operation = region.Operations.OfType<IProduceDataV3>().First();
            // The buffer spans the whole region, NumberOfSlices times SliceSizeBytes, so the
            // amount read never depends on a file.
            var slice = new MultiSlice(new byte[region.NumberOfSlices * region.SliceSizeBytes], 0, region.SliceSizeBytes);

            operation.BeginRange(region, 0);
            operation.Read(slice);
            operation.EndRange();
            // MultiSlice keeps the array it was given, so the bytes Read put into slice.Data are
            // the result.
            return slice.Data;
        }

        private bool Report(string name, Action action)
        {
            try
            {
                action();
                _output.WriteLine($"{name}: PASS");
                return true;
            }
            catch (Exception e)
            {
                // Exceptions from methods called through reflection arrive wrapped in
                // TargetInvocationException, so the inner message is printed when there is one.
                _output.WriteLine($"{name}: FAIL - {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
                return false;
            }
        }

        #endregion

        #region Helpers

        private static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        private static long PaddedLength(IMemoryRegion region, long length)
        {
            // Rounds up to whole slices: 1000 bytes with 512-byte slices gives (1000 + 511) / 512
            // * 512 = 1024, and 0 gives 0.
            return (length + region.SliceSizeBytes - 1) / region.SliceSizeBytes * region.SliceSizeBytes;
        }

        private static byte[] Padded(IMemoryRegion region, byte[] image)
        {
            // Bytes past the image keep the region's BlankValue; a 1000-byte image on 512-byte
            // slices leaves 24 such bytes at the end.
            byte[] data = Enumerable.Repeat(region.BlankValue, (int)PaddedLength(region, image.Length)).ToArray();
            image.CopyTo(data, 0);
            return data;
        }

        private static IEnumerable<object> Operations(AlgoBase.BaseAlgo algo)
        {
            // Everything a setting can target after Init: every pre- and post-region set, the
            // erase and power operations that are not null, and each region's operations.
            return algo.PreRegionOperations.Concat(algo.PreRegionOperationsSet2).Concat(algo.PostRegionOperations)
                .Concat(algo.PostRegionOperationsSet2).Concat(new[] { algo.EraseOperation, algo.PowerUp, algo.PowerDown }.Where(op => op != null))
                .Concat(algo.MemoryRegions.SelectMany(region => region.Operations));
        }

        /// <summary>
        /// Sets a public property by name from its text: enums by name, numbers in decimal or 0x hex, booleans.
        /// </summary>
        private static bool TrySet(object target, KeyValuePair<string, string> setting)
        {
            PropertyInfo property = null;
            // Walks up from the runtime type and stops at the most derived level that declares a
            // public property with this exact, case-sensitive name. Looking at one level at a time
            // keeps GetProperty from throwing AmbiguousMatchException when a derived class hides a
            // base property.
            for (Type declaring = target.GetType(); declaring != null && property == null; declaring = declaring.BaseType)
            {
                property = declaring.GetProperty(setting.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            }
            if (property == null || !property.CanWrite)
            {
                return false;
            }
            // A property typed as Enum takes its concrete enum type from its current value, so a
            // null current value throws here.
            Type type = property.PropertyType == typeof(Enum) ? property.GetValue(target).GetType() : property.PropertyType;
            string text = setting.Value;
            object value;
            if (type.IsEnum)
            {
                // Enum names match in any case; Enum.Parse also accepts a number or
                // comma-separated names.
                value = Enum.Parse(type, text, true);
            }
            else if (type == typeof(bool) || type == typeof(string))
            {
                // Booleans take true or false in any case; strings are stored as given.
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            else
            {
                bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
                // Numbers are parsed as ulong first, so a negative value throws. ChangeType then
                // narrows with an overflow check: 0x1FF for a byte property throws
                // OverflowException.
                ulong number = ulong.Parse(hex ? text.Substring(2) : text, hex ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture);
                value = Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }
            property.SetValue(target, value);
            return true;
        }

        #endregion
    }

    /// <summary>
    /// The host's slice of data: whole slices, SliceOffset the index of the first.
    /// </summary>
    public class MultiSlice : IMultiSlice
    {
        public MultiSlice(byte[] data, long sliceOffset, long sliceSize)
        {
            Data = data;
            SliceOffset = sliceOffset;
            Length = data.Length;
            // Integer division counts only whole slices; every caller here passes a buffer that is
            // a whole number of slices.
            NumberOfSlices = data.Length / sliceSize;
        }

        public long Length { get; }
        public long NumberOfSlices { get; }
        public long SliceOffset { get; }
        public byte[] Data { get; }
    }
}
