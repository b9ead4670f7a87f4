/*
 * Sets or checks a device function register over SPI, with 0x42 as the write command and 0x48 as
 * the read command. Run always reads the register first and stores it as
 * FunctionRegisterBeforeProgramming in the shared settings. It then acts on JobOperation: Program
 * writes FunctionReg and verifies it, Verify only verifies, and None reads again, logs, and copies
 * the byte into FunctionReg. VerifyFunctionRegister does the masked comparison and records
 * FunctionRegisterAfterProgramming. Validate enforces two rules: FunctionReg may use only bits in
 * FunctionRegisterMask, and it must keep every bit set in the constructor's initial value.
 */
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDallariaIs25;

[Serializable]
public class AlgoIs25FunctionRegister : IRun, IOperation
{
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    /// <summary>
    /// Copy of the constructor's initValue, read only by Validate. Later changes to FunctionReg,
    /// including the copy made in the None case, do not update it.
    /// </summary>
    private byte _defaultValue = 0;

    private IAlgoFpgaV04 _api;
    private AlgoIs25AlgorithmSettings _parms;

    public bool Optional => true;
    public string Name => "Device Function Register Setup";
    public bool ModifiesDevice => true;
    public bool RunSerial => false;
    public bool Enabled { get; set; }

    /// <summary>
    /// Byte written in Program and expected by VerifyFunctionRegister. Validate restricts it to the
    /// mask bits and to a superset of the initial value's bits.
    /// </summary>
    [Configurable("Function Register (Bit: 7-0)",
        access: ConfigurationAccess.ReadWrite,
        description: "See Notes for more info... ",
        ConfigurationPresentation.Hex)]
    public byte FunctionReg { get; set; }

    private byte _writeRegisterCommand = 0x42;
    private byte _readRegisterCommand = 0x48;

    /// <summary>
    /// initValue becomes both FunctionReg and _defaultValue, so by default no bits are required to
    /// stay set.
    /// </summary>
    public AlgoIs25FunctionRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter, byte initValue = 0)
    {
        _api = api;
        _parms = parameter;
        Enabled = true;
        FunctionReg = initValue;
        _defaultValue = initValue;
    }

    public void Run()
    {
        // Every job first reads the register to record its value before any write. The same
        // byte is read again below.
        var cmd = new SQspiCommandParameters("Read Function Register", _readRegisterCommand);
        var readResponse = _api.ReadDataFifo(cmd, 0, 1, 1, out byte[] bytesIn);
        if (readResponse.Fail)
        {
            throw new ViperException(ErrorCodes.VerifyIo, "Failed to Read Function Register - " +
                                                          readResponse.ResponseString);
        }
        // Recorded for every JobOperation before any write, and a failed read throws before the
        // switch. An operation value not listed below gets only this read.
        _parms.FunctionRegisterBeforeProgramming = bytesIn[0];

        switch (_parms.JobOperation)
        {
            case JobOperation.Program:
                SQspiCommandParameters writeCommand = new SQspiCommandParameters("Write Function Register",
                    _writeRegisterCommand, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0x00000000, 0xFFFFFFFF);

                // Sends FunctionReg as the single data byte; a failure throws ProgramIo and skips
                // verification.
                var writeResponse = _api.WriteCmdFifoData(writeCommand, 0, new byte[] { FunctionReg }, true);
                if (writeResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.ProgramIo, " Failed to Write Function Register - " +
                                                                   writeResponse.ResponseString);
                }

                // Reading back after the write means a value the device did not keep fails with
                // VerifyData, not silently.
                VerifyFunctionRegister();
                break;
            case JobOperation.Verify:

                VerifyFunctionRegister();
                break;
            case JobOperation.None:

                cmd = new SQspiCommandParameters("Read Function Register", _readRegisterCommand);
                readResponse = _api.ReadDataFifo(cmd, 0, 1, 1, out byte[] bytes);
                if (readResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.VerifyIo, "Failed to Read Function Register - " +
                                                                  readResponse.ResponseString);
                }
                Logger.Info($"Read - Function Register: 0x{bytes[0]:X2}");
                // Replaces FunctionReg with the raw byte, including bits outside the mask. A later
                // Validate can then fail, and a later Program would write this value back.
                FunctionReg = bytes[0];
                break;
        }
    }

    /// <summary>
    /// Issues its own fresh single-byte read, separate from the one at the top of Run. It throws
    /// VerifyIo when the read fails and VerifyData when the masked byte differs from FunctionReg.
    /// </summary>
    void VerifyFunctionRegister()
    {
        SQspiCommandParameters readCommand = new SQspiCommandParameters("Read Function Register", _readRegisterCommand);
        var readResponse = _api.ReadDataFifo(readCommand, 0, 1, 1, out byte[] bytes);
        if (readResponse.Fail)
        {
            throw new ViperException(ErrorCodes.VerifyIo, "Failed to Read Function Register - " +
                                                          readResponse.ResponseString);
        }

        // Masking drops bits the caller cannot set. For example, with mask 0x0F and device byte
        // 0x83, the result is 0x03, which matches a FunctionReg of 0x03.
        var data = (byte)(bytes[0] & _parms.FunctionRegisterMask);
        if (FunctionReg != data)
        {
            throw new ViperException(ErrorCodes.VerifyData, $"Failed to Set Function Register - {bytes[0]:X2}");
        }

        // Reached only on a match; stores the raw unmasked byte.
        _parms.FunctionRegisterAfterProgramming = bytes[0];
    }

    public bool Validate(Collection<DriverValidationError> errors)
    {
        bool fail = false;
        // Any FunctionReg bit outside the mask makes the OR differ. For example, mask 0x0F and
        // value 0x10 give 0x1F, not 0x0F.
        if (((FunctionReg | _parms.FunctionRegisterMask)) != _parms.FunctionRegisterMask)
        {
            errors.Add(new DriverValidationError(200,
                string.Format("Invalid value in Function Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ",
                    FunctionReg, _parms.FunctionRegisterMask)));
            fail = true;
        }

        // Every bit set in the initial value must stay set. For example, a default of 0x02 with
        // FunctionReg 0x01 gives 0x01 & 0x02 = 0, which is not 0x02, so the error is added.
        if ((FunctionReg & _defaultValue) != _defaultValue)
        {
            errors.Add(new DriverValidationError(200,
                string.Format("Invalid value in Function Register - Value:0x{0:X2} - Already programmed bits:0x{1:X2} ",
                    FunctionReg, _defaultValue)));
            fail = true;
        }

        // Both checks always run, so one call can add two errors. It returns true if either
        // failed.
        return fail;
    }

    /// <summary>
    /// Test reports no failure, and GetData, PutData, Get and Put below all return null.
    /// </summary>
    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public byte[] GetData(byte[] dat)
    {
        return null;
    }

    public byte[] PutData(byte[] dat)
    {
        return null;
    }

    public string Get(string msg)
    {
        return null;
    }

    public string Put(string cmd)
    {
        return null;
    }
}
