/*
 * Writes chosen values into the three status registers of the device and reads each one back to
 * confirm it took. Run handles register 1, then 2, then 3, each as a write followed by a read. It
 * throws on the first failed transfer or mismatch, so a later register is never touched once an
 * earlier one fails. Each read-back is masked before the comparison, using the per-register masks
 * from the settings and, for register 2, an extra constructor mask, so bits outside those masks
 * never cause a mismatch.
 */
namespace AlgoDallariaIs25.AlgoIs25WJxxxF
{
    using System;
    using DataIO.Logger;
    using AlgoApi;
    using AlgoFoundation;
    using System.Collections.ObjectModel;
    using DataIO.Viper.DriverInterface.Driver;
    using ViperExceptions;
    using AlgoDallariaIs25.AlgoIs25xXxxx;

    [Serializable]
    public class AlgoIs25WJxxxF_ClearStatusRegister3Byte : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;
        /// <summary>
        /// These are the values to write into status registers 1, 2 and 3. They are also the
        /// expected read-back after masking, so each one must fit within its mask to verify.
        /// </summary>
        private byte _clearValue1;
        private byte _clearValue2;
        private byte _clearValue3;
        /// <summary>
        /// The default 0xC7 drops bits 3 to 5 of register 2 from the comparison. FootNotes lists
        /// those bits as the IRL lock bits (register bits 11 to 13), marked OTP.
        /// </summary>
        private byte _maskOtpBitsRegister2;


        public bool Optional
        {
            get { return false; }
        }

        public string Name
        {
            get { return "Clear Status Register 1, 2 and 3"; }
        }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        public AlgoIs25WJxxxF_ClearStatusRegister3Byte(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms, byte clearValue1 = 0, byte clearValue2 = 0, byte clearValue3 = 0, byte maskOtpBitsRegister2 = 0xC7)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _clearValue3 = clearValue3;
            _maskOtpBitsRegister2 = maskOtpBitsRegister2;
        }

        public void Run()
        {
            // Write The Status Register 1
            SQspiCommandParameters command = new SQspiCommandParameters("Write Status Register 1", DALLARIA_IS25_Commands.Wr_Status_Reg1, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFF_FFFE, 0, 0xFFFF_FFFF);
            spiApiResponse response = _api.WriteCmdFifoData(command, 0, new[] { _clearValue1 }, true, true);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.UnSupportedOperation, $"Failed to write Status Register 1 - Status: 0x{response.ResponseValue:X}");
            }

            // Verify the Status Register 1
            command = new SQspiCommandParameters("Read Status Register 1", DALLARIA_IS25_Commands.Rd_Status_Reg1, 1, 1, 1);
            byte[] buffer;
            response = _api.ReadDataFifo(command, 0, 1, 1, out buffer);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.UnSupportedOperation, $"Failed to Read Status Register 1 - {response.ResponseString}");
            }
            // Only the bits in Is25StatusRegisterMask[0] are compared. With the mask 0xFC set in
            // Init, bits 0 and 1 of the read value are ignored.
            if (_clearValue1 != (buffer[0] & _parms.Is25StatusRegisterMask[0]))
            {
                throw new ViperException(ErrorCodes.UnSupportedOperation, $"Status Register 1 - Bit:[7-0] - Expected:0x{_clearValue1:X} - Actual:0x{buffer[0]:X}");
            }

            // Write The Status Register 2
            command = new SQspiCommandParameters("Write Status Register 2", DALLARIA_IS25_Commands.Write_Status_Register2, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFF_FFFE, 0, 0xFFFF_FFFF);
            response = _api.WriteCmdFifoData(command, 0, new[] { _clearValue2 }, true, true);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.UnSupportedOperation, $"Failed to write Status Register 2 - Status: 0x{response.ResponseValue:X}");
            }

            // Verify the Status Register 2
            command = new SQspiCommandParameters("Read Status Register 2", DALLARIA_IS25_Commands.Read_Status_Register2, 1, 1, 1);
            byte[] buffer2;
            response = _api.ReadDataFifo(command, 0, 1, 1, out buffer2);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.UnSupportedOperation, $"Failed to Read Status Register 2 - {response.ResponseString}");
            }
            // Two masks apply here. With the Init values, 0xC7 & 0x7A leaves 0x42, so a read of
            // 0x3A (lock bits 0x38 plus 0x02) reduces to 0x02 and matches the expected 0x02.
            if (_clearValue2 != (buffer2[0] & _maskOtpBitsRegister2 & _parms.Is25StatusRegisterMask[1]))
            {
                throw new ViperException(ErrorCodes.UnSupportedOperation, $"Status Register 1 - Bit:[7-0] - Expected:0x{_clearValue2:X} - Actual:0x{buffer2[0]:X}");
            }

            // Write The Status Register 3
            command = new SQspiCommandParameters("Write Status Register 3", DALLARIA_IS25_Commands.Wr_Status_Reg3, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFF_FFFE, 0, 0xFFFF_FFFF);
            response = _api.WriteCmdFifoData(command, 0, new[] { _clearValue3 }, true, true);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.UnSupportedOperation, $"Failed to write Status Register 2 - Status: 0x{response.ResponseValue:X}");
            }

            // Verify the Status Register 3
            command = new SQspiCommandParameters("Read Status Register 2", DALLARIA_IS25_Commands.Read_Status_Register3, 1, 1, 1);
            byte[] buffer3;
            response = _api.ReadDataFifo(command, 0, 1, 1, out buffer3);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.UnSupportedOperation, $"Failed to Read Status Register 3 - {response.ResponseString}");
            }
            // With the Init mask 0xE0 only bits 5 to 7 count. The expected 0x40 from Init is the
            // bit that FootNotes gives as the default output driver strength (bits 22 to 21 = 10).
            if (_clearValue3 != (buffer3[0] & _parms.Is25StatusRegisterMask[2]))
            {
                throw new ViperException(ErrorCodes.UnSupportedOperation, $"Status Register 1 - Bit:[7-0] - Expected:0x{_clearValue3:X} - Actual:0x{buffer3[0]:X}");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false; // no errors
        }

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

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
