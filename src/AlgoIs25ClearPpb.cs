/*
 * Clears the persistent protection bits of the device, first unlocking them with a stored password
 * when the object is built for password mode. Run reads the ASP register to set the top/bottom
 * flag. In password mode it reads the ASP register again, and when bit 2 is clear it sends the
 * reversed password with opcode 0xE9 and confirms the unlock by reading the PPB lock bit with
 * opcode 0xA7. Every path that does not throw ends by sending the clear command 0xE4 with no data
 * bytes.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoApi;
using System.Linq;

namespace AlgoDallariaIs25
{
    [Serializable]
    public class AlgoIs25ClearPpb : IRun, IOperation
    {
        private byte _readPpbCommand = 0xE2;

        private IAlgoFpgaV04 _api;                       // stores API reference
        private AlgoIs25AlgorithmSettings _parms;        // Store parameters pointer

        /// <summary>
        /// Set only by the constructor. The default of false skips the ASP check and the unlock
        /// entirely.
        /// </summary>
        private bool _passwordEnabled;
        private long _numberOfPpbRegisters;
        private bool _parameterBlockAtBottom;

        public bool Optional => true;                  // This Run Object is optional

        public string Name => "Clear PPB";             // Name of Run Object

        public bool ModifiesDevice => true;            // Modify the Flash Device

        public bool RunSerial => false;                // Run this operation once per serial

        public bool Enabled { get; set; }              // Enable/Disable Execution

        public AlgoIs25ClearPpb(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms, bool passwordEnabled = false)
        {
            _api = api;
            _parms = parms;

            Enabled = true;
            _passwordEnabled = passwordEnabled;
        }
        public void Run()
        {
            // Reads two ASP register bytes on every run, whether or not password mode is on, and
            // throws if that read fails.
            _parameterBlockAtBottom = TopBottomBitAtBottom();

            if (_passwordEnabled)
            {
                var parms = new SQspiCommandParameters("Read ASP Register", 0x2B, 1, 1, 1, 0, 0, 0); // Command spec parms ...
                spiApiResponse response = _api.ReadDataFifo(parms, 0, 1, 1, out byte[] data); // Issue Read Flash lock register command

                if (response.Fail)
                    throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read Advanced Sector Protection Register - " + response.ResponseString);

                // True only when bit 2 of the ASP byte is 0: OR-ing with 0xFB sets every other
                // bit, so the result equals 0xFB exactly when bit 2 is clear. Example: 0x02 gives
                // 0xFB and unlocks; 0x06 gives 0xFF and goes straight to the clear.
                if ((data[0] | 0b1111_1011) == 0b1111_1011)
                {
                    // The password bytes are sent last byte first. Reverse comes from System.Linq
                    // and ToArray builds a new array, so the array in the settings keeps its
                    // order.
                    var key = _parms.Ref.Password.Reverse().ToArray();
                    var unlockParms = new SQspiCommandParameters("Unlock Password Operation", 0xE9, 1, 1, 1, 0, 0, 0); // Command spec parms ...
                    spiApiResponse writeResponse = _api.WriteCmdFifoData(unlockParms, 0, key, true, true);    // Issue Password Unlock

                    if (writeResponse.Fail)
                        throw new ViperException(ErrorCodes.FailureToWrite, $"Failed to send password unlock command - Status:0x{writeResponse.ResponseValue:X8} - {writeResponse.ResponseString}");

                    var readBackParms = new SQspiCommandParameters("Read PPB Lock Bit", 0xA7, 1, 1, 1, 0, 0, 0); // Command spec parms ...
                    spiApiResponse readBackResponse = _api.ReadDataFifo(readBackParms, 0, 1, 1, out data);

                    if (readBackResponse.Fail)
                        throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read PPB Lock Bit - " + readBackResponse.ResponseString);

                    // Bit 0 of the PPB lock register must read 1 after the unlock. If it reads 0,
                    // the routine stops before trying to clear.
                    if((data[0] | 0b1111_1110) == 0b1111_1110)
                        throw new ViperException(ErrorCodes.Mismatch, $"The Device is in Password Protection Mode, password unlock command failed to unlock the PPB Lock Bit - Lock Register:0x{data[0]:X}");
                }

            }

            // Its completion check uses value 0xFC and timeout 0xFF, unlike the 0xFFFF_FFFE and
            // UInt32.MaxValue used by the register writes in the other files here.
            var parms1 = new SQspiCommandParameters(
                "Clear PPB", 0xE4, 1, 1, 1,                                    // Opcode(8-bit) and 1-x-1 lines
                cmdParms: 0, preBuffer: 0, postBuffer: 0,                      // Mode Enable (0)
                cmdParmChkStart: 5, cmdParmChkMask: 6, cmdParmChkValue: 0xFC, cmdParmChkTimout: 0xFF);

            // The command carries no data bytes, so an empty array is passed.
            spiApiResponse response1 = _api.WriteCmdFifoData(parms1, 0, new byte[] { }, true, true);    // Issue Clear PPB Bits

            if (response1.Fail)
                throw new ViperException(ErrorCodes.FailureToWrite, $" Failed to clear Persistent Protection Bits - Status: {response1.ResponseValue:X}");

        }

        private bool TopBottomBitAtBottom()
        {
            var parms = new SQspiCommandParameters("Read ASP Register", 0x2B, 1, 1, 1, 0, 0, 0); // Command spec parms ...
            spiApiResponse response = _api.ReadDataFifo(parms, 0, 1, 2, out byte[] data); // Issue Read ASP Register

            if (response.Fail)
                throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read Advanced Sector Protection Register - " + response.ResponseString);

            // Returns true when bit 7 of the second ASP byte is set: OR-ing with 0x7F leaves the
            // result at 0x7F only when that bit is 0. Example: 0x80 gives 0xFF and true; 0x3F
            // gives 0x7F and false.
            return (data[1] | 0b0111_1111) != 0b0111_1111;
        }
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put return null and carry no data in either direction.
        /// </summary>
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
