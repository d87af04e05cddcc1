// The host's part, as a short console program: it creates the driver, hands it the programmer
// stand-in of stubs/ (with a simulated chip in its socket, kept in a file between runs), applies
// the settings, calls Init and runs one job:
//   dotnet run --project example -- JOB [--chip FILE] [--main FILE] [--nonmain FILE] [--set "NAME=VALUE"]...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoBase;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace Example
{
    public static class Program
    {
        private static readonly string[] Jobs = { "info", "empty", "program", "verify", "read", "erase", "blank" };

        public static int Main(string[] args)
        {
            string chipFile = null;
            // Key 0 (main) and key 1 (nonmain) are used as indexes into driver.MemoryRegions. The
            // sorted keys hand the regions to the queue in ascending order.
            var regionFiles = new SortedDictionary<int, string>();
            var settings = new List<string>();
            // The arguments must be a job followed by option/value pairs, so an odd count is
            // required; an option without its value makes the count even and the call invalid.
            bool valid = args.Length % 2 == 1 && Jobs.Contains(args[0]);
            // Walks the pairs after the job. A repeated --chip, --main or --nonmain keeps its last
            // value, while each --set adds one more setting.
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--chip": chipFile = args[i + 1]; break;
                    case "--main": regionFiles[0] = args[i + 1]; break;
                    case "--nonmain": regionFiles[1] = args[i + 1]; break;
                    case "--set": settings.Add(args[i + 1]); break;
                    default: valid = false; break;
                }
            }
            if (!valid)
            {
                Console.WriteLine("Usage: JOB [--chip FILE] [--main FILE] [--nonmain FILE] [--set \"NAME=VALUE\"]...");
                Console.WriteLine("JOB is one of: {0}", string.Join(", ", Jobs));
                return 1;
            }

            // Without --chip the socket stays empty and nothing is saved. A chip file that does
            // not exist yet starts as a new chip and is written at the end.
            SimulatedChip chip = chipFile == null ? null
                : File.Exists(chipFile) ? SimulatedChip.Load(File.ReadAllBytes(chipFile)) : new SimulatedChip();
            var driver = new AlgoMSPM0C.AlgoMSPM0C { FpgaApi = new VhdlMB3_V03Api(chip), DutId = 1 };
            foreach (string setting in settings)
            {
                // The split is limited to two parts, so a value may itself contain '='. Text
                // without '=' gives one part and is refused below.
                string[] nameValue = setting.Split('=', 2);
                var found = Settings(driver).FirstOrDefault(s => s.Attribute.Name == nameValue[0]);
                // An unknown name gives the default tuple, whose Attribute is null too. The
                // Property test must come first so that Attribute.Access is never read on it.
                if (found.Property == null || found.Attribute.Access != ConfigurationAccess.Writable || nameValue.Length < 2)
                {
                    Console.WriteLine("Setting refused: \"{0}\" is not a writable setting of this driver.", nameValue[0]);
                    return 1;
                }
                // Convert.ChangeType parses plain text for the property type, so a "0x" hex value
                // does not convert here.
                found.Property.SetValue(driver, Convert.ChangeType(nameValue[1], found.Property.PropertyType));
            }
            // Settings are applied before Init so that Init sees them.
            driver.Init();

            try
            {
                switch (args[0])
                {
                    case "info":
                        PrintInfo(driver);
                        return 0;
                    case "empty":
                        Console.WriteLine(driver.DoEmptySocketTest() ? "Socket empty" : "Device in socket");
                        return 0;
                    default:
                        return RunDeviceJob(driver, args[0], regionFiles);
                }
            }
            finally
            {
                // Saves the chip even when the job fails or throws, so flash and the lock carry
                // over to the next run.
                if (chip != null)
                {
                    File.WriteAllBytes(chipFile, chip.Save());
                }
            }
        }

        /// <summary>
        /// Settings are matched by the attribute's Name, not by the property name.
        /// </summary>
        private static IEnumerable<(PropertyInfo Property, ConfigurableAttribute Attribute)> Settings(AlgoMSPM0C.AlgoMSPM0C driver)
        {
            return driver.GetType().GetProperties()
                .Select(p => (p, p.GetCustomAttribute<ConfigurableAttribute>()))
                .Where(s => s.Item2 != null);
        }

        private static void PrintInfo(AlgoMSPM0C.AlgoMSPM0C driver)
        {
            Console.WriteLine("{0}: part {1}, package {2}, {3}", driver.Name, string.Join(", ", driver.PartNames),
                driver.DevicePackage, driver.Manufacturer);
            Console.WriteLine("DriverId 0x{0:X}, adapters {1}, memory {2}", driver.DriverId,
                string.Join(", ", driver.AdapterIds), driver.MemorySize);
            foreach (MemoryRegionV4 region in driver.MemoryRegions)
            {
                Console.WriteLine("Region {0}: 0x{1:X8}, {2} bytes", region.Name, region.StartAddress,
                    region.NumberOfSlices * region.SliceSizeBytes);
            }
            foreach (var setting in Settings(driver))
            {
                object value = setting.Property.GetValue(driver);
                Console.WriteLine("Setting \"{0}\" ({1}) = {2}", setting.Attribute.Name, setting.Attribute.Access,
                    setting.Attribute.Presentation == ConfigurationPresentation.Hex ? string.Format("0x{0:X}", value) : value);
            }
            Console.WriteLine(driver.FootNotes);
        }

        /// <summary>
        /// Powers up, runs the driver's operation queue for the job and always powers down.
        /// </summary>
        private static int RunDeviceJob(AlgoMSPM0C.AlgoMSPM0C driver, string job, SortedDictionary<int, string> regionFiles)
        {
            // Every job other than program, including read, erase and blank, runs as Verify.
            driver.JobProcessEnum = job == "program" ? JobProgVerifyProcess.Program : JobProgVerifyProcess.Verify;
            // For program, JobBceProcessEnum is left as it was.
            if (job != "program")
            {
                driver.JobBceProcessEnum = job == "erase" ? JobBceProcessEraseBlankCheck.Erase
                    : job == "blank" ? JobBceProcessEraseBlankCheck.BlankCheck : JobBceProcessEraseBlankCheck.None;
            }
            // Erase and blank enable no region.
            int[] regions = job == "erase" || job == "blank" ? new int[0] : regionFiles.Keys.ToArray();
            try
            {
                driver.PowerUp.Run();
                var flow = job == "read" ? ExecutionFlowType.WithinRegions : ExecutionFlowType.BceBeforeRegions;
                foreach (DriverOperation operation in driver.ConstructOperationQueue(flow, regions))
                {
                    if (operation.Operation != null)
                    {
                        Console.WriteLine("Step: {0}", operation.Operation.Name);
                        operation.Operation.Run();
                    }
                    // A queue entry may carry no regions.
                    foreach (int index in operation.Regions ?? new int[0])
                    {
                        // A region without a file gets null here.
                        RunRegionOperation(driver, operation.Type, driver.MemoryRegions[index], regionFiles.GetValueOrDefault(index));
                    }
                }
                Console.WriteLine("PASS");
                return 0;
            }
            catch (Exception e)
            {
                // A ViperException shows its error code; any other exception shows its type name.
                Console.WriteLine("FAIL {0}: {1}", (e as ViperException)?.Code.ToString() ?? e.GetType().Name, e.Message);
                return 1;
            }
            finally
            {
                // Runs even when PowerUp or a step throws.
                driver.PowerDown.Run();
            }
        }

        private static void RunRegionOperation(AlgoMSPM0C.AlgoMSPM0C driver, DriverOperationType type, MemoryRegionV4 region, string file)
        {
            // For example, 8 slices of 1024 bytes give 8192.
            int size = (int)(region.NumberOfSlices * region.SliceSizeBytes);
            if (type == DriverOperationType.RegionOperation)
            {
                var producer = region.Operations.OfType<IProduceDataV3>().First();
                Console.WriteLine("Step: {0} {1}", producer.Name, region.Name);
                // A read fetches the whole region as one slice from slice 0.
                var slice = new Slice { NumberOfSlices = region.NumberOfSlices, Data = new byte[size] };
                producer.BeginRange(region, 0);
                producer.Read(slice);
                producer.EndRange();
                File.WriteAllBytes(file, slice.Data);
                return;
            }
            if (type == DriverOperationType.BlankCheck)
            {
                foreach (IRepeatDataV3 blankCheck in region.BlankCheckOperation)
                {
                    // The pattern is repeated over the region; with RepeatLength 4 and size 8 the
                    // bytes are pattern[0..3] twice.
                    Consume(driver, region, blankCheck, Enumerable.Range(0, size).Select(i => blankCheck.RepeatData[i % blankCheck.RepeatLength]).ToArray());
                }
                return;
            }
            // A shorter file is padded with BlankValue and a longer one is cut to the region size.
            // For example, a 100-byte file in an 8192-byte region leaves 8092 blank bytes.
            byte[] data = Enumerable.Repeat(region.BlankValue, size).ToArray();
            byte[] fileData = File.ReadAllBytes(file);
            Array.Copy(fileData, data, Math.Min(fileData.Length, size));
            // Write takes the consumer that modifies the device, and Verify takes the one that
            // does not. First throws if there is none.
            Consume(driver, region, region.Operations.OfType<IConsumeDataV3>()
                .First(step => step.ModifiesDevice == (type == DriverOperationType.Write)), data);
        }

        /// <summary>
        /// Hands a consumer step the region in sub-ranges of at most its MaxSubRangeSize.
        /// </summary>
        private static void Consume(AlgoMSPM0C.AlgoMSPM0C driver, MemoryRegionV4 region, IConsumeDataV3 step, byte[] data)
        {
            Console.WriteLine("Step: {0} {1}", step.Name, region.Name);
            // The region must carry MaxSubRangeSize. For example, 4096 bytes with 1024-byte slices
            // gives 4 slices per range.
            long slicesPerRange = long.Parse(region.Features[MemoryRegionV4Features.MaxSubRangeSize]) / region.SliceSizeBytes;
            for (long first = 0; first < region.NumberOfSlices; first += slicesPerRange)
            {
                // The last range may be shorter: 10 slices in ranges of 4 give 4, 4 and 2.
                long count = Math.Min(slicesPerRange, region.NumberOfSlices - first);
                var slice = new Slice
                {
                    NumberOfSlices = count,
                    SliceOffset = first,
                    Data = data.Skip((int)(first * region.SliceSizeBytes)).Take((int)(count * region.SliceSizeBytes)).ToArray(),
                };
                step.BeginRange(region, first);
                // Each range loads the whole region's data at the region start, not only this
                // range.
                driver.FpgaApiMb3V03.LoadRegionData(region.StartAddress, data);
                step.BeginWrite(slice);
                step.EndWrite(slice);
                // Passes one zero CRC per slice of the range.
                step.EndRange(new int[count]);
            }
        }

        /// <summary>
        /// Length is the byte count of Data.
        /// </summary>
        private sealed class Slice : IMultiSlice
        {
            public long Length => Data.Length;

            public long NumberOfSlices { get; set; }

            public long SliceOffset { get; set; }

            public byte[] Data { get; set; }
        }
    }
}
