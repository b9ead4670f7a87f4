/*
 * Configures a device's one-byte status register as an optional run step. On Program it writes the
 * configured value over SPI and reads it back. On Verify it only reads and compares. With no job
 * operation it reads the current device value into StatusReg. Each successful read-back is copied
 * into the first element of the settings' StatusRegisterAfterProgramming array, so other code
 * holding the same settings object can see it. Validate checks the configured byte against the
 * settings' usable-bit mask and against the initial value, and a failed SPI transfer or mismatch
 * in Run throws ViperException.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using AlgoDallariaIs25;
using AlgoFoundation;
using AlgoApi;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;

namespace AlgoDallariaIs25
{
    [Serializable()]
    public class AlgoIs25StatusRegister : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        /// <summary>
        /// Static, so every instance of this class logs through the same logger.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        private AlgoIs25AlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        /// <summary>
        /// Kept apart from StatusReg so Validate can still require every bit set in the initial
        /// value to remain set after StatusReg is changed.
        /// </summary>
        private byte _defaultValue;

        /// <summary>
        /// initValue defaults to 0x00, and StatusReg starts equal to it, so Validate's second check
        /// passes until StatusReg is given a value that clears one of those bits.
        /// </summary>
        public AlgoIs25StatusRegister(AlgoApi.IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter, byte initValue = 0x00)
        {
            this._api = api;
            this._parms = parameter;
            this.Enabled = true;
            this.StatusReg = initValue;
            this._defaultValue = initValue;
        }


        /// <summary>
        /// This is the byte written to the device on Program and compared on Verify; on None it is
        /// overwritten with the value read from the device.
        /// </summary>
        [Configurable("Status Register (Bit: 7-0)", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.RO
                        , @"See Notes for more info... ",
                        DataIO.Viper.DriverInterface.Driver.ConfigurationPresentation.Hex)]
        public byte StatusReg
        {
            get; set;
        }


        #region IRun Members

        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Device Status Register Setup"; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// A JobOperation value that matches none of the three cases leaves Run without any effect
        /// on the device or the settings.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        SQspiCommandParameters cmdCfgReg = new SQspiCommandParameters
                            ("Write Status Register",
                            WriteCommand.WRSRU,
                            OpCodeSize.OneByte,
                            AddressSizeInBytes.ZeroBytes,
                            Transferwidth.SPI, 0, 0, 0);
                        // StatusReg is sent as the single data byte after the one-byte opcode,
                        // with no address phase.
                        var res = _api.WriteCmdFifoData(cmdCfgReg, 0, new byte[] { StatusReg }, true);
                        if (res.Fail)
                            throw new ViperException(ErrorCodes.SerialIoFailure, $" Failed to write Status Register - Status:0x{res.ResponseValue:X8} - {res.ResponseString}");

                        // Reading back right after the write confirms that the device holds the
                        // new value; a mismatch surfaces as DriverBlankVerifyError rather than a
                        // silent success.
                        VerifyStatusRegister();
                        break;
                    }
                case JobOperation.Verify:
                    VerifyStatusRegister();
                    break;
                case JobOperation.None:
                    {
                        SQspiCommandParameters cmdCfgReg = new SQspiCommandParameters
                            ("Read Status Register",
                            ReadCommand.RDSR,
                            OpCodeSize.OneByte,
                            AddressSizeInBytes.ZeroBytes,
                            Transferwidth.SPI,
                            (uint)DummyClocks.NoDummyClocks, 0, 0);
                        byte[] readData;
                        // Reads exactly one byte.
                        var response = _api.ReadDataFifo(cmdCfgReg, 0, 1, 1, out readData);
                        if (response.Fail)
                            throw new ViperException(ErrorCodes.DriverDeviceConfigurationError, "Failed to Read Status Register - " + response.ResponseString);

                        Logger.Info($"Read - Status Register: 0x{readData[0]:X2}");

                        StatusReg = readData[0];
                        // Assumes the settings array already exists with at least one element;
                        // only index 0 is written.
                        _parms.StatusRegisterAfterProgramming[0] = StatusReg;
                        break;
                    }
            }
        }
        #endregion

        #region Verify Config Register 

        /// <summary>
        /// Reads one byte with RDSR and compares it to StatusReg, so it checks whatever StatusReg
        /// holds at call time, whether or not a write preceded it.
        /// </summary>
        private void VerifyStatusRegister()
        {
            SQspiCommandParameters cmdCfgReg = new SQspiCommandParameters
                ("Read Status Register",
                ReadCommand.RDSR,
                OpCodeSize.OneByte,
                AddressSizeInBytes.ZeroBytes,
                Transferwidth.SPI,
                (uint)DummyClocks.NoDummyClocks, 0, 0);
            byte[] readData;
            spiApiResponse spiApiResponse;

            spiApiResponse = _api.ReadDataFifo(cmdCfgReg, 0, 1, 1, out readData);
            if (spiApiResponse.Fail)
                throw new ViperException(ErrorCodes.DriverDeviceConfigurationError, "Failed to Read Status Register - " + spiApiResponse.ResponseString);
            // Example: StatusReg 0x40 and a device byte of 0x00 throw with "Expected:0x40 -
            // Actual:0x0", since the X format here has no width.
            if (StatusReg != readData[0])
                throw new ViperException(ErrorCodes.DriverBlankVerifyError, $"Status Register - Bit:[7-0] - Expected:0x{StatusReg:X} - Actual:0x{readData[0]:X}");

            // Reached only when the bytes match, so the stored value always equals StatusReg.
            _parms.StatusRegisterAfterProgramming[0] = readData[0];
        }

        #endregion

        #region IOperationValidation Members
        /// <summary>
        /// Returns true when at least one check fails and appends one error per failed check, so
        /// both messages can appear together.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            var failed = false;

            // OR-ing with the mask leaves the mask unchanged only when no bit outside it is set;
            // with mask 0x3C, value 0x24 passes (0x3C) while 0x44 fails (0x7C).
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                errors.Add(new DriverValidationError(DriverErrors.InvalidIniFile,
                    $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Usable bit Mask:0x{_parms.StatusRegisterMask:X2} "));
                failed = true;
            }

            // With initial value 0x40, a configured 0x04 gives 0x04 & 0x40 = 0x00, which differs
            // from 0x40 and is rejected; with the default initial value 0x00 this check always
            // passes.
            if ((StatusReg & _defaultValue) != _defaultValue)
            {
                errors.Add(new DriverValidationError(DriverErrors.InvalidIniFile,
                    $"Invalid value in Status Register - Value:0x{StatusReg:X2} - Already programmed bits:0x{_defaultValue:X2} "));
                failed = true;
            }
            return failed;
        }

        /// <summary>
        /// Performs no test and reports no errors.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion


        #region IOperation Members
        /// <summary>
        /// The IOperation data members carry no data for this step and all return null.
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
        #endregion

    }

}
