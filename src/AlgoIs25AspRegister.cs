/*
 * Reads, writes, verifies or logs the two-byte Advanced Sector Protection register, choosing the
 * action from JobOperation in the shared settings. Run starts with a read so that a write can
 * carry the second byte back unchanged. The Program path writes the selected protection byte,
 * updates the reported password state and then runs the same verify routine that forms the whole
 * Verify path. The verified read-back is stored in the shared settings for reporting.
 */
using System;
using AlgoApi;
using System.ComponentModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoFoundation;

namespace AlgoDallariaIs25
{
    [Serializable]
    public class AlgoIs25AspRegister : IRun, IOperation
    {
        /// <summary>
        /// One logger shared by all instances of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;

        /// <summary>
        /// Each value is cast to a byte and written as the first register byte, and verify expects
        /// that same byte back.
        /// </summary>
        public enum ProtectionType
        {
            [Description("0xFF: Default Persistent Protection Mode (default)")]
            DefaultPersistentProtection = 0xFF,
            [Description("0xFD: Select Persistent Protection Mode (OTP)")]
            PersistentProtectionMode = 0xFD,
            [Description("0xFB: Select Password Protection Mode (OTP)")]
            PasswordProtectionMode = 0xFB
        }

        #region Implementation of IAlgorithmOperation

        public bool Optional => true;
        public string Name => "Security Settings"; //shows up in GUI driver tree
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        /// <summary>
        /// Settable only at API-test access. It defaults to DefaultPersistentProtection in the
        /// constructor.
        /// </summary>
        [Configurable("Advanced Sector Protection Selection", ConfigurationAccess.ApiTest, "See Notes for more info... ")]
        public ProtectionType ProtectionTypeSelection { get; set; }

        /// <summary>
        /// Read and write opcodes used by every ASP transaction below.
        /// </summary>
        private byte _readAspRegCommand = 0x2B;
        private byte _writeAspRegCommand = 0x2F;
        #endregion Implementation of IAlgorithmOperation

        public AlgoIs25AspRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;

            //default values for Parameters
            ProtectionTypeSelection = ProtectionType.DefaultPersistentProtection;

        }

        public void Run()
        {
            // OP, before writing to register, read back Register
            SQspiCommandParameters readRegisterParameters =
                new SQspiCommandParameters("Read Advanced Sector Protection Register", _readAspRegCommand, 1, 1, 1);

            // This read supplies value[1], so the second ASP byte is written back unchanged. A
            // failed read stops the step before anything is written.
            spiApiResponse status = _api.ReadDataFifo(readRegisterParameters, 0, 1, 2, out var value);
            if (status.Fail)
                throw new ViperException(ErrorCodes.AlgoVerifyFailure, $"Failed to Read Advanced Sector Protection Register - {status.ResponseString}");

            // Any JobOperation other than these three performs only the initial read.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program: //PA_Write

                    SQspiCommandParameters writeRegisterParameters =
                        new SQspiCommandParameters("Write Advanced Sector Protection Register", _writeAspRegCommand,
                            1, 1, 1, 0, 0, 0,
                            5, 6, uint.MaxValue - 1, 0,
                            uint.MaxValue);


                    // Example: the read returns {0xFF, 0x3C} and the selection is
                    // PersistentProtectionMode, so the bytes written are {0xFD, 0x3C}.
                    spiApiResponse sapiResponse = _api.WriteCmdFifoData(writeRegisterParameters, 0, new[]
                    {
                        (byte)ProtectionTypeSelection, value[1]
                    }, true, true);

                    if (sapiResponse.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoFailure,
                            $"Failed to Write Advanced Sector Protection Register - {sapiResponse.ResponseString}");
                    }

                    // Only PasswordProtectionMode changes the reported password state.
                    if (ProtectionTypeSelection == ProtectionType.PasswordProtectionMode)
                    {
                        // This is never reset to the unprotected text, so the state stays reported
                        // once a password-mode write has been made.
                        _parms.PasswordProtected = "Password is Protected";
                    }

                    VerifyAspRegister();
                    break;
                //--------------------------

                case JobOperation.Verify: //PA_Verify
                    VerifyAspRegister();
                    break;
                //------------------

                case JobOperation.None: //PA_Read
                    SQspiCommandParameters readthenPrintRegisterParameters =
                     new SQspiCommandParameters("Read Advanced Sector Protection Register", _readAspRegCommand, 1, 1, 1);

                    // Reads only one byte, the protection-mode byte, for logging.
                    status = _api.ReadDataFifo(readthenPrintRegisterParameters, 0, 1, 1, out var getvalue);
                    if (status.Fail)
                        throw new ViperException(ErrorCodes.AlgoVerifyFailure, $"Failed to Read Advanced Sector Protection Register - {status.ResponseString}");
                    Logger.Info($"Read - Advanced Sector Protection Register (Protection Type Mode): 0x{getvalue[0]:X}");
                    break;
            }
        }

        /// <summary>
        /// Reads both register bytes but compares only byte 0 with the selection. A mismatch throws
        /// a compare failure before anything is stored.
        /// </summary>
        private void VerifyAspRegister()
        {
            SQspiCommandParameters readRegisterParameters =
                             new SQspiCommandParameters("Read Advanced Sector Protection Register", _readAspRegCommand, 1, 1, 1);

            var status2 = _api.ReadDataFifo(readRegisterParameters, 0, 1, 2, out var value2);

            // Check response of one transaction...
            if (status2.Fail)
            {
                throw new ViperException(ErrorCodes.AlgoVerifyFailure,
                    $"Failed to Read Advanced Sector Protection Register - {status2.ResponseString}");
            }


            // Combine transaction responses and compare with expectation...
            if ((byte)ProtectionTypeSelection != value2[0])
            {
                throw new ViperException(ErrorCodes.AlgoCompareFailure,
                    $"Verify Protection Type, Advanced Sector Protection Register - Bit:[7-0] - Expected:0x{(byte)ProtectionTypeSelection:X} - Actual:0x{value2[0]:X}");
            }

            _parms.AspRegAfterProgramming = value2;
            // The array is reversed in place, so AspRegAfterProgramming[0] holds the second byte
            // read. For example, {0xFD, 0x3C} is stored as {0x3C, 0xFD}.
            Array.Reverse(_parms.AspRegAfterProgramming);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Adds no errors and returns false.
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            // The IOperation data and message members of this class all return null.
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
