/*
 * Checks the ordered list of steps that each of the four IS25 algorithms queues for a full program
 * job, for a verify-only job and for region processing. Each algorithm gets a simulated part
 * matching its own device menu name. The queue is then rendered as text so the whole order is
 * compared in one string. A region processing request with no regions must throw.
 */
using AlgoApi;
using AlgoDallariaIs25;
using AlgoDallariaIs25.AlgoIs25LPxxx;
using AlgoDallariaIs25.AlgoIs25WJxxxF;
using AlgoDallariaIs25.AlgoIs25xXxxx;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

public class OperationQueueTests
{
    /// <summary>
    /// Any name other than the first three gives AlgoIs25xXxxx. FpgaApi is assigned before Init,
    /// which each test here relies on.
    /// </summary>
    private static AlgoIs25 Create(string algorithm)
    {
        AlgoIs25 algo = algorithm switch
        {
            "AlgoIs25" => new AlgoIs25(),
            "AlgoIs25LPxxx" => new AlgoIs25LPxxx(),
            "AlgoIs25WJxxxF" => new AlgoIs25WJxxxF(),
            _ => new AlgoIs25xXxxx()
        };
        algo.FpgaApi = new AlgoFpgaApiv04(SimulatedPart.Create(algo.DeviceMenuName));
        algo.Init();
        return algo;
    }

    /// <summary>
    /// Entries without an operation print only their type, such as BlankCheck or Program. Entries
    /// with one print type:name, so entries of the same type with different operations can be told
    /// apart.
    /// </summary>
    private static string Steps(AlgoIs25 algo, ExecutionFlowType type, int[] regions) =>
        string.Join(", ", algo.ConstructOperationQueue(type, regions)
            .Select(o => o.Operation == null ? o.Type.ToString() : $"{o.Type}:{o.Operation.Name}"));

    [Theory]
    [InlineData("AlgoIs25",
        "OperationSingle:ID Check, OperationSingle:Clear Status Register, BlankCheck, Erase:DALLARIA Erase operation, CrcCheck, Program, Verify, OperationSingle:Device Status Register Setup",
        "OperationSingle:ID Check, Verify, OperationSingle:Device Status Register Setup",
        "OperationSingle:ID Check, RegionProcessing, OperationSingle:Device Status Register Setup")]
    [InlineData("AlgoIs25LPxxx",
        "OperationSingle:ID Check, OperationSingle:Read Unique ID, OperationSingle:Check Information Row Lock, OperationSingle:Clear Status Register, BlankCheck, Erase:DALLARIA Erase operation, CrcCheck, Program, Verify, OperationSingle:Device Status Register Setup, OperationSingle:Device Function Register Setup",
        "OperationSingle:ID Check, OperationSingle:Read Unique ID, Verify, OperationSingle:Device Status Register Setup, OperationSingle:Device Function Register Setup",
        "OperationSingle:ID Check, RegionProcessing, OperationSingle:Device Status Register Setup, OperationSingle:Device Function Register Setup")]
    [InlineData("AlgoIs25WJxxxF",
        "OperationSingle:ID Check, OperationSingle:Read Unique ID, OperationSingle:Read Status Registers, OperationSingle:Check Information Row Lock, OperationSingle:Clear Status Register 1, 2 and 3, BlankCheck, Erase:DALLARIA Erase Information Row Operation, CrcCheck, Program, Verify, OperationSingle:Device Status Registers Setup",
        "OperationSingle:ID Check, OperationSingle:Read Unique ID, OperationSingle:Read Status Registers, Verify, OperationSingle:Device Status Registers Setup",
        "OperationSingle:ID Check, OperationSingle:Read Status Registers, RegionProcessing, OperationSingle:Device Status Registers Setup")]
    [InlineData("AlgoIs25xXxxx",
        "OperationSingle:Device ID Check and Unique ID Read, OperationSingle:Read Status and Configuration Registers, OperationSingle:Check OTP Array Control Byte, OperationSingle:Check Protection Management Register OTP Bits, OperationSingle:Clear Status Register, OperationSingle:Clear Non-Volatile Configuration Register, OperationSingle:Clear Lock Bit Security Register, BlankCheck, Erase:DALLARIA IS25xXxxx Erase operation, CrcCheck, Program, Verify, OperationSingle:Device Status Register Setup, OperationSingle:Configuration Register, OperationSingle:OTP Array Control Byte, OperationSingle:Security Settings, OperationSingle:Security Settings, OperationSingle:Security Settings",
        "OperationSingle:Device ID Check and Unique ID Read, OperationSingle:Read Status and Configuration Registers, Verify, OperationSingle:Device Status Register Setup, OperationSingle:Configuration Register, OperationSingle:OTP Array Control Byte, OperationSingle:Security Settings, OperationSingle:Security Settings, OperationSingle:Security Settings",
        "OperationSingle:Device ID Check and Unique ID Read, RegionProcessing, OperationSingle:Device Status Register Setup, OperationSingle:Configuration Register, OperationSingle:Security Settings, OperationSingle:OTP Array Control Byte, OperationSingle:Security Settings, OperationSingle:Security Settings, OperationSingle:Security Settings")]
    public void QueuesTheStepsOfEachFlow(string algorithm, string program, string verify, string regionsOnly)
    {
        var algo = Create(algorithm);
        // The full blank check, erase, program, verify and protect option gives the longest queue,
        // with checks and clears before the erase and the setup steps after the verify.
        algo.JobBceProcessEnum = JobBceProcessOption.BlankCheckEraseProgramVerifyProtect;
        Assert.Equal(program, Steps(algo, ExecutionFlowType.JobProcess, new[] { 0 }));

        // Process option 1 with the BCE option cleared gives the verify-only queue. Both fields
        // are set because both affect the result.
        algo.JobProcessEnum = (JobProcessOption)1;
        algo.JobBceProcessEnum = 0;
        Assert.Equal(verify, Steps(algo, ExecutionFlowType.JobProcess, new[] { 0 }));

        Assert.Equal(regionsOnly, Steps(algo, ExecutionFlowType.ProcessRegions, new[] { 0 }));
        // An empty region list is refused with a ViperException rather than yielding a queue of
        // setup steps only.
        Assert.Throws<ViperException>(() => algo.ConstructOperationQueue(ExecutionFlowType.ProcessRegions, Array.Empty<int>()));
    }
}
