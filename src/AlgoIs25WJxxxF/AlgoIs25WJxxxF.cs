/*
 * Erases, records and sets up the status registers of a serial flash device through an FPGA-backed
 * SPI API. Each class is a separate IRun/IOperation step built from the same API object and a
 * shared AlgoIs25AlgorithmSettings instance. That settings object supplies device geometry,
 * default and mask bytes and the job operation. It also receives the status bytes read before and
 * after programming. Every device exchange builds an SQspiCommandParameters, then either reads one
 * byte with ReadDataFifo or issues a write or erase and checks the response, throwing
 * ViperException on failure.
 */
using System;
using System.Collections.ObjectModel;

using AlgoApi;
using AlgoFoundation;

using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase;
using DataIO.Logger;

using ViperExceptions;

namespace AlgoDallariaIs25.AlgoIs25WJxxxF
{      
    /// <summary>
    /// Erases the user array in groups of blocks, then, when the settings allow it, erases the
    /// information-row pages whose bit in status register 2 is clear. Validate and Test report
    /// nothing.
    /// </summary>
    [Serializable]
    public class AlgoIs25WJxxxF_Erase : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Multiplier applied to OtpPageSize to get the byte count for each information-row erase;
        /// defaults to 1 in the constructor.
        /// </summary>
        private UInt32                         _numberOfOtpPages;
        /// <summary>
        /// Device API used for every erase and completion wait; it is not checked for null, so a
        /// null here fails on the first call in Run.
        /// </summary>
        private IAlgoFpgaV04                     _apiV04;        
        /// <summary>
        /// Shared settings read for NumUserPages, InformationRowErasable and OtpPageSize; this
        /// class only reads them.
        /// </summary>
        private AlgoIs25AlgorithmSettings      _parms;

        public bool Optional { get { return false; } }
        public bool Enabled  { get; set; }
        public string Name { get { return "DALLARIA Erase Information Row Operation"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }


        /// <summary>
        /// Stores the collaborators and enables the operation; no device traffic happens until Run.
        /// </summary>
        public AlgoIs25WJxxxF_Erase(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms, UInt32 numberOfOtpPages = 1)
        {
            _apiV04 = api;            
            _parms = parms;
            Enabled = true;

            _numberOfOtpPages = numberOfOtpPages;
        }

        public void Run()
        {
            // The same parameter object is reused for every block group below, so the command,
            // timings and readback mask values are fixed for the whole loop.
            string commandName = "Block Erase Command - 64K";
            SQspiCommandParameters cParms = new SQspiCommandParameters(
                commandName, DALLARIA_IS25_Commands.Block_Erase, 1, 1, 1, SpiDeviceOperation.Write_Only,
                DALLARIA_IS25_Timing.Block_Erase,
                DALLARIA_IS25_Timing.Ce_Pulse_Width,
                DALLARIA_IS25_Timing.Ce_Setup_Hold,
                DALLARIA_IS25_Timing.Ce_Deselect,
                0xFFFFFFFE,    // MaskBitValue
                0,         // CompareBitValue
                UInt32.MaxValue);       // ReadbackMaskValue

            // Blocks erased per EraseDevice call. Devices with more than 2048 user pages go 16
            // blocks at a time; smaller ones erase every block in a single call.
            UInt32 blockEraseCount = 16;
            // Here the step equals the total block count, so the loop below runs once. If
            // NumUserPages is below one block's page count, the step and the bound are both 0 and
            // no block erase is sent.
            if (_parms.NumUserPages <= 2048)
                blockEraseCount = (UInt32)(_parms.NumUserPages / DALLARIA_IS25_WJxxxF.USER_DEVICE_BLOCK_PAGE_COUNT);

            // The loop variable counts blocks, not bytes, and advances by blockEraseCount. For
            // example, with 40 blocks and the 16-block step it starts groups at blocks 0, 16 and
            // 32.
            for (UInt32 i = 0; i < _parms.NumUserPages / DALLARIA_IS25_WJxxxF.USER_DEVICE_BLOCK_PAGE_COUNT; i += blockEraseCount)
            {
                // Do erase, using multi-block erase command
                UInt32 block = i * DALLARIA_IS25_WJxxxF.USER_DEVICE_BLOCK_BYTE_COUNT;
                // Sends one erase for blockEraseCount blocks starting at the byte address of block
                // i. The block byte size is given both as the erase unit and as the length
                // argument.
                _apiV04.EraseDevice(cParms, blockEraseCount, DALLARIA_IS25_WJxxxF.USER_DEVICE_BLOCK_BYTE_COUNT, block, DALLARIA_IS25_WJxxxF.USER_DEVICE_BLOCK_BYTE_COUNT);
                // Waits for the erase to finish before the next group is issued. The next group's
                // command is therefore never sent while the device is still busy with the previous
                // one.
                spiApiResponse response = _apiV04.EndVerifyData(20000); // Timeout value of 20 seconds, will timeout in 20 secs if data not received back
                // The first failing group stops the operation; later groups are not attempted, and
                // the exception carries the failing byte address in hex.
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.Programming_Error, $"{response.ResponseString} at address 0x{block:X}");
                }              
            }


            // The information row is only touched when the settings mark it erasable; otherwise
            // Run ends after the user array.
            if (_parms.InformationRowErasable)
            {
                commandName = "Row Erase CommandK";
                cParms = new SQspiCommandParameters(
                    commandName, DALLARIA_IS25_Commands.InformationRowErase, 1, 1, 1, SpiDeviceOperation.Write_Only,
                    DALLARIA_IS25_Timing.Block_Erase,
                    DALLARIA_IS25_Timing.Ce_Pulse_Width,
                    DALLARIA_IS25_Timing.Ce_Setup_Hold,
                    DALLARIA_IS25_Timing.Ce_Deselect,
                    0xFFFFFFFE,    // MaskBitValue
                    0,         // CompareBitValue
                    UInt32.MaxValue);       // ReadbackMaskValue

                // Status register 2 is read once, before any page is erased, so every page
                // decision in the loop uses this single snapshot.
                commandName = "Read Status Register 2";
                SQspiCommandParameters readCommandParms = new SQspiCommandParameters(commandName, DALLARIA_IS25_Commands.Read_Status_Register2, 1, 1, 1, SpiDeviceOperation.Read_After_Write);

                // Reads one byte of status register 2 into statusRegister[0]. Only that byte is
                // used below.
                _apiV04.ReadDataFifo(readCommandParms, 0, 1, 1, out byte[] statusRegister);

                // Bit 3 of status register 2 maps to page 1, and each following page uses the next
                // higher bit: page 2 uses 0x10, page 3 uses 0x20, and so on.
                byte otpMask = 0x08;

                // Page 0 is always reserved for the protect / serial number data
                for (UInt32 otpPage = 1; otpPage < DALLARIA_IS25_WJxxxF.OTP_INFORMATION_ROW_PAGE_COUNT; otpPage++)
                {
                    // A page is erased only when its bit is clear; a set bit skips that page.
                    if ((statusRegister[0] & otpMask) == 0)
                    {
                        // Information-row pages are addressed at 0x1000-byte steps, e.g. page 3
                        // starts at 0x3000.
                        UInt32 otpAddress = otpPage * 0x1000;
                        // Erases one unit of _numberOfOtpPages × OtpPageSize bytes at the page
                        // address. The same product is passed as the length.
                        _apiV04.EraseDevice(cParms, 1, (UInt32)(_numberOfOtpPages * _parms.OtpPageSize), otpAddress, (UInt32)(_numberOfOtpPages * _parms.OtpPageSize));
                        spiApiResponse response = _apiV04.EndVerifyData(20000);
                        if (response.Fail)
                        {
                            throw new ViperException(ErrorCodes.Programming_Error, $"{response.ResponseString} at address 0x{otpAddress:X}");
                        }
                    }

                    // Shifting a byte: after page 5 (0x80) the mask becomes 0x00, so the test
                    // above is true for any later page.
                    otpMask <<= 1;
                }
            }
        }
        /// <summary>
        /// Returning false signals no validation errors, the same convention the status-register
        /// setup class uses when its checks pass.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)  { return false; }
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }        
    }
    // ################################################################
    /* 
     * Algorithm to read status register 1, 2, and 3    
     */
    [Serializable]
    public class AlgoIs25WJxxxF_ReadStatusRegisters : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04                    _api; 
        private AlgoIs25AlgorithmSettings       _parms;

        public bool Optional { get { return false; } }
        public string Name { get { return "Read Status Registers"; } }
        public bool ModifiesDevice { get { return false; } }
        public bool RunSerial { get { return false; } }
        public bool Enabled { get; set; }

        public AlgoIs25WJxxxF_ReadStatusRegisters(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            _api                = api;
            _parms              = parms;
            Enabled             = true;
        }

        /// <summary>
        /// Stores status registers 1, 2 and 3 in that order into StatusRegisterBeforeProgramming
        /// indexes 0, 1 and 2. The settings array must therefore hold at least three bytes. Nothing
        /// is written to the device, matching ModifiesDevice returning false.
        /// </summary>
        public void Run()
        {
            SQspiCommandParameters readCommandParms = new SQspiCommandParameters(
                "Read Status Register 1", DALLARIA_IS25_Commands.Rd_Status_Reg1, 1, 1, 1, SpiDeviceOperation.Read_After_Write);

            _api.ReadDataFifo(readCommandParms, 0, 1, 1, out byte[] statusRegister);
            // Only the first returned byte is kept; each read requests a single byte.
            _parms.StatusRegisterBeforeProgramming[0] = statusRegister[0];


            readCommandParms = new SQspiCommandParameters(
                "Read Status Register 2", DALLARIA_IS25_Commands.Read_Status_Register2, 1, 1, 1, SpiDeviceOperation.Read_After_Write);

            _api.ReadDataFifo(readCommandParms, 0, 1, 1, out byte[] readStatusRegister2Values);
            _parms.StatusRegisterBeforeProgramming[1] = readStatusRegister2Values[0];


            readCommandParms = new SQspiCommandParameters(
                "Read Status Register 3", DALLARIA_IS25_Commands.Read_Status_Register3, 1, 1, 1, SpiDeviceOperation.Read_After_Write);

            _api.ReadDataFifo(readCommandParms, 0, 1, 1, out byte[] readStatusRegister3Values);
            _parms.StatusRegisterBeforeProgramming[2] = readStatusRegister3Values[0];

        }

        public bool Validate(Collection<DriverValidationError> errors) { return false; }
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
    // ################################################################
    /* 
     * Algorithm to write, verify or read status register 1, 2, and 3
     */
    [Serializable]
    public class AlgoIs25WJxxxF_StatusRegister3Byte : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04               _api;        
        private AlgoIs25AlgorithmSettings  _parms;

        public bool Optional { get { return false; } }
        public string Name { get { return "Device Status Registers Setup"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }
        public bool Enabled { get; set; }       

        /// <summary>
        /// Configured byte for status register 1, shown in hex. Validate rejects any bit outside
        /// Is25StatusRegisterMask[0].
        /// </summary>
        [Configurable("Status Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWriteReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg1 { get; set; }

        [Configurable("Status Register 2 (Bit: 15-8)", ConfigurationAccess.ReadWriteReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg2 { get; set; }

        [Configurable("Status Register 3 (Bit: 23-16)", ConfigurationAccess.ReadWriteReadWrite, "See Notes for more info... ", ConfigurationPresentation.Hex)]
        public byte StatusReg3 { get; set; }

        /// <summary>
        /// Seeds the three configurable bytes from Is25StatusRegisterDefault, so an unedited
        /// operation programs and verifies the defaults.
        /// </summary>
        public AlgoIs25WJxxxF_StatusRegister3Byte(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter)
        {
            _api                = api;
            _parms              = parameter;
            Enabled             = true;

            StatusReg1      = _parms.Is25StatusRegisterDefault[0];
            StatusReg2      = _parms.Is25StatusRegisterDefault[1];
            StatusReg3      = _parms.Is25StatusRegisterDefault[2];
        }

        /// <summary>
        /// Chooses the work from the shared JobOperation. Program writes then verifies, Verify only
        /// compares, and None reads back into the properties. Any other value does nothing.
        /// </summary>
        public void Run()
        {
            SQspiCommandParameters cParms;

            switch(_parms.JobOperation)
            {
                // Registers are written in the order 3, 1, 2, each with the non-volatile write
                // timing. A failed write throws before the later registers are written.
                case JobOperation.Program:
                    Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);
                    cParms = new SQspiCommandParameters(
                        "Write Status Register 3", DALLARIA_IS25_Commands.Wr_Status_Reg3, 1, 1, 1, SpiDeviceOperation.Read_After_Write,
                        DALLARIA_IS25_Timing.Write_Non_Volatile,
                        DALLARIA_IS25_Timing.Ce_Pulse_Width,
                        DALLARIA_IS25_Timing.Ce_Setup_Hold,
                        DALLARIA_IS25_Timing.Ce_Deselect,
                        0xFFFFFFFC,    
                        0,         
                        UInt32.MaxValue);       

                    // Sends the single configured byte for register 3 at offset 0; the response is
                    // checked before moving on to register 1.
                    spiApiResponse response = _api.WriteCmdFifoData(cParms, 0, new byte[] { StatusReg3 }, true, true);
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.Write_Error, $" Failed to write Status Register 3 - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");


                    cParms = new SQspiCommandParameters(
                       "Write Status Register 1", DALLARIA_IS25_Commands.Wr_Status_Reg1, 1, 1, 1, SpiDeviceOperation.Read_After_Write,
                       DALLARIA_IS25_Timing.Write_Non_Volatile,
                       DALLARIA_IS25_Timing.Ce_Pulse_Width,
                       DALLARIA_IS25_Timing.Ce_Setup_Hold,
                       DALLARIA_IS25_Timing.Ce_Deselect,
                       0xFFFFFFFC,
                       0,
                       UInt32.MaxValue);

                    response = _api.WriteCmdFifoData(cParms, 0, new byte[] { StatusReg1 }, true, true);
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.Write_Error, $" Failed to write Status Register 1 - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");


                    cParms = new SQspiCommandParameters(
                       "Write Status Register 2", DALLARIA_IS25_Commands.Write_Status_Register2, 1, 1, 1, SpiDeviceOperation.Read_After_Write,
                       DALLARIA_IS25_Timing.Write_Non_Volatile,
                       DALLARIA_IS25_Timing.Ce_Pulse_Width,
                       DALLARIA_IS25_Timing.Ce_Setup_Hold,
                       DALLARIA_IS25_Timing.Ce_Deselect,
                       0xFFFFFFFC,    // MaskBitValue
                       0,         // CompareBitValue
                       UInt32.MaxValue);       // ReadbackMaskValue

                    response = _api.WriteCmdFifoData(cParms, 0, new byte[] { StatusReg2 }, true, true);
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.Write_Error, $" Failed to write Status Register 2 - Status:0x{response.ResponseValue:X8} - {response.ResponseString}");

                    // Reads back all three registers after writing, so Program fails with
                    // Verify_Error if the device does not hold the configured bits.
                    VerifyStatusRegister();

                    break;


                // Checks the device against the configured bytes without writing anything.
                case JobOperation.Verify:
                    VerifyStatusRegister();
                    break;


                // Reads each register, logs it and overwrites the configurable property with the
                // raw value, unmasked. The three values are then copied into
                // StatusRegisterAfterProgramming.
                case JobOperation.None:
                    cParms = new SQspiCommandParameters(
                     "Read Status Register 1", DALLARIA_IS25_Commands.Rd_Status_Reg1, 1, 1, 1, SpiDeviceOperation.Read_After_Write);

                    _api.ReadDataFifo(cParms, 0, 1, 1, out byte[] readbackArray);

                    Logger.Info($"Read - Status Register 1: 0x{readbackArray[0]:X2}");
                   
                    // Because the property is replaced, a later Verify or Program on this same
                    // instance uses the value just read, not the default.
                    StatusReg1 = readbackArray[0];


                    cParms = new SQspiCommandParameters(
                        "Read Status Register 2", DALLARIA_IS25_Commands.Read_Status_Register2, 1, 1, 1, SpiDeviceOperation.Read_After_Write);

                    _api.ReadDataFifo(cParms, 0, 1, 1, out byte[] readbackArray2);
                    Logger.Info($"Read - Status Register 2: 0x{readbackArray2[0]:X2}");

                    StatusReg2 = readbackArray2[0];


                    cParms = new SQspiCommandParameters(
                       "Read Status Register 3", DALLARIA_IS25_Commands.Read_Status_Register3, 1, 1, 1, SpiDeviceOperation.Read_After_Write);

                    _api.ReadDataFifo(cParms, 0, 1, 1, out byte[] readbackArray3);
                    Logger.Info($"Read - Status Register 3: 0x{readbackArray3[0]:X2}");

                    StatusReg3 = readbackArray3[0];

                    _parms.StatusRegisterAfterProgramming[0] = StatusReg1;
                    _parms.StatusRegisterAfterProgramming[1] = StatusReg2;
                    _parms.StatusRegisterAfterProgramming[2] = StatusReg3;
                    break;
            }
        }


        /// <summary>
        /// Compares each register with its configured byte after masking the readback with
        /// Is25StatusRegisterMask, checking registers 1, 2 and 3 in order. Each masked value is
        /// stored in StatusRegisterAfterProgramming before the next register is read. A mismatch on
        /// register 2 therefore leaves register 1's value recorded.
        /// </summary>
        private void VerifyStatusRegister()
        {
            SQspiCommandParameters cParms = new SQspiCommandParameters(
                "Read Status Register 1", DALLARIA_IS25_Commands.Rd_Status_Reg1, 1, 1, 1, SpiDeviceOperation.Read_After_Write);

            _api.ReadDataFifo(cParms, 0, 1, 1, out byte[] ReadbackArray);

            // Masking drops bits outside the usable mask. For example, mask 0x7C and readback 0x42
            // give 0x40, which matches a configured 0x40.
            byte actual = (byte)(ReadbackArray[0] & _parms.Is25StatusRegisterMask[0]);
            if (StatusReg1 != actual)
                throw new ViperException(ErrorCodes.Verify_Error, $"Status Register 1 - Bit:[7-0] - Expected:0x{StatusReg1:X} - Actual:0x{actual:X}");

            // The stored value is the masked one, unlike the None path, which stores raw reads.
            _parms.StatusRegisterAfterProgramming[0] = actual;
    
            
            cParms = new SQspiCommandParameters(
                "Read Status Register 2", DALLARIA_IS25_Commands.Read_Status_Register2, 1, 1, 1, SpiDeviceOperation.Read_After_Write);

            _api.ReadDataFifo(cParms, 0, 1, 1, out byte[] ReadbackArray2);
            actual = (byte)(ReadbackArray2[0] & _parms.Is25StatusRegisterMask[1]);
            if (StatusReg2 != actual)
                throw new ViperException(ErrorCodes.Verify_Error, $"Status Register 2 - Bit:[7-0] - Expected:0x{StatusReg2:X} - Actual:0x{actual:X}");

            _parms.StatusRegisterAfterProgramming[1] = actual;
    

            cParms = new SQspiCommandParameters(
               "Read Status Register 3", DALLARIA_IS25_Commands.Read_Status_Register3, 1, 1, 1, SpiDeviceOperation.Read_After_Write);

            _api.ReadDataFifo(cParms, 0, 1, 1, out byte[] ReadbackArray3);
            actual = (byte)(ReadbackArray3[0] & _parms.Is25StatusRegisterMask[2]);
            if(StatusReg3 != actual)
                throw new ViperException(ErrorCodes.Verify_Error, $"Status Register 3 - Bit:[7-0] - Expected:0x{StatusReg3:X} - Actual:0x{actual:X}");

            _parms.StatusRegisterAfterProgramming[2] = actual;
        }

        /// <summary>
        /// Returns true when any configured byte has a bit outside its register's mask. All three
        /// registers are checked, so every problem is added to errors in one pass, each with code
        /// 200.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) 
        {
            bool error = false;

            // OR-ing the value into the mask changes the mask only when the value has an extra
            // bit. For example, mask 0x7C with value 0x82 gives 0xFE, which is rejected. Such a
            // value could never equal the masked readback in VerifyStatusRegister.
            if ((StatusReg1 | _parms.Is25StatusRegisterMask[0]) != _parms.Is25StatusRegisterMask[0])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 1 - Value:0x{StatusReg1:X2} - Usable bit Mask:0x{_parms.Is25StatusRegisterMask[0]:X2}"));
                error = true;
            }

            if ((StatusReg2 | _parms.Is25StatusRegisterMask[1]) != _parms.Is25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 2 - Value:0x{StatusReg2:X2} - Usable bit Mask:0x{_parms.Is25StatusRegisterMask[1]:X2}"));
                error = true;
            }

            if ((StatusReg3 | _parms.Is25StatusRegisterMask[2]) != _parms.Is25StatusRegisterMask[2])
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Status Register 3 - Value:0x{StatusReg3:X2} - Usable bit Mask:0x{_parms.Is25StatusRegisterMask[2]:X2}"));
                error = true;
            }
            return error; 
        }
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
    // ################################################################
}
