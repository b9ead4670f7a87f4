/*
 * Sets up, checks or reads back a single-byte status register of the device, depending on the
 * job's JobOperation. For a program job Run writes the configured StatusReg and checks it, for a
 * verify job it only checks it, and for JobOperation.None it only reads it. The None case stores
 * the read byte both as StatusReg and in StatusRegisterAfterProgramming[0], and any other
 * JobOperation does nothing. Validate checks StatusReg against the settings' usable-bit mask and
 * against the value given at construction.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace AlgoDallariaIs25.AlgoIs25xXxxx
{
    [Serializable]
    public class AlgoIs25xXxxxStatusRegister : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// This is the value given at construction. Validate requires every bit set here to stay
        /// set in StatusReg.
        /// </summary>
        private byte _defaultValue;
        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;

        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Device Status Register Setup"; }
        }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }


        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.ReadWrite,
            "See Notes for more info... ", ConfigurationPresentation.RadioButtonGroup)]
        public byte StatusReg { get; set; }

        public AlgoIs25xXxxxStatusRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter, byte initValue = 0)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
            StatusReg = initValue;
            _defaultValue = initValue;
        }

        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    SQspiCommandParameters writeStatusRegister = new SQspiCommandParameters("Write Status Register", 0x01, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFF_FFFE, 0, 0xFFFF_FFFF);
                    spiApiResponse statusWrite = _api.WriteCmdFifoData(writeStatusRegister, 0, new[] { StatusReg }, true, true);
                    if (statusWrite.Fail) { throw new ViperException(ErrorCodes.UnSupportedOperation, $" Failed to write Status Register - Status:0x{statusWrite.ResponseValue:X8} - {statusWrite.ResponseString}"); }

                    // The register is read back straight after the write, so a write the device
                    // accepted but did not apply still fails the job.
                    VerifyStatusRegister();

                    break;
                case JobOperation.Verify:
                    VerifyStatusRegister();
                    break;
                case JobOperation.None:
                    SQspiCommandParameters readStatusRegister = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1);
                    byte[] buffer;

                    spiApiResponse readStatus = _api.ReadDataFifo(readStatusRegister, 0, 1, 1, out buffer);
                    if (readStatus.Fail) { throw new ViperException(ErrorCodes.DeviceIO, "Failed to Read Status Register - " + readStatus.ResponseString); }

                    Logger.Info($"Read - Status Register: 0x{buffer[0]:X2}");
                    StatusReg = buffer[0];

                    _parms.StatusRegisterAfterProgramming[0] = StatusReg;

                    break;
            }
        }

        private void VerifyStatusRegister()
        {
            SQspiCommandParameters readStatusRegister = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1);
            byte[] buffer;
            spiApiResponse readStatus = _api.ReadDataFifo(readStatusRegister, 0, 1, 1, out buffer);
            if (readStatus.Fail) { throw new ViperException(ErrorCodes.DeviceIO, "Failed to Read Status Register - " + readStatus.ResponseString); }

            // Bits 0 and 1 of the read value are cleared before comparing, so only bits 7 to 2 are
            // checked; for example, a read of 0x83 with StatusReg 0x80 passes.
            if (StatusReg != (buffer[0] & 0xFC))
            {
                throw new ViperException(ErrorCodes.FailedDataVerify, $"Status Register - Bit:[7-0] - Expected:0x{StatusReg:X2} - Actual:0x{buffer[0] & 0xFC:X2}");
            }

            // The raw byte is stored, bits 0 and 1 included, not the masked value.
            _parms.StatusRegisterAfterProgramming[0] = buffer[0];
        }
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool failure = false;

            // This is true when StatusReg has a bit outside the mask; for example, mask 0xFC with
            // StatusReg 0x01 gives 0xFD, which fails.
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError((int)ValidationCodes.Range,
                    $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                failure = true;
            }
            // Example: default 0x80 with StatusReg 0x40 gives 0x00, not 0x80, so clearing a bit
            // that was set at construction is reported.
            if ((StatusReg & _defaultValue) != _defaultValue)
            {
                errors.Add(new DriverValidationError((int)ValidationCodes.Range,
                    $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Already programmed bits:0x{_defaultValue:X2} "));
                failure = true;
            }
            // Returns true when any error was added and false when StatusReg is acceptable. Both
            // checks always run, so both errors can be reported together.
            return failure;
        }

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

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
