/*
 * Reads and optionally programs the sector protection security register, which selects the
 * protection mode. `Run` first stores the current byte as the before-programming value. Program
 * then writes the selected mode, marks the job as password protected when that mode is chosen, and
 * verifies. Verify only compares, and None only logs. `VerifyAspRegister` records the
 * after-programming value only on a match.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

using AlgoApi;
using ViperExceptions;
using DataIO.Logger;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase;

namespace AlgoDallariaIs25.AlgoIs25xXxxx
{
    [Serializable]
    public class AlgoIs25xXxxxSectorProtectSecurityRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;

        /// <summary>
        /// 0x2D is the same read command that `AlgoIs25xXxxxPassword` uses to test bit 2 for
        /// password protection mode.
        /// </summary>
        private byte _readCommand = 0x2D;
        private byte _writeCommand = 0x2C;

        #region Run Class Properties

        public bool Optional => true;
        public string Name => "Security Settings";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        #endregion

        #region Configurable Properties

        /// <summary>
        /// The enum value cast to a byte is what is written and what `VerifyAspRegister` expects;
        /// it defaults to `DefaultPersistentProtection` (0xFF).
        /// </summary>
        [Configurable("Sector Protection Security Register", (ConfigurationAccess)300,
            "See Notes for more info... ", ConfigurationPresentation.None)]
        public ProtectionType ProtectionTypeSelection { get; set; }

        #endregion

        #region Constructor
        public AlgoIs25xXxxxSectorProtectSecurityRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;

            ProtectionTypeSelection = ProtectionType.DefaultPersistentProtection;
        }
        #endregion

        #region Run
        public void Run()
        {
            // This read runs for every job operation, so `AspRegBeforeProgramming[0]` is always
            // set.
            SQspiCommandParameters readParameters = new("Read Sector Protection Security Register", _readCommand, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00);

            spiApiResponse apiResp = _api.ReadDataFifo(readParameters, 0x00, 0x01, 0x01, out byte[] protectionManagementRegister);
            if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Sector Protection Security Register - " + apiResp.ResponseString);

			_parms.AspRegBeforeProgramming[0] = protectionManagementRegister[0];

			switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    
					SQspiCommandParameters writeParameters = new("Write Sector Protection Security Register", _writeCommand, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00,
						0x05, 0x06, 0xFFFFFFFE, 0x00, uint.MaxValue);

					// Two bytes are sent: the selected mode first, then 0xFF; for example,
					// `PersistentProtectionMode` sends 0xFD, 0xFF.
					apiResp = _api.WriteCmdFifoData(writeParameters, 0x00, new byte[] { (byte)ProtectionTypeSelection, 0xFF }, true, true);
					
					if (apiResp.Fail)
						throw new ViperException(ErrorCodes.I2C_Write, "Failed to Write Sector Protection Security Register - " + apiResp.ResponseString);

					// Only the password mode sets the status text that the password class also
					// uses when it finds the device in that mode.
					if ((byte)ProtectionTypeSelection == (byte)ProtectionType.PasswordProtectionMode)
						_parms.PasswordProtected = "Password is Protected";

					// Verification compares only the first byte, the one holding the mode.
					VerifyAspRegister();
					break;

                case JobOperation.Verify:
                    VerifyAspRegister();
                    break;

                case JobOperation.None:
					
					// The None path logs the byte without comparing it.
					readParameters = new("Read Sector Protection Security Register", _readCommand, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00);

                    apiResp = _api.ReadDataFifo(readParameters, 0x00, 0x01, 0x01, out byte[] buffer);
					if (apiResp.Fail)
						throw new ViperException(ErrorCodes.Other, "Failed to Read Sector Protection Security Register - " + apiResp.ResponseString);

					Logger.Info($"Read - Sector Protection Security Register (Protection Type Mode): 0x{buffer[0]:X}");
					break;
            }
        }

        /// <summary>
        /// Throws `DataVerification` on mismatch; `AspRegAfterProgramming[0]` is set only after a
        /// successful compare.
        /// </summary>
        private void VerifyAspRegister()
        {
            SQspiCommandParameters readParameters = new("Read Sector Protection Security Register", _readCommand, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00);

            spiApiResponse apiResp = _api.ReadDataFifo(readParameters, 0x00, 0x01, 0x01, out byte[] buffer);
            if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Sector Protection Security Register - " + apiResp.ResponseString);

            if ((byte)ProtectionTypeSelection != buffer[0])
                throw new ViperException(ErrorCodes.DataVerification, $"Verify Protection Type, Sector Protection Security Register - Bit:[7-0] - Expected:0x{(byte)ProtectionTypeSelection:X} - Actual:0x{buffer[0]:X}");

            _parms.AspRegAfterProgramming[0] = buffer[0];
        }
        #endregion

        #region Other Methods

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
        #endregion

        /// <summary>
        /// Of these values, only 0xFB has bit 2 clear, which is the bit `AlgoIs25xXxxxPassword`
        /// tests: after 0xFB is programmed, that class reports password protection mode, while 0xFF
        /// and 0xFD do not.
        /// </summary>
        public enum ProtectionType
        {
            [Description("0xFF: No Lock Selected (Default)")]
            DefaultPersistentProtection = 0xFF,

            [Description("0xFD: Select Sector Protection Lock (OTP)")]
            PersistentProtectionMode = 0xFD,

            [Description("0xFB: Select Password Protection Lock (OTP)")]
            PasswordProtectionMode = 0xFB,
        }
    }
}
