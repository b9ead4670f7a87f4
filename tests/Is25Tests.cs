/*
 * Runs the AlgoIs25 algorithm two ways: whole program, verify and read jobs through a JobRunner
 * over a simulated chip, and single operations built by hand on a RecordingFpga, or with null in
 * place of one for register validation. Each test builds its own runner or FPGA, so no chip state
 * carries over between tests. The shared image is only read, and the one test that needs a changed
 * image edits a clone.
 */
using System.Collections.ObjectModel;
using AlgoDallariaIs25;
using DataIO.Viper.DriverInterface.Driver;
using DeviceProgrammerHost;
using ViperExceptions;

public class Is25Tests
{
    /// <summary>
    /// 0x1100 bytes is 17 pages of 256 and runs past 0x1000, the first 4 KB page boundary of the
    /// simulated storage.
    /// </summary>
    private static readonly byte[] Flash = LpJobTests.Image(0x1100, 11);

    /// <summary>
    /// StatusReg 0x3C fits the 0xFC usable bit mask (0x3C &amp; 0x03 is 0), so the default runner
    /// passes validation; a null part is handed to JobRunner unchanged.
    /// </summary>
    private static JobRunner Runner(string statusReg = "0x3C", string part = null)
    {
        var runner = new JobRunner("AlgoIs25", part == null ? null : AlgoApi.SimulatedPart.Create(part));
        runner.ApplySetting("StatusReg=" + statusReg);
        return runner;
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void ProgramJobWritesFlashAndStatusRegister(int bce)
    {
        var runner = Runner();
        var result = runner.Program(new Dictionary<int, byte[]> { [0] = Flash }, bce);

        Assert.True(result.Succeeded, result.Failure);
        Assert.Equal(-1, runner.Part["Flash"].Compare(0, Flash));
        Assert.Equal(0x3C, runner.Part["Status"].Get(0));
        Assert.Equal("{\"DeviceIndex\":1,\"Information_Row1\":{},\"Information_Row2\":{}}", result.Report);
    }

    [Fact]
    public void VerifyJobComparesFlashAndStatusRegisterAndNamesTheAddress()
    {
        var runner = Runner();
        runner.Program(new Dictionary<int, byte[]> { [0] = Flash }, 4);
        Assert.True(runner.Verify(new Dictionary<int, byte[]> { [0] = Flash }).Succeeded);
        Assert.True(runner.Verify(new Dictionary<int, byte[]> { [0] = Flash }, 1).Succeeded);

        var changed = (byte[])Flash.Clone();
        // Flipping bit 4 makes only the byte at 0x345 differ, and region 0 sits at flash address
        // 0, so the failure must name 0x345.
        changed[0x345] ^= 0x10;
        Assert.Contains("at address 0x345", runner.Verify(new Dictionary<int, byte[]> { [0] = changed }).Failure);

        // The chip still holds 0x3C from the program job, so a newly expected 0x1C must fail with
        // both values named.
        runner.ApplySetting("StatusReg=0x1C");
        Assert.Contains("Status Register - Bit:[7-0] - Expected:0x1C - Actual:0x3C",
            runner.Verify(new Dictionary<int, byte[]> { [0] = Flash }).Failure);
    }

    [Fact]
    public void ReadJobSavesWhatTheChipHolds()
    {
        var runner = Runner();
        runner.Program(new Dictionary<int, byte[]> { [0] = Flash }, 3);
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        var result = runner.Read(new[] { 0 }, folder, new Dictionary<int, byte[]> { [0] = Flash });

        Assert.True(result.Succeeded, result.Failure);
        Assert.Equal(Flash, File.ReadAllBytes(Path.Combine(folder, "region0.bin")));
        Assert.Contains("OperationSingle Device Status Register Setup: OK", result.Steps);
    }

    [Fact]
    public void StatusRegisterOutsideTheMaskIsRefusedBeforeTheJob()
    {
        // 0x3D sets bit 0, outside the 0xFC mask, so the job is refused at validation: no step
        // runs and the first 16 flash bytes keep the erased value 0xFF.
        var runner = Runner("0x3D");
        var result = runner.Program(new Dictionary<int, byte[]> { [0] = Flash }, 4);

        Assert.Equal(new[] { "Invalid value in Status Register - Value:0x3D - Usable bit Mask:0xFC " }, result.ValidationErrors);
        Assert.Empty(result.Steps);
        Assert.Equal(-1, runner.Part["Flash"].Compare(0, new byte[16].Select(_ => (byte)0xFF).ToArray()));
    }

    [Fact]
    public void WrongPartFailsTheIdCheck()
    {
        // This chip answers 9D 60 18 instead of the expected 9D 70 17, so the ID check is the only
        // step that runs.
        var result = Runner(part: "IS25LP128-JLLE").Program(new Dictionary<int, byte[]> { [0] = Flash }, 4);

        Assert.Equal("OperationSingle ID Check: Device ID Error -  Expected: 9D 70 17  -  From Chip: 9D 60 18  !!! ", result.Failure);
        Assert.Single(result.Steps);
    }

    /// <summary>
    /// Pages times the 256-byte page size gives the part size: 64 KB expects sixteen 0x1000 erases
    /// with 0x20, 512 KB and 8 MB expect 0x10000 blocks with 0xD8 (in groups of 16 for 8 MB), and
    /// 32 MB expects 0xDC.
    /// </summary>
    [Theory]
    [InlineData(256, "20 16x1000 @0")]
    [InlineData(2048, "D8 8x10000 @0")]
    [InlineData(32768, "D8 16x10000 @0, D8 16x10000 @100000, D8 16x10000 @200000, D8 16x10000 @300000, D8 16x10000 @400000, D8 16x10000 @500000, D8 16x10000 @600000, D8 16x10000 @700000")]
    [InlineData(0x20000, "DC 16x10000 @0")]
    public void EraseUsesSectorOrBlockCommandsByPartSize(long pages, string firstErases)
    {
        var fpga = new RecordingFpga("IS25WP064D-JBLE");
        var settings = new AlgoIs25AlgorithmSettings(new AlgoIs25()) { NumUserPages = pages, PageSize = 256 };

        // Any ViperException from the run is ignored, since only the recorded erases are checked,
        // and StartsWith compares only their start.
        try { new AlgoIs25Erase(fpga, settings).Run(); } catch (ViperException) { }

        Assert.StartsWith(firstErases, string.Join(", ", fpga.Erases));
    }

    /// <summary>
    /// With mask 0xFC, 0x3E sets bit 1 outside it; starting from 0x40, 0x0C would drop the already
    /// set bit 6; 0x4C keeps it and fits, so only that case passes. Validate returns true when it
    /// refuses.
    /// </summary>
    [Theory]
    [InlineData(0x00, 0x3E, true, "Usable bit Mask:0xFC")]
    [InlineData(0x40, 0x0C, true, "Already programmed bits:0x40")]
    [InlineData(0x40, 0x4C, false, null)]
    public void StatusRegisterValidationKeepsToTheMaskAndStartingBits(byte initValue, byte value, bool refused, string message)
    {
        var settings = new AlgoIs25AlgorithmSettings(new AlgoIs25()) { StatusRegisterMask = 0xFC };
        var register = new AlgoIs25StatusRegister(null, settings, initValue) { StatusReg = value };
        var errors = new Collection<DriverValidationError>();

        Assert.Equal(refused, register.Validate(errors));
        if (message != null) Assert.Contains(message, Assert.Single(errors).ErrorString);
    }

    [Fact]
    public void IdCheckRefusesAnEmptyIdAShortReplyAndAnotherId()
    {
        var fpga = new RecordingFpga("IS25WP064D-JBLE");
        var settings = new AlgoIs25AlgorithmSettings(new AlgoIs25()) { ChipId = Array.Empty<byte>() };
        var idCheck = new AlgoIs25IdCheckOperation(fpga, settings);
        Assert.Contains("ChipId buffer is empty", Assert.Throws<ViperException>(idCheck.Run).Message);

        // The same operation object runs again after ChipId changes, so the new value must take
        // effect on that Run.
        settings.ChipId = new byte[] { 0x9D, 0x70, 0x17 };
        idCheck.Run();

        // OnRead rewrites the chip's reply: cutting it to two bytes must give the length error,
        // and the next step restores the full reply so the last failure comes from the ID value
        // alone.
        fpga.OnRead = (command, data) => data[..2];
        Assert.Contains("unexpected ID length from device - 2", Assert.Throws<ViperException>(idCheck.Run).Message);

        fpga.OnRead = (command, data) => data;
        settings.ChipId = new byte[] { 0x9D, 0x70, 0x18 };
        Assert.Contains("Expected: 9D 70 18  -  From Chip: 9D 70 17", Assert.Throws<ViperException>(idCheck.Run).Message);
    }
}
