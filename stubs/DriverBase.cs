// Stand-in for the host program's driver base library (DataIO.Viper.DriverBase): the base of an
// algorithm, its memory regions and the operation queue the host runs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using AlgoBase;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    /// <summary>
    /// A memory region of numSlices slices of sliceSizeBytes at memoryMapOffset, with the operations
    /// (program, read, verify) the host runs on it and the features that tell the host how.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long numSlices, long sliceSizeBytes, long minWriteAlignment, byte pad,
            long inputAlignmentInBytes, bool requiresRangeCrcVerify, long memoryMapOffset,
            IDictionary<string, string> regionAndFeatureMetaInfoDictionary)
        {
            Name = name;
            NumberOfSlices = numSlices;
            SliceSize = sliceSizeBytes;
            Pad = pad;
            MemoryMapOffset = memoryMapOffset;
            Features = regionAndFeatureMetaInfoDictionary;
        }

        public string Name { get; }
        public long NumberOfSlices { get; }
        public long SliceSize { get; }
        public byte Pad { get; }
        public long MemoryMapOffset { get; }
        public IDictionary<string, string> Features { get; }
        public List<IOperation> Operations { get; } = new List<IOperation>();
    }

    /// <summary>One step of a job: an operation to run, or a kind of region work on the given regions.</summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IOperation operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }
        public IOperation Operation { get; }
        public int[] Regions { get; }
    }
}

namespace DataIO.Viper.DriverBase.AlgorithmFP
{
    using DataIO.Viper.DriverBase.Driver;

    public interface IFileLoader
    {
        string[] GetFileExtensions();
        Tuple<bool, string> DetectTranslatedImage(string filePath);
        void TranslateImage(string filePath, FileStream translatedImage);
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    /// <summary>The user's data for one enabled region: position 0 of the stream is the region start.</summary>
    public class MemoryRange
    {
        public MemoryRange(Stream userDataStream)
        {
            UserDataStream = userDataStream;
        }

        public Stream UserDataStream { get; }
    }

    /// <summary>The base of an algorithm: its metadata, its operations and its memory regions.</summary>
    [Serializable]
    public abstract class BaseAlgo
    {
        public DriverFamilyFlag FamilyFlag { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public int DeviceId { get; set; }
        public string MemorySize { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public VoltageLevels IoVoltageLevels { get; set; }
        public string DriverId { get; set; }
        public string[] PinResourceFilter { get; set; }
        public Enum JobProcessEnum { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public AlgoPerformance AlgoPerformance { get; set; }
        public string FootNotes { get; set; }
        public List<string> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }

        public int DutId { get; set; }
        public IAlgoFpgaApi FpgaApi { get; set; }
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();
        public List<MemoryRange> MemoryRanges { get; } = new List<MemoryRange>();

        public virtual void Init()
        {
        }

        public virtual bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            return new Queue<DriverOperation>();
        }

        public virtual string Put(string cmd)
        {
            return null;
        }

        public virtual string CollectDeviceInfo()
        {
            return null;
        }

        /// <summary>Validates every operation of the lists; true when one of them reports a finding.</summary>
        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            bool found = false;
            foreach (var list in operationLists)
            {
                foreach (var operation in list)
                {
                    found |= operation.Validate(errors);
                }
            }
            return found;
        }

        protected static string CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return $"{deviceId:X4}_{version:X4}_{algoTypeVersion:X4}_{algoFlavor:X4}";
        }

        protected static List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return new List<string>(adapters.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        protected static List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return new List<string>(partNames.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
