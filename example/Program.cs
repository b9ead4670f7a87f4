// Does the host's part: runs program, verify and read jobs of one algorithm on a simulated part, or, as a caller
// of the plug-in's register operations does, of one such operation on an initialised AlgoIs25's Parameters.
using AlgoApi;
using AlgoDallariaIs25;
using DataIO.Viper.DriverInterface.Driver;
using DeviceProgrammerHost;

// Both the class name and the job list are required, so fewer than two arguments prints the usage
// and exits with code 2.
if (args.Length < 2)
{
    Console.WriteLine("usage: <AlgorithmClass|OperationClass> <program|verify|read>[,...] [--bce N] [--image [JOB:]REGION=FILE]... [--regions 0,1]");
    Console.WriteLine("       [--part PART] [--out FOLDER] [Name=Value | Class.Name=Value]...");
    Console.WriteLine("parts: " + string.Join(", ", SimulatedPart.PartNames));
    return 2;
}

int bce = 0;
string part = null, folder = "read-data";
int[] regions = null;
// Images are keyed by job name, and the "" entry holds the images shared by every job.
var images = new Dictionary<string, SortedDictionary<int, byte[]>> { [""] = new() };
var settings = new List<string>();
for (int i = 2; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--bce": bce = int.Parse(args[++i]); break;
        case "--part": part = args[++i]; break;
        case "--out": folder = args[++i]; break;
        case "--regions": regions = args[++i].Split(',').Select(int.Parse).ToArray(); break;
        case "--image":
            var image = args[++i].Split('=', 2);
            var forJob = image[0].Split(':');
            string jobName = forJob.Length == 2 ? forJob[0] : "";
            // A job's own set starts as a copy of the shared images given so far. For example,
            // "--image 0=a.bin --image verify:1=b.bin" gives verify {0:a, 1:b} and the other jobs
            // {0:a}.
            if (!images.ContainsKey(jobName)) images[jobName] = new(images[""]);
            // The last part before '=' is always the region index. The value is split only at the
            // first '=', so the file name may contain '='.
            images[jobName][int.Parse(forJob[^1])] = File.ReadAllBytes(image[1]);
            break;
        default: settings.Add(args[i]); break;
    }
}

// If the first argument names an IRun type of the plug-in, the program runs that operation on an
// AlgoIs25. Otherwise the first argument is taken as the algorithm class.
var operationClass = typeof(AlgoIs25).Assembly.GetTypes().FirstOrDefault(t => t.Name == args[0] && typeof(IRun).IsAssignableFrom(t));
var runner = new JobRunner(operationClass == null ? args[0] : nameof(AlgoIs25), part == null ? null : SimulatedPart.Create(part));
Console.WriteLine($"{runner.Algorithm.Name}: {runner.Part.Name} in the socket");
IRun operation = null;
var parameters = (runner.Algorithm as AlgoIs25)?.Parameters;
if (operationClass != null)
{
    var constructor = operationClass.GetConstructors()[0];
    // The FPGA and the Parameters fill the first two constructor arguments, and each later
    // argument gets its declared default value.
    operation = (IRun)constructor.Invoke(new object[] { runner.Fpga, parameters }
        .Concat(constructor.GetParameters().Skip(2).Select(p => p.DefaultValue)).ToArray());
}
// In operation mode, settings also reach the Parameters and the operation itself.
settings.ForEach(s => runner.ApplySetting(s, operation == null ? [] : [parameters, operation]));

foreach (string job in args[1].Split(','))
{
    Console.WriteLine($"== {job}");
    // A job without images of its own uses the shared ones.
    var jobImages = images.GetValueOrDefault(job, images[""]);
    // Read covers the regions from --regions if given, else the regions that have images, else
    // only region 0.
    var result = job switch
    {
        "program" => operation != null ? RunOperation(JobOperation.Program) : runner.Program(jobImages, bce),
        "verify" => operation != null ? RunOperation(JobOperation.Verify) : runner.Verify(jobImages),
        "read" => operation != null ? RunOperation(JobOperation.None) : runner.Read(regions ?? (jobImages.Count > 0 ? jobImages.Keys.ToArray() : new[] { 0 }), folder, jobImages),
        _ => throw new ArgumentException($"Unknown job {job}")
    };
    result.ValidationErrors.ForEach(e => Console.WriteLine($"Validation error: {e}"));
    result.Steps.ForEach(s => Console.WriteLine($"  {s}"));
    if (result.Report != null) Console.WriteLine($"Report: {result.Report}");
    // The first failed job ends the run with exit code 1.
    if (!result.Succeeded) return 1;
}
return 0;

JobResult RunOperation(JobOperation jobOperation)
{
    // Program, verify and read all run the same operation. Only JobOperation tells them apart, and
    // read uses None.
    parameters.JobOperation = jobOperation;
    return runner.Run(operation);
}
