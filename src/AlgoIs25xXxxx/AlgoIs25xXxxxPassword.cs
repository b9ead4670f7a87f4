/*
 * Manages the device's eight-byte password register during Program, Verify and read-only (None)
 * jobs. Every path first reads the register whose bit 2 decides whether password protection mode
 * is active. If the mode is active, the register is neither read nor written, and only
 * `_parms.PasswordProtected` is set. Otherwise, Program writes the configured password once, and
 * only while the register still reads as all 0xFF, then verifies it. Verify only compares, and
 * None copies the device's password into the `Password` property and logs whether one was written.
 * `Validate` enforces the eight-byte length and publishes the password to `_parms.Ref`.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using AlgoApi;
using ViperExceptions;
using DataIO.Logger;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase;

namespace AlgoDallariaIs25.AlgoIs25xXxxx
{
    [Serializable]
    public class AlgoIs25xXxxxPassword : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;

        private const string PASS_HELP_TEXT = "The password register is OTP, attempts to reprogram or erase the register will fail.\r\n" +
            "If the password register of the device has already been programmed, the correct password must be provided for verification.\r\n" +
            "If the device is in password protection mode, the correct password must be provided to unlock programming of the PPB bits.\r\n" +
            "If the device is in password protection mode, Verify Only cannot be used to verify password. However, Verify Only can be used\r\n" +
            "to verify password after programming and before Password Mode has been selected.";

        /// <summary>
        /// Command bytes for the reads and the write; 0x2D is the same read command that
        /// `AlgoIs25xXxxxSectorProtectSecurityRegister` uses for the register it programs.
        /// </summary>
        private byte _readAspRegCommand = 0x2D;
        private byte _readPassRegCommand = 0x27;
        private byte _writePassRegCommand = 0x28;

        /// <summary>
        /// All-0xFF is both the "unprogrammed" pattern that `Run` compares against and, through its
        /// length of 8, the required length in `Validate`; the constructor assigns this same array
        /// instance to `Password`, so writing into that array's elements would also change this
        /// default.
        /// </summary>
        private static readonly byte[] _defaultPassword = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        #region Run Class Properties

        public bool Optional => true;
        public string Name => "Security Settings";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        #endregion

        #region Configurable Properties

        /// <summary>
        /// The bytes are compared in this property's order; `ReadPasswordRegister` and the write
        /// path both reverse the order used on the bus.
        /// </summary>
        [Configurable("Password Register bits (63-0)", (ConfigurationAccess)300, PASS_HELP_TEXT, (ConfigurationPresentation)0x0B)]
        public byte[] Password { get; set; }

        #endregion

        #region Constructor
        public AlgoIs25xXxxxPassword(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;

            Password = _defaultPassword;
        }
        #endregion

        #region Run
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    if (PasswordProtectionModeEnabled() == false)
                    {
                        // A write is attempted only when a non-default password is configured and
                        // the register is still blank, so an already-programmed register is never
                        // rewritten here.
                        if (!Password.SequenceEqual(_defaultPassword))
                        {
                            if (ReadPasswordRegister().SequenceEqual(_defaultPassword))
                            {
                                // The bytes are sent in reverse order; for example {0x01, ...,
                                // 0x08} goes out as 0x08 first, matching the reversal in
                                // `ReadPasswordRegister`.
                                byte[] passwordData = Password.Reverse().ToArray();

                                SQspiCommandParameters writeParameters = new("Write Password", _writePassRegCommand, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00,
                                    0x05, 0x06, 0xFFFFFFFE, 0x00, uint.MaxValue);

                                spiApiResponse writeResponse = _api.WriteCmdFifoData(writeParameters, 0x00, passwordData, true, true);
                                if (writeResponse.Fail)
                                {
                                    throw new ViperException(ErrorCodes.I2C_Write, $"Failed to write Password Register :0x{writeResponse.ResponseValue:X8} - {writeResponse.ResponseString}");
                                }
                            }
                        }
                        // Verification runs even when no write took place, so with the default
                        // password configured it checks that the register is still all 0xFF, and
                        // with a register already programmed the configured password must match
                        // it.
                        VerifyPasswordRegister();
                    }
                    else
                        _parms.PasswordProtected = "Password is Protected";
                    break;

                case JobOperation.Verify:
                    if (PasswordProtectionModeEnabled() == false)
                        VerifyPasswordRegister();
                    else
                        _parms.PasswordProtected = "Password is Protected";
                    break;

                case JobOperation.None:
                    if (PasswordProtectionModeEnabled() == false)
                    {
                        // The None path replaces the configured `Password` with the value read
                        // from the device.
                        byte[] password = ReadPasswordRegister();
                        Password = password;
                        // "not written" is logged only when both the stored value and a second
                        // fresh read are all 0xFF.
                        if (Password.SequenceEqual(_defaultPassword) && ReadPasswordRegister().SequenceEqual(_defaultPassword))
                            Logger.Info("Password has not been written");
                        else
                            Logger.Info("Password is written");
                    }
                    else
                    {
                        Logger.Info("Password protection mode is enabled");
                        _parms.PasswordProtected = "Password is Protected";
                    }
                    break;
            }
        }

        /// <summary>
        /// Throws `DataVerification` when the register differs from `Password`; nothing is recorded
        /// on success.
        /// </summary>
        private void VerifyPasswordRegister()
        {
            byte[] password = ReadPasswordRegister();

            if (!Password.SequenceEqual(password))
                throw new ViperException(ErrorCodes.DataVerification, "Verify Password Register - Bit:[64-0] - " + _api.CreateStringFromBuffer("Expected:0x ", Password));
        }

        private byte[] ReadPasswordRegister()
        {
            SQspiCommandParameters readParameters = new("Read Password Register", _readPassRegCommand, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00);

            // Reads eight bytes, matching the length of `_defaultPassword`.
            spiApiResponse apiResp = _api.ReadDataFifo(readParameters, 0x00, 0x01, 0x08, out byte[] buffer);
            if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Password Register - " + apiResp.ResponseString);

            return buffer.Reverse().ToArray();
        }

        private bool PasswordProtectionModeEnabled()
        {
            SQspiCommandParameters readParameters = new("Read Protection Mode from ASP", _readAspRegCommand, 0x01, 0x01, 0x01, 0x00, 0x00, 0x00);

            //assert which protection mode is invoked
            spiApiResponse apiResp = _api.ReadDataFifo(readParameters, 0x00, 0x01, 0x01, out byte[] aspReg);
            if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Protection Mode from ASP - " + apiResp.ResponseString);

            // OR-ing with 0xFB leaves the value at 0xFB only when bit 2 of the read byte is clear,
            // so 0xFB gives true, while 0xFF or 0xFD give 0xFF and false.
            return (aspReg[0] | 0xFB) == 0xFB ? true : false;
        }
        #endregion

        #region Other Methods

        /// <summary>
        /// Returns true after adding an error when the length is not 8; for example, a 6-byte
        /// password is rejected.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            if (Password.Length != _defaultPassword.Length)
            {
                errors.Add(new DriverValidationError(200, string.Format("Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: {0}", Password.Length)));
                return true;
            }

            // The password is published to the shared reference only when its length passed.
            _parms.Ref.Password = Password;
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
        #endregion
    }
}
