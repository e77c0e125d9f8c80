// Stand-in for the host program's driver interface (DataIO.Viper.DriverInterface): what the host
// calls on an algorithm's operations and regions, and the data it hands them.
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public interface IOperation
    {
        bool Enabled { get; set; }
        string Name { get; }
        bool Validate(Collection<DriverValidationError> errors);
    }

    /// <summary>An operation the host runs once, such as power up or erase.</summary>
    public interface IRun : IOperation
    {
        void Run();
    }

    /// <summary>Slices of a region: NumberOfSlices slices from slice SliceOffset, and their bytes.</summary>
    public interface IMultiSlice
    {
        long SliceOffset { get; }
        long NumberOfSlices { get; }
        byte[] Data { get; }
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long MemoryMapOffset { get; }
    }

    /// <summary>A region operation that takes the image's data: program or verify.</summary>
    public interface IConsumeDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange(int[] rangeCrc);
    }

    /// <summary>A region operation that gives the device's data: read.</summary>
    public interface IProduceDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
        void EndRange(int[] rangeCrc);
    }

    public interface IRegionValidation
    {
        bool Validate(ref Collection<DriverValidationError> errors);
    }

    public enum ExecutionFlowType
    {
        DriverJob,
        DriverTest,
    }

    public enum DriverOperationType
    {
        RunOperationInImplicitRunspace,
        RunOperationInGroupRunspace,
        RunBlankCheckImplicitRunspace,
        RunJobProcessImplicitRunspace,
        RunDriverTest,
    }
}

namespace DataIO.Viper.DriverInterface.ViperApi
{
    /// <summary>Bytes placed at an offset of the image.</summary>
    public class DataBuffer
    {
        public DataBuffer(long offset, byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }
}

namespace DataIO.Viper.DriverInterface.Driver.SpecialFeature
{
    using System;
    using DataIO.Viper.DriverInterface.ViperApi;

    /// <summary>
    /// A setting that lives in the image: ByteLength bytes at StartByteOffset. Value is what the user
    /// sees (a uint or a byte array); GetData gives the image bytes, SetValue takes them back.
    /// </summary>
    public class ImageSpecialFeature
    {
        public ImageSpecialFeature(object defaultValue, long startByteOffset, long byteLength)
        {
            Value = defaultValue;
            StartByteOffset = startByteOffset;
            ByteLength = byteLength;
        }

        public object Value { get; set; }
        public long StartByteOffset { get; }
        public long ByteLength { get; }

        public DataBuffer GetData()
        {
            return GetData(Value);
        }

        protected virtual DataBuffer GetData(object newValue)
        {
            byte[] data = newValue is uint word ? BitConverter.GetBytes(word) : (byte[])((byte[])newValue).Clone();
            return new DataBuffer(StartByteOffset, data);
        }

        public virtual void SetValue(byte[] newValue)
        {
            Value = Value is uint ? BitConverter.ToUInt32(newValue, 0) : newValue.Clone();
        }
    }
}
