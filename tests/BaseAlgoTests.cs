/*
 * Checks how BaseAlgo parses comma-separated adapter and part-name strings, the driver id and
 * package file name it builds from version numbers, and how HandDownStringCommand merges the
 * replies of four operation lists. The last test feeds it ReplyingOperation instances. Their
 * recorded commands show which operations the command reached.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoBase;
using DataIO.Viper.DriverInterface.Driver;
using Xunit;

namespace AlgoTests
{
    public class BaseAlgoTests
    {
        /// <summary>
        /// An operation answering a fixed reply to Put, as the host's operations do.
        /// </summary>
        private class ReplyingOperation : IRun
        {
            private readonly string _reply;

            public ReplyingOperation(string reply)
            {
                _reply = reply;
            }

            public List<string> Commands { get; } = new List<string>();
            public bool Enabled { get; set; } = true;
            public bool Optional => false;
            public string Name => _reply;
            public bool ModifiesDevice => false;
            public bool RunSerial => false;
            public void Run() { }
            public bool Validate(Collection<DriverValidationError> errors) => false;
            public bool Test(Collection<DriverValidationError> errors) => false;
            public byte[] GetData(byte[] dat) => null;
            public byte[] PutData(byte[] dat) => null;
            public string Get(string msg) => null;

            /// <summary>
            /// Each command is recorded so a test can tell whether the hand-down reached this
            /// operation, and the fixed reply is returned, which may be null.
            /// </summary>
            public string Put(string cmd)
            {
                Commands.Add(cmd);
                return _reply;
            }
        }

        // B2
        [Fact]
        public void AdapterListTakesOnlySixDigitIds()
        {
            var algo = new BaseAlgo();

            // Only entries of exactly six decimal digits are kept: 12345 has five digits, 1234567
            // has seven and 14010a has a letter, so 140101 and 240135 remain in their given order.
            Assert.Equal(new List<uint> { 140101, 240135 },
                algo.CreateAdapterListFromAdapterString("140101,12345,1234567,14010a,240135"));
            // A null adapter string gives an empty list. Part names are split on commas only, so
            // "B C" keeps its space.
            Assert.Empty(algo.CreateAdapterListFromAdapterString(null));
            Assert.Equal(new List<string> { "A", "B C" }, algo.CreatePartNamesListFromPartNamesString("A,B C"));
        }

        // B2
        [Fact]
        public void DriverIdAndPackageFileNameCarryTheVersions()
        {
            var algo = new BaseAlgo { DeviceId = 33887, AlgoTypeVersion = 1, Version = 2, AlgoFlavor = 3, DeviceMenuName = "FS32K142-HAT0/MLL", DevicePackage = "LQFP 100" };

            // 33887 is 0x845F, which leads the expected id, and the other arguments 2, 1 and 3
            // appear in its lower digits.
            Assert.Equal(0x845F_0200_1003_00UL, algo.CalculateDriverId(33887, 2, 1, 3));
            // V123 joins AlgoTypeVersion, Version and AlgoFlavor in that order, and the dash,
            // slash and space in the menu name and package become underscores.
            Assert.Equal("L33887_V123_NWD_FS32K142_HAT0_MLL_LQFP_100.algpkg", algo.GetAlgorithmPackageFileName());
        }

        // B2
        [Fact]
        public void HandDownStringCommandCombinesTheReplies()
        {
            var algo = new BaseAlgo();
            var none = new List<IRun>();
            var unknown = new ReplyingOperation(null);
            var ok = new ReplyingOperation("ok");
            var fail = new ReplyingOperation("fail");
            var after = new ReplyingOperation("ok");

            // An operation that replies null, with no other operation answering, gives "unknown
            // command".
            Assert.Equal("unknown command", algo.HandDownStringCommand("x", new List<IRun> { unknown }, none, none, none));
            // A reply of "ok" from the third list takes the place of the first list's null.
            Assert.Equal("ok", algo.HandDownStringCommand("x", new List<IRun> { unknown }, none, new List<IRun> { ok }, none));
            // A "fail" from the second list is returned and stops the hand-down, so the operation
            // in the fourth list never gets the command, as its empty Commands shows.
            Assert.Equal("fail", algo.HandDownStringCommand("x", new List<IRun> { ok }, new List<IRun> { fail }, none, new List<IRun> { after }));
            Assert.Empty(after.Commands);
        }
    }
}
