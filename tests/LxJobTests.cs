/*
 * Runs the AlgoIs25xXxxx driver end to end on a simulated part through JobRunner for program,
 * verify and read jobs, and checks the flash, OTP array, lock bits and registers it leaves behind,
 * along with the JSON report. It then drives single steps (the lock bit register and its list
 * parser, the OTP and protection management checks, the password step and the lock bit clear) on a
 * RecordingFpga, so failures and lock states can be set up directly. The part's geometry comes
 * from Chip(), where 524288 pages of 256 bytes give 0x8000000 bytes, which is 1024 lock bit
 * sectors of 0x20000.
 */
using System.Collections.ObjectModel;
using AlgoDallariaIs25;
using AlgoDallariaIs25.AlgoIs25xXxxx;
using DataIO.Viper.DriverInterface.Driver;
using DeviceProgrammerHost;
using ViperExceptions;

public class LxJobTests
{
    /// <summary>
    /// Region 0 is flash and region 1 is the OTP array. The 64-byte OTP image ends where the OTP
    /// control byte sits at offset 0x40.
    /// </summary>
    private static readonly Dictionary<int, byte[]> Images = new() { [0] = LpJobTests.Image(0x1000, 19), [1] = LpJobTests.Image(64, 53) };

    /// <summary>
    /// Every runner enables the lock bit step and sets lock bits 3 and 5 to 7, status 0x3C and
    /// configuration byte 7 = 0x10. Extra settings are applied after these, so a test can override
    /// them.
    /// </summary>
    private static JobRunner Runner(string part = null, params string[] settings)
    {
        var runner = new JobRunner("AlgoIs25xXxxx", part == null ? null : AlgoApi.SimulatedPart.Create(part));
        foreach (var setting in new[] { "AlgoIs25xXxxxLockBitSecurityRegister.Enabled=true", "LockBits=3,5-7", "StatusReg=0x3C", "ConfigReg7=0x10" }.Concat(settings))
            runner.ApplySetting(setting);
        return runner;
    }

    /// <summary>
    /// Reads one lock bit byte per sector, at index times 0x20000. Index 8, for example, is read at
    /// 0x100000.
    /// </summary>
    private static byte[] LockBits(JobRunner runner, int count) =>
        Enumerable.Range(0, count).Select(i => runner.Part["LockBits"].Get(i * 0x20000L)).ToArray();

    [Fact]
    public void ProgramJobWritesFlashOtpArrayRegistersAndLockBits()
    {
        var runner = Runner(null, "OtpControlByte=ControlLock", "Password=0102030405060708", "ProtectionTypeSelection=PersistentProtectionMode", "PrzmevdXihHax=4wEU");
        var result = runner.Program(Images, 4);

        Assert.True(result.Succeeded, result.Failure);
        // Every region comparison in these tests expects -1 from Compare after a successful write.
        Assert.Equal(-1, runner.Part["Flash"].Compare(0, Images[0]));
        // After the ControlLock setting, the OTP array holds the image followed by 0xFE as its
        // control byte at 0x40.
        Assert.Equal(-1, runner.Part["OtpArray"].Compare(0, Images[1].Append((byte)0xFE).ToArray()));
        // "3,5-7" leaves indexes 3, 5, 6 and 7 at 0x00 and the others at 0xFF, which gives FF FF
        // FF 00 FF 00 00 00 FF for the first nine sectors.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0x00, 0xFF, 0x00, 0x00, 0x00, 0xFF }, LockBits(runner, 9));
        Assert.Equal(0x3C, runner.Part["Status"].Get(0));
        Assert.Equal(0x10, runner.Part["Configuration"].Get(1));
        // The password 01..08 is stored in reverse byte order on the chip.
        Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, Enumerable.Range(0, 8).Select(i => runner.Part["Password"].Get(i)));
        Assert.Equal(new byte[] { 0xFD, 0xEF }, new[] { runner.Part["SectorProtection"].Get(0), runner.Part["ProtectionManagement"].Get(0) });
        Assert.Contains("\"MANID\":\"9D\",\"DEVICE_TYPE\":\"5A 1B\",\"UID\":\"3E 45 4C 53 5A 61 68 6F 76 7D 84 8B 92 99 A0 A7 AE\",\"STATUS_REGISTER_BEFORE\":\"00\",\"STATUS_REGISTER_AFTER\":\"3C\"", result.Report);
        Assert.Contains("\"CONFIGURATION_REGISTER_AFTER\":\"FF 55 FF FF FF FF 10 FF\",\"ASP_REGISTER_BEFORE\":\"FF\",\"ASP_REGISTER_AFTER\":\"FD\",\"PPB_SETTINGS\":\"Lock Bits 0 - 2 == FF, Lock Bits 3 - 3 == 0x00 - Protected, Lock Bits 4 - 4 == FF, Lock Bits 5 - 7 == 0x00 - Protected, Lock Bits 8 - 1023 == FF\",\"PASSWORD\":\"Password is NOT Protected\",\"PROTECTION_MANAGEMENT_REGISTER_BEFORE\":\"FF\",\"PROTECTION_MANAGEMENT_REGISTER_AFTER\":\"EF\",\"OTP_CONTROL_BYTE_BEFORE\":\"FF\",\"OTP_CONTROL_BYTE_AFTER\":\"FE\",\"PROGRAMMED_BYTES\":\"00001000\",\"Failures\":\"None\"},\"ERRORS\":{}}", result.Report);
        // CollectDeviceInfo on the runner's algorithm is expected to give zeroed registers and PPB
        // NOT ENABLED even after the job, so its text differs from result.Report.
        Assert.Contains("\"STATUS_REGISTER_AFTER\":\"00\",\"CONFIGURATION_REGISTER_BEFORE\":\"00 00 00 00 00 00 00 00\",\"CONFIGURATION_REGISTER_AFTER\":\"00 00 00 00 00 00 00 00\",\"ASP_REGISTER_BEFORE\":\"00\",\"ASP_REGISTER_AFTER\":\"00\",\"PPB_SETTINGS\":\"NOT ENABLED\"",
            runner.Algorithm.CollectDeviceInfo());
    }

    [Theory]
    [InlineData("OtpControlByte=ControlLock", "The OTP Array is already protected - Control Byte: 0xFE")]
    [InlineData("ProtectManReg=0xFD", "Unable to Program with Bit 0 and/or 1 locked in Protection Management Register - Actual: 0xFD")]
    public void LockedOtpArrayOrProtectionManagementRefusesTheNextProgramJob(string setting, string message)
    {
        // The first job applies the lock. The same runner then keeps the part, so the second job
        // finds the part already locked.
        var runner = Runner(null, setting);
        Assert.True(runner.Program(Images, 1).Succeeded);

        // 0xFD clears bit 1 of the protection management register. A cleared bit 0 or 1 is what
        // makes the job refuse.
        Assert.Contains(message, runner.Program(Images, 1).Failure);
    }

    [Fact]
    public void VerifyJobComparesFlashOtpArrayAndRegisters()
    {
        var runner = Runner();
        runner.Program(Images, 1);
        Assert.True(runner.Verify(Images).Succeeded);
        // Verify passes both with no process option and with option 1.
        Assert.True(runner.Verify(Images, 1).Succeeded);

        // Adding index 8 to the expected list makes verify fail at 8 × 0x20000 = 0x100000, where
        // the chip still holds 0xFF.
        runner.ApplySetting("LockBits=3,5-8");
        Assert.Contains("Lock Bits Index 8 - Address 0x100000 - Expected:0x00 - Actual:0xFF", runner.Verify(Images).Failure);
    }

    [Fact]
    public void ReadJobSavesFlashAndOtpArrayAndSummarisesTheLockBits()
    {
        var runner = Runner();
        runner.Program(Images, 1);
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        // Reads regions 0 and 1 into region{n}.bin files under a fresh temp folder and compares
        // them against the given images.
        var result = runner.Read(new[] { 0, 1 }, folder, Images);

        Assert.True(result.Succeeded, result.Failure);
        foreach (var image in Images) Assert.Equal(image.Value, File.ReadAllBytes(Path.Combine(folder, $"region{image.Key}.bin")));
        Assert.Contains("\"STATUS_REGISTER_AFTER\":\"3C\"", result.Report);
        Assert.Contains("\"PPB_SETTINGS\":\"Lock Bits 0 - 2 == FF, Lock Bits 3 - 3 == 0x00 - Protected, Lock Bits 4 - 4 == FF, Lock Bits 5 - 7 == 0x00 - Protected, Lock Bits 8 - 1023 == FF\"", result.Report);
    }

    [Fact]
    public void RefusedSettingsStopTheJobBeforeItRuns()
    {
        // Both settings are invalid. The errors come back in the order shown, status register
        // first, and no step runs.
        var result = Runner(null, "LockBits=5,3", "StatusReg=0x3E").Program(Images, 1);

        Assert.Equal(new[]
        {
            "Invalid value in Status Register - Value:0x3E - Usable bit Mask:0xFC ",
            "Lock bit region indexes must be defined in ascending order and contain no duplicate or overlapping lock bit region ranges. lock bit range: 3"
        }, result.ValidationErrors);
        // An empty Steps list shows that validation failures stop the job before any device
        // access.
        Assert.Empty(result.Steps);
    }

    [Fact]
    public void WrongPartFailsTheIdCheck()
    {
        // On this other part, the job is expected to fail at the volatile configuration register
        // write.
        Assert.Contains("Failed to write Volatile Configuration Register (0x0B)", Runner("IS25LP128-JLLE").Program(Images, 1).Failure);
    }

    /// <summary>
    /// Builds one IS25LX01G part with 524288 × 256 bytes of flash and a 0x40-byte OTP page, for
    /// tests that run single steps.
    /// </summary>
    private static (RecordingFpga, AlgoIs25AlgorithmSettings) Chip()
    {
        var algo = new AlgoIs25xXxxx();
        var settings = new AlgoIs25AlgorithmSettings(algo) { NumUserPages = 524288, PageSize = 256, OtpPageSize = 0x40 };
        return (new RecordingFpga("IS25LX01G-JILE"), settings);
    }

    /// <summary>
    /// Each accepted case lists the indexes the parser marks protected (Regions value 0). Each
    /// refused case gives part of its single error message.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData(" 13 , 22-24,1023", "13,22,23,24,1023")]
    [InlineData("0-2,2", "ascending order and contain no duplicate or overlapping lock bit region ranges. lock bit range: 2")]
    [InlineData("4,1-2", "ascending order and contain no duplicate or overlapping lock bit region ranges. lock bit range: 1-2")]
    [InlineData("9-4", "Lower lock bit region index cannot be higher than upper lock bit region index")]
    [InlineData("1020-1024", "cannot be higher than highest lock bit region index. lock bit range: 1020-1024 highest lock bit region index 1023")]
    [InlineData("1024", "cannot be higher than highest lock bit region index. lock bit region index: 1024 highest lock bit region index 1023")]
    [InlineData("3;4", "Invalid Character \";\"")]
    [InlineData("3,", "Invalid lock bit region range definition \"\"")]
    [InlineData("1-2-3", "Invalid lock bit region range definition \"1-2-3\"")]
    [InlineData("99999999999", "Error parsing lock bit region index")]
    public void LockBitListParserAcceptsIndexesAndRangesAndRefusesTheRest(string lockBits, string expected)
    {
        var (fpga, settings) = Chip();
        var register = new AlgoIs25xXxxxLockBitSecurityRegister(fpga, settings) { LockBits = lockBits };
        var errors = new Collection<DriverValidationError>();

        // Validate returns true when it adds an error.
        bool refused = register.Validate(errors);

        // Regions always has 1024 entries, even when the list is refused.
        Assert.Equal(1024, register.Regions.Length);
        if (refused) Assert.Contains(expected, Assert.Single(errors).ErrorString);
        else Assert.Equal(expected, string.Join(",", Enumerable.Range(0, 1024).Where(i => register.Regions[i] == 0)));
    }

    [Fact]
    public void LockBitsAreSetAtTheirSectorAddresses()
    {
        var (fpga, settings) = Chip();
        settings.JobOperation = JobOperation.Program;
        var register = new AlgoIs25xXxxxLockBitSecurityRegister(fpga, settings) { LockBits = "1,1023" };
        register.Validate(new Collection<DriverValidationError>());

        register.Run();

        // 256 × 524288 = 0x8000000 bytes, and divided by 0x20000 per sector this gives 1024 lock
        // bit sectors.
        Assert.Equal(1024, AlgoIs25xXxxxLockBitSecurityRegister.SectorsCount(256L * 524288));
        Assert.Equal(0x00, fpga.Part["LockBits"].Get(0x20000));
        Assert.Equal(0x00, fpga.Part["LockBits"].Get(1023 * 0x20000L));
        // Index 2 at 0x40000 was not requested, so it stays erased at 0xFF.
        Assert.Equal(0xFF, fpga.Part["LockBits"].Get(0x40000));
    }

    [Theory]
    [InlineData(0x01, 0xFE, true)]
    [InlineData(0x00, 0xFE, false)]
    public void OtpControlByteCheckRefusesOnlyALockedArrayWithAnImage(byte otpFlag, byte controlByte, bool refused)
    {
        var (fpga, settings) = Chip();
        // Bit 0x01 of the data flags is the one that makes a locked control byte (0xFE at 0x40)
        // refuse the job. With 0x00 the same byte passes.
        settings.Ref.InformationRowDataFlags = otpFlag;
        fpga.Part["OtpArray"].Set(0x40, controlByte);
        var check = new AlgoIs25xXxxxCheckOtpControlByte(fpga, settings);

        if (refused) Assert.Contains("already protected", Assert.Throws<ViperException>(check.Run).Message);
        else check.Run();
    }

    [Theory]
    [InlineData(0xEC, true)]
    [InlineData(0xE3, false)]
    public void ProtectionManagementCheckNeedsBitsZeroAndOneUnlocked(byte register, bool refused)
    {
        var (fpga, settings) = Chip();
        fpga.Part["ProtectionManagement"].Set(0, register);
        var check = new AlgoIs25xXxxxCheckProtectionManagement(fpga, settings);

        if (refused) Assert.Throws<ViperException>(check.Run);
        else check.Run();
        // The register value is recorded in the settings before the check decides, so it is there
        // even when Run throws.
        Assert.Equal(register, settings.ProtManRegisterBeforeProgramming);
    }

    [Fact]
    public void PasswordStepFailsOnAFailedReadOfThePasswordOrTheProtectionMode()
    {
        var (fpga, settings) = Chip();
        settings.JobOperation = JobOperation.Program;
        var password = new AlgoIs25xXxxxPassword(fpga, settings) { Password = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 } };

        // With only 0x27 failing, the password read is the step that fails.
        fpga.Failing.Add(0x27);
        Assert.Contains("Failed to Read Password Register", Assert.Throws<ViperException>(password.Run).Message);
        // With 0x27 still failing, the protection mode error is reported instead. This shows the
        // 0x2D read happens before the password read.
        fpga.Failing.Add(0x2D);
        Assert.Contains("Failed to Read Protection Mode from ASP", Assert.Throws<ViperException>(password.Run).Message);
    }

    [Fact]
    public void ClearLockBitsUnlocksWithThePasswordInPasswordProtectionMode()
    {
        var (fpga, settings) = Chip();
        settings.Ref.Password = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        // 0xFB in the first protection byte is the password protection mode value, so clearing
        // must first unlock with the stored password.
        fpga.Part["SectorProtection"].Set(0, 0xFB);
        fpga.Part["LockBits"].Set(0x20000, 0x00);
        fpga.Part["GlobalFreeze"].Set(0, 0x00);
        var clear = new AlgoIs25xXxxxClearLockBitSecurityRegister(fpga, settings, true);

        // With GlobalFreeze at 0x00 the unlock is taken as failed, and the lock bit at 0x20000
        // keeps its 0x00.
        Assert.Contains("password unlock command failed to unlock", Assert.Throws<ViperException>(clear.Run).Message);
        Assert.Equal(0x00, fpga.Part["LockBits"].Get(0x20000));

        // Once GlobalFreeze reads 0x01, the unlock counts as successful, and the clear erases the
        // lock bit back to 0xFF.
        fpga.Part["GlobalFreeze"].Set(0, 0x01);
        clear.Run();
        Assert.Equal(0xFF, fpga.Part["LockBits"].Get(0x20000));
    }
}
