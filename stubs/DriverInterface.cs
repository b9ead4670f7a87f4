// Stand-in for the host framework's driver interface (DataIO.Viper.DriverInterface.Driver): operation and
// memory interfaces, job flow types and the settings attributes the host reads.
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        bool Validate(Collection<DriverValidationError> errors);
    }

    public interface IRun : IOperation
    {
        string Name { get; }
        bool Enabled { get; set; }
        void Run();
    }

    public interface IMultiSlice
    {
        long NumberOfSlices { get; }
        long SliceOffset { get; }
        long Length { get; }
        byte[] Data { get; }
    }

    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }
    }

    public interface IMemoryOperation : IOperation
    {
        string Name { get; }
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void EndRange();
    }

    public interface IConsumeData : IMemoryOperation
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    public interface IRepeatDataV3 : IConsumeData
    {
        byte[] RepeatData { get; set; }
    }

    public interface IProduceData : IMemoryOperation
    {
        void Read(IMultiSlice dataSlice);
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public class DriverValidationError
    {
        public DriverValidationError(int error, string errorString)
        {
            ErrorString = errorString;
        }

        public string ErrorString { get; }
    }

    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation, int[] enabledRegions = null)
        {
            Type = type;
            Operation = operation;
            EnabledRegions = enabledRegions;
        }

        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] EnabledRegions { get; }
    }

    /// <summary>An image the host hands over for one memory region, starting at the region's first byte.</summary>
    public class MemoryRange
    {
        public MemoryRange(int memoryRegionIndex, byte[] data)
        {
            MemoryRegionIndex = memoryRegionIndex;
            Data = data;
        }

        public int MemoryRegionIndex { get; }
        public byte[] Data { get; }
    }

    public class AlgoVersioning
    {
        public AlgoVersioning(string version)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string description = null,
            ConfigurationPresentation presentation = ConfigurationPresentation.Default)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string name, Condition condition, object value)
        {
        }
    }

    public enum JobOperation { None = 0, Program = 0x20, Verify = 0x30 }

    public enum ExecutionFlowType { JobProcess, ProcessRegions }

    public enum DriverOperationType { OperationSingle, BlankCheck, Erase, CrcCheck, Program, Verify, RegionProcessing }

    public enum JobProcessOption { Program = 0 }

    public enum JobBceProcessOption
    {
        EraseProgramVerifyProtect = 1,
        CrcCheckProgramVerifyProtect = 2,
        EraseCrcCheckProgramVerifyProtect = 3,
        BlankCheckEraseProgramVerifyProtect = 4
    }

    public enum ConfigurationAccess
    {
        All, ApiTest, Editable, EngineeringDebug, Global, Goal, History, RO, ReadOnly, ReadOnlyTopAndBottomParameter0,
        ReadWrite, ReadWriteReadWrite
    }

    public enum ConfigurationPresentation { Default, Binary, Dropdown, Hex, Hexadecimal, Hidden, None, RadioButtonGroup }

    public enum Condition { IsEqual, Equals }

    public enum ManufacturerList { Dallaria }

    public enum VoltageLevel { V180, V3_30, Voltage180, Voltage330, VoltageLow_Medium }

    public enum ClockFrequency { F70M, F2_0, Spi_40MHz, Freq50Mhz }

    public enum DriverReleaseStatus { Release, Production }

    public static class DriverErrors { public const int InvalidIniFile = 200; }

    public enum AlgoError { OtpRegionError = 300 }

    public enum ValidationCodes { Range = 201 }
}
