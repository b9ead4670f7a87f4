/*
 * Programs or checks one device register over SPI, using two commands held as fields: 0x85 writes
 * and 0x81 reads. Run picks its path from the job's JobOperation. Program writes ExtReadReg, reads
 * it back, compares it under the settings' ExtReadRegisterMask, then stores the raw read byte in
 * the shared settings. Verify only does the masked read-back comparison, and None only logs the
 * current value. Validate rejects any ExtReadReg with bits outside the mask, and Run's comparisons
 * of the unmasked property against a masked read depend on that rule.
 */
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDallariaIs25;

[Serializable]
public class AlgoIs25ExtReadRegister : IRun, IOperation
{
    /// <summary>
    /// One static logger shared by all instances; Run writes to it only in the None case.
    /// </summary>
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    private IAlgoFpgaV04 _api;
    private AlgoIs25AlgorithmSettings _parms;

    public bool Optional => true;
    public string Name => "Device Extended Read Register Setup";
    public bool ModifiesDevice => true;
    public bool RunSerial => false;
    public bool Enabled { get; set; }

    /// <summary>
    /// Value written in Program and expected in Verify. Validate requires it to use only bits set
    /// in ExtReadRegisterMask, because Run compares it unmasked against a masked read.
    /// </summary>
    [Configurable("Extended Read Register (Bit: 7-0)",
        access: ConfigurationAccess.ReadWrite,
        description: "See Notes for more info... ",
        ConfigurationPresentation.Hex)]
    public byte ExtReadReg { get; set; }

    private byte _writeRegisterCommand = 0x85;
    private byte _readRegisterCommand = 0x81;

    /// <summary>
    /// Enabled starts true, and ExtReadReg starts at initValue, which is 0 when omitted.
    /// </summary>
    public AlgoIs25ExtReadRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter, byte initValue = 0)
    {
        _api = api;
        _parms = parameter;
        Enabled = true;
        ExtReadReg = initValue;
    }

    public void Run()
    {
        switch (_parms.JobOperation)
        {
            case JobOperation.Program:
                SQspiCommandParameters writeCmd = new SQspiCommandParameters("Write Extended Read Register",
                    _writeRegisterCommand, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0x00000000, 0xFFFFFFFF);
                // Sends ExtReadReg as the only data byte. On a failed response Run throws
                // ProgramIo before any read-back, so no settings value is recorded.
                var writeResp = _api.WriteCmdFifoData(writeCmd, 0, new byte[] { ExtReadReg }, true);
                if (writeResp.Fail)
                {
                    throw new ViperException(ErrorCodes.ProgramIo, " Failed to Write Extended Read Register - " + writeResp.ResponseString);
                }

                SQspiCommandParameters readCmd =
                    new SQspiCommandParameters("Read Extended Read Register", _readRegisterCommand);
                // Reads one byte into bytesOut; a failed response is reported as VerifyIo, not
                // ProgramIo.
                spiApiResponse readResponse = _api.ReadDataFifo(readCmd, 0, 1, 1, out byte[] bytesOut);
                if (readResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.VerifyIo, "Failed to Read Extended Read Register - " +
                                                                  readResponse.ResponseString);
                }

                // Bits outside the mask are ignored. For example, with mask 0x78 and a device byte
                // of 0x91, 0x91 & 0x78 gives 0x10, which matches an ExtReadReg of 0x10.
                var valueToCheck = (byte)(bytesOut[0] & _parms.ExtReadRegisterMask);
                if (ExtReadReg != valueToCheck)
                {
                    throw new ViperException(ErrorCodes.VerifyData,
                        $"Failed to Set Extended Read Register - {bytesOut[0]}");
                }

                // Stores the unmasked byte, including bits the comparison ignored, and only after
                // the comparison passed.
                _parms.ExtReadRegisterAfterProgramming = bytesOut[0];
                break;
            case JobOperation.Verify:
                SQspiCommandParameters vreadCmd =
                    new SQspiCommandParameters("Read Extended Read Register", _readRegisterCommand);
                // Verify sends no write; it repeats the same single-byte read and masked
                // comparison as Program, but records nothing in the settings.
                spiApiResponse vreadResponse = _api.ReadDataFifo(vreadCmd, 0, 1, 1, out byte[] bytesIn);
                if (vreadResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.VerifyIo, "Failed to Read Extended Read Register - " +
                                                                  vreadResponse.ResponseString);
                }


                var data = (byte)(bytesIn[0] & _parms.ExtReadRegisterMask);

                if (ExtReadReg != data)
                {
                    throw new ViperException(ErrorCodes.VerifyData,
                        $"Failed to Verify Extended Read Register - {ExtReadReg}");
                }


                break;
            // None only reads and logs the byte as two hex digits. It makes no comparison and
            // changes no state. Any JobOperation not listed here does nothing.
            case JobOperation.None:

                SQspiCommandParameters rreadCmd =
                    new SQspiCommandParameters("Read Extended Read Register", _readRegisterCommand);
                spiApiResponse rreadResponse = _api.ReadDataFifo(rreadCmd, 0, 1, 1, out byte[] bytes);
                if (rreadResponse.Fail)
                {
                    throw new ViperException(ErrorCodes.VerifyIo, "Failed to Read Extended Read Register - " +
                                                                  rreadResponse.ResponseString);
                }

                Logger.Info($"Read - Extended Read Register: 0x{bytes[0]:X2}");
                break;
        }
    }

    public bool Validate(Collection<DriverValidationError> errors)
    {
        bool fail = false;
        // ORing in the mask changes the result only when ExtReadReg has a bit outside it. For
        // example, mask 0xF0 and value 0x1F give 0xFF, which differs from 0xF0 and adds error 200.
        if (((ExtReadReg | _parms.ExtReadRegisterMask)) != _parms.ExtReadRegisterMask)
        {
            errors.Add(new DriverValidationError(200,
                $"Invalid value in Extended Read Register - Value:0x{ExtReadReg:X2} - Usable bit Mask:0x{_parms.ExtReadRegisterMask:X2}"));
            fail = true;
        }

        // Returns true when the value is invalid and false when it passes.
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
