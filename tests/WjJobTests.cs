/*
 * Runs the AlgoIs25WJxxxF driver through JobRunner on a simulated IS25WJ128F. Flash is region 0
 * and the three information rows are regions 1 to 3 at row × 0x1000. Status registers 1 to 3 are
 * written, verified and reported. Step-level tests then use a RecordingFpga to cover the row lock
 * check, which erases run and which rows are skipped, and the masked compare after clearing the
 * status registers. Bits 0x08, 0x10 and 0x20 of Status2 mark rows 1, 2 and 3 as locked, as the
 * lock and erase tests show.
 */
using AlgoDallariaIs25;
using AlgoDallariaIs25.AlgoIs25WJxxxF;
using DataIO.Viper.DriverInterface.Driver;
using DeviceProgrammerHost;
using ViperExceptions;

public class WjJobTests
{
    private static readonly Dictionary<int, byte[]> Images = new()
    {
        [0] = LpJobTests.Image(0x1300, 17), [1] = LpJobTests.Image(256, 23), [2] = LpJobTests.Image(512, 43), [3] = LpJobTests.Image(256, 47)
    };

    /// <summary>
    /// StatusReg2 is the only setting a test can vary here. 0x08 in it locks information row 1 once
    /// programmed.
    /// </summary>
    private static JobRunner Runner(string part = null, string statusReg2 = "0x00")
    {
        var runner = new JobRunner("AlgoIs25WJxxxF", part == null ? null : AlgoApi.SimulatedPart.Create(part));
        runner.ApplySetting("StatusReg1=0x1C");
        runner.ApplySetting("StatusReg2=" + statusReg2);
        runner.ApplySetting("StatusReg3=0x60");
        return runner;
    }

    [Theory]
    [InlineData(JobBceProcessOption.BlankCheckEraseProgramVerifyProtect)]
    [InlineData(JobBceProcessOption.EraseCrcCheckProgramVerifyProtect)]
    [InlineData(JobBceProcessOption.EraseProgramVerifyProtect)]
    [InlineData(JobBceProcessOption.CrcCheckProgramVerifyProtect)]
    public void ProgramJobWritesFlashRowsAndStatusRegisters(JobBceProcessOption bce)
    {
        var runner = Runner();
        var result = runner.Program(Images, (int)bce);

        Assert.True(result.Succeeded, result.Failure);
        Assert.Equal(-1, runner.Part["Flash"].Compare(0, Images[0]));
        // Region n is compared at n × 0x1000 in the information rows, for example region 2 at
        // 0x2000.
        for (int row = 1; row <= 3; row++) Assert.Equal(-1, runner.Part["InformationRows"].Compare(row * 0x1000, Images[row]));
        // The programmed status values read back as 1C 00 60, while the report gives 00 00 40 from
        // before the job.
        Assert.Equal(new byte[] { 0x1C, 0x00, 0x60 }, new[] { "Status1", "Status2", "Status3" }.Select(s => runner.Part[s].Get(0)));
        Assert.EndsWith("\"StatusRegBefore\":\"00 00 40\",\"StatusRegAfter\":\"1C 00 60\",\"ProgammedBytes\":\"00001300\",\"Failures\":\"None\"},\"other\":{}}", result.Report);
        Assert.Contains("\"ChipId\":\"9D\",\"Id\":\"71 18\",\"uniqueId\":\"3F 46 4D 54 5B 62 69 70 77 7E 85 8C 93 9A A1 A8\"", result.Report);
        // CollectDeviceInfo reports zeros even after the job, so it does not carry the values in
        // result.Report.
        Assert.Contains("\"uniqueId\":\"00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\",\"StatusRegBefore\":\"00 00 00\",\"StatusRegAfter\":\"00 00 00\",\"ProgammedBytes\":\"00000000\"",
            runner.Algorithm.CollectDeviceInfo());
    }

    [Fact]
    public void LockedRowIsRefusedAndKeptByTheErase()
    {
        var runner = Runner(statusReg2: "0x08");
        // The first job locks row 1 through Status2 = 0x08, so the second job's request for row 1
        // is refused.
        Assert.True(runner.Program(Images, 3).Succeeded);

        Assert.Contains("already protected", runner.Program(Images, 3).Failure);

        runner.ApplySetting("StatusReg2=0x08");
        // Leaves out region 1 (the locked row) and swaps the images of rows 2 and 3. This job must
        // succeed, and the erase must keep row 1's old contents.
        var rowsTwoAndThree = new Dictionary<int, byte[]> { [0] = Images[0], [2] = Images[3], [3] = Images[2] };
        Assert.True(runner.Program(rowsTwoAndThree, 3).Succeeded);
        Assert.Equal(-1, runner.Part["InformationRows"].Compare(0x1000, Images[1]));
        // Row 2 at 0x2000 now holds what was Images[3], which shows the unlocked rows were erased
        // and rewritten.
        Assert.Equal(-1, runner.Part["InformationRows"].Compare(0x2000, Images[3]));
    }

    [Fact]
    public void VerifyJobComparesRowsAndStatusRegisters()
    {
        var runner = Runner();
        runner.Program(Images, 4);
        Assert.True(runner.Verify(Images).Succeeded);
        Assert.True(runner.Verify(Images, 1).Succeeded);

        // Only the expected value changes, so verify now compares 0x20 against the 0x60 that the
        // program job left on the chip.
        runner.ApplySetting("StatusReg3=0x20");
        Assert.Contains("Status Register 3 - Bit:[7-0] - Expected:0x20 - Actual:0x60", runner.Verify(Images).Failure);
    }

    [Fact]
    public void ReadJobSavesRowsAndReadsStatusRegistersWithThePostStepDisabled()
    {
        var runner = Runner();
        runner.Program(Images, 4);
        // Turning off the status register step still leaves StatusRegAfter read from the chip, as
        // the report check below shows.
        runner.ApplySetting("AlgoIs25WJxxxF_StatusRegister3Byte.Enabled=false");
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        var result = runner.Read(new[] { 0, 1, 2, 3 }, folder, Images);

        Assert.True(result.Succeeded, result.Failure);
        foreach (var image in Images) Assert.Equal(image.Value, File.ReadAllBytes(Path.Combine(folder, $"region{image.Key}.bin")));
        Assert.Contains("\"StatusRegAfter\":\"1C 00 60\"", result.Report);
    }

    [Fact]
    public void EachStatusRegisterOutsideItsMaskIsRefused()
    {
        var runner = Runner();
        runner.ApplySetting("StatusReg1=0x1D");
        runner.ApplySetting("StatusReg2=0x04");
        // Each value has a bit outside its mask: 0x1D & ~0xFC = 0x01, 0x04 & ~0x7A = 0x04, and
        // 0x10 & ~0xE0 = 0x10. All three errors are reported together.
        runner.ApplySetting("StatusReg3=0x10");

        var result = runner.Program(Images, 4);

        Assert.Equal(new[]
        {
            "Invalid value in Status Register 1 - Value:0x1D - Usable bit Mask:0xFC",
            "Invalid value in Status Register 2 - Value:0x04 - Usable bit Mask:0x7A",
            "Invalid value in Status Register 3 - Value:0x10 - Usable bit Mask:0xE0"
        }, result.ValidationErrors);
    }

    [Fact]
    public void WrongPartFailsTheIdCheck()
    {
        // The ID check reports the expected bytes against the chip's bytes.
        Assert.Contains("Expected: 9D 71 18  -  From Chip: 9D 70 17", Runner("IS25WP064D-JBLE").Program(Images, 4).Failure);
    }

    /// <summary>
    /// Builds a part with 0x10000 pages of 256 bytes (16 MiB), 256-byte rows that can be erased,
    /// and status masks FC, 7A and E0.
    /// </summary>
    private static (RecordingFpga, AlgoIs25AlgorithmSettings) Chip()
    {
        var settings = new AlgoIs25AlgorithmSettings(new AlgoIs25WJxxxF())
        {
            NumUserPages = 0x10000, PageSize = 256, OtpPageSize = 256, InformationRowErasable = true,
            Is25StatusRegisterMask = new byte[] { 0xFC, 0x7A, 0xE0 }
        };
        return (new RecordingFpga("IS25WJ128F-JBLE"), settings);
    }

    [Theory]
    [InlineData(0x30, 0x20, true)]
    [InlineData(0x10, 0x28, false)]
    public void LockCheckRefusesOnlyRequestedLockedRows(byte requested, byte locked, bool refused)
    {
        var (fpga, settings) = Chip();
        settings.Ref.InformationRowDataFlags = requested;
        fpga.Part["Status2"].Set(0, locked);
        var check = new AlgoIs25WJxxxF_CheckInfoRowProtection(fpga, settings);

        if (refused) Assert.Contains("already protected", Assert.Throws<ViperException>(check.Run).Message);
        else check.Run();
    }

    [Fact]
    public void EraseErasesBlocksAndOnlyUnlockedRows()
    {
        var (fpga, settings) = Chip();
        fpga.Part["Status2"].Set(0, 0x10);

        // Status2 0x10 marks row 2 as locked before the erase runs.
        new AlgoIs25WJxxxF_Erase(fpga, settings, 4).Run();

        // 16 erase calls of 16 × 0x10000 each cover 16 × 0x100000 = 0x1000000, the whole 16 MiB of
        // flash.
        Assert.Equal(16, fpga.Erases.Count(e => e.StartsWith("D8 16x10000")));
        // Only rows 1 and 3 get the 0x44 row erase. Row 2 at 0x2000 is skipped because it is
        // locked.
        Assert.Equal(new[] { "44 1x400 @1000", "44 1x400 @3000" }, fpga.Erases.Where(e => e.StartsWith("44")));
    }

    [Fact]
    public void ClearStatusRegistersComparesUnderTheMasks()
    {
        var (fpga, settings) = Chip();
        fpga.Part["Status2"].Set(0, 0x38);
        // Reads are forced to 0x03 and 0x4F. Under masks 0xFC and 0xE0 these give 0x00 and 0x40,
        // the expected values.
        fpga.OnRead = (command, data) => command == 0x05 ? new byte[] { 0x03 } : command == 0x15 ? new byte[] { 0x4F } : data;
        var clear = new AlgoIs25WJxxxF_ClearStatusRegister3Byte(fpga, settings, 0x00, 0x02, 0x40);

        clear.Run();
        // Status2 goes from 0x38 to 0x3A, which keeps the preset 0x38 bits and adds the requested
        // 0x02.
        Assert.Equal(0x3A, fpga.Part["Status2"].Get(0));

        fpga.OnRead = (command, data) => command == 0x15 ? new byte[] { 0x60 } : data;
        // 0x60 under mask 0xE0 stays 0x60, so it no longer matches the expected 0x40.
        Assert.Contains("Expected:0x40 - Actual:0x60", Assert.Throws<ViperException>(clear.Run).Message);
    }
}
