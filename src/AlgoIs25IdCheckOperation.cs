/*
 * Checks that the device answers with the expected ID. Run resets the command interface and reads
 * as many bytes as the settings' ChipId holds, using SPI command 0x9F. It throws ViperException
 * with VerifyIo when the read fails and with ReadIdData when ChipId is empty or the reply's length
 * or bytes differ. The operation is not optional, reports that it does not modify the device, and
 * reports RunSerial as true. Validate, Test and the data and message members do nothing.
 */
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDallariaIs25;

[Serializable]
public class AlgoIs25IdCheckOperation : IRun, IOperation
{
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    private IAlgoFpgaV04 _api;
    private AlgoIs25AlgorithmSettings _parms;

    public AlgoIs25IdCheckOperation(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters)
    {
        _api = api;
        _parms = parameters;
    }

    public bool Optional => false;

    private bool _enabled = true;

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    public string Name => "ID Check";
    public bool ModifiesDevice => false;
    public bool RunSerial => true;

    public void Run()
    {
        // Resets the command interface before any device read in this method.
        _api.ResetCommandInterface();

        // The expected ID's length sets how many bytes are requested; for example, a three-byte
        // ChipId requests three bytes.
        var readIdSize = (uint)_parms.ChipId.Length;

        // An empty ChipId is rejected before any device transfer.
        if (readIdSize == 0)
        {
            throw new ViperException(ErrorCodes.ReadIdData, "Device ID Error -  ChipId buffer is empty ");
        }

        byte[] bytesIn = new byte[0];

        _api.ReadSpecialMemory(bytesIn, 4, 0xA, 8, 1);
        
        SQspiCommandParameters readCommand = new SQspiCommandParameters("Read Device ID", 0x9F);
        // bytesIn is replaced by the out array from this read.
        spiApiResponse readResponse = _api.ReadDataFifo(readCommand, 0, 1, readIdSize, out bytesIn);
        if (readResponse.Fail)
        {
            throw new ViperException(ErrorCodes.VerifyIo, "Failed to Read Device ID - " + readResponse.ResponseString);
        }

        // Checking length first lets a short or long reply get its own message before the byte
        // comparison.
        if (bytesIn.Length != readIdSize)
        {
            throw new ViperException(ErrorCodes.ReadIdData,
                $"Device ID Error - unexpected ID length from device - {bytesIn.Length} !!! ");
        }

        // Compares byte by byte in order. On a mismatch the message holds both buffers as
        // formatted by the api.
        if (!bytesIn.SequenceEqual(_parms.ChipId))
        {
            throw new ViperException(ErrorCodes.ReadIdData,
                $"Device ID Error -  {_api.CreateStringFromBuffer("Expected: ", _parms.ChipId)} -  {_api.CreateStringFromBuffer("From Chip: ", bytesIn)} !!! ");
        }
    }

    /// <summary>
    /// Validate and Test report no failure, and GetData, PutData, Get and Put below return null.
    /// </summary>
    public bool Validate(Collection<DriverValidationError> errors)
    {
        return false;
    }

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
