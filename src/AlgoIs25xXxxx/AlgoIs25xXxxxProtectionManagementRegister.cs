/*
 * Reads the one-byte protection management register, records it as the before-programming value,
 * and then, depending on the job operation, writes and verifies, only verifies, or only logs it.
 * The Program path sends `ProtectManReg` and reads it back. Both Program and Verify store the
 * read-back as the after-programming value only when it equals `ProtectManReg`. `Validate` limits
 * which bits of `ProtectManReg` may differ from the value the object was constructed with.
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
    public class AlgoIs25xXxxxProtectionManagementRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;

        /// <summary>
        /// The constructor value that `Validate` compares the fixed bits against; it is not changed
        /// after construction.
        /// </summary>
        byte _default;

        #region Run Class Properties

        public bool Optional => true;
        public string Name => "Security Settings";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        #endregion

        #region Configurable Properties

        /// <summary>
        /// The byte written in Program and expected in Program and Verify; the property is marked
        /// Hidden in configuration.
        /// </summary>
        [Configurable("Protection Management Register (Bit: 7-0)", (ConfigurationAccess)300,
            "See Notes for more info... ", ConfigurationPresentation.Hidden)]
        public byte ProtectManReg { get; set; }

        #endregion

        #region Constructor
        /// <summary>
        /// `initValue` (0xFF unless given) seeds both the configured value and the fixed-bit
        /// reference used by `Validate`.
        /// </summary>
        public AlgoIs25xXxxxProtectionManagementRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms, byte initValue = 0xFF)
        {
            _api = api;
            _parms = parms;

            Enabled = true;

            ProtectManReg = initValue;
            _default = initValue;
        }
        #endregion

        #region Run
        public void Run()
        {
            // The first read runs for every job operation, so the before-programming value is
            // always recorded.
            SQspiCommandParameters readParameters = new("Read Protection Management Register", 0x2B, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00);

            spiApiResponse apiResp = _api.ReadDataFifo(readParameters, 0x00, 0x01, 0x01, out byte[] protectionManagementRegister);
            if (apiResp.Fail)
                throw new ViperException(ErrorCodes.Other, "Failed to Read Protection Management Register - " + apiResp.ResponseString);

            _parms.ProtManRegisterBeforeProgramming = protectionManagementRegister[0];

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    SQspiCommandParameters writeParameters = new("Write Protection Management Register", 0x68, 0x01, 0x00, 0x01, 0x00, 0x00, 0x08,
                        0x05, 0x06, 0xFFFFFFFE, 0x00, uint.MaxValue);

                    // A single byte, `ProtectManReg`, is sent.
                    apiResp = _api.WriteCmdFifoData(writeParameters, 0x00, new byte[] { ProtectManReg }, true, true);
                    if (apiResp.Fail)
                        throw new ViperException(ErrorCodes.I2C_Write, " Failed to Write Protection Management Register - " + apiResp.ResponseString);

                    // Verify
                    readParameters = new("Read Protection Management Register", 0x2B, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00);

                    apiResp = _api.ReadDataFifo(readParameters, 0x00, 0x01, 0x01, out byte[] buffer);
                    if (apiResp.Fail)
                        throw new ViperException(ErrorCodes.Other, "Failed to Read Protection Management Register - " + apiResp.ResponseString);

                    // The freshly read byte must equal `ProtectManReg`; otherwise a
                    // `DataVerification` error is thrown before the after-programming value is
                    // set.
                    if (ProtectManReg != buffer[0])
                        throw new ViperException(ErrorCodes.DataVerification, $"Failed to Verify Protection Management Register - Expected: 0x{ProtectManReg:X2} - Actual: 0x{buffer[0]:X2}");
                    _parms.ProtManRegisterAfterProgramming = buffer[0];
                    break;

                case JobOperation.Verify:
                    // The Verify path repeats the same read and compare as Program, without
                    // writing.
                    readParameters = new("Read Protection Management Register", 0x2B, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00);

                    apiResp = _api.ReadDataFifo(readParameters, 0x00, 0x01, 0x01, out byte[] verifyBuffer);
                    if (apiResp.Fail)
                        throw new ViperException(ErrorCodes.Other, "Failed to Read Protection Management Register - " + apiResp.ResponseString);

                    if (ProtectManReg != verifyBuffer[0])
                        throw new ViperException(ErrorCodes.DataVerification, $"Failed to Verify Protection Management Register - Expected: 0x{ProtectManReg:X2} - Actual: 0x{verifyBuffer[0]:X2}");
                    _parms.ProtManRegisterAfterProgramming = verifyBuffer[0];
                    break;

                case JobOperation.None:
                    // The None path only logs the byte; it does not compare it.
                    readParameters = new("Read Protection Management Register", 0x2B, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00);

                    apiResp = _api.ReadDataFifo(readParameters, 0x00, 0x01, 0x01, out byte[] readOnlyBuffer);
                    if (apiResp.Fail)
                        throw new ViperException(ErrorCodes.Other, "Failed to Read Protection Management Register - " + apiResp.ResponseString);
                    
                    Logger.Info($"Read - Protection Management Register: 0x{readOnlyBuffer[0]:X2}");
                    break;
            }
        }
        #endregion

        #region Other Methods

        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool err = false;

            // The mask 0xE8 covers bits 7, 6, 5 and 3, which must equal those of `_default`,
            // leaving bits 4, 2, 1 and 0 free; with default 0xFF, 0xEF passes (0xE8 == 0xE8) but
            // 0x7F fails (0x68 != 0xE8).
            if ((ProtectManReg & 0xE8) != (_default & 0xE8))
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Protection Management Register - Value: 0x{ProtectManReg:X2} - Usable Bits: 4, 2, 1, 0 "));
                err = true;
            }

            return err;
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
