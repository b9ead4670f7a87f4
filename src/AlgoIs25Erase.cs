/*
 * Erases the user array of the device and, when the settings allow it, each unlocked information
 * row. NumUserPages picks the command: 4K sector erase (0x20) up to 256 pages, 64K block erase
 * (0xD8) above that, and the 4-byte block erase (0xDC) above 65536 pages. Each EraseDevice call is
 * followed by EndVerifyData, and a failing status throws an EraseFailure exception with the
 * address. Information rows are erased with opcode 0x64 only where their lock bit in the function
 * register (0x48) reads 0.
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
    public class AlgoIs25Erase : IRun, IOperation
    {
        /// <summary>
        /// Number of OTP pages per information row erase. It is multiplied by OtpPageSize to give
        /// the length passed to EraseDevice, and defaults to 1.
        /// </summary>
        private UInt32 _numberOfOtpPages;             // Parameter - How many OTP pages to erase

        private IAlgoFpgaV04 _apiV04;                  // stores API reference

        private AlgoIs25AlgorithmSettings _parms;      // Store parameters pointer

        public bool Optional => false;                  // This Run Object is optional

        public bool Enabled { get; set; }               // Enable/Disable Execution

        public string Name => "DALLARIA Erase operation";  // Name of Run Object

        public bool ModifiesDevice => true;             // Modify the Device

        public bool RunSerial => false;                 // Run this operation once per serial

        public AlgoIs25Erase(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms, UInt32 numberOfOtpPages = 1)
        {
            _apiV04 = api;
            _parms = parms;

            Enabled = true;
            _numberOfOtpPages = numberOfOtpPages;
        }

        public void Run()
        {
            if (_parms.NumUserPages <= 0b1_0000_0000)       // 256
            {
                var parms = new SQspiCommandParameters(
                    "Erase Command - 4K", 0x20, 1, 1, 1,                       // Opcode(8-bit) and 1-x-1 lines
                    cmdParms: 3, preBuffer: 0, postBuffer: 0,                  // Mode Enable (0)
                    cmdParmChkStart: 5, cmdParmChkMask: 6, cmdParmChkValue: 0xFFFF_FFFE, cmdParmChkTimout: UInt32.MaxValue);

                for (uint index = 0; index < _parms.NumUserPages / 16; index += 16)
                {
                    uint addr = index * 4096;

                    _apiV04.EraseDevice(parms, 16, 4096, addr, 4096);
                    var status = _apiV04.EndVerifyData();

                    if (status.Fail)
                        throw new ViperException(ErrorCodes.EraseFailure, string.Format(" {0} at address 0x{1:X} - status 0x{2:X8} ", status.ResponseString, addr, status.ResponseValue));
                }
            }
            else
            {
                // Default block count per EraseDevice call, used when NumUserPages is over 2048.
                var count64K = 16u;

                if (_parms.NumUserPages <= 0b1000_0000_0000)                // 2048
                {
                    // In this branch NumUserPages is over 256, so the count is at least 1 and the
                    // loop below always advances. Example: 1024 pages give 4, and 300 pages give
                    // 1.
                    count64K = (uint)(_parms.NumUserPages / 256);
                }

                var parms = new SQspiCommandParameters(
                    "Block Erase Command - 64K", 0xD8, 1, 1, 1,             // Opcode(8-bit) and 1-x-1 lines
                    cmdParms: 3, preBuffer: 0, postBuffer: 0,               // Mode Enable (0)
                    cmdParmChkStart: 5, cmdParmChkMask: 6, cmdParmChkValue: 0xFFFF_FFFE, cmdParmChkTimout: UInt32.MaxValue);

                // Above 65536 pages the 0xDC opcode replaces 0xD8, and cmdParms rises from 3 to 4.
                if (_parms.NumUserPages > 0b1_0000_0000_0000_0000)         // 64 K
                {
                    parms = new SQspiCommandParameters(
                        "4 Byte Block Erase Command - 64K", 0xDC, 1, 1, 1,     // Opcode(8-bit) and 1-x-1 lines
                        cmdParms: 4, preBuffer: 0, postBuffer: 0,              // Mode Enable (0)
                        cmdParmChkStart: 5, cmdParmChkMask: 6, cmdParmChkValue: 0xFFFF_FFFE, cmdParmChkTimout: UInt32.MaxValue);
                }

                // Counts 64K blocks and steps by count64K per call; the address is the block index
                // times 65536. Example: 8192 pages give 32 blocks, erased in two calls of 16
                // blocks each, at 0x0 and 0x100000.
                for (uint index = 0; index < _parms.NumUserPages / 256; index += count64K)
                {
                    uint addr = index * 65536;
                    _apiV04.EraseDevice(parms, count64K, 65536, addr, 65536);
                    // The status from EndVerifyData is checked after each call, so the loop stops
                    // at the first failing address.
                    var status = _apiV04.EndVerifyData();

                    if (status.Fail)
                        throw new ViperException(ErrorCodes.EraseFailure, string.Format(" {0} at address 0x{1:X} ", status.ResponseString, addr));
                }
            }

            // Information rows are touched only when InformationRowErasable is set; otherwise Run
            // ends after the user array.
            if (_parms.InformationRowErasable)
            {
                var parms = new SQspiCommandParameters(
                    "Row Erase CommandK", 0x64, 1, 1, 1,                           // Opcode(8-bit) and 1-x-1 lines
                    cmdParms: 3, preBuffer: 0, postBuffer: 0,                      // Mode Enable (0)
                    cmdParmChkStart: 5, cmdParmChkMask: 6, cmdParmChkValue: 0xFFFF_FFFE, cmdParmChkTimout: UInt32.MaxValue);

                var readParms = new SQspiCommandParameters("Read Function Register", 0x48, 1, 1, 1, 0, 0, 0); // Command spec parms ...
                // The lock bits come straight from the returned byte.
                var readResponse = _apiV04.ReadDataFifo(readParms, 0, 1, 1, out var data); // Issue Read Flash lock register command 
                if (readResponse.Fail)
                    throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read Function Register - " + readResponse.ResponseString);

                // The mask runs 0x10, 0x20, 0x40 and 0x80 for rows 0 to 3, the same bit layout
                // that AlgoIs25CheckInfoRowProtection checks.
                byte programmingIrLock = 0x10;
                for (uint ir = 0; ir < 4; ir++)
                {
                    // A row is erased only when its lock bit is 0; locked rows are skipped without
                    // an error.
                    if ((data[0] & programmingIrLock) == 0)
                    {
                        // Rows sit 4096 bytes apart. Example: row 2, with mask 0x40, starts at
                        // 0x2000.
                        uint addr = ir * 4096;

                        _apiV04.EraseDevice(parms, 1, (uint)(_numberOfOtpPages * _parms.OtpPageSize), addr, (uint)(_numberOfOtpPages * _parms.OtpPageSize));
                        var status = _apiV04.EndVerifyData();

                        if (status.Fail)
                            throw new ViperException(ErrorCodes.EraseFailure, string.Format(" {0} at address 0x{1:X} ", status.ResponseString, addr));
                    }

                    programmingIrLock <<= 1;
                }
            }
        }

        /// <summary>
        /// Validate and Test add no errors and return false, and the data methods below return
        /// null.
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
