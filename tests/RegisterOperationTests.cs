/*
 * Tests the IS25 register steps (protection register, AutoBoot, bank address, extended read and
 * read registers, protection bits and password) against a RecordingFpga on an IS25WP064D part.
 * Each step is run as a program or verify job through shared parameters. Tests preset chip bytes
 * and then check what was written, what verify accepts under the register masks, and the exact
 * error text on refusal. Failed reads and writes, and Validate results, are covered as well.
 */
using System.Collections.ObjectModel;
using AlgoDallariaIs25;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

public class RegisterOperationTests
{
    private readonly RecordingFpga _fpga = new("IS25WP064D-JBLE");
    private readonly AlgoIs25AlgorithmSettings _parms;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with a fresh simulated part
    /// and fresh parameters.
    /// </summary>
    public RegisterOperationTests()
    {
        var algo = new AlgoIs25 { BankAddressRegisterMask = 0x81, FpgaApi = _fpga };
        algo.Init();
        _parms = algo.Parameters;
        // The masks are set after Init, so these values replace whatever Init set. Verify and
        // Validate in these tests use 0xF0 and 0x78.
        _parms.ExtReadRegisterMask = 0xF0;
        _parms.ReadRegisterMask = 0x78;
    }

    private AlgoApi.FlashSpace Chip(string space) => _fpga.Part[space];

    /// <summary>
    /// The job type is stored in the shared parameters, and the step reads it to choose between
    /// programming and verifying.
    /// </summary>
    private void Run(IRun operation, JobOperation job)
    {
        _parms.JobOperation = job;
        operation.Run();
    }

    /// <summary>
    /// Runs the step under the given job type and returns the message of the ViperException it must
    /// throw.
    /// </summary>
    private string Refused(IRun operation, JobOperation job)
    {
        _parms.JobOperation = job;
        return Assert.Throws<ViperException>(operation.Run).Message;
    }

    [Fact]
    public void AspRegisterProgramsTheProtectionModeAndKeepsTheSecondByte()
    {
        var asp = new AlgoIs25AspRegister(_fpga, _parms) { ProtectionTypeSelection = AlgoIs25AspRegister.ProtectionType.PersistentProtectionMode };
        // A non-default second byte shows that programming the protection mode rewrites only byte
        // 0.
        Chip("ASP").Set(1, 0x7F);

        Run(asp, JobOperation.Program);

        Assert.Equal(new byte[] { 0xFD, 0x7F }, new[] { Chip("ASP").Get(0), Chip("ASP").Get(1) });
        asp.ProtectionTypeSelection = AlgoIs25AspRegister.ProtectionType.PasswordProtectionMode;
        // Password protection mode expects 0xFB, but the chip holds the 0xFD that persistent mode
        // wrote.
        Assert.Contains("Expected:0xFB - Actual:0xFD", Refused(asp, JobOperation.Verify));
    }

    [Fact]
    public void AutoBootRegisterIsWrittenInReverseAndComparedUnderTheMask()
    {
        var autoBoot = new AlgoIs25AutoBootRegister(_fpga, _parms) { AutoBootReg = new byte[] { 0x00, 0x12, 0x34, 0x56 } };

        Run(autoBoot, JobOperation.Program);

        // The value 00 12 34 56 lands on the chip as 56 34 12 00.
        Assert.Equal(new byte[] { 0x56, 0x34, 0x12, 0x00 }, Enumerable.Range(0, 4).Select(i => Chip("AutoBoot").Get(i)));
        // Chip byte 2 holds the logical second byte 0x12. Changing it to 0x92 alters only bit 7,
        // which the 0x7F mask of that byte ignores, so verify still passes.
        Chip("AutoBoot").Set(2, 0x92);
        Run(autoBoot, JobOperation.Verify);
        // The recorded value is the masked one, 00 12 34 56, not the raw 00 92 34 56.
        Assert.Equal(new byte[] { 0x00, 0x12, 0x34, 0x56 }, _parms.AutoBootRegAfterProgramming);
        autoBoot.AutoBootReg = new byte[] { 0x00, 0x13, 0x34, 0x56 };
        // Expecting 0x13 where the masked chip byte is 0x12 fails. The message shows the actual
        // bytes up to the mismatch.
        Assert.Contains("Expected:0x00-13-34-56 - Actual:0x00-12", Refused(autoBoot, JobOperation.Verify));
    }

    [Fact]
    public void BankAddressRegisterIsSetAndClearedAgain()
    {
        var bank = new AlgoIs25BankAddressRegister(_fpga, _parms) { BankRegister = 0x81 };
        Run(bank, JobOperation.Program);
        Assert.Equal(0x81, Chip("BankAddress").Get(0));
        bank.BankRegister = 0x01;
        Assert.Contains("Failed to Verify Bank Address Register", Refused(bank, JobOperation.Verify));

        new AlgoIs25ClearBankAddressRegister(_fpga, _parms).Run();

        Assert.Equal(0x00, Chip("BankAddress").Get(0));
        // The 0x81 present on the chip when the clear step runs is recorded as the value before
        // programming.
        Assert.Equal(0x81, _parms.BankAddressRegisterBeforeProgramming);
    }

    [Fact]
    public void ExtendedReadAndReadRegistersAreSetAndComparedUnderTheirMasks()
    {
        var extRead = new AlgoIs25ExtReadRegister(_fpga, _parms) { ExtReadReg = 0xA0 };
        var read = new AlgoIs25ReadRegister(_fpga, _parms) { ReadReg = 0x18 };

        Run(extRead, JobOperation.Program);
        Run(read, JobOperation.Program);

        Assert.Equal(new byte[] { 0xA0, 0x18 }, new[] { Chip("ExtendedRead").Get(0), Chip("ReadRegister").Get(0) });
        Chip("ReadRegister").Set(0, 0x99);
        // 0x99 & 0x78 = 0x18, which matches the expected 0x18, so verify passes even though the
        // raw byte differs.
        Run(read, JobOperation.Verify);
        extRead.ExtReadReg = 0xB0;
        // 0x08 under mask 0x78 no longer matches 0x18, and 0xB0 under 0xF0 no longer matches 0xA0,
        // so both verifies fail.
        read.ReadReg = 0x08;
        Assert.Contains("Failed to Verify Extended Read Register", Refused(extRead, JobOperation.Verify));
        Assert.Contains("Failed to Verify Read Register", Refused(read, JobOperation.Verify));
    }

    [Theory]
    [InlineData(0xFF, "0,31,32,157", new long[] { 0, 0x1F000, 0x20000, 0x7F0000 })]
    [InlineData(0x7F, "0,125,126,157", new long[] { 0, 0x7D0000, 0x7E0000, 0x7FF000 })]
    public void PersistentProtectionBitsAreSetAtTheirSectorAddresses(byte topBottom, string indexes, long[] addresses)
    {
        Chip("ASP").Set(1, topBottom);
        var ppb = new AlgoIs25PPBSettings(_fpga, _parms) { PersistentProtectionBits = indexes };
        Assert.False(ppb.Validate(new Collection<DriverValidationError>()));

        Run(ppb, JobOperation.Program);

        Assert.All(addresses, address => Assert.Equal(0x00, Chip("PPB").Get(address)));
        // Validate must run again after the list changes. Verify then finds index 0 protected
        // where the new list expects it unprotected.
        ppb.PersistentProtectionBits = "1";
        ppb.Validate(new Collection<DriverValidationError>());
        Assert.Contains("PPB Region Index 0", Refused(ppb, JobOperation.Verify));
    }

    [Fact]
    public void ClearPpbUnlocksWithThePasswordInPasswordProtectionMode()
    {
        _parms.Ref.Password = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        Chip("ASP").Set(0, 0xFB);
        Chip("PPB").Set(0x20000, 0x00);
        Chip("PPBLock").Set(0, 0x00);
        // The third argument is passed as true, as in the lock bit clear test. Then 0xFB (password
        // mode) forces a password unlock before the protection bits can be erased.
        var clear = new AlgoIs25ClearPpb(_fpga, _parms, true);

        Assert.Contains("password unlock command failed to unlock the PPB Lock Bit", Assert.Throws<ViperException>(clear.Run).Message);
        Assert.Equal(0x00, Chip("PPB").Get(0x20000));

        Chip("PPBLock").Set(0, 0x01);
        clear.Run();
        Assert.Equal(0xFF, Chip("PPB").Get(0x20000));
    }

    [Fact]
    public void PasswordIsWrittenInReverseAndNotInPasswordProtectionMode()
    {
        var password = new AlgoIs25PasswordRegister(_fpga, _parms) { Password = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 } };

        Run(password, JobOperation.Program);

        Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, Enumerable.Range(0, 8).Select(i => Chip("Password").Get(i)));
        password.Password = new byte[] { 1, 2, 3, 4, 5, 6, 7, 9 };
        Assert.Contains("Verify Password Register", Refused(password, JobOperation.Verify));

        // A second instance gives an untouched part and parameters, so the protected case does not
        // see the password written above.
        var other = new RegisterOperationTests();
        other.Chip("ASP").Set(0, 0xFB);
        var protectedPassword = new AlgoIs25PasswordRegister(other._fpga, other._parms) { Password = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 } };
        other.Run(protectedPassword, JobOperation.Program);
        // In password protection mode (0xFB) the password is not written and the chip keeps 0xFF.
        // The step reports "Password is Protected" instead.
        Assert.Equal(0xFF, other.Chip("Password").Get(0));
        Assert.Equal("Password is Protected", other._parms.PasswordProtected);
    }

    [Fact]
    public void TopBottomSelectionWritesTheSecondByteAndKeepsTheFirst()
    {
        Chip("ASP").Set(0, 0xFB);
        var topBottom = new AlgoIs25TopBottomSelection(_fpga, _parms) { TopBottomSelection = AlgoIs25TopBottomSelection.TopBottomOption.TopProtectionSelected };

        Run(topBottom, JobOperation.Program);

        Assert.Equal(new byte[] { 0xFB, 0x7F }, new[] { Chip("ASP").Get(0), Chip("ASP").Get(1) });
        // Reading byte 0 as 0xFB also sets the password protected text, even though this step
        // writes only byte 1.
        Assert.Equal("Password is Protected", _parms.PasswordProtected);
        topBottom.TopBottomSelection = AlgoIs25TopBottomSelection.TopBottomOption.DefaultTopBottomSelection;
        Assert.Contains("Expected:0xFF - Actual:0x7F", Refused(topBottom, JobOperation.Verify));
    }

    [Fact]
    public void AFailedReadOrWriteStopsTheStepAndLeavesTheRegistersAndSettingsAsTheyWere()
    {
        var password = new AlgoIs25PasswordRegister(_fpga, _parms) { Password = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 } };
        var autoBoot = new AlgoIs25AutoBootRegister(_fpga, _parms) { AutoBootReg = new byte[] { 0x00, 0x12, 0x34, 0x56 } };
        // These two commands are made to fail, which breaks the protection register read used by
        // the three steps below and the AutoBoot write.
        _fpga.Failing.Add(0x2B);
        _fpga.Failing.Add(0x15);

        Assert.Contains("Failed to Read Advanced Sector Protection Register", Refused(new AlgoIs25AspRegister(_fpga, _parms), JobOperation.Program));
        Assert.Contains("Failed to Read Advanced Sector Protection Register", Refused(new AlgoIs25TopBottomSelection(_fpga, _parms)
            { TopBottomSelection = AlgoIs25TopBottomSelection.TopBottomOption.TopProtectionSelected }, JobOperation.Program));
        Assert.Contains("Failed to Read Advanced Sector Protection Register", Refused(password, JobOperation.Program));
        Assert.Contains("Failed to write AutoBoot Register", Refused(autoBoot, JobOperation.Program));

        // No failed step wrote to the protection register, so both bytes stay at their erased
        // 0xFF.
        Assert.Equal(new byte[] { 0xFF, 0xFF }, new[] { Chip("ASP").Get(0), Chip("ASP").Get(1) });
        // The failed write leaves the configured array in its original order, so the reversal for
        // the chip does not change the setting.
        Assert.Equal(new byte[] { 0x00, 0x12, 0x34, 0x56 }, autoBoot.AutoBootReg);
    }

    [Fact]
    public void ValidateRefusesValuesOutsideTheMasksAndBadLists()
    {
        var operations = new IRun[]
        {
            new AlgoIs25AutoBootRegister(_fpga, _parms) { AutoBootReg = new byte[] { 0x01, 0x80, 0x00, 0x00 } },
            new AlgoIs25BankAddressRegister(_fpga, _parms, 0x01) { BankRegister = 0x02 },
            new AlgoIs25ExtReadRegister(_fpga, _parms) { ExtReadReg = 0x01 },
            new AlgoIs25ReadRegister(_fpga, _parms) { ReadReg = 0x80 },
            new AlgoIs25PPBSettings(_fpga, _parms) { PersistentProtectionBits = "5,3" },
            new AlgoIs25PasswordRegister(_fpga, _parms) { Password = new byte[] { 1, 2, 3 } },
        };
        // All six steps add their errors to one collection, so the expected list follows
        // construction order. AutoBoot contributes two entries and the bank address register
        // contributes two.
        var errors = new Collection<DriverValidationError>();

        Assert.All(operations, operation => Assert.True(operation.Validate(errors)));

        Assert.Equal(new[]
        {
            "Invalid value in AutoBoot Register - Value: 0x01-80-00-00 - Usable bit Mask: 0x00-7F-FF-FF",
            "Invalid value in AutoBoot Register - Value: 0x01-80-00-00 - Usable bit Mask: 0x00-7F-FF-FF",
            "Invalid value in Bank Address Register - Value:0x02 - Usable bit Mask:0x81",
            "Invalid value in Bank Address Register - Value:0x02 - Already programmed bits:0x01",
            "Invalid value in Extended Read Register - Value:0x01 - Usable bit Mask:0xF0",
            "Invalid value in Read Register - Value:0x80 - Usable bit Mask:0x78",
            "PPB region indexes must be defined in ascending order and contain no duplicate or overlapping PPB region ranges. PPB range: 3",
            "Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: 3"
        }, errors.Select(e => e.ErrorString));
    }
}
