using System;
using System.IO;
using System.Linq;
using Example;
using Xunit;

// The jobs print through the console, which the tests capture one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlgoMSPM0C.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder, which Dispose
        /// removes with all its files.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly byte[] _main = Enumerable.Range(0, 6000).Select(i => (byte)(i * 7)).ToArray();
        private readonly byte[] _nonMain = Enumerable.Range(0, 512).Select(i => (byte)(i ^ 0x5A)).ToArray();

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(_folder, name);
        }

        /// <summary>
        /// Console.Out and the current directory belong to the whole process. Swapping them lets
        /// the relative file names resolve in this test's folder, and the finally block restores
        /// them even if Main throws.
        /// </summary>
        private (int Code, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            string directory = Directory.GetCurrentDirectory();
            Console.SetOut(output);
            Directory.SetCurrentDirectory(_folder);
            try
            {
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
                Directory.SetCurrentDirectory(directory);
            }
        }

        private void ProgramChip()
        {
            File.WriteAllBytes(PathOf("main.bin"), _main);
            File.WriteAllBytes(PathOf("nonmain.bin"), _nonMain);
            var result = Run("program", "--chip", "chip.bin", "--main", "main.bin", "--nonmain", "nonmain.bin");
            // The job's output is the failure message, so a failed program run shows why.
            Assert.True(result.Code == 0, result.Output);
        }

        private byte[] Chip()
        {
            return File.ReadAllBytes(PathOf("chip.bin"));
        }

        [Fact]
        public void InfoListsRegionsAndSettings()
        {
            var (code, output) = Run("info");

            Assert.Equal(0, code);
            Assert.Contains("Region Flash0: 0x00000000, 8192 bytes", output);
            Assert.Contains("Region Flash1: 0x41C00000, 512 bytes", output);
            Assert.Contains("Setting \"Enable Unlock of factory reset\" (Writable) = False", output);
        }

        [Fact]
        public void EmptyTellsAnEmptySocketFromAChip()
        {
            Assert.Contains("Socket empty", Run("empty").Output);
            Assert.Contains("Device in socket", Run("empty", "--chip", "chip.bin").Output);
        }

        [Fact]
        public void ProgramThenVerifyPassesAndOtherDataFailsVerify()
        {
            ProgramChip();
            Assert.Equal(0, Run("verify", "--chip", "chip.bin", "--main", "main.bin", "--nonmain", "nonmain.bin").Code);

            // Three bytes that differ from what was programmed must fail verification.
            File.WriteAllBytes(PathOf("other.bin"), new byte[] { 1, 2, 3 });
            var (code, output) = Run("verify", "--chip", "chip.bin", "--main", "other.bin");
            Assert.Equal(1, code);
            Assert.Contains("FAIL VerificationError", output);
        }

        [Fact]
        public void ReadReturnsWhatWasProgrammed()
        {
            ProgramChip();

            Assert.Equal(0, Run("read", "--chip", "chip.bin", "--main", "main.out", "--nonmain", "nonmain.out").Code);
            // The read returns the whole 8192-byte region. The 2192 bytes past the 6000 programmed
            // stay 0xFF.
            Assert.Equal(_main.Concat(Enumerable.Repeat((byte)0xFF, 8192 - _main.Length)), File.ReadAllBytes(PathOf("main.out")));
            Assert.Equal(_nonMain, File.ReadAllBytes(PathOf("nonmain.out")));
        }

        [Fact]
        public void EraseLeavesMainFlashBlank()
        {
            ProgramChip();

            Assert.Equal(0, Run("erase", "--chip", "chip.bin").Code);
            Assert.All(Chip().Take(8192), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void BlankCheckFailsOnAProgrammedChip()
        {
            ProgramChip();

            var (code, output) = Run("blank", "--chip", "chip.bin");
            Assert.Equal(1, code);
            Assert.Contains("FAIL SingleRegionApiFailure", output);
        }

        [Fact]
        public void LockedChipIsProgrammedOnlyWithTheFactoryResetUnlock()
        {
            // 8704 zero bytes cover main (8192) and non-main (512) flash. The trailing 1 is the
            // byte this test expects to hold the chip locked.
            File.WriteAllBytes(PathOf("chip.bin"), new byte[8704].Append((byte)1).ToArray());
            File.WriteAllBytes(PathOf("main.bin"), _main);

            Assert.Equal(1, Run("program", "--chip", "chip.bin", "--main", "main.bin").Code);
            Assert.Equal(0, Run("program", "--chip", "chip.bin", "--main", "main.bin", "--set", "Enable Unlock of factory reset=true").Code);
            Assert.Equal(_main, Chip().Take(_main.Length));
            // Non-main was not given, so after the factory reset it reads 0xFF, and the trailing
            // byte is 0.
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 512).Append((byte)0), Chip().Skip(8192));
        }

        [Fact]
        public void ReadWithoutRegionFails()
        {
            // Neither --main nor --nonmain is given, so no region is enabled.
            var (code, output) = Run("read", "--chip", "chip.bin");

            Assert.Equal(1, code);
            Assert.Contains("without a region enabled", output);
        }
    }
}
