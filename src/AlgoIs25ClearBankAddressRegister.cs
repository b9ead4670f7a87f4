/*
 * Records the bank address register, writes a fixed clear value into it and confirms the write by
 * reading it back. Run reads the register with opcode 0x16 and saves that byte in
 * BankAddressRegisterBeforeProgramming on the shared settings. It then writes the clear value with
 * opcode 0x18, reads again, and throws a Mismatch exception unless the byte equals the clear value
 * exactly. Unlike AlgoIs25BankAddressRegister, the readback is compared whole, with no
 * BankAddressRegisterMask applied.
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
    public class AlgoIs25ClearBankAddressRegister : IRun, IOperation
    {
        private byte _writeRegisterCommand = 0x18;
        private byte _readRegisterCommand = 0x16;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;                       // stores API reference

        private AlgoIs25AlgorithmSettings _parms;      // Store parameters pointer

        /// <summary>
        /// Byte written into the register and expected back in full; set once by the constructor,
        /// 0x00 by default.
        /// </summary>
        private byte _bankAddressClearValue;

        public bool Optional => true;                    // This Run Object is optional

        public string Name => "Clear Bank Address Register"; // Name of Run Object

        public bool ModifiesDevice => true;              // Modify the Device

        public bool RunSerial => false;                  // Run this operation once per serial

        public bool Enabled { get; set; }                // Enable/Disable Execution

        public AlgoIs25ClearBankAddressRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, byte bankAddressClearValue = 0x00)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;
            _bankAddressClearValue = bankAddressClearValue;
        }

        public void Run()
        {
            var parms = new SQspiCommandParameters("Read Bank Address Register", _readRegisterCommand, 1, 1, 1, 0, 0, 0); // Command spec parms ...
            
            spiApiResponse response =  _api.ReadDataFifo(parms, 0, 1, 1, out byte[] data); // Issue Read Flash lock register command 

            // The value read here is kept on the shared settings object, where other code holding
            // the same object can read the register as it was before this step changed it.
            _parms.BankAddressRegisterBeforeProgramming = data[0];

            if (response.Fail)
                throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read Bank Address Register - " + response.ResponseString);

            // Same opcode and check parameters as the program path of AlgoIs25BankAddressRegister;
            // only the data byte differs.
            parms = new SQspiCommandParameters(
                "Write Bank Address Register", _writeRegisterCommand, 1, 1, 1,                            // Opcode(8-bit) and 1-x-1 lines
                cmdParms: 0, preBuffer: 0, postBuffer: 0,                                                // Mode Enable (0)
                cmdParmChkStart: 5, cmdParmChkMask: 6, cmdParmChkValue: 0xFFFFFFFE, cmdParmChkTimout: UInt32.MaxValue);

            response = _api.WriteCmdFifoData(parms, 0, 
                            new byte[] { _bankAddressClearValue }, // clear a given Bank Address value; no mode clocks associated with it; Checking chip read 1 
                            enableDeviceSelect: true, enableWp: true);

            if (response.Fail)
                throw new ViperException(ErrorCodes.FailureToWrite, $" Failed to Write Bank Address Register - Status:0x{response.ResponseValue:X8} - {response.ResponseString}  ");

            // A fresh read confirms the write; a clear value of 0x00 passes only if every bit of
            // the register reads 0.
            parms = new SQspiCommandParameters("Read Bank Address Register", _readRegisterCommand, 1, 1, 1, 0, 0, 0); // Command spec parms ...
            response = _api.ReadDataFifo(parms, 0, 1, 1, out data);       // Issue Read Bank Address Register

            if (response.Fail)
                throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read Bank Address Register - " + response.ResponseString);

            // Example: a clear value of 0x00 with a readback of 0x01 throws, and the message
            // carries the byte in decimal as 1.
            if (data[0] != _bankAddressClearValue)
                throw new ViperException(ErrorCodes.Mismatch, $"Failed to Set Bank Address Register - {data[0]}");

        }

        /// <summary>
        /// Validate and Test add no errors and return false; in this document only the Validate of
        /// AlgoIs25BankAddressRegister checks a value.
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
    }
}
