/*
 * Wraps a simulated FPGA for step-level tests and forwards each call to it. It records every erase
 * command as text. It lets a test rewrite read results through OnRead or make chosen command bytes
 * fail through Failing. Only ReadDataFifo and WriteCmdFifoData look at Failing, and only
 * ReadDataFifo applies OnRead. All other members forward unchanged.
 */
using AlgoApi;
using AlgoFoundation;

/// <summary>Passes every call on to a simulated FPGA, records erases and lets a test change what a read returns or fail a command.</summary>
public class RecordingFpga : IAlgoFpgaV04
{
    private readonly AlgoFpgaApiv04 _fpga;

    public RecordingFpga(string partName) => _fpga = new AlgoFpgaApiv04(SimulatedPart.Create(partName));

    /// <summary>
    /// The simulated part behind the wrapper, which tests use to preset or inspect chip contents.
    /// </summary>
    public SimulatedPart Part => _fpga.Part;
    public List<string> Erases { get; } = new();
    /// <summary>
    /// By default OnRead returns the data unchanged. A test can swap in a function that replaces
    /// the bytes for specific command values.
    /// </summary>
    public Func<uint, byte[], byte[]> OnRead { get; set; } = (command, data) => data;
    /// <summary>
    /// A command in this set is answered with a failed response and never reaches the simulated
    /// part.
    /// </summary>
    public HashSet<uint> Failing { get; } = new();

    public spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, uint n, uint length, out byte[] data)
    {
        if (Failing.Contains(cmd.Command))
        {
            // A failed read still hands back a zero-filled buffer of the requested length, so
            // callers never get null data.
            data = new byte[length];
            return spiApiResponse.Failed($"no answer to 0x{cmd.Command:X2}");
        }
        var response = _fpga.ReadDataFifo(cmd, address, n, length, out data);
        // OnRead runs only on reads that reached the part, after the real data is in place.
        data = OnRead(cmd.Command, data);
        return response;
    }

    public spiApiResponse EraseDevice(SQspiCommandParameters cmd, uint count, uint blockSize, uint address, uint length)
    {
        // The erase is logged before it is forwarded, so it is recorded whatever the part answers.
        Erases.Add($"{cmd.Command:X2} {count}x{blockSize:X} @{address:X}");
        return _fpga.EraseDevice(cmd, count, blockSize, address, length);
    }

    /// <summary>
    /// A failing write returns before forwarding, so the part's contents stay as they were.
    /// </summary>
    public spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool enableDeviceSelect = true, bool enableWp = true) =>
        Failing.Contains(cmd.Command) ? spiApiResponse.Failed($"no answer to 0x{cmd.Command:X2}") : _fpga.WriteCmdFifoData(cmd, address, data, enableDeviceSelect, enableWp);
    public spiApiResponse BeginWriteData(SQspiCommandParameters cmd, long numberOfSlices, long sliceSize, long address, long pageSize) =>
        _fpga.BeginWriteData(cmd, numberOfSlices, sliceSize, address, pageSize);
    public spiApiResponse BeginVerifyData(SQspiCommandParameters cmd, long numberOfSlices, long pageSize, long sliceSize, long address, long chunk) =>
        _fpga.BeginVerifyData(cmd, numberOfSlices, pageSize, sliceSize, address, chunk);
    public spiApiResponse ReadData(SQspiCommandParameters cmd, uint address, uint numberOfSlices, uint sliceSize, uint pageSize, byte[] data, uint timeoutMs) =>
        _fpga.ReadData(cmd, address, numberOfSlices, sliceSize, pageSize, data, timeoutMs);
    public spiApiResponse EndVerifyData(int timeoutMs = 9000) => _fpga.EndVerifyData(timeoutMs);
    public string CreateStringFromBuffer(string prefix, byte[] buffer) => _fpga.CreateStringFromBuffer(prefix, buffer);
    public void ResetCommandInterface() => _fpga.ResetCommandInterface();
    public spiApiResponse ReadSpecialMemory(byte[] buffer, uint area, uint address, uint length, uint mode) => _fpga.ReadSpecialMemory(buffer, area, address, length, mode);
    public spiApiResponse SendCommand(out byte[] data, uint cmd, uint address, uint length) => _fpga.SendCommand(out data, cmd, address, length);
    public void SetPin(string pin, bool level) => _fpga.SetPin(pin, level);
    public bool ReadPin(string pin) => _fpga.ReadPin(pin);
}
