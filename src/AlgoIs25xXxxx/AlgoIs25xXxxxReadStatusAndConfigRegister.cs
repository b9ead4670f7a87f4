/*
 * Captures the status register and eight configuration registers into the shared settings as
 * before-programming snapshots, without writing anything. Every read uses the same command
 * parameters with a different register address. Each result goes to a fixed slot of
 * `_parms.ConfigRegisterBeforeProgramming`. Any failed read throws a `ViperException` naming the
 * register, which stops the remaining reads.
 */
using System;
using System.Collections.ObjectModel;

using AlgoApi;
using ViperExceptions;
using DataIO.Logger;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase;

namespace AlgoDallariaIs25.AlgoIs25xXxxx
{
    [Serializable]
    public class AlgoIs25xXxxxReadStatusAndConfigRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;

        #region Run Class Properties

        public bool Optional => true;
        public string Name => "Read Status and Configuration Registers";
        /// <summary>
        /// The device is never written: `Run` only reads, and it does the same reads for every job
        /// operation.
        /// </summary>
        public bool ModifiesDevice => false;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        #endregion

        #region Constructor
        public AlgoIs25xXxxxReadStatusAndConfigRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;
        }
        #endregion

        #region Run
        public void Run()
        {
            // The status register is read as one byte into slot 0 of
            // `StatusRegisterBeforeProgramming`.
            SQspiCommandParameters readParameters = new("Read Status Register", 0x05, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00);

            spiApiResponse apiResp = _api.ReadDataFifo(readParameters, 0x00, 0x01, 0x01, out byte[] statusRegisterBuffer);
            if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Status Register - " + apiResp.ResponseString);

            _parms.StatusRegisterBeforeProgramming[0] = statusRegisterBuffer[0];

            #region Config Register

            // Configuration Register - Read Register (Command: B5)
            readParameters = new("Read Configuration Register", 0xB5, 0x01, 0x01, 0x01, 0x04, 0x00, 0x00, 0x08);

            // Register 11 - Cover
            apiResp = _api.ReadDataFifo(readParameters, 0x0B, 0x01, 0x01, out byte[] reg11Buffer);
			// The configuration registers are stored in descending address order: 0x0B goes to
			// slot 0, and down to 0x00 in slot 7; `readParameters` is reused for each read, and
			// only the address argument changes.
			_parms.ConfigRegisterBeforeProgramming[0] = reg11Buffer[0];
			if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Configuration Register (0x0B) - " + apiResp.ResponseString);

            // Register 10 - Power
            apiResp = _api.ReadDataFifo(readParameters, 0x0A, 0x01, 0x01, out byte[] reg10Buffer);
			_parms.ConfigRegisterBeforeProgramming[1] = reg10Buffer[0];
			if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Configuration Register (0x0A) - " + apiResp.ResponseString);

            // Register 7 - Boot
            apiResp = _api.ReadDataFifo(readParameters, 0x07, 0x01, 0x01, out byte[] reg07Buffer);
			// Slot 2 holds register 0x07, not register 2; readers of this array must use the
			// slot-to-address mapping.
			_parms.ConfigRegisterBeforeProgramming[2] = reg07Buffer[0];
			if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Configuration Register (0x07) - " + apiResp.ResponseString);

            // Register 6 - Burst
            apiResp = _api.ReadDataFifo(readParameters, 0x06, 0x01, 0x01, out byte[] reg06Buffer);
			_parms.ConfigRegisterBeforeProgramming[3] = reg06Buffer[0];
			if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Configuration Register (0x06) - " + apiResp.ResponseString);

            // Register 5 - Cont1
            apiResp = _api.ReadDataFifo(readParameters, 0x05, 0x01, 0x01, out byte[] reg05Buffer);
			_parms.ConfigRegisterBeforeProgramming[4] = reg05Buffer[0];
			if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Configuration Register (0x05) - " + apiResp.ResponseString);

            // Register 3 - Driver 
            apiResp = _api.ReadDataFifo(readParameters, 0x03, 0x01, 0x01, out byte[] reg03Buffer);
			_parms.ConfigRegisterBeforeProgramming[5] = reg03Buffer[0];
			if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Configuration Register (0x03) - " + apiResp.ResponseString);

            // Register 1 - Protect
            apiResp = _api.ReadDataFifo(readParameters, 0x01, 0x01, 0x01, out byte[] reg01Buffer);
			_parms.ConfigRegisterBeforeProgramming[6] = reg01Buffer[0];
			if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Configuration Register (0x01) - " + apiResp.ResponseString);

            // Register 0 - Auto Boot
            apiResp = _api.ReadDataFifo(readParameters, 0x00, 0x01, 0x01, out byte[] reg00Buffer);
			// Slot 7 is the last one written, so `ConfigRegisterBeforeProgramming` must already
			// have at least eight elements.
			_parms.ConfigRegisterBeforeProgramming[7] = reg00Buffer[0];
			if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Configuration Register (0x00) - " + apiResp.ResponseString);

            #endregion
        }
        #endregion

        #region Other Methods
        /// <summary>
        /// Returns false with no errors: this operation takes no configuration to check.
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
    }
}
