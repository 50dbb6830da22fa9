/*
 * Checks AlgoS32K1.Validate on FlexNVM partition settings and on ranges in the data and EEPROM
 * regions. Setup builds an algorithm with no ranges and a partition that passes (DePart 0x3,
 * EeeSize 0x2), so each case changes one input and expects one error code. Validate returns true
 * when it reports errors.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoObsariaS32K1;
using DataIO.Viper.DriverInterface.Driver;
using Xunit;

namespace AlgoTests
{
    public class S32K1ValidateTests
    {
        /// <summary>
        /// MemoryRanges is replaced with an empty list, so each test adds only the ranges it needs.
        /// </summary>
        private static (AlgoS32K1 Algo, AlgoS32K1PartitionFlexNvm Partition) Setup(uint sdId = 0x142F04E0)
        {
            var algo = new AlgoS32K1 { SdId = sdId };
            algo.Init();
            algo.MemoryRanges = new List<MemoryRange>();
            var partition = (AlgoS32K1PartitionFlexNvm)algo.PreRegionOperationsSet2[0];
            partition.PartitioningSelect = true;
            partition.DePartSetting = 0x3;
            partition.EeeSizeSetting = 0x2;
            return (algo, partition);
        }

        private static int[] Validate(AlgoS32K1 algo)
        {
            var errors = new Collection<DriverValidationError>();
            bool failed = algo.Validate(ref errors);
            // This ties the returned flag to the error list: true exactly when errors were
            // reported.
            Assert.Equal(failed, errors.Count > 0);
            return errors.Select(e => e.Code).ToArray();
        }

        // S8
        [Fact]
        public void GoodPartitionSettingPasses()
        {
            var (algo, _) = Setup();
            // A data range of exactly 0x8000 bytes and an EEPROM range of exactly 0x1000 bytes
            // pass. One byte more gives 510 or 511.
            algo.MemoryRanges.Add(new MemoryRange { MemoryRegionIndex = 1, StartByteOffset = 0x10000000, ByteLength = 0x8000 });
            algo.MemoryRanges.Add(new MemoryRange { MemoryRegionIndex = 2, StartByteOffset = 0x14000000, ByteLength = 0x1000 });

            Assert.Empty(Validate(algo));
        }

        // S8
        [Fact]
        public void BadPartitionSettingsAreRefused()
        {
            // Each row changes one input from the passing setup. The case with code 504 uses a
            // different SdId together with a Csec key size of 1.
            var cases = new (uint SdId, byte DePart, byte EeeSize, byte Csec, bool LoadFlexRam, long DataEnd, long EeeEnd, int Code)[]
            {
                (0x142F04E0, 0x1, 0x2, 0, true, 0, 0, 500),
                (0x142F04E0, 0x3, 0x5, 0, true, 0, 0, 501),
                (0x142F04E0, 0x0, 0x2, 0, true, 0, 0, 502),
                (0x142F04E0, 0x3, 0xF, 0, true, 0, 0, 503),
                (0x142F0460, 0x3, 0x2, 1, true, 0, 0, 504),
                (0x142F04E0, 0x3, 0x2, 4, true, 0, 0, 505),
                (0x142F04E0, 0x0, 0xF, 1, true, 0, 0, 506),
                (0x142F04E0, 0x3, 0x2, 1, false, 0, 0, 507),
                (0x142F04E0, 0x3, 0x2, 0, true, 0x8001, 0, 510),
                (0x142F04E0, 0x3, 0x2, 0, true, 0, 0x1001, 511),
            };
            foreach (var c in cases)
            {
                var (algo, partition) = Setup(c.SdId);
                partition.DePartSetting = c.DePart;
                partition.EeeSizeSetting = c.EeeSize;
                partition.CsecKeySize = c.Csec;
                partition.LoadFlexRam = c.LoadFlexRam;
                if (c.DataEnd > 0)
                {
                    // The range's ByteLength is DataEnd plus one, so the last byte sits at offset
                    // DataEnd. For example, 0x8001 ends past the 0x8000-byte limit that passed
                    // above.
                    algo.MemoryRanges.Add(new MemoryRange { MemoryRegionIndex = 1, StartByteOffset = 0x10000000, ByteLength = c.DataEnd + 1 });
                }
                if (c.EeeEnd > 0)
                {
                    algo.MemoryRanges.Add(new MemoryRange { MemoryRegionIndex = 2, StartByteOffset = 0x14000000, ByteLength = c.EeeEnd + 1 });
                }

                // Exactly one code must come back, so the other checks must stay quiet for each
                // case.
                Assert.Equal(new[] { c.Code }, Validate(algo));
            }
        }
    }
}
