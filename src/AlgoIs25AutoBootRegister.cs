/*
 * Reads, programs, verifies or logs the four-byte AutoBoot register, choosing the action from
 * JobOperation in the shared settings. Run first reads the register and stores it, byte-reversed,
 * as the before-programming snapshot. Program then writes AutoBootReg in reverse byte order and
 * verifies it, Verify only verifies, and None reads again and logs. Both verification and Validate
 * use the settings' AutoBootRegisterMask, so they depend on AlgoIs25.Init having copied that mask
 * in.
 */
using System;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoFoundation;

namespace AlgoDallariaIs25
{
    [Serializable]
    public class AlgoIs25AutoBootRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;

        #region Implementation of IAlgorithmOperation

        public bool Optional => true;
        public string Name => "Device AutoBoot Register Setup";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        //PA Command:
        private byte _writeRegisterCommand = 0x15;
        /// <summary>
        /// The read and write opcodes used for every AutoBoot transaction below.
        /// </summary>
        private byte _readRegisterCommand = 0x14;

        /// <summary>
        /// Compared byte by byte with the reversed read-back, so index 0 pairs with the last byte
        /// the device returns.
        /// </summary>
        [Configurable("AutoBoot Register (Bit: 31-0)", ConfigurationAccess.ApiTest, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte[] AutoBootReg { get; set; }

        /// <summary>
        /// Four zero bytes, used as the initial register value.
        /// </summary>
        private static readonly byte[] _default = { 0x00, 0x00, 0x00, 0x00 };

        #endregion Implementation of IAlgorithmOperation

        public AlgoIs25AutoBootRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;

            // Assigns a reference to the static array, not a copy.
            AutoBootReg = _default; // automatically looks to this default value assigned
        }

        public void Run()
        {
            SQspiCommandParameters readRegisterParameters =
                new SQspiCommandParameters("Read AutoBoot Register", _readRegisterCommand, 1, 1, 1);

            // A failed read stops the step before the value is stored.
            spiApiResponse status = _api.ReadDataFifo(readRegisterParameters, 0, 1, 4, out var value);
            if (status.Fail)
                throw new ViperException(ErrorCodes.AlgoVerifyFailure, $"Failed to Read AutoBoot Register - {status.ResponseString}");

            // Stored as the same array that is reversed on the next line, so the snapshot holds
            // the reversed order.
            _parms.AutoBootRegBeforeProgramming = value;
            Array.Reverse(_parms.AutoBootRegBeforeProgramming);

            // Determining which function to run (Modifying/verifying/reading)
            switch (_parms.JobOperation)
            {
                case JobOperation.Program: // PA_Write
                    // Modifiying IS25 AutoBoot Register 

                    // Configuring write parameters for OP Writing to AutoBoot Register 
                    SQspiCommandParameters writeRegisterParameters =
                        new SQspiCommandParameters("Write AutoBoot Register", _writeRegisterCommand, 1, 1, 1, 0, 0, 0,
                            5, 6, uint.MaxValue - 1, 0,
                            uint.MaxValue);


                    // The device takes the bytes in the reverse order from AutoBootReg, so the
                    // array is flipped for the write and flipped back right after it, before a
                    // failed write throws. Keep these two reversals paired, because verify
                    // compares against the restored order.
                    Array.Reverse(AutoBootReg);

                    spiApiResponse sapiResponse = _api.WriteCmdFifoData(writeRegisterParameters, 0, AutoBootReg, true, true);
                    Array.Reverse(AutoBootReg);

                    if (sapiResponse.Fail)
                    {
                        throw new ViperException(ErrorCodes.AlgoFailure,
                            $" Failed to write AutoBoot Register - Status:0x{sapiResponse.ResponseValue:X8} - {sapiResponse.ResponseString}");
                    }
                    // Verifies after every successful write, so a value the device does not keep
                    // makes the program step fail.
                    VerifyAutoBootRegister();
                    break;
                //--------------------------

                case JobOperation.Verify: // Verify
                    VerifyAutoBootRegister();

                    break;
                //-------------------------------
                case JobOperation.None: // Read

                    SQspiCommandParameters readthenPrintRegisterParameters =
                        new SQspiCommandParameters("Read AutoBoot Register", _readRegisterCommand, 1, 1, 1);

           
                    // A fresh read, separate from the snapshot read at the start of Run.
                    status = _api.ReadDataFifo(readthenPrintRegisterParameters, 0, 1, 4, out var getValue);
                    if (status.Fail)
                        throw new ViperException(ErrorCodes.AlgoVerifyFailure, $"Failed to Read AutoBoot Register - {status.ResponseString}");


                    Array.Reverse(getValue);
                    // BitConverter.ToString joins the bytes with dashes, for example
                    // 0x92-34-56-78.
                    Logger.Info("Read - AutoBoot Register - Bit:[31-0]: 0x" + BitConverter.ToString(getValue));

                    break;
            }
        }

        /// <summary>
        /// Example: the device returns {0x78, 0x56, 0x34, 0x92}, which reverses to {0x92, 0x34,
        /// 0x56, 0x78}. ANDed with the mask {0, 0x7F, 0xFF, 0xFF}, that gives {0x00, 0x34, 0x56,
        /// 0x78}, and AutoBootReg must equal this byte for byte.
        /// </summary>
        private void VerifyAutoBootRegister()
        {
            SQspiCommandParameters readRegisterParameters = new SQspiCommandParameters("Read AutoBoot Register",
                _readRegisterCommand, 1, 1, 1);

            var status2 = _api.ReadDataFifo(readRegisterParameters, 0, 1, 4, out var value2);

            // Check response of one transaction...
            if (status2.Fail)
            {
                throw new ViperException(ErrorCodes.AlgoVerifyFailure,
                    $"Failed to Read AutoBoot Register - {status2.ResponseString}");
            }

            Array.Reverse(value2);

            byte[] computedBootRegValue = new byte[value2.Length];
            for (int i = 0; i < value2.Length; i++)
            {
                // Bits outside the mask are cleared before comparing, so they never cause a
                // mismatch. AutoBootReg and the mask each need at least four bytes.
                computedBootRegValue[i] = (Byte) (value2[i] & _parms.AutoBootRegisterMask[i]);
                // Combine transaction responses and compare with expectation...
                
                if (AutoBootReg[i] != computedBootRegValue[i])
                {
                    // Throws at the first differing byte. The message shows both full arrays.
                    throw new ViperException(ErrorCodes.AlgoCompareFailure,
                        $"AutoBoot Register - Bit:[31-0] - Expected:0x{BitConverter.ToString(AutoBootReg)} - Actual:0x{BitConverter.ToString(computedBootRegValue)}");
                }
            }
            
            // Only reached when all four masked bytes match.
            _parms.AutoBootRegAfterProgramming = computedBootRegValue;
        }

        // Default Validate Function
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns true when errors were found, and adds one error for each byte that has bits
            // outside the mask.
            bool hasErrors = false;

            // check set values against what is expected in the AlgorithmSettings file
            for (int i = 0; i < AutoBootReg.Length; i++)
            {
                // (v | m) differs from m exactly when v sets a bit that the mask does not. For
                // example, 0x80 against 0x7F gives 0xFF, which is an error, and any nonzero byte 0
                // fails against mask 0.
                if ((AutoBootReg[i] | _parms.AutoBootRegisterMask[i]) != _parms.AutoBootRegisterMask[i])
                {
                    errors.Add(new DriverValidationError(200, "Invalid value in AutoBoot Register - Value: 0x" + BitConverter.ToString(AutoBootReg) + " - Usable bit Mask: 0x" + BitConverter.ToString(_parms.AutoBootRegisterMask)));
                    hasErrors = true;
                }
            }

            return hasErrors;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Adds no errors and returns false.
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
