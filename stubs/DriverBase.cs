// Stand-in for the host framework's driver base (not available here): the base class a driver
// derives from, its memory regions, the operation queue types, the setting attributes the host
// lists a driver's settings by, and the framework's enums. Written from what the driver in src/
// and the example call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    public enum ConfigurationAccess
    {
        ReadOnly,
        Writable,
    }

    public enum ConfigurationPresentation
    {
        Plain,
        Hex,
    }

    /// <summary>
    /// Marks a driver property as a setting the host shows and, when writable, lets the user set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string description,
            ConfigurationPresentation presentation = ConfigurationPresentation.Plain)
        {
            Name = name;
            Access = access;
            Description = description;
            Presentation = presentation;
        }

        public string Name { get; }

        public ConfigurationAccess Access { get; }

        public string Description { get; }

        public ConfigurationPresentation Presentation { get; }
    }

    /// <summary>
    /// Marks a driver property that holds a memory region.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public static class MemoryRegionV4Features
    {
        /// <summary>
        /// Largest number of bytes the host hands a step in one range.
        /// </summary>
        public const string MaxSubRangeSize = "MaxSubRangeSize";
    }

    /// <summary>
    /// A memory region of the device: NumberOfSlices slices of SliceSizeBytes bytes from
    /// StartAddress, with the steps that work on it.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        /// <summary>
        /// The arguments firstSlice, pageSizeBytes and readOnly are taken as the framework's
        /// constructor has them; nothing here reads them.
        /// </summary>
        public MemoryRegionV4(string name, long numberOfSlices, long sliceSizeBytes, long firstSlice,
            byte blankValue, long pageSizeBytes, bool readOnly, long startAddress, Dictionary<string, string> features)
        {
            Name = name;
            NumberOfSlices = numberOfSlices;
            SliceSizeBytes = sliceSizeBytes;
            BlankValue = blankValue;
            StartAddress = startAddress;
            Features = features;
        }

        public string Name { get; }

        public long NumberOfSlices { get; }

        public long SliceSizeBytes { get; }

        public byte BlankValue { get; }

        public long StartAddress { get; }

        public Dictionary<string, string> Features { get; }

        public List<IRepeatDataV3> BlankCheckOperation { get; } = new List<IRepeatDataV3>();

        public List<IOperation> Operations { get; } = new List<IOperation>();
    }

    public enum ExecutionFlowType
    {
        BceBeforeRegions,
        WithinRegions,
    }

    public enum DriverOperationType
    {
        PreRegion,
        Erase,
        BlankCheck,
        Write,
        Verify,
        RegionOperation,
    }

    /// <summary>
    /// One entry of a driver's operation queue: a step to run, or the regions to work on.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }

        public IRun Operation { get; }

        public int[] Regions { get; }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }
}

namespace AlgoBase
{
    public enum JobProgVerifyProcess
    {
        Program = 0,
        Verify = 1,
    }

    public enum JobBceProcessEraseBlankCheck
    {
        None = 0,
        Erase = 1,
        BlankCheck = 2,
        EraseBlankCheck = 3,
    }

    /// <summary>
    /// Names the programmer design a driver was written for.
    /// </summary>
    public class AlgoVersioning
    {
        public AlgoVersioning(string design)
        {
            Design = design;
        }

        public string Design { get; }
    }
}

namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        MultiRegionInconsistentState,
        TTPHardError,
        ProgramAndVerify,
        KernelRomError,
        SingleRegionApiFailure,
        ProgramAlgorithmInternalError,
        VerificationError,
        ProgrammingError,
        EraseError,
    }

    public enum ManufacturerList
    {
        TexasInstr,
    }

    /// <summary>
    /// Supply levels of the socket. Volt3_3 is LL0P under its other name.
    /// </summary>
    public enum VoltageLevels
    {
        LL0P,
        LL1P,
        LL2P,
        Volt3_3 = LL0P,
    }
}

namespace AlgoSwd
{
    /// <summary>
    /// Base of the drivers that program a device over SWD: the description the host shows, the
    /// job the host sets, the programmer it hands in and the steps the driver builds in Init.
    /// </summary>
    public abstract class AlgoSwd
    {
        public string Name { get; set; }

        public string DriverFeature { get; set; }

        public string Keywords { get; set; }

        public ManufacturerList Manufacturer { get; set; }

        public VoltageLevels IoVoltageLevels { get; set; }

        public int AlgoTypeVersion { get; set; }

        public int Version { get; set; }

        public int AlgoFlavor { get; set; }

        public int DeviceId { get; set; }

        public long DriverId { get; set; }

        public string MemorySize { get; set; }

        public string DeviceMenuName { get; set; }

        public string PartNamesString { get; set; }

        public string DevicePackage { get; set; }

        public string AdapterListString { get; set; }

        public int PageSize { get; set; }

        public int NumUserPages { get; set; }

        public byte[] ChipId { get; set; }

        public string[] PinResourceFilter { get; set; }

        public AlgoVersioning AlgoVersioning { get; set; }

        public string FootNotes { get; set; }

        public List<string> AdapterIds { get; set; }

        public List<string> PartNames { get; set; }

        /// <summary>
        /// Set by the host for each job.
        /// </summary>
        public JobProgVerifyProcess JobProcessEnum { get; set; }

        public JobBceProcessEraseBlankCheck JobBceProcessEnum { get; set; }

        public int DutId { get; set; }

        /// <summary>
        /// The programmer, handed in by the host before Init.
        /// </summary>
        public object FpgaApi { get; set; }

        public VhdlMB3_V03Api FpgaApiMb3V03 { get; set; }

        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();

        public List<IRun> PreRegionOperations { get; } = new List<IRun>();

        public IRun EraseOperation { get; set; }

        public IRun PowerUp { get; set; }

        public IRun PowerDown { get; set; }

        public abstract void Init();

        public abstract bool DoContinuityTest();

        public abstract bool DoEmptySocketTest();

        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public abstract string CollectDeviceInfo();

        protected List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return SplitList(adapters);
        }

        protected List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return SplitList(partNames);
        }

        /// <summary>
        /// Packs the device ID into the upper 32 bits, the version into the next 16 and the algo
        /// type version and flavor into a byte each.
        /// </summary>
        protected static long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((long)(uint)deviceId << 32) | ((long)(version & 0xFFFF) << 16)
                | ((long)(algoTypeVersion & 0xFF) << 8) | (long)(algoFlavor & 0xFF);
        }

        private static List<string> SplitList(string list)
        {
            return list.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
        }
    }
}
