// Stand-in for the host framework's SPI command layer (AlgoFoundation): command parameters, responses, error codes.
namespace AlgoFoundation
{
    /// <summary>One SPI command as the FPGA is told to send it; the simulated FPGA keys on Command.</summary>
    public class SQspiCommandParameters
    {
        public SQspiCommandParameters(string name, uint command, uint opCodeSize = 1, uint addressLines = 1, uint dataLines = 1,
            uint cmdParms = 0, uint preBuffer = 0, uint postBuffer = 0, uint cmdParmChkStart = 0, uint cmdParmChkMask = 0,
            uint cmdParmChkValue = 0, uint cmdParmChkCompare = 0, uint cmdParmChkTimout = 0)
        {
            Name = name;
            Command = command;
        }

        public string Name { get; }
        public uint Command { get; }
    }

    public class spiApiResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; } = "OK";
        public uint ResponseValue { get; set; }

        public static spiApiResponse Ok() => new spiApiResponse();
        public static spiApiResponse Failed(string message, uint value = 0xFFFFFFFF) =>
            new spiApiResponse { Fail = true, ResponseString = message, ResponseValue = value };
    }

    public enum ErrorCodes
    {
        AlgoAdapterError, AlgoCompareFailure, AlgoFailure, AlgoVerifyFailure, BadParameter, BlankCheckData,
        DataVerification, DataVerificationComparisonFailure, DeviceAlreadyProtected, DeviceIO, DriverBlankVerifyError,
        DriverDeviceConfigurationError, DriverVerificationError, DutReadFailed, EccReadFailure, EraseFailed, EraseFailure,
        FPGACommunicationError, FailedDataVerify, FailureToWrite, FpgaSpiFailure, I2C_Write, InvalidParameter,
        JobOperationNotSet, LockBitVerify, Mismatch, OperationNotSupported, Other, ParameterOutOfRange, ProgramDeviceError,
        ProgramFailed, ProgramIo, ProgrammingFailure, Programming_Error, ReadDataFailed, ReadDeviceError, ReadIdData,
        SectorErased, SerialIoFailure, UnSupportedOperation, VerificationFailure, VerifyData, VerifyDeviceError,
        VerifyFailed, VerifyIo, Verify_Error, WriteDeviceError, WriteFail, Write_Error
    }

    public static class WriteCommand { public const uint WRSRU = 0x01; }
    public static class ReadCommand { public const uint RDSR = 0x05; }
    public static class OpCodeSize { public const uint OneByte = 1; }
    public static class AddressSizeInBytes { public const uint ZeroBytes = 0; }
    public static class Transferwidth { public const uint SPI = 1; }
    public static class DummyClocks { public const uint NoDummyClocks = 0; }
    public static class SpiDeviceOperation
    {
        public const uint Write_Only = 1;
        public const uint Read_After_Write = 2;
    }
}
