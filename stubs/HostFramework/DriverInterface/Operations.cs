// Stand-in for the host framework's driver interface (DataIO.Viper.DriverInterface.Driver): the
// contracts of driver operations, memory regions and data slices as the host runs them.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    /// <summary>
    /// Anything the host can validate and run as part of a job.
    /// </summary>
    public interface IOperation
    {
        /// <summary>
        /// Adds what is wrong with the settings to errors; true when an error was added.
        /// </summary>
        bool Validate(Collection<DriverValidationError> errors);

        bool Test(Collection<DriverValidationError> errors);

        string Get(string msg);

        string Put(string cmd);

        bool Optional { get; }

        bool Enabled { get; set; }

        string Name { get; }

        bool ModifiesDevice { get; }
    }

    /// <summary>
    /// An operation that runs once per job: power up and down, the operations before and after
    /// the memory regions.
    /// </summary>
    public interface IRun : IOperation
    {
        void Run();

        bool RunSerial { get; }

        byte[] GetData(byte[] dat);

        byte[] PutData(byte[] dat);
    }

    /// <summary>
    /// An operation on the data of a memory region, run over ranges of slices.
    /// </summary>
    public interface ISliceOperation : IOperation
    {
        long SliceSize { get; }

        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void EndRange(int[] rangeCrc);
    }

    /// <summary>
    /// Slice operation of the third interface generation.
    /// </summary>
    public interface ISliceOperationV3 : ISliceOperation
    {
    }

    /// <summary>
    /// A slice operation that takes the region's data from the host (write, verify).
    /// </summary>
    public interface IConsumeData : ISliceOperation
    {
        void BeginWrite(IMultiSlice slice);

        void EndWrite(IMultiSlice slice);
    }

    public interface IConsumeDataV3 : IConsumeData, ISliceOperationV3
    {
    }

    /// <summary>
    /// A slice operation that gives the region's data to the host (read).
    /// </summary>
    public interface IProduceData : ISliceOperation
    {
        void Read(IMultiSlice slice);
    }

    public interface IProduceDataV3 : IProduceData, ISliceOperationV3
    {
    }

    /// <summary>
    /// A run of slices of a region and their bytes.
    /// </summary>
    public interface IMultiSlice
    {
        long NumberOfSlices { get; }

        /// <summary>
        /// Number of bytes in Data.
        /// </summary>
        long Length { get; }

        /// <summary>
        /// Offset of the first slice in the region.
        /// </summary>
        long SliceOffset { get; }

        byte[] Data { get; }
    }

    /// <summary>
    /// A memory region of the device as the host shows it.
    /// </summary>
    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }
    }

    /// <summary>
    /// A driver that hands the host its own queue of operations.
    /// </summary>
    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    /// <summary>
    /// A driver that names the PKCS#11 mechanisms and templates the host HSM is to use.
    /// </summary>
    public interface IDriverUseCaseDefinitions
    {
        object GetUseCaseMechanism(string key);

        object GetUseCaseObjectTemplate(string key);
    }

    /// <summary>
    /// One entry of a driver's own operation queue: what it does and the operation that does it,
    /// or, with no operation, the memory regions to run.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType operationType, IRun operation)
            : this(operationType, operation, null)
        {
        }

        public DriverOperation(DriverOperationType operationType, IRun operation, int[] enabledRegions)
        {
            OperationType = operationType;
            Operation = operation;
            EnabledRegions = enabledRegions;
        }

        public DriverOperationType OperationType { get; }

        public IRun Operation { get; }

        public int[] EnabledRegions { get; }
    }

    /// <summary>
    /// A range of the job's data in a memory region.
    /// </summary>
    public class MemoryRange
    {
        public MemoryRange(long startByteOffset, long byteLength)
        {
            StartByteOffset = startByteOffset;
            ByteLength = byteLength;
        }

        public long StartByteOffset { get; }

        public long ByteLength { get; }
    }
}
