/*
 * Reads the OTP array control byte from the device, then either only logs it, checks it against
 * the configured value, or programs and re-checks it, depending on `_parms.JobOperation`. `Run`
 * always does a first read and stores that byte in the shared settings as the before-programming
 * value. The Program and Verify paths both end in `VerifyByte`, which records the
 * after-programming value only when the read-back matches. The other `IOperation` members are
 * inert: validation reports no errors and the data hooks return null.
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
    public class AlgoIs25xXxxxOtpControlByte : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;

        #region Run Class Properties

        public bool Optional => true;
        public string Name => "OTP Array Control Byte";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        #endregion

        #region Configurable Properties

        /// <summary>
        /// The selected enum value, cast to a byte, is both what the Program path writes and what
        /// `VerifyByte` expects to read back; the constructor defaults it to `ControlUnlock`
        /// (0xFF).
        /// </summary>
        [Configurable("OTP Array Control Byte", (ConfigurationAccess)300,
            "See Notes for more info... ", ConfigurationPresentation.None)]
        public ProtectionType OtpControlByte { get; set; }

        #endregion

        #region Constructor
        public AlgoIs25xXxxxOtpControlByte(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;

            OtpControlByte = ProtectionType.ControlUnlock;
        }
        #endregion


        #region Run
        public void Run()
        {
            // This read runs before the switch, so the before-programming value is recorded for
            // every job operation, including values the switch does not handle.
            SQspiCommandParameters readControlByte = new("Read OTP Array Control Byte", 0x4B, 0x01, 0x01, 0x01, 0x04, 0x00, 0x08);

            spiApiResponse apiResp = _api.ReadDataFifo(readControlByte, 0x40, 0x01, 0x01, out byte[] controlByte);
            if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read OTP Array Control Byte - " + apiResp.ResponseString);

            // Only one byte is requested, so only index 0 of the returned buffer is used.
            _parms.OtpControlByteBeforeProgramming = controlByte[0];

            // A job operation not listed here leaves the device untouched after the initial read.
            switch (_parms.JobOperation)
            {
                case JobOperation.Verify:
                    VerifyByte();
                    break;

                case JobOperation.None:
                    // The None path reads the byte again and only logs it, for example "0xFF"; it
                    // does not compare it with `OtpControlByte`.
                    SQspiCommandParameters readParameters = new("Read OTP Array Control Byte", 0x4B, 0x01, 0x01, 0x01, 0x04, 0x00, 0x08);

                    apiResp = _api.ReadDataFifo(readParameters, 0x40, 01, 0x01, out byte[] buffer);
                    if (apiResp.Fail)
                        throw new ViperException(ErrorCodes.Other, "Failed to Read OTP Array Control Byte - " + apiResp.ResponseString);

                    Logger.Info($"Read - OTP Array Control Byte: 0x{buffer[0]:X2}");
                    break;
                
                case JobOperation.Program:
                    SQspiCommandParameters writeControlByte = new("Program OTP Array Control Byte", 0x42, 0x01, 0x01, 0x01, 0x04, 0x00, 0x00,
                        0x05, 0x06, 0xFFFFFFFE, 0x00, uint.MaxValue);

                    // Exactly one byte is sent, taken from the enum; choosing `ControlLock` sends
                    // 0xFE.
                    apiResp = _api.WriteCmdFifoData(writeControlByte, 0x40, new byte[] { (byte)OtpControlByte }, true, true);
                    if (apiResp.Fail)
                        throw new ViperException(ErrorCodes.I2C_Write, $" Failed to write OTP Array Control Byte - Status: {apiResp.ResponseValue:X}");

                    // Verify
                    VerifyByte();
                    break;
            }
        }

        /// <summary>
        /// Reads the control byte back and throws a `DataVerification` error on mismatch;
        /// `OtpControlByteAfterProgramming` is set only after a successful match.
        /// </summary>
        private void VerifyByte()
        {
            SQspiCommandParameters readParameters = new("Read OTP Array Control Byte", 0x4B, 0x01, 0x01, 0x01, 0x04, 0x00, 0x08);

            spiApiResponse apiResp = _api.ReadDataFifo(readParameters, 0x40, 01, 0x01, out byte[] buffer);
            if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read OTP Array Control Byte - " + apiResp.ResponseString);

            byte expected = (byte)OtpControlByte;
            byte actual = buffer[0];

            if (expected != actual)
                throw new ViperException(ErrorCodes.DataVerification, $" Failed to Verify OTP Array Control Byte: Expected:0x{expected:X2} - Actual:0x{actual:X2} ");
            _parms.OtpControlByteAfterProgramming = actual;
        }
        #endregion

        #region Other Methods

        /// <summary>
        /// Returning false with nothing added to `errors` means the configuration is accepted; in
        /// `AlgoIs25xXxxxPassword.Validate` a true result goes with an added error.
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
        #endregion

        /// <summary>
        /// Each member's numeric value is the exact byte written to and compared against the
        /// device; the Description text is what the option shows.
        /// </summary>
        public enum ProtectionType
        {
            [Description("0xFF: No Lock Selected (Default)")]
            ControlUnlock = 0xFF,

            [Description("0xFE: Lock Selected (OTP)")]
            ControlLock = 0xFE,
        }
    }
}
