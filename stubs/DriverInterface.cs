// Stand-in for the host framework's driver interface (not available here): the step interfaces the
// host drives a driver's operations through, the data types it hands them, the framework's
// exception and its logger. Written from what the driver in src/ and the example call.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace DataIO.Viper.DriverInterface.Driver
{
    /// <summary>
    /// One problem found while validating a driver's settings.
    /// </summary>
    public class DriverValidationError
    {
    }

    /// <summary>
    /// A step of a driver that the host runs or feeds with data.
    /// </summary>
    public interface IOperation
    {
        string Name { get; }

        bool ModifiesDevice { get; }
    }

    /// <summary>
    /// A step that runs once, with no data of its own.
    /// </summary>
    public interface IRun : IOperation
    {
        void Run();
    }

    /// <summary>
    /// A run of consecutive slices of a memory region, handed to a step in one piece.
    /// </summary>
    public interface IMultiSlice
    {
        long Length { get; }

        long NumberOfSlices { get; }

        /// <summary>
        /// Index of the first slice, counted from the start of the region.
        /// </summary>
        long SliceOffset { get; }

        byte[] Data { get; }
    }

    /// <summary>
    /// A memory region of the device as the steps see it.
    /// </summary>
    public interface IMemoryRegion
    {
        string Name { get; }

        long SliceSizeBytes { get; }
    }

    /// <summary>
    /// A step that takes the host's data for a region: a range is begun, each multi-slice in it is
    /// written, and the range is ended with its slice CRCs.
    /// </summary>
    public interface IConsumeDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void BeginWrite(IMultiSlice slice);

        void EndWrite(IMultiSlice slice);

        void EndRange(int[] rangeCrc);
    }

    /// <summary>
    /// A consumer whose data is one block repeated over the whole region, as a blank check uses.
    /// </summary>
    public interface IRepeatDataV3 : IConsumeDataV3
    {
        byte[] RepeatData { get; }

        long RepeatLength { get; }
    }

    /// <summary>
    /// A step that hands the host the device's data for a region.
    /// </summary>
    public interface IProduceDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void Read(IMultiSlice dataSlice);

        void EndRange();
    }

    /// <summary>
    /// Bytes to be placed at an offset of the image.
    /// </summary>
    public class DataBuffer
    {
        public DataBuffer(long offset, byte[] data)
        {
            Offset = offset;
            Data = data;
        }

        public long Offset { get; }

        public byte[] Data { get; }
    }
}

namespace DataIO.Viper.DriverInterface.Driver.SpecialFeature
{
    /// <summary>
    /// A setting stored in the image at a fixed offset, whose bytes the driver builds from its value.
    /// </summary>
    public abstract class ImageSpecialFeature
    {
        protected ImageSpecialFeature(object defaultValue, long startByteOffset, long byteLength)
        {
            Value = defaultValue;
            StartByteOffset = startByteOffset;
            ByteLength = byteLength;
        }

        public object Value { get; protected set; }

        public long StartByteOffset { get; }

        public long ByteLength { get; }

        /// <summary>
        /// The bytes the host places in the image for the current value.
        /// </summary>
        public DataBuffer GetFeatureData()
        {
            return GetData(Value);
        }

        public virtual void SetValue(byte[] newValue)
        {
            Value = newValue;
        }

        protected abstract DataBuffer GetData(object newValue);
    }
}

namespace ViperExceptions
{
    /// <summary>
    /// A failure of a driver step, carrying the framework's error code.
    /// </summary>
    public class ViperException : Exception
    {
        public ViperException(AlgoFoundation.ErrorCodes code, string message)
            : base(message)
        {
            Code = code;
        }

        public AlgoFoundation.ErrorCodes Code { get; }
    }
}

namespace DataIO.Logger
{
    /// <summary>
    /// Writes one line per message to the console, headed by the name of the class that logs.
    /// </summary>
    public class DAIOLogger
    {
        private readonly string _className;

        public DAIOLogger(string className)
        {
            _className = className;
        }

        public void Info(string format, params object[] args)
        {
            Console.WriteLine("{0} INFO {1}", _className, string.Format(format, args));
        }

        public void Error(string format, params object[] args)
        {
            Console.WriteLine("{0} ERROR {1}", _className, string.Format(format, args));
        }
    }

    public static class DAIOLogManager
    {
        /// <summary>
        /// Gives a logger named after the class whose code calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger(new StackFrame(1).GetMethod().DeclaringType.Name);
        }
    }
}
