/*
 * Reads a two-byte advanced sector protection register at the start of every Run, stores a
 * byte-reversed copy in the settings and records a password-protection message from the first
 * byte. The job operation then decides the rest. Program writes the chosen TopBottomOption into
 * the second byte, keeping the first byte as read and skipping the write when the default is
 * chosen, and then verifies it. Verify only compares the second byte. None reads the register
 * again and logs it. Validate and Test never report errors, and SPI failures or a mismatch throw
 * ViperException.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using AlgoDallariaIs25;
using AlgoFoundation;
using AlgoApi;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using System.Linq;

namespace AlgoDallariaIs25
{
    [Serializable()]
    public class AlgoIs25TopBottomSelection : DataIO.Viper.DriverInterface.Driver.IRun, DataIO.Viper.DriverInterface.Driver.IOperation
    {
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        private AlgoIs25AlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;

        /// <summary>
        /// Opcode bytes used as the command of every read and write of the two-byte register in
        /// this class.
        /// </summary>
        private byte _readAspRegCommand = 0x2B;
        private byte _writeAspRegCommand = 0x2F;

        /// <summary>
        /// Each member's numeric value is the exact byte written to and compared with the
        /// register's second byte, so (byte)TopBottomSelection yields 0xFF or 0x7F.
        /// </summary>
        public enum TopBottomOption
        {
            [Description("0xFF: 4KB physical sectors at bottom (Low address) (default)")]
            DefaultTopBottomSelection = 0xFF,
            [Description("0x7F: 4KB physical sectors at top, (high address) (OTP)")]
            TopProtectionSelected = 0x7F
        }

        public AlgoIs25TopBottomSelection(AlgoApi.IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            this._api = api;
            this._parms = parms;
            this.Enabled = true;
            // Starting at the default means a Program run writes nothing unless this property is
            // changed first.
            this.TopBottomSelection = TopBottomOption.DefaultTopBottomSelection;
        }

        [Configurable("TBPARM bit Selection", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.RO
                        , "TBPARM defines the logical location of the parameter block.\nThe parameter block consists of (32 x 4KB) sectors which replace (2 x 64KB) blocks.\nWhen TBPARM is default state “1”, the parameter block is at the bottom of the array.\nWhen TBPARM is programmed to “0”, the parameter block is in the top of the array.",
                        DataIO.Viper.DriverInterface.Driver.ConfigurationPresentation.Dropdown)]
        public TopBottomOption TopBottomSelection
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
            get { return "Security Settings"; }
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

        public void Run()
        {
            SQspiCommandParameters command = new SQspiCommandParameters
                                                ("Read Advanced Sector Protection Register",
                                                _readAspRegCommand,
                                                OpCodeSize.OneByte,
                                                AddressSizeInBytes.ZeroBytes,
                                                Transferwidth.SPI, 0, 0, 0);
            byte[] readData;
            // Requests two bytes; later code indexes readData[0] and readData[1] and so relies on
            // both being returned.
            spiApiResponse response = _api.ReadDataFifo(command, 0, 1, 2, out readData);
            if (response.Fail)
                throw new ViperException(ErrorCodes.DriverDeviceConfigurationError, "Failed to Read Advanced Sector Protection Register - " + response.ResponseString);
            // Cloning keeps readData in device order for the password check and the write below,
            // while the settings get the reversed copy; for example, a read of {0xA1, 0xB2} is
            // stored as {0xB2, 0xA1}.
            _parms.AspRegBeforeProgramming = (byte[])readData.Clone();
            Array.Reverse(_parms.AspRegBeforeProgramming);

            // The message is only ever set here, never cleared, so when the first byte differs
            // from 0xFB the settings keep whatever PasswordProtected already held.
            if (readData[0] == 0xfb)
            {
                _parms.PasswordProtected = "Password is Protected";
            }

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        // With the default selection no write is sent, yet the verification that
                        // follows still requires the device's second byte to read 0xFF.
                        if (TopBottomSelection != TopBottomOption.DefaultTopBottomSelection)
                        {
                            SQspiCommandParameters cmdCfgReg = new SQspiCommandParameters
                                                                    ("Write Advanced Sector Protection Register",
                                                                    _writeAspRegCommand,
                                                                    OpCodeSize.OneByte,
                                                                    AddressSizeInBytes.ZeroBytes,
                                                                    Transferwidth.SPI, 0, 0, 0);
                            // The first byte is written back unchanged from the earlier read, so
                            // only the second byte changes; for example, a read of {0xFE, 0xFF}
                            // with TopProtectionSelected sends {0xFE, 0x7F}.
                            response = _api.WriteCmdFifoData(cmdCfgReg, 0, new byte[2] { readData[0], (byte)TopBottomSelection }, true);
                            if (response.Fail)
                                throw new ViperException(ErrorCodes.SerialIoFailure, "Failed to Write Advanced Sector Protection Register - " + response.ResponseString);
                        }

                        // Runs both after a write and when the write was skipped, so Program
                        // always ends with a device check.
                        VerifyTopBottomSelection();
                        break;
                    }
                case JobOperation.Verify:
                    VerifyTopBottomSelection();
                    break;
                case JobOperation.None:
                    {
                        // Re-reads the register rather than reusing the earlier read. Only the
                        // second byte is logged.
                        command = new SQspiCommandParameters
                                        ("Read Advanced Sector Protection Register",
                                        _readAspRegCommand,
                                        OpCodeSize.OneByte,
                                        AddressSizeInBytes.ZeroBytes,
                                        Transferwidth.SPI, 0, 0, 0);
                        byte[] data;
                        response = _api.ReadDataFifo(command, 0, 1, 2, out data);
                        if (response.Fail)
                            throw new ViperException(ErrorCodes.DriverDeviceConfigurationError, "Failed to Read Advanced Sector Protection Register - " + response.ResponseString);
                        Logger.Info($"Read - Advanced Sector Protection Register (Top Bottom Selection) - Bit:[7-0] from device: 0x{data[1]:X}");
                        break;
                    }
            }
        }
        #endregion

        #region Verify Config Register 
        /// <summary>
        /// Compares only the second byte with the selection; the first byte is read but not
        /// checked, and unlike the initial read nothing is stored in the settings.
        /// </summary>
        private void VerifyTopBottomSelection()
        {
            SQspiCommandParameters command = new SQspiCommandParameters
                                                ("Read Advanced Sector Protection Register",
                                                _readAspRegCommand,
                                                OpCodeSize.OneByte,
                                                AddressSizeInBytes.ZeroBytes,
                                                Transferwidth.SPI, 0, 0, 0);
            byte[] readData;
            spiApiResponse spiApiResponse;
            spiApiResponse = _api.ReadDataFifo(command, 0, 1, 2, out readData);
            if (spiApiResponse.Fail)
                throw new ViperException(ErrorCodes.DriverDeviceConfigurationError, "Failed to Read Advanced Sector Protection Register - " + spiApiResponse.ResponseString);

            // Example: selecting TopProtectionSelected while the device still reads 0xFF throws
            // with "Expected:0x7F - Actual:0xFF".
            if ((byte)TopBottomSelection != readData[1])
                throw new ViperException(ErrorCodes.DriverBlankVerifyError, $"Verify Advanced Sector Protection Register - Bit:[7-0] - Expected:0x{(byte)TopBottomSelection:X} - Actual:0x{readData[1]:X}");

        }
        #endregion

        #region IOperationValidation Members
        /// <summary>
        /// Returns false and adds no errors, so any selection is accepted before Run.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Performs no test and reports no errors.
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
