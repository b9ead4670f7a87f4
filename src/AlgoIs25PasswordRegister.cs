using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDallariaIs25
{
    /// The password register is OTP, attempts to reprogram or erase the register will fail.\r\nIf the password register of the device has already been programmed, the correct password must be provided for verification.\r\nIf the device is in password protection mode, the correct password must be provided to unlock programming of the PPB bits.\r\nIf the device is in password protection mode, Verify Only cannot be used to verify password. However, Verify Only can be used\r\nto verify password after programming and before Password Mode has been selected.
    [Serializable]
    public class AlgoIs25PasswordRegister : IRun, IOperation
    {
        #region Privates

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly IAlgoFpgaV04 _api;

        private AlgoIs25AlgorithmSettings _parms;

        /// <summary>
        /// An 8-byte all-0xFF value is treated as the unprogrammed register; Validate also uses its
        /// length as the required password length.
        /// </summary>
        private static readonly byte[] _defaultPassword = new byte[8] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        private byte _readAspRegCommand = 0x2B;
        private byte _readPassRegCommand = 0xE7;
        private byte _writePassRegCommand = 0xE8; //Write Password Register

        #endregion

        #region Constructors

        public AlgoIs25PasswordRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            // The property starts out referencing the shared default array, so nothing may write
            // into Password in place before it is replaced.
            Password = _defaultPassword;
        }
        #endregion

        public bool Optional => true;
        public string Name => "Security Settings";

        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        const string PASS_HELP_TEXT = "The password register is OTP, attempts to reprogram or erase the register will fail.\r\nIf the password register of the device has already been programmed, the correct password must be provided for verification.\r\nIf the device is in password protection mode, the correct password must be provided to unlock programming of the PPB bits.\r\nIf the device is in password protection mode, Verify Only cannot be used to verify password. However, Verify Only can be used\r\nto verify password after programming and before Password Mode has been selected.";
        public bool Enabled { get; set; }

        [Configurable("Password Register bits (63-0)", ConfigurationAccess.Editable, PASS_HELP_TEXT,
            ConfigurationPresentation.Hex)]
        public byte[] Password { get; set; }

        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                {
                    // Every branch first checks the ASP mode, because in password protection mode
                    // the register cannot be read back and any read or verify would be
                    // meaningless.
                    if (!PasswordProtectionModeEnabled())
                    {
                        // The register is written only when the user supplied a non-default
                        // password and the chip still reads all 0xFF; an already programmed
                        // register is left alone and the verify below reports any mismatch.
                        if ((!Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword)))
                        {
                            //Device password is all 0xFF (default) and password has not been written
                            var data = Password.Reverse().ToArray();
                            SQspiCommandParameters fifoParams = new SQspiCommandParameters("Write Password", _writePassRegCommand, 1, 1, 1, 0, 0, 0, 0x5, 0x6, 0xfffffffe, 0x0, 0xffffffff);
                            var ret = _api.WriteCmdFifoData(fifoParams, 0, data);
                            if (ret.Fail)
                            {
                                throw new ViperException(ErrorCodes.ProgrammingFailure, $"Failed to write Password Register :0x{ret.ResponseValue:X8} - {ret.ResponseString}");
                            }
                        }

                        // A short pause after the write, taken on every pass through this branch,
                        // before the register is read back.
                        Thread.Sleep(50);

                        VerifyPasswordRegister();

                        return;
                    }
                    // In protected mode nothing is written or verified; the state is only recorded
                    // in the settings.
                    _parms.PasswordProtected = "Password is Protected";
                    break;
                }

                case JobOperation.Verify:
                {
                    // Does not work as Password cannot be read after it is locked until the system is turned off and on again,
                    if (!PasswordProtectionModeEnabled())
                    {
                        VerifyPasswordRegister();
                        return;
                    }
                    _parms.PasswordProtected = "Password is Protected";
                    break;
                }

                case JobOperation.None:
                {
                    if (!PasswordProtectionModeEnabled())
                    {
                        byte[] readPassword = ReadPasswordRegister();
                        // The user-facing Password is overwritten with what the chip reports, so
                        // it can be shown after a read.
                        Password = readPassword;
                        if (Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword))
                        {
                            Logger.Info("Password has not been written");
                            return;
                        }
                        Logger.Info("Password is written");
                        return;
                    }
                    Logger.Info("Password protection mode is enabled");
                    _parms.PasswordProtected = "Password is Protected";
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the password register from the device then verifies it matches the byte array “Password” to be written to the register
        /// </summary>
        private void VerifyPasswordRegister()
        {
            var actual = ReadPasswordRegister();

            // A default password against an unprogrammed chip passes here, since both sides are
            // all 0xFF.
            if (!Password.SequenceEqual(actual))
            {
                throw new ViperException(ErrorCodes.VerificationFailure,
                    "Verify Password Register - Bit:[64-0] - " +
                    _api.CreateStringFromBuffer("Expected:0x", Password));
            }
        }

        /// <summary>
        /// Reads the password register from the device
        /// </summary>
        private byte[] ReadPasswordRegister()
        {
            SQspiCommandParameters fifoParams = new SQspiCommandParameters("Read Password Register", _readPassRegCommand, 1, 1, 1, 0, 0, 0);

            var ret = _api.ReadDataFifo(fifoParams, 0, 1, 8, out var data);
            if (ret.Fail) { throw new ViperException(ErrorCodes.DataVerificationComparisonFailure, $"Failed to Read Password Register - {ret.ResponseString}"); }

            // Reversed so the result is in the same byte order as Password, with bits 63-0 running
            // from the first byte to the last.
            return data.Reverse().ToArray();
        }

        private bool PasswordProtectionModeEnabled()
        {
            SQspiCommandParameters fifoParams = new SQspiCommandParameters("Read Protection Mode from ASP", _readAspRegCommand, 1, 1, 1, 0, 0, 0);

            var ret = _api.ReadDataFifo(fifoParams, 0, 1, 1, out var data);
            if (ret.Fail) { throw new ViperException(ErrorCodes.DataVerificationComparisonFailure, $"Failed to Read Advanced Sector Protection Register - {ret.ResponseString}"); }

            // True only when every bit other than bit 2 is clear; OR with 0xFB sets all the
            // others, so for example 0x04 gives 0xFF (false) and 0x00 gives 0xFB (true).
            return (data[0] | 0xFB) == 0xFB;
        }

        /// <summary>
        /// This method validates that the defined password is the correct length.  Password register must be 8 bytes in length.
        /// </summary>
        /// <param name="errors"></param>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Wrong-length input is rejected before it reaches the settings, so the device is only
            // ever given 8 bytes.
            if (Password.Length != _defaultPassword.Length)
            {
                errors.Add(new DriverValidationError(200, $"Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: {Password.Length}"));
                // Returning true signals that validation failed.
                return true;
            }
            _parms.Ref.Password = Password;
            return false;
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
