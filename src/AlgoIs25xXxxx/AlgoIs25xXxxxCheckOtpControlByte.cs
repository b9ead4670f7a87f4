using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDallariaIs25.AlgoIs25xXxxx
{
    /// <summary>
    /// Pre-region check that stops a job when the image has OTP array data but the device's OTP
    /// control bit is already 0, which the footnotes list as Lock (OTP).
    /// </summary>
    [Serializable]
    public class AlgoIs25xXxxxCheckOtpControlByte : IRun
    {
        /// <summary>
        /// Main constructor for this OTP Array control byte check.
        /// </summary>
        /// <param name="api">IAlgoFpgaV04 FPGA API Context.</param>
        /// <param name="parameter">Container for all command parameters.</param>
        public AlgoIs25xXxxxCheckOtpControlByte(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
        }

        #region Public Methods

        public void Run()
        {
            // The flags are read on each run rather than at construction, so the check follows the
            // latest image. A nonzero value means OTP data is present.
            var protectOtpArray = _parms.Ref.InformationRowDataFlags;

            const uint commandValue = 0x4B;
            var commandParameters = new SQspiCommandParameters("Read OTP Array Control Byte", commandValue, 1, 1, 1, 4,
                0, 8);
            // Reads one byte at address 0x40 (64), the OTP Array Control Byte just past the
            // 64-byte OTP page.
            var result = _api.ReadDataFifo(commandParameters, 0x40, 1, 1,
                out var readbackData);
            // A failed read throws at once with the FPGA response text; it is not retried.
            if (result.Fail)
            {
                throw new ViperException(ErrorCodes.FpgaSpiFailure,
                    "Failed to Read OTP Array Control Byte - " + result.ResponseString);
            }

            // Only bit 0 is the control bit; bits 7 to 1 are reserved and ignored.
            var otpControlByte = readbackData[0] & 0x01;
            // A locked OTP array is an error only when the image carries OTP data. For example, a
            // control byte of 0xFE with flag 0x01 throws and reports "0xFE", while 0xFE with flag
            // 0x00 passes.
            if (protectOtpArray != 0 && otpControlByte == 0)
            {
                throw new ViperException(ErrorCodes.DeviceAlreadyProtected,
                    $@"The OTP Array is already protected - Control Byte: 0x{readbackData[0]:X2}");
            }
        }

        #endregion

        #region Public Properties

        public bool Optional => false;
        public string Name => "Check OTP Array Control Byte";
        public bool Enabled { get; set; }
        /// <summary>
        /// The check only reads the device.
        /// </summary>
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        #endregion

        #region "Interface functions"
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

        /// <summary>
        ///     Gets the current status.
        /// </summary>
        /// <param name="msg">String containing the status value(s) in a comma separated form.</param>
        /// <returns>Null.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        ///     Place holder to support IDispatch.
        /// </summary>
        /// <param name="cmd">String containing the data to be sent.</param>
        /// <returns>Null.</returns>
        public string Put(string cmd)
        {
            return null;
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// The baseline FPGA command packet.  Defined in the parent class, but gathered from
        /// the virtual function call to ensure we're using the latest parameters.
        /// </summary>
        private IAlgoFpgaV04 _api;

        /// <summary>
        /// The baseline algorithm parameter settings.  Defined in the parent class, but gathered 
        /// from the virtual function call to ensure we're using the latest parameters.
        /// </summary>
        private AlgoIs25AlgorithmSettings _parms;

        /// <summary>
        ///     Logging class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion
    }
}
