// Stand-in for the host framework's algorithm base (AlgoDioBase): BaseAlgo with the lists the host fills and
// reads, the shared SPI settings, and the standard flash, power-up and power-down operations.
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoDioBase
{
    public abstract class BaseAlgo
    {
        public static DAIOLogger Logger { get; } = DAIOLogManager.GetCurrentClassLogger();

        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public string MemorySize { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public int DriverId { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public List<int> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }

        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int DeviceId { get; set; }
        public string AdapterListString { get; set; }
        public string PartNamesString { get; set; }
        public string FootNotes { get; set; }
        public long NumUserPages { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public byte[] ChipId { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public IAlgoFpgaV04 FpgaApiV04 { get; set; }
        public StdOperations.FlashOperationCrc32 FlashCrc32 { get; set; }
        public IRun EraseOperation { get; set; }

        public int PageSize { get; set; } = 256;
        public int DutId { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public int EraseTimeoutMs { get; set; }
        public byte BlankState { get; set; } = 0xFF;

        public IAlgoApi FpgaApi { get; set; }
        public List<MemoryRegionV4> MemoryRegions { get; } = new();
        public List<MemoryRange> MemoryRanges { get; set; } = new();
        public List<IRun> PreRegionOperations { get; } = new();
        public List<IRun> PostRegionOperations { get; } = new();
        public List<IRun> PreRegionOperationsSet2 { get; } = new();
        public List<IRun> PostRegionOperationsSet2 { get; } = new();
        public JobProcessOption JobProcessEnum { get; set; }
        public JobBceProcessOption JobBceProcessEnum { get; set; }

        public abstract void Init();
        public abstract string CollectDeviceInfo();
        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public int CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor) =>
            deviceId * 1000 + version * 100 + algoTypeVersion * 10 + algoFlavor;

        public List<int> CreateAdapterListFromAdapterString(string adapters) =>
            adapters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToList();

        public List<string> CreatePartNamesListFromPartNamesString(string partNames) =>
            partNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        /// <summary>Validates every operation of the four lists; true when any of them found an error.</summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, IList<IRun> pre, IList<IRun> pre2,
            IList<IRun> post, IList<IRun> post2)
        {
            bool failed = false;
            foreach (var operation in pre.Concat(pre2).Concat(post).Concat(post2))
                failed |= operation.Validate(errors);
            return failed;
        }
    }

    public class StdSpiAlgorithmSettings
    {
        public int DutId { get; set; }
        public int PageSize { get; set; }
        public long NumUserPages { get; set; }
        public int OtpPageSize { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int InitTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public byte BlankState { get; set; }
        public byte[] ChipId { get; set; }
        public byte StatusRegisterMask { get; set; }
        public JobOperation JobOperation { get; set; } = JobOperation.None;
        public byte[] StatusRegisterBeforeProgramming { get; } = new byte[3];
        public byte[] StatusRegisterAfterProgramming { get; } = new byte[3];
        public byte[] UniqueId { get; set; } = new byte[16];
        public long ProgrammedBytes { get; set; }
        public string Failures { get; set; } = "None";
    }
}

namespace AlgoDioBase.StdOperations
{
    /// <summary>
    /// The main flash array as a memory region: program, verify, read and blank check over the region's pages,
    /// with the commands it is given (the first reads, the last programs).
    /// </summary>
    public class FlashOperationCrc32 : MemoryRegionV4
    {
        public FlashOperationCrc32(string name, long numUserPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 api,
            StdSpiAlgorithmSettings parameters, params SQspiCommandParameters[] commands)
            : base(name, numUserPages, parameters.PageSize, 0, 0xFF, parameters.PageSize, false, 0U, regionFeature)
        {
            Operations.Add(new FlashTransfer("Program", api, parameters, commands[^1]));
            Operations.Add(new FlashTransfer("Verify", api, parameters, commands[0]));
            Operations.Add(new FlashTransfer("Read", api, parameters, commands[0]));
            BlankCheckOperation.Add(new FlashTransfer("Blank Check", api, parameters, commands[0]));
        }

        private class FlashTransfer : IRepeatDataV3, IProduceData
        {
            private readonly IAlgoFpgaV04 _api;
            private readonly StdSpiAlgorithmSettings _parms;
            private readonly SQspiCommandParameters _command;

            public FlashTransfer(string name, IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms, SQspiCommandParameters command)
            {
                Name = name;
                _api = api;
                _parms = parms;
                _command = command;
                RepeatData = Enumerable.Repeat((byte)0xFF, parms.PageSize).ToArray();
            }

            public string Name { get; }
            public long SliceSize => _parms.PageSize;
            public byte[] RepeatData { get; set; }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void EndRange()
            {
            }

            public void BeginWrite(IMultiSlice slice)
            {
                var response = Name == "Program"
                    ? _api.BeginWriteData(_command, slice.NumberOfSlices, SliceSize, slice.SliceOffset, SliceSize)
                    : _api.BeginVerifyData(_command, slice.NumberOfSlices, SliceSize, SliceSize, slice.SliceOffset, SliceSize);
                if (response.Fail)
                    throw new ViperExceptions.ViperException(ErrorCodes.ProgramIo, $"{Name} Page: {slice.SliceOffset} - {response.ResponseString}");
            }

            public void EndWrite(IMultiSlice slice)
            {
                var response = _api.EndVerifyData(9000);
                if (response.Fail)
                    throw new ViperExceptions.ViperException(Name == "Program" ? ErrorCodes.ProgramIo : ErrorCodes.VerifyData,
                        $"{Name} {response.ResponseString}");
                if (Name == "Program") _parms.ProgrammedBytes += slice.Length;
            }

            public void Read(IMultiSlice dataSlice)
            {
                var response = _api.ReadData(_command, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices, (uint)SliceSize,
                    (uint)SliceSize, dataSlice.Data, (uint)_parms.BusyTimeoutMs);
                if (response.Fail)
                    throw new ViperExceptions.ViperException(ErrorCodes.ReadDataFailed, $"Read {response.ResponseString}");
            }

            public bool Validate(Collection<DriverValidationError> errors) => false;
        }
    }

    /// <summary>Powers the part in the socket up or down; the simulated part is always powered.</summary>
    public class PowerUpOperation : IRun
    {
        public PowerUpOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters)
        {
        }

        public virtual string Name => "Power Up";
        public bool Enabled { get; set; } = true;

        public void Run()
        {
        }

        public bool Validate(Collection<DriverValidationError> errors) => false;
    }

    public class PowerDownOperation : PowerUpOperation
    {
        public PowerDownOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters) : base(api, parameters)
        {
        }

        public override string Name => "Power Down";
    }
}
