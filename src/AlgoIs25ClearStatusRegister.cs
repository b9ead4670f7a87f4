/*
 * Records the first status register byte, writes a clear value to the status register and checks
 * the result. Run reads one byte with opcode 0x05 into the first element of
 * StatusRegisterBeforeProgramming on the shared settings. It then writes the clear value with
 * opcode 0x01, reads back with 0x05, and throws a Mismatch exception unless the full byte equals
 * the clear value.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoApi;

namespace AlgoDallariaIs25
{
    [Serializable]
    public class AlgoIs25ClearStatusRegister : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;                       // stores API reference

        private AlgoIs25AlgorithmSettings _parms;      // Store parameters pointer

        /// <summary>
        /// Byte written to the status register and expected back unchanged; 0x00 unless the
        /// constructor is given another value.
        /// </summary>
        private byte _clearValue;

        public bool Optional => true;                   // This Run Object is optional

        public string Name => "Clear Status Register"; // Name of Run Object

        public bool ModifiesDevice => true;             // Modify the Device

        public bool RunSerial => false;                 // Run this operation once per serial

        public bool Enabled { get; set; }               // Enable/Disable Execution

        public AlgoIs25ClearStatusRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms, byte clearValue = 0x00)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _clearValue = clearValue;
        }

        public void Run()
        {
            var parms = new SQspiCommandParameters("Read Status Register", 0x05, 1, 1, 1, 0, 0, 0, 0); // Command spec parms ...
            spiApiResponse response =  _api.ReadDataFifo(parms, 0, 1, 1, out byte[] data); // Issue Read Flash lock register command 
            // The failure check comes before the store below, so a failed read leaves the saved
            // byte untouched.
            if (response.Fail)
                throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read Status Register - " + response.ResponseString);
            // The first byte of StatusRegisterBeforeProgramming must already exist.
            _parms.StatusRegisterBeforeProgramming[0] = data[0];

            // Uses the same check start, mask, value and timeout as the bank address register
            // writes, with opcode 0x01 and one data byte.
            parms = new SQspiCommandParameters(
                "Write Status Register", 0x01, 1, 1, 1,                                  // Opcode(8-bit) and 1-x-1 lines
                cmdParms: 0, preBuffer: 0, postBuffer: 0,                                // Mode Enable (0)
                cmdParmChkStart: 5, cmdParmChkMask: 6, cmdParmChkValue: 0xFFFF_FFFE, cmdParmChkTimout: UInt32.MaxValue);

            // The two true flags are passed positionally here; the bank address write names them
            // enableDeviceSelect and enableWp.
            response = _api.WriteCmdFifoData(parms, 0, new byte[] { _clearValue }, true, true);

            if (response.Fail)
                throw new ViperException(ErrorCodes.FailureToWrite, $" Failed to write Status Register - Status: {response.ResponseValue:X}");

            parms = new SQspiCommandParameters("Read Status Register", 0x05, 1, 1, 1, 0, 0, 0, 0); // Command spec parms ...
            response = _api.ReadDataFifo(parms, 0, 1, 1, out data);     // Issue Read Flash lock register command 

            if (response.Fail)
                throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read Status Register - " + response.ResponseString);

            // The comparison covers all eight bits. Example: a clear value of 0x00 with a readback
            // of 0x02 throws with Expected:0x0 and Actual:0x2.
            if (_clearValue != data[0])
                throw new ViperException(ErrorCodes.Mismatch, $"Status Register - Bit:[7-0] - Expected:0x{_clearValue:X} - Actual:0x{data[0]:X}");
        }

        /// <summary>
        /// Validate and Test add no errors and return false, so this object reports no
        /// configuration problems.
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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
