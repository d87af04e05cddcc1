using System;
using System.Collections.Generic;
using System.Linq;
using AlgoBase;
using AlgoFoundation;
using AlgoMSPM0C;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;

namespace AlgoMSPM0C.Tests
{
    public class DriverTests
    {
        /// <summary>
        /// A null chip leaves the socket empty. Init runs here, so every test starts from an
        /// initialised driver.
        /// </summary>
        private static AlgoMSPM0C NewDriver(SimulatedChip chip = null)
        {
            var driver = new AlgoMSPM0C { FpgaApi = new VhdlMB3_V03Api(chip), DutId = 1 };
            driver.Init();
            return driver;
        }

        /// <summary>
        /// Each step is written as its type, plus ":" and its regions joined by "/" when it has
        /// any. For example, a write on region 0 gives "Write:0" and a region operation on both
        /// regions gives "RegionOperation:0/1".
        /// </summary>
        private static string Describe(Queue<DriverOperation> queue)
        {
            return string.Join(",", queue.Select(o => o.Type + (o.Regions == null ? "" : ":" + string.Join("/", o.Regions))));
        }

        /// <summary>
        /// The regions are passed as {1, 0}, yet every expected queue lists region 0 first. Blank
        /// check appears for region 0 only. Verify-only runs drop every Write.
        /// </summary>
        [Theory]
        [InlineData(JobBceProcessEraseBlankCheck.None, JobProgVerifyProcess.Program, "PreRegion,Write:0,Verify:0,Write:1,Verify:1")]
        [InlineData(JobBceProcessEraseBlankCheck.Erase, JobProgVerifyProcess.Program, "PreRegion,Erase,Write:0,Verify:0,Write:1,Verify:1")]
        [InlineData(JobBceProcessEraseBlankCheck.BlankCheck, JobProgVerifyProcess.Program, "PreRegion,BlankCheck:0,Write:0,Verify:0,Write:1,Verify:1")]
        [InlineData(JobBceProcessEraseBlankCheck.EraseBlankCheck, JobProgVerifyProcess.Program, "PreRegion,Erase,BlankCheck:0,Write:0,Verify:0,Write:1,Verify:1")]
        [InlineData(JobBceProcessEraseBlankCheck.None, JobProgVerifyProcess.Verify, "PreRegion,Verify:0,Verify:1")]
        public void QueueFollowsTheEraseBlankCheckAndProgramVerifySettings(JobBceProcessEraseBlankCheck bce, JobProgVerifyProcess process, string expected)
        {
            var driver = NewDriver();
            driver.JobBceProcessEnum = bce;
            driver.JobProcessEnum = process;

            Assert.Equal(expected, Describe(driver.ConstructOperationQueue(ExecutionFlowType.BceBeforeRegions, new[] { 1, 0 })));
        }

        [Fact]
        public void QueueWithoutRegionsKeepsOnlyTheDeviceWideSteps()
        {
            var driver = NewDriver();

            // With the driver's default settings, a null region list still yields the erase and a
            // blank check of region 0.
            Assert.Equal("PreRegion,Erase,BlankCheck:0", Describe(driver.ConstructOperationQueue(ExecutionFlowType.BceBeforeRegions, null)));
            Assert.Equal("PreRegion,RegionOperation:0/1", Describe(driver.ConstructOperationQueue(ExecutionFlowType.WithinRegions, new[] { 0, 1 })));
            // An empty array differs from null here: it throws instead of giving a shorter queue.
            var error = Assert.Throws<ViperException>(() => driver.ConstructOperationQueue(ExecutionFlowType.WithinRegions, new int[0]));
            Assert.Equal(ErrorCodes.MultiRegionInconsistentState, error.Code);
        }

        [Fact]
        public void DeviceInfoListsTheUniqueIdLowestByteFirst()
        {
            var driver = NewDriver();
            driver.UniqueOne = 0x11223344;
            driver.UniqueTwo = 0x55667788;
            driver.UniqueThree = 0x99AABBCC;

            // Each word is listed lowest byte first, and every byte has a leading space. For
            // example, 0x11223344 gives " 44 33 22 11".
            Assert.Equal("{\"section\":1,\"props\":{\"uniqueId\":\" 44 33 22 11 88 77 66 55 CC BB AA 99\"}}", driver.CollectDeviceInfo());
        }

        [Fact]
        public void ImageSpecialFeatureInvStoresTheByteAndItsInverse()
        {
            // The data is the byte and its inverse: 0xA5 ^ 0xFF = 0x5A.
            var feature = new ImageSpecialFeatureInv((byte)0xA5, 0x10, 2);
            Assert.Equal(0x10, feature.GetFeatureData().Offset);
            Assert.Equal(new byte[] { 0xA5, 0x5A }, feature.GetFeatureData().Data);

            // Only the first byte given is kept, and the second is recomputed from it, so 0x00
            // becomes 0xC3. A one-byte array throws.
            feature.SetValue(new byte[] { 0x3C, 0x00 });
            Assert.Equal(new byte[] { 0x3C, 0xC3 }, feature.GetFeatureData().Data);
            Assert.Throws<ArgumentException>(() => feature.SetValue(new byte[] { 0x3C }));
        }

        [Fact]
        public void UnlockTraditionProtectFailsOnlyWithoutADevice()
        {
            // Unlock returns true on failure, so it must be false with a chip and true with an
            // empty socket.
            foreach (var chip in new[] { new SimulatedChip(), null })
            {
                var driver = NewDriver(chip);
                driver.PowerUp.Run();
                driver.AlgoMSPM0CData.SetUpMicroBlaze();

                Assert.Equal(chip == null, driver.AlgoMSPM0CData.Unlock_tradition_protect());
            }
        }

        /// <summary>
        /// Hands a step main flash as one range of two 4 KiB multi-slices, as a host may.
        /// </summary>
        private static void ConsumeInTwoMultiSlices(AlgoMSPM0C driver, IConsumeDataV3 step, byte[] data)
        {
            driver.FpgaApiMb3V03.LoadRegionData(0, data);
            step.BeginRange(driver.MemoryRegions[0], 0);
            foreach (int first in new[] { 0, 8 })
            {
                var slice = new MultiSlice { NumberOfSlices = 8, SliceOffset = first, Data = data.Skip(first * 0x200).Take(0x1000).ToArray() };
                step.BeginWrite(slice);
                step.EndWrite(slice);
            }
            step.EndRange(new int[16]);
        }

        [Fact]
        public void ProgramBlankCheckAndVerifyReachEveryMultiSliceOfARange()
        {
            var chip = new SimulatedChip();
            var driver = NewDriver(chip);
            driver.PowerUp.Run();
            driver.PreRegionOperations[0].Run();
            MemoryRegionV4 flash0 = driver.MemoryRegions[0];
            // The first 4 KiB is 0xFF and the second holds i * 7. A blank check can then fail only
            // in the second multi-slice, which proves that slice was checked.
            byte[] data = Enumerable.Range(0, 8192).Select(i => i < 4096 ? (byte)0xFF : (byte)(i * 7)).ToArray();

            ConsumeInTwoMultiSlices(driver, flash0.Operations.OfType<AlgoMSPM0CWrite>().Single(), data);
            Assert.Equal(data, chip.Save().Take(8192));
            var blank = Assert.Throws<ViperException>(() => ConsumeInTwoMultiSlices(driver, flash0.BlankCheckOperation[0], Enumerable.Repeat((byte)0xFF, 8192).ToArray()));
            // 0x1000 is the first address of the second multi-slice.
            Assert.Contains("0x00001000", blank.Message);
            // Offset 6000 lies in the second multi-slice, so the verify must reach it to fail.
            data[6000] ^= 1;
            Assert.Throws<ViperException>(() => ConsumeInTwoMultiSlices(driver, flash0.Operations.OfType<AlgoMSPM0CVerify>().Single(), data));
        }

        [Fact]
        public void EraseReachesTheSectorsFromStartSectorFlash1On()
        {
            var chip = new SimulatedChip();
            // Every byte of the first 8 KiB is zeroed, so any part the erase misses shows up as a
            // byte other than 0xFF.
            for (uint address = 0; address < 0x2000; address++)
            {
                chip.Program(address, 0);
            }
            var driver = new AlgoMSPM0C { FpgaApi = new VhdlMB3_V03Api(chip), DutId = 1, StartSectorFlash1 = 4 };
            driver.Init();
            driver.PowerUp.Run();
            driver.PreRegionOperations[0].Run();

            driver.EraseOperation.Run();
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 0x2000), chip.Save().Take(0x2000));
        }

        [Fact]
        public void IdCheckRejectsAnotherCpuId()
        {
            // The chip is built with another CPU ID, which the pre-region step must reject.
            var driver = NewDriver(new SimulatedChip(0x410CC600));
            driver.PowerUp.Run();

            var error = Assert.Throws<ViperException>(() => driver.PreRegionOperations[0].Run());
            Assert.Contains("Device ID error", error.Message);
        }

        private sealed class MultiSlice : IMultiSlice
        {
            /// <summary>
            /// Length always follows Data.
            /// </summary>
            public long Length => Data.Length;

            public long NumberOfSlices { get; set; }

            public long SliceOffset { get; set; }

            public byte[] Data { get; set; }
        }
    }
}
