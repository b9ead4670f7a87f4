/*
 * Runs the AlgoIs25LPxxx algorithm, which besides the flash array writes four information rows and
 * a function register whose bits 4 to 7 lock rows 0 to 3. Job tests go through a JobRunner, with
 * region 0 for flash and regions 1 to 4 for the rows. Single-operation tests use Chip(), which
 * pairs an IS25LP128-JLLE RecordingFpga with settings for its 16 MB array and 0xF2 function mask.
 * The simulated function register keeps bits 0xF2 as one-time bits, so a lock set by one program
 * job persists into the next.
 */
using System.Collections.ObjectModel;
using AlgoDallariaIs25;
using AlgoDallariaIs25.AlgoIs25LPxxx;
using DataIO.Viper.DriverInterface.Driver;
using DeviceProgrammerHost;
using ViperExceptions;

public class LpJobTests
{
    /// <summary>
    /// Byte i is i * seed + i / 7 cut to 8 bits (seed 13, i 8 gives 105); each region uses a
    /// different seed, so a row written in the wrong place fails.
    /// </summary>
    internal static byte[] Image(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * seed + i / 7)).ToArray();

    private static readonly Dictionary<int, byte[]> Images = new()
    {
        [0] = Image(0x1200, 13), [1] = Image(256, 29), [2] = Image(256, 31), [3] = Image(256, 37), [4] = Image(256, 41)
    };

    private static JobRunner Runner(string part = null)
    {
        var runner = new JobRunner("AlgoIs25LPxxx", part == null ? null : AlgoApi.SimulatedPart.Create(part));
        runner.ApplySetting("StatusReg=0x3C");
        runner.ApplySetting("FunctionReg=0x10");
        return runner;
    }

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void ProgramJobWritesFlashRowsAndRegistersAndReports(int bce)
    {
        var runner = Runner();
        var result = runner.Program(Images, bce);

        Assert.True(result.Succeeded, result.Failure);
        Assert.Equal(-1, runner.Part["Flash"].Compare(0, Images[0]));
        // Row r sits at (r - 1) * 0x1000 in the 0x4000-byte InformationRows space.
        for (int row = 1; row <= 4; row++) Assert.Equal(-1, runner.Part["InformationRows"].Compare((row - 1) * 0x1000, Images[row]));
        Assert.Equal(0x3C, runner.Part["Status"].Get(0));
        Assert.Equal(0x10, runner.Part["Function"].Get(0));
        // Byte i of the simulated unique ID is 0x30 + 7i + 14, the length of the part name, so the
        // ID starts 3E 45.
        Assert.Contains("\"Manf\":\"9D\",\"DevID\":\"60 18\",\"UniqueID\":\"3E 45 4C 53 5A 61 68 6F 76 7D 84 8B 92 99 A0 A7\"", result.Report);
        Assert.EndsWith("\"SRbefore\":\"00\",\"SRafter\":\"3C\",\"FRbefore\":\"00\",\"FRafter\":\"10\",\"bytesPrg\":\"00001200\",\"failures\":\"None\"},\"errorCodes\":{}}", result.Report);
        Assert.Contains("\"UniqueID\":\"00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\",\"SRbefore\":\"00\",\"SRafter\":\"00\",\"FRbefore\":\"00\",\"FRafter\":\"00\",\"bytesPrg\":\"00000000\",\"failures\":\"None\"",
            runner.Algorithm.CollectDeviceInfo());
    }

    [Fact]
    public void ProgrammingALockedRowAgainIsRefused()
    {
        // The first job leaves function register 0x10, locking row 0; that one-time bit cannot be
        // cleared, so the second job, which asks for all four rows (0xF0), is refused.
        var runner = Runner();
        runner.Program(Images, 4);

        var result = runner.Program(Images, 4);

        Assert.Contains("already protected - Programming enabled Information Row: 0xF0 - IR Lock 0-3 (Bit4-7):0x10", result.Failure);
        Assert.Contains("already protected", result.Report);
    }

    [Fact]
    public void VerifyJobComparesFlashAndRowsAndNamesTheAddress()
    {
        var runner = Runner();
        runner.Program(Images, 3);
        Assert.True(runner.Verify(Images).Succeeded);
        Assert.True(runner.Verify(Images, 1).Succeeded);

        // A copied dictionary and a cloned array keep the shared images intact; byte 0x20 of row 3
        // lies at 0x2000 + 0x20 = 0x2020.
        var changed = new Dictionary<int, byte[]>(Images) { [3] = (byte[])Images[3].Clone() };
        changed[3][0x20] ^= 1;
        Assert.Contains("mismatch at address 0x2020", runner.Verify(changed).Failure);
    }

    [Fact]
    public void ReadJobSavesFlashAndRowsAndReadsTheRegisters()
    {
        var runner = Runner();
        runner.Program(Images, 3);
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        var result = runner.Read(new[] { 0, 1, 2, 3, 4 }, folder, Images);

        Assert.True(result.Succeeded, result.Failure);
        foreach (var image in Images) Assert.Equal(image.Value, File.ReadAllBytes(Path.Combine(folder, $"region{image.Key}.bin")));
        // FRbefore 10 shows the read job found the function register as the earlier program job
        // left it.
        Assert.Contains("\"SRafter\":\"3C\",\"FRbefore\":\"10\"", result.Report);
    }

    [Fact]
    public void RegisterValuesOutsideTheirMasksAreRefusedBeforeTheJob()
    {
        var runner = Runner();
        // 0x3D & 0x03 and 0x01 & 0x0D are both nonzero, so both registers are refused and both
        // errors are listed before any step runs.
        runner.ApplySetting("StatusReg=0x3D");
        runner.ApplySetting("FunctionReg=0x01");

        var result = runner.Program(Images, 4);

        Assert.Equal(new[]
        {
            "Invalid value in Status Register - Value:0x3D - Usable bit Mask:0xFC ",
            "Invalid value in Function Register - Value:0x01 - Usable bit Mask:0xF2 "
        }, result.ValidationErrors);
        Assert.Empty(result.Steps);
    }

    [Fact]
    public void WrongPartFailsTheIdCheck()
    {
        var result = Runner("IS25WJ128F-JBLE").Program(Images, 4);
        Assert.Contains("Expected: 9D 60 18  -  From Chip: 9D 71 18", result.Failure);
    }

    private static (RecordingFpga, AlgoIs25AlgorithmSettings) Chip()
    {
        var algo = new AlgoIs25LPxxx();
        var settings = new AlgoIs25AlgorithmSettings(algo)
        {
            NumUserPages = 65536, PageSize = 256, OtpPageSize = 256, FunctionRegisterMask = 0xF2, InformationRowErasable = true
        };
        return (new RecordingFpga("IS25LP128-JLLE"), settings);
    }

    [Theory]
    [InlineData(0x30, 0x20, true)]
    [InlineData(0x10, 0x20, false)]
    public void InfoRowLockCheckRefusesOnlyRequestedLockedRows(byte requested, byte locked, bool refused)
    {
        // The lock bits are set straight on the chip: requested 0x30 and locked 0x20 share bit 5
        // and are refused, while 0x10 and 0x20 share none and pass.
        var (fpga, settings) = Chip();
        settings.Ref.InformationRowDataFlags = requested;
        fpga.Part["Function"].Set(0, locked);

        var check = new AlgoIs25CheckInfoRowProtection(fpga, settings);

        if (refused) Assert.Contains("already protected", Assert.Throws<ViperException>(check.Run).Message);
        else check.Run();
    }

    [Fact]
    public void EraseSkipsLockedRows()
    {
        var (fpga, settings) = Chip();
        var rows = fpga.Part["InformationRows"];
        // Each row's first byte is marked 0x5A so an erase shows as 0xFF; function bit 6 (0x40)
        // locks row 2.
        for (int row = 0; row < 4; row++) rows.Set(row * 0x1000, 0x5A);
        fpga.Part["Function"].Set(0, 0x40);

        new AlgoIs25Erase(fpga, settings).Run();

        Assert.Equal(new byte[] { 0xFF, 0xFF, 0x5A, 0xFF }, Enumerable.Range(0, 4).Select(row => rows.Get(row * 0x1000)));
        // Only rows 0, 1 and 3 get 0x64, the InformationRows erase opcode of the simulated part;
        // row 2 at 0x2000 keeps 0x5A.
        Assert.Equal(new[] { "64 1x100 @0", "64 1x100 @1000", "64 1x100 @3000" }, fpga.Erases.Where(e => e.StartsWith("64")));
    }

    /// <summary>
    /// With mask 0xF2, 0x13 sets bit 0 outside it; starting from 0x20, 0x10 would drop bit 5; 0x32
    /// keeps bit 5 and fits, so only it passes.
    /// </summary>
    [Theory]
    [InlineData(0x00, 0x13, true, "Usable bit Mask:0xF2")]
    [InlineData(0x20, 0x10, true, "Already programmed bits:0x20")]
    [InlineData(0x20, 0x32, false, null)]
    public void FunctionRegisterValidationKeepsToTheMaskAndStartingBits(byte initValue, byte value, bool refused, string message)
    {
        var (_, settings) = Chip();
        var register = new AlgoIs25FunctionRegister(null, settings, initValue) { FunctionReg = value };
        var errors = new Collection<DriverValidationError>();

        Assert.Equal(refused, register.Validate(errors));
        if (message != null) Assert.Contains(message, Assert.Single(errors).ErrorString);
    }

    [Fact]
    public void FunctionRegisterVerifyIgnoresBitsOutsideTheMask()
    {
        var (fpga, settings) = Chip();
        settings.JobOperation = JobOperation.Verify;
        // The chip holds 0x11, which masks with 0xF2 to 0x10, equal to the expected 0x10, so
        // verify passes yet records the raw 0x11; an expected 0x30 masks to 0x30 and fails.
        fpga.Part["Function"].Set(0, 0x11);
        var register = new AlgoIs25FunctionRegister(fpga, settings) { FunctionReg = 0x10 };

        register.Run();
        Assert.Equal(0x11, settings.FunctionRegisterAfterProgramming);

        register.FunctionReg = 0x30;
        Assert.Contains("Failed to Set Function Register - 11", Assert.Throws<ViperException>(register.Run).Message);
    }

    [Fact]
    public void ReadUniqueIdRefusesAShortReply()
    {
        var (fpga, settings) = Chip();
        // Only replies to 0x4B, the simulated UniqueId read opcode, are cut to 8 of their 16
        // bytes; other reads are left whole.
        fpga.OnRead = (command, data) => command == 0x4B ? data[..8] : data;

        var error = Assert.Throws<ViperException>(new AlgoIs25ReadUniqueId(fpga, settings).Run);

        Assert.Contains("unexpected ID length from device - 8", error.Message);
    }
}
