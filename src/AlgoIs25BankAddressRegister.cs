using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoApi;
namespace AlgoDallariaIs25
{
    /// <summary>
    /// Steps through the bank address register: programs and reads back BankRegister, verifies it
    /// against the device, or only logs it in debug mode.
    /// </summary>
    [Serializable]
    public class AlgoIs25BankAddressRegister : IRun, IOperation
    {
        private byte _writeRegisterCommand = 0x18;
        private byte _readRegisterCommand = 0x16;
        /// <summary>
        /// The constructor's initial value; Validate treats its set bits as already programmed and
        /// requires BankRegister to keep them.
        /// </summary>
        private byte _defaultValue;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        
        private IAlgoFpgaV04 _api;                       // stores API reference

        private AlgoIs25AlgorithmSettings _parms;      // Store parameters pointer

        public bool Optional => true;                    // This Run Object is optional

        public string Name => "Device Bank Address Register Setup"; // Name of Run Object

        public bool ModifiesDevice => true;              // Modify the Flash Device

        public bool RunSerial => false;                  // Run this operation once per serial

        public bool Enabled { get; set; }                // Enable/Disable Execution

        [Configurable("Bank Address Register (Bit: 7-0)", ConfigurationAccess.All, "See Notes for more info... ", ConfigurationPresentation.Hexadecimal)]
        public byte BankRegister { get; set; } 
        public AlgoIs25BankAddressRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter, byte initValue = 0)
        {
            _api = api;
            _parms = parameter;
            Enabled = true;
            BankRegister = initValue;
            _defaultValue = initValue;
        }

        public void Run() 
        {
            SQspiCommandParameters parms;

            byte[] rData;
            spiApiResponse response;

            // Only program, verify and the default (debug) operation are handled; any other job
            // operation does nothing here.
            switch(_parms.JobOperation)
            {
                case JobOperation.Program:
                {
                    parms = new SQspiCommandParameters(
                        "Write Bank Address Register", _writeRegisterCommand, 1, 1, 1,                            // Opcode(8-bit) and 1-x-1 lines
                        cmdParms: 0, preBuffer: 0, postBuffer: 0,                                                // Mode Enable (0)
                        cmdParmChkStart: 5, cmdParmChkMask: 6, cmdParmChkValue: 0xFFFFFFFE, cmdParmChkTimout: UInt32.MaxValue);

                    //  Set the Bank Address Register; no mode clock associated with it; Checking chip read 1 
                    //  Note: In configuration only 1st 8 bits are usable out of 32 bits. 
                    response = _api.WriteCmdFifoData(parms, 0,                      // no mode clocks
                                                    new byte[] { BankRegister }, // Bank address is Sector Address[0] bank number
                                                    enableDeviceSelect: true, enableWp: true);     // thru CE1# and enable Write protect

                    // A failed write stops the routine before the read-back, so the mismatch check
                    // never runs on a stale value.
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.FailureToWrite, " Failed to write Bank Address Register - " + response.ResponseString);

                    parms = new SQspiCommandParameters("Read Bank Address Register", _readRegisterCommand, 1, 1, 1, 0, 0, 0); // Command spec parms ...

                    response = _api.ReadDataFifo(parms, 0, 1, 1, out var data); // Issue Read Bank Address Register

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read Bank Address Register - " + response.ResponseString);

                    // Need to mask unusable bits 
                    var readBack = (byte) (data[0] & _parms.BankAddressRegisterMask); // Need to mask unused bits 7-5 & bit 1

                    if (BankRegister != readBack)
                        throw new ViperException(ErrorCodes.Mismatch, $"Failed to Set Bank Address Register - {data[0]}");

                    // Store the value of the Bank Address Register after programming
                    _parms.BankAddressRegisterAfterProgramming = data[0];
                }
                break;

                case JobOperation.Verify:
                {
                    parms = new SQspiCommandParameters("Read Bank Address Register", _readRegisterCommand, 1, 1, 1, 0, 0, 0); // Command spec parms ...

                    response = _api.ReadDataFifo(parms, 0, 1, 1, out var data); // Issue Read Bank Address Register

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read Bank Address Register - " + response.ResponseString);

                    // Need to mask unusable bits 
                    var readBack = (byte) (data[0] & _parms.BankAddressRegisterMask); // Need to mask unused bits 7-5 & bit 1

                    if (BankRegister != readBack)
                        throw new ViperException(ErrorCodes.Mismatch, $"Failed to Verify Bank Address Register - {BankRegister}");
                }
                break;

                // The zero value of JobOperation is used as debug mode: it only reads and logs,
                // and never writes.
                case default(JobOperation):    // Debug Mode
                {
                    parms = new SQspiCommandParameters("Read Bank Address Register", _readRegisterCommand, 1, 1, 1, 0, 0, 0); // Command spec parms ...
                    response = _api.ReadDataFifo(parms, 0, 1, 1, out rData);                  // Issue Read Bank Address Register

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read Bank Address Register - " + response.ResponseString);

                    Logger.Info($"Read - Bank Address Register: 0x{rData[0]:X2}");

                }
                break;
            }

        }

        /// <summary>
        /// Returns true when at least one error was added. Both checks can add an error in the same
        /// call.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool status = false;

            // OR with the mask equals the mask only when BankRegister has no bits outside it. For
            // example, with mask 0x1D, the value 0x02 gives 0x1F and is rejected.
            if ((BankRegister | _parms.BankAddressRegisterMask) != _parms.BankAddressRegisterMask)
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Bank Address Register - Value:0x{BankRegister:X2} - Usable bit Mask:0x{_parms.BankAddressRegisterMask:X2}"));

                status = true;
            }

            // Every bit set in the initial value must stay set. For example, with initial value
            // 0x01, the value 0x04 fails and 0x05 passes.
            if ((BankRegister & _defaultValue) != _defaultValue)
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Bank Address Register - Value:0x{BankRegister:X2} - Already programmed bits:0x{_defaultValue:X2}"));

                status = true;
            }

            return status;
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
