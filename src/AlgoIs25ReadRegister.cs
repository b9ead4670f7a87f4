/*
 * Writes, verifies or reports a single register byte, ReadReg, depending on the shared settings'
 * JobOperation. Validate rejects values that have bits outside the settings' ReadRegisterMask.
 * Program and Verify mask the byte read back with the same mask before comparing, so bits outside
 * the mask never cause a mismatch. Program also stores the unmasked read-back byte in
 * ReadRegisterAfterProgramming, while None only logs it.
 */
using System;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDallariaIs25
{
    [Serializable]
    public class AlgoIs25ReadRegister : IRun, IOperation
    {
        #region Privates

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly IAlgoFpgaV04 _api;

        private AlgoIs25AlgorithmSettings _parms;

        private byte _writeRegisterCommand = 0x65;
        private byte _readRegisterCommand = 0x61;
        #endregion

        #region Constructors

        /// <summary>
        /// initValue becomes the starting ReadReg value; the default is 0x00.
        /// </summary>
        public AlgoIs25ReadRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter, byte initValue = 0x00)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
            ReadReg = initValue;
        }

        #endregion

        public bool Optional => true;
        public string Name => "Device Read Register Setup";

        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        [Configurable("Read Register (Bit: 7-0)", ConfigurationAccess.Editable, "See Notes for more info... ", ConfigurationPresentation.Binary)]
        public byte ReadReg { get; set; }

        public void Run()
        {
            SQspiCommandParameters FifoParams;

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                {
                    // Writes the single ReadReg byte at address 0, then reads one byte back with
                    // _readRegisterCommand to confirm it.
                    FifoParams = new SQspiCommandParameters("Write Read Register", _writeRegisterCommand, 1, 1, 1, 0x0, 0, 0, 0x5, 0x6, 0xfffffffe, 0x0, 0xffffffff);
                    var ret = _api.WriteCmdFifoData(FifoParams, 0x0, new byte[] { ReadReg });

                    if (ret.Fail) { throw new ViperException(ErrorCodes.ProgrammingFailure, $" Failed to Write Read Register - {ret.ResponseString}"); }

                    FifoParams = new SQspiCommandParameters("Read Read Register", _readRegisterCommand, 1, 1, 1, 0x0, 0, 0);
                    ret = _api.ReadDataFifo(FifoParams, 0x0, 1, 0x1, out var data);
                    if (ret.Fail) { throw new ViperException(ErrorCodes.DataVerificationComparisonFailure, $"Failed to Read Read Register - {ret.ResponseString}"); }

                    // Example: with a mask of 0x78, a read-back of 0x9B becomes 0x18, which must
                    // equal ReadReg.
                    var tempReadRegData = (byte)(data[0] & _parms.ReadRegisterMask);

                    if (ReadReg != tempReadRegData)
                    {
                        // The message shows the raw read-back byte in decimal.
                        throw new ViperException(ErrorCodes.VerificationFailure, $"Failed to Set Read Register - {data[0]}");
                    }
                    // Stored unmasked, so bits outside the mask remain available for reporting.
                    _parms.ReadRegisterAfterProgramming = data[0];
                }
                break;
                
                case JobOperation.Verify:
                {
                    // Same read and masked comparison as Program, without the write.
                    FifoParams = new SQspiCommandParameters("Read Read Register", _readRegisterCommand, 1, 1, 1, 0x0, 0, 0);
                    var ret = _api.ReadDataFifo(FifoParams, 0x0, 1, 0x1, out var data);
                    if (ret.Fail) { throw new ViperException(ErrorCodes.DataVerificationComparisonFailure, $"Failed to Read Read Register - {ret.ResponseString}"); }

                    var tempReadRegData = (byte)(data[0] & _parms.ReadRegisterMask);

                    if (ReadReg != tempReadRegData)
                    {
                        throw new ViperException(ErrorCodes.VerificationFailure, $"Failed to Verify Read Register - {ReadReg}");
                    }
                }
                break;

                case JobOperation.None:
                {
                    // Logs the raw byte; nothing is compared or stored.
                    FifoParams = new SQspiCommandParameters("Read Read Register", _readRegisterCommand, 1, 1, 1, 0x0, 0, 0);
                    var ret = _api.ReadDataFifo(FifoParams, 0x0, 1, 0x1, out var data);
                    if (ret.Fail) { throw new ViperException(ErrorCodes.DataVerificationComparisonFailure, $"Failed to Read Read Register - {ret.ResponseString}"); }

                    Logger.Info($"Read - Read Register: 0x{data[0]:X2}");
                }
                break;
            }
        }
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            bool rv = false;
            // Any bit set in ReadReg but clear in the mask changes the OR result. With mask 0x78,
            // the value 0x80 gives 0xF8 and is rejected, while 0x18 gives 0x78 and passes.
            if ((ReadReg | _parms.ReadRegisterMask) != _parms.ReadRegisterMask)
            {
                errors.Add(new DriverValidationError(200,$"Invalid value in Read Register - Value:0x{ReadReg:X2} - Usable bit Mask:0x{_parms.ReadRegisterMask:X2}"));
                rv = true;
            }

            return rv;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors) => false;

        /// <summary>
        /// The data and message members of IOperation all return null here.
        /// </summary>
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
}
