// Stand-in for the device-programmer host's job execution: loads an algorithm of the plug-in, puts a simulated
// part in the socket and runs program, verify and read jobs through the algorithm's operation queue.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using AlgoApi;
using AlgoDioBase;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace DeviceProgrammerHost
{
    public class JobResult
    {
        public List<string> ValidationErrors { get; } = new();
        public List<string> Steps { get; } = new();
        public string Failure { get; set; }
        public string Report { get; set; }
        public bool Succeeded => ValidationErrors.Count == 0 && Failure == null;
    }

    public class JobRunner
    {
        private const int ChunkBytes = 0x100000;

        /// <summary>Loads the algorithm class from the plug-in, sockets the part (by default the one it names) and runs Init.</summary>
        public JobRunner(string algorithmClass, SimulatedPart part = null, string pluginAssembly = "AlgoDallariaIs25")
        {
            var type = Assembly.Load(pluginAssembly).GetTypes()
                .FirstOrDefault(t => t.Name == algorithmClass && typeof(BaseAlgo).IsAssignableFrom(t))
                ?? throw new ArgumentException($"No algorithm class named {algorithmClass}");
            Algorithm = (BaseAlgo)Activator.CreateInstance(type);
            Part = part ?? SimulatedPart.Create(Algorithm.DeviceMenuName);
            Fpga = new AlgoFpgaApiv04(Part);
            Algorithm.FpgaApi = Fpga;
            Algorithm.Init();
        }

        public BaseAlgo Algorithm { get; }
        public SimulatedPart Part { get; }
        public AlgoFpgaApiv04 Fpga { get; }

        /// <summary>Applies one user setting: Name=Value on the algorithm, its operations and the further targets, Class.Name=Value on that class only.</summary>
        public void ApplySetting(string setting, params object[] furtherTargets)
        {
            int eq = setting.IndexOf('=');
            string name = setting[..eq], value = setting[(eq + 1)..], className = null;
            if (name.Contains('.')) (className, name) = (name[..name.LastIndexOf('.')], name[(name.LastIndexOf('.') + 1)..]);

            bool applied = false;
            foreach (object target in new object[] { Algorithm }.Concat(Algorithm.PreRegionOperations).Concat(Algorithm.PostRegionOperations).Concat(furtherTargets))
            {
                var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property == null || !property.CanWrite || (className != null && target.GetType().Name != className)) continue;
                property.SetValue(target, Parse(value, property.PropertyType));
                applied = true;
            }
            if (!applied) throw new ArgumentException($"No setting {setting[..eq]}");
        }

        public JobResult Program(IDictionary<int, byte[]> images, int bceOption) =>
            Run(ExecutionFlowType.JobProcess, (JobProcessOption)0, bceOption, images, images.Keys.ToArray(), null);

        public JobResult Verify(IDictionary<int, byte[]> images, int bceOption = 0) =>
            Run(ExecutionFlowType.JobProcess, (JobProcessOption)1, bceOption, images, images.Keys.ToArray(), null);

        /// <summary>Reads the regions into region{n}.bin files, the length of the image given for a region or the whole region.</summary>
        public JobResult Read(int[] regions, string folder, IDictionary<int, byte[]> images = null) =>
            Run(ExecutionFlowType.ProcessRegions, 0, 0, images ?? new Dictionary<int, byte[]>(), regions, folder);

        private JobResult Run(ExecutionFlowType flow, JobProcessOption process, int bceOption, IDictionary<int, byte[]> images,
            int[] regions, string folder)
        {
            var result = new JobResult();
            Algorithm.JobProcessEnum = process;
            Algorithm.JobBceProcessEnum = (JobBceProcessOption)bceOption;
            Algorithm.MemoryRanges = images.Select(i => new MemoryRange(i.Key, i.Value)).ToList();

            var errors = new Collection<DriverValidationError>();
            if (Refused(result, Algorithm.Validate(ref errors), errors)) return result;

            Algorithm.PowerUp.Run();
            try
            {
                foreach (var step in ((IDriverOperationQueue)Algorithm).ConstructOperationQueue(flow, regions))
                {
                    string name = step.Operation == null ? $"{step.Type} {string.Join(",", step.EnabledRegions ?? regions)}" : $"{step.Type} {step.Operation.Name}";
                    if (!Ran(result, name, () => RunStep(step, images, folder)))
                    {
                        var settings = Algorithm.GetType().GetProperty("Parameters")?.GetValue(Algorithm) as StdSpiAlgorithmSettings;
                        if (settings != null) settings.Failures = result.Failure;
                        break;
                    }
                }
            }
            finally
            {
                Algorithm.PowerDown.Run();
            }
            result.Report = Algorithm.CollectDeviceInfo();
            return result;
        }

        /// <summary>Validates one operation of the plug-in, then runs it on the part in the socket, as a caller of the operation does.</summary>
        public JobResult Run(IRun operation)
        {
            var result = new JobResult();
            var errors = new Collection<DriverValidationError>();
            if (!Refused(result, operation.Validate(errors), errors)) Ran(result, operation.Name, operation.Run);
            return result;
        }

        /// <summary>Runs one step and records it as OK, or as FAILED with its message and as the job's failure.</summary>
        private static bool Ran(JobResult result, string name, Action run)
        {
            try
            {
                run();
                result.Steps.Add($"{name}: OK");
                return true;
            }
            catch (Exception e)
            {
                result.Steps.Add($"{name}: FAILED - {e.Message}");
                result.Failure = $"{name}: {e.Message}";
                return false;
            }
        }

        private static bool Refused(JobResult result, bool failed, Collection<DriverValidationError> errors)
        {
            result.ValidationErrors.AddRange(errors.Select(e => e.ErrorString));
            if (failed && result.ValidationErrors.Count == 0) result.ValidationErrors.Add("Validation failed");
            return result.ValidationErrors.Count > 0;
        }

        private void RunStep(DriverOperation step, IDictionary<int, byte[]> images, string folder)
        {
            var regions = step.EnabledRegions ?? Array.Empty<int>();
            switch (step.Type)
            {
                case DriverOperationType.OperationSingle:
                case DriverOperationType.Erase:
                    step.Operation.Run();
                    break;
                case DriverOperationType.BlankCheck:
                case DriverOperationType.CrcCheck:
                    foreach (var region in regions.Select(r => Algorithm.MemoryRegions[r]))
                    {
                        var blankCheck = region.BlankCheckOperation[0];
                        Transfer(region, blankCheck, region.SliceCount * region.SliceSizeBytes,
                            (offset, count) => Enumerable.Range(0, count).Select(i => blankCheck.RepeatData[i % blankCheck.RepeatData.Length]).ToArray());
                    }
                    break;
                case DriverOperationType.Program:
                case DriverOperationType.Verify:
                    string operation = step.Type == DriverOperationType.Program ? "Program" : "Verify";
                    foreach (int r in regions.Where(images.ContainsKey))
                    {
                        var region = Algorithm.MemoryRegions[r];
                        var image = images[r];
                        Transfer(region, (IConsumeData)region.Operations.First(o => o.Name == operation), image.Length,
                            (offset, count) => image.Skip((int)offset).Take(count).Concat(Enumerable.Repeat(region.EraseValue, count)).Take(count).ToArray());
                    }
                    break;
                case DriverOperationType.RegionProcessing:
                    foreach (int r in regions)
                    {
                        var region = Algorithm.MemoryRegions[r];
                        var read = (IProduceData)region.Operations.First(o => o.Name == "Read");
                        long length = images.TryGetValue(r, out var image) ? image.Length : region.SliceCount * region.SliceSizeBytes;
                        var data = new byte[length];
                        read.BeginRange(region, 0);
                        foreach (var (offset, slice) in Slices(length, region.SliceSizeBytes, (_, count) => new byte[count]))
                        {
                            read.Read(slice);
                            Array.Copy(slice.Data, 0, data, offset, Math.Min(slice.Data.Length, length - offset));
                        }
                        read.EndRange();
                        if (folder != null)
                        {
                            Directory.CreateDirectory(folder);
                            File.WriteAllBytes(Path.Combine(folder, $"region{r}.bin"), data);
                        }
                    }
                    break;
            }
        }

        /// <summary>Streams length bytes into a program, verify or blank-check operation, slice by slice, from the region's start.</summary>
        private void Transfer(MemoryRegionV4 region, IConsumeData operation, long length, Func<long, int, byte[]> chunk)
        {
            operation.BeginRange(region, 0);
            foreach (var (_, slice) in Slices(length, operation.SliceSize, chunk))
            {
                operation.BeginWrite(slice);
                Fpga.StreamData(slice.Data);
                operation.EndWrite(slice);
            }
            operation.EndRange();
        }

        /// <summary>Chunks of whole slices covering length bytes; the last slice is padded by the chunk function.</summary>
        private static IEnumerable<(long, Slice)> Slices(long length, long sliceSize, Func<long, int, byte[]> chunk)
        {
            long perChunk = Math.Max(1, ChunkBytes / sliceSize) * sliceSize;
            for (long offset = 0; offset < length; offset += perChunk)
            {
                long slices = (Math.Min(perChunk, length - offset) + sliceSize - 1) / sliceSize;
                yield return (offset, new Slice(offset / sliceSize, slices, chunk(offset, (int)(slices * sliceSize))));
            }
        }

        private static object Parse(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value);
            if (type == typeof(byte[])) return Convert.FromHexString(value.StartsWith("0x") ? value[2..] : value);
            ulong number = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.Parse(value[2..], NumberStyles.HexNumber)
                : ulong.Parse(value);
            return Convert.ChangeType(number, type);
        }

        private class Slice : IMultiSlice
        {
            public Slice(long sliceOffset, long numberOfSlices, byte[] data)
            {
                SliceOffset = sliceOffset;
                NumberOfSlices = numberOfSlices;
                Data = data;
            }

            public long NumberOfSlices { get; }
            public long SliceOffset { get; }
            public long Length => Data.Length;
            public byte[] Data { get; }
        }
    }
}
