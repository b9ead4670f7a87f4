/*
 * Programs, verifies or dumps eight one-byte configuration registers of a QSPI device through the
 * IAlgoFpgaV04 API, and the job operation in the shared AlgoIs25AlgorithmSettings decides which.
 * Eight configurable byte properties hold the values, each tied to one register address from 0x0B
 * down to 0x00, and Validate checks them against allowed value sets without touching the device.
 * On Program, Run writes all eight in a fixed order and then calls VerifyRegister, which reads
 * each one back, compares it with its property and copies the read byte into the settings'
 * ConfigRegisterAfterProgramming array. On Verify only that read-back runs, and with no job
 * operation the registers are just read and logged. Any failed SPI call or mismatch ends the run
 * with a ViperException.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoDallariaIs25.AlgoIs25xXxxx
{
    [Serializable]
    public class AlgoIs25xXxxxConfigurationRegister : IRun, IOperation
    {
        /// <summary>
        /// Shared by all instances; in this class it is used only to log the values read back when
        /// no job operation is set.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Driver used for every register write and read; assigned once in the constructor.
        /// </summary>
        private IAlgoFpgaV04 _api;
        /// <summary>
        /// Shared job settings: supplies JobOperation to Run and NumUserPages to Validate, and
        /// receives the verified register bytes from VerifyRegister.
        /// </summary>
        private AlgoIs25AlgorithmSettings _parms;

        /// <summary>
        /// Copy of initValue1 kept separately from ConfigReg1, so Validate can still compare bit 7
        /// against the starting value after the property has been changed.
        /// </summary>
        private byte _default1;

        public bool Optional => true;
        public string Name { get => "Configuration Register"; }
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        /// <summary>
        /// The eight ConfigRegN properties map in order to addresses 0x0B, 0x0A, 0x07, 0x06, 0x05,
        /// 0x03, 0x01 and 0x00; the write sequence, both read sequences and the
        /// ConfigRegisterAfterProgramming indices 0 to 7 all repeat that order, so changing one
        /// mapping means changing every place.
        /// </summary>
        [Configurable("Configuration Register: 0x0B (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ")]
        public byte ConfigReg1 { get; set; }

        [Configurable("Configuration Register: 0x0A (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ")]
        public byte ConfigReg2 { get; set; }

        [Configurable("Configuration Register: 0x07 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ")]
        public byte ConfigReg3 { get; set; }

        [Configurable("Configuration Register: 0x06 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ")]
        public byte ConfigReg4 { get; set; }

        [Configurable("Configuration Register: 0x05 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ")]
        public byte ConfigReg5 { get; set; }

        [Configurable("Configuration Register: 0x03 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ")]
        public byte ConfigReg6 { get; set; }

        [Configurable("Configuration Register: 0x01 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ")]
        public byte ConfigReg7 { get; set; }

        [Configurable("Configuration Register: 0x00 (Bit: 7-0)", ConfigurationAccess.ReadWrite, "See Notes for more info... ")]
        public byte ConfigReg8 { get; set; }

        /// <summary>
        /// Every register value defaults to 0 when not given, and the instance starts enabled. With
        /// those zero defaults Validate rejects ConfigReg3, ConfigReg4, ConfigReg5, ConfigReg6 and
        /// ConfigReg8, so a usable instance needs explicit initial values for them.
        /// </summary>
        public AlgoIs25xXxxxConfigurationRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms,
                                                    byte initValue1 = 0, byte initValue2 = 0, byte initValue3 = 0, byte initValue4 = 0, byte initValue5 = 0, byte initValue6 = 0, byte initValue7 = 0, byte initValue8 = 0)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
            ConfigReg1 = initValue1;
            ConfigReg2 = initValue2;
            ConfigReg3 = initValue3;
            ConfigReg4 = initValue4;
            ConfigReg5 = initValue5;
            ConfigReg6 = initValue6;
            ConfigReg7 = initValue7;
            ConfigReg8 = initValue8;
            // Only the first initial value is remembered; it becomes the reference for the bit-7
            // rule in Validate.
            _default1 = initValue1;
        }

        /// <summary>
        /// Chooses the work from _parms.JobOperation: Program writes then verifies, Verify only
        /// reads back and compares, None reads and logs, and any other value does nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:

                    // One command description serves all eight writes; the register address and a
                    // one-byte payload are passed per call. Its numeric fields are handed to the
                    // driver as they stand.
                    SQspiCommandParameters writeCmdParms = new SQspiCommandParameters("Write Configuration Register", 0xB1, 1, 1, 1, 4, 0, 0, 5, 6, 0xFFFFFFFE);

                    // Writes go from 0x0B downwards; a failed write throws at once, so the
                    // registers after it stay unwritten and no read-back happens.
                    spiApiResponse sta1 = _api.WriteCmdFifoData(writeCmdParms, 0xB, new byte[] { ConfigReg1 }, true, true);

                    if (sta1.Fail)
                    {
                        throw new ViperException(ErrorCodes.ProgramFailed, $" Failed to write Configuration Register (0x0B) - Status: {sta1.ResponseValue:X}");
                    }

                    spiApiResponse sta2 = _api.WriteCmdFifoData(writeCmdParms, 0xA, new byte[] { ConfigReg2 }, true, true);

                    if (sta2.Fail)
                    {
                        throw new ViperException(ErrorCodes.ProgramFailed, $" Failed to write Configuration Register (0x0A)- Status: {sta2.ResponseValue:X}");
                    }

                    spiApiResponse sta3 = _api.WriteCmdFifoData(writeCmdParms, 0x07, new byte[] { ConfigReg3 }, true, true);

                    if (sta3.Fail)
                    {
                        throw new ViperException(ErrorCodes.ProgramFailed, $" Failed to write Configuration Register (0x07)- Status: {sta3.ResponseValue:X}");
                    }
                    spiApiResponse sta4 = _api.WriteCmdFifoData(writeCmdParms, 0x06, new byte[] { ConfigReg4 }, true, true);

                    if (sta4.Fail)
                    {
                        throw new ViperException(ErrorCodes.ProgramFailed, $" Failed to write Configuration Register (0x06)- Status: {sta4.ResponseValue:X}");
                    }

                    spiApiResponse sta5 = _api.WriteCmdFifoData(writeCmdParms, 0x05, new byte[] { ConfigReg5 }, true, true);

                    if (sta5.Fail)
                    {
                        throw new ViperException(ErrorCodes.ProgramFailed, $" Failed to write Configuration Register (0x05)- Status: {sta5.ResponseValue:X}");
                    }

                    spiApiResponse sta6 = _api.WriteCmdFifoData(writeCmdParms, 0x03, new byte[] { ConfigReg6 }, true, true);

                    if (sta6.Fail)
                    {
                        throw new ViperException(ErrorCodes.ProgramFailed, $" Failed to write Configuration Register (0x03)- Status: {sta6.ResponseValue:X}");
                    }

                    spiApiResponse sta7 = _api.WriteCmdFifoData(writeCmdParms, 0x01, new byte[] { ConfigReg7 }, true, true);

                    if (sta7.Fail)
                    {
                        throw new ViperException(ErrorCodes.ProgramFailed, $" Failed to write Configuration Register (0x01)- Status: {sta7.ResponseValue:X}");
                    }

                    spiApiResponse sta8 = _api.WriteCmdFifoData(writeCmdParms, 0x00, new byte[] { ConfigReg8 }, true, true);

                    if (sta8.Fail)
                    {
                        throw new ViperException(ErrorCodes.ProgramFailed, $" Failed to write Configuration Register (0x00)- Status: {sta8.ResponseValue:X}");
                    }

                    // Runs only after all eight writes succeeded, confirming the device now holds
                    // the property values and recording them in the settings.
                    VerifyRegister();

                    break;

                // Compares the device with the current property values without writing anything,
                // so the registers must already have been programmed with those same values.
                case JobOperation.Verify:

                    VerifyRegister();

                    break;

                // With no job operation the registers are only read and logged at Info level;
                // nothing is compared and ConfigRegisterAfterProgramming is left unchanged.
                case JobOperation.None:

                    // Built the same way as the read description in VerifyRegister, and reused
                    // here for all eight reads in the same address order as the writes.
                    SQspiCommandParameters readcmdParameters = new SQspiCommandParameters("Read Configuration Register", 0xB5, 1, 1, 1, 4, 0, 0, 8);

                    spiApiResponse r1 = _api.ReadDataFifo(readcmdParameters, 0xB, 1, 1, out byte[] data1);

                    if (r1.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x0B) - " + r1.ResponseString);
                    }
                    else
                    {
                        // data1[0] is read only when the call did not fail, so a successful
                        // response is relied on to return at least one byte.
                        Logger.Info($"Read - Configuration Register (0x0B): 0x{data1[0]:X2}");
                    }

                    spiApiResponse r2 = _api.ReadDataFifo(readcmdParameters, 0xA, 1, 1, out byte[] data2);

                    if (r2.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x0A) - " + r2.ResponseString);
                    }
                    else
                    {
                        Logger.Info($"Read - Configuration Register (0x0A): 0x{data2[0]:X2}");
                    }

                    spiApiResponse r3 = _api.ReadDataFifo(readcmdParameters, 0x07, 1, 1, out byte[] data3);

                    if (r3.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x07) - " + r3.ResponseString);
                    }
                    else
                    {
                        Logger.Info($"Read - Configuration Register (0x07): 0x{data3[0]:X2}");
                    }

                    spiApiResponse r4 = _api.ReadDataFifo(readcmdParameters, 0x06, 1, 1, out byte[] data4);

                    if (r4.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x06) - " + r4.ResponseString);
                    }
                    else
                    {
                        Logger.Info($"Read - Configuration Register (0x06): 0x{data4[0]:X2}");
                    }

                    spiApiResponse r5 = _api.ReadDataFifo(readcmdParameters, 0x05, 1, 1, out byte[] data5);

                    if (r5.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x05) - " + r5.ResponseString);
                    }
                    else
                    {
                        Logger.Info($"Read - Configuration Register (0x05): 0x{data5[0]:X2}");
                    }

                    spiApiResponse r6 = _api.ReadDataFifo(readcmdParameters, 0x03, 1, 1, out byte[] data6);

                    if (r6.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x03) - " + r6.ResponseString);
                    }
                    else
                    {
                        Logger.Info($"Read - Configuration Register (0x03): 0x{data6[0]:X2}");
                    }

                    spiApiResponse r7 = _api.ReadDataFifo(readcmdParameters, 0x01, 1, 1, out byte[] data7);

                    if (r7.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x01) - " + r7.ResponseString);
                    }
                    else
                    {
                        Logger.Info($"Read - Configuration Register (0x01): 0x{data7[0]:X2}");
                    }

                    spiApiResponse r8 = _api.ReadDataFifo(readcmdParameters, 0x00, 1, 1, out byte[] data8);

                    if (r8.Fail)
                    {
                        throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x00) - " + r8.ResponseString);
                    }
                    else
                    {
                        Logger.Info($"Read - Configuration Register (0x00): 0x{data8[0]:X2}");
                    }

                    break;

                // Any other job operation leaves the device untouched.
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads the registers back in the order Run writes them. For each one, a failed read
        /// throws ReadDataFailed and a value that differs from its ConfigReg property throws
        /// VerifyFailed; a matching value is stored at the next index of
        /// _parms.ConfigRegisterAfterProgramming, so that array must hold at least eight entries.
        /// Because it stops at the first problem, a mismatch at 0x07 leaves indices 0 and 1 updated
        /// while 2 to 7 keep their earlier contents.
        /// </summary>
        private void VerifyRegister()
        {
            SQspiCommandParameters readcmdParameters = new SQspiCommandParameters("Read Configuration Register", 0xB5, 1, 1, 1, 4, 0, 0, 8);

            spiApiResponse r1 = _api.ReadDataFifo(readcmdParameters, 0xB, 1, 1, out byte[] data1);

            if (r1.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x0B) - " + r1.ResponseString);
            }
            else
            {
                // The whole byte is compared: with an expected 0xFF, a read of 0xFE fails even
                // though only bit 0 differs.
                if (ConfigReg1 != data1[0])
                {
                    throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x0B) - Bit:[7-0] - Expected:0x{ConfigReg1:X2} - Actual:0x{data1[0]:X2}");
                }

                // Stored only after the match, so the array receives the confirmed device value.
                _parms.ConfigRegisterAfterProgramming[0] = data1[0];
            }

            spiApiResponse r2 = _api.ReadDataFifo(readcmdParameters, 0xA, 1, 1, out byte[] data2);

            if (r2.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x0A) - " + r2.ResponseString);
            }
            else
            {
                if (ConfigReg2 != data2[0])
                {
                    throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x0A)- Bit:[7-0] - Expected:0x{ConfigReg2:X2} - Actual:0x{data2[0]:X2}");
                }

                _parms.ConfigRegisterAfterProgramming[1] = data2[0];
            }

            spiApiResponse r3 = _api.ReadDataFifo(readcmdParameters, 0x07, 1, 1, out byte[] data3);

            if (r3.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x07) - " + r3.ResponseString);
            }
            else
            {
                if (ConfigReg3 != data3[0])
                {
                    throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x07)- Bit:[7-0] - Expected:0x{ConfigReg3:X2} - Actual:0x{data3[0]:X2}");
                }

                _parms.ConfigRegisterAfterProgramming[2] = data3[0];
            }

            spiApiResponse r4 = _api.ReadDataFifo(readcmdParameters, 0x06, 1, 1, out byte[] data4);

            if (r4.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x06) - " + r4.ResponseString);
            }
            else
            {
                if (ConfigReg4 != data4[0])
                {
                    throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x06)- Bit:[7-0] - Expected:0x{ConfigReg4:X2} - Actual:0x{data4[0]:X2}");
                }

                _parms.ConfigRegisterAfterProgramming[3] = data4[0];
            }

            spiApiResponse r5 = _api.ReadDataFifo(readcmdParameters, 0x05, 1, 1, out byte[] data5);

            if (r5.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x05) - " + r5.ResponseString);
            }
            else
            {
                if (ConfigReg5 != data5[0])
                {
                    throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x05)- Bit:[7-0] - Expected:0x{ConfigReg5:X2} - Actual:0x{data5[0]:X2}");
                }

                _parms.ConfigRegisterAfterProgramming[4] = data5[0];
            }

            spiApiResponse r6 = _api.ReadDataFifo(readcmdParameters, 0x03, 1, 1, out byte[] data6);

            if (r6.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x03) - " + r6.ResponseString);
            }
            else
            {
                if (ConfigReg6 != data6[0])
                {
                    throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x03)- Bit:[7-0] - Expected:0x{ConfigReg6:X2} - Actual:0x{data6[0]:X2}");
                }

                _parms.ConfigRegisterAfterProgramming[5] = data6[0];
            }

            spiApiResponse r7 = _api.ReadDataFifo(readcmdParameters, 0x01, 1, 1, out byte[] data7);

            if (r7.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x01) - " + r7.ResponseString);
            }
            else
            {
                if (ConfigReg7 != data7[0])
                {
                    throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x01)- Bit:[7-0] - Expected:0x{ConfigReg7:X2} - Actual:0x{data7[0]:X2}");
                }

                _parms.ConfigRegisterAfterProgramming[6] = data7[0];
            }

            spiApiResponse r8 = _api.ReadDataFifo(readcmdParameters, 0x00, 1, 1, out byte[] data8);

            if (r8.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDataFailed, "Failed to Read Configuration Register (0x00) - " + r8.ResponseString);
            }
            else
            {
                if (ConfigReg8 != data8[0])
                {
                    throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x00)- Bit:[7-0] - Expected:0x{ConfigReg8:X2} - Actual:0x{data8[0]:X2}");
                }

                _parms.ConfigRegisterAfterProgramming[7] = data8[0];
            }
        }

        /// <summary>
        /// Checks the property values without touching the device and adds one
        /// DriverValidationError with code 200 to errors for each register that breaks its rule.
        /// Every check runs, so several errors can be reported at once. ConfigReg2 has no rule and
        /// accepts any byte.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool error = false;

            // Bit 7 of ConfigReg1 must keep the value it had in initValue1 unless NumUserPages is
            // exactly 32768, in which case that bit is free. Example: with a default of 0x80,
            // ConfigReg1 = 0x7F masks to 0x00 against 0x80 and is rejected, while 0x8F passes.
            if (_parms.NumUserPages != 32768 && (ConfigReg1 & 0x80) != (_default1 & 0x80))
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Configuration Register (0x0B) - Value: 0x{ConfigReg1:X2} - Bit 7 must have a value of 1 "));
                error = true;
            }

            // 0x07 accepts 0xFC through 0xFF, so only the low two bits may vary.
            switch (ConfigReg3)
            {
                case 0xFC:
                case 0xFD:
                case 0xFE:
                case 0xFF:
                    break;
                default:
                    errors.Add(new DriverValidationError(200, $"Invalid value in Configuration Register (0x07) - Value: 0x{ConfigReg3:X2} - Usable Values: 0xFC-0xFF"));
                    error = true;
                    break;
            }

            // 0x06 accepts 0xF8 and 0xFD to 0xFF; 0xF9 to 0xFC and anything below 0xF8 are
            // rejected.
            switch (ConfigReg4)
            {
                case 0xF8:
                case 0xFD:
                case 0xFE:
                case 0xFF:
                    break;
                default:
                    errors.Add(new DriverValidationError(200, $"Invalid value in Configuration Register (0x06) - Value: 0x{ConfigReg4:X2} - Usable Values: 0xF8, 0xFD-0xFF"));
                    error = true;
                    break;
            }

            // 0x05 accepts only 0xFE or 0xFF, leaving bit 0 as the only free bit.
            switch (ConfigReg5)
            {
                case 0xFE:
                case 0xFF:
                    break;
                default:
                    errors.Add(new DriverValidationError(200, $"Invalid value in Configuration Register (0x05) - Value: 0x{ConfigReg5:X2} - Usable Values: 0xFE, 0xFF"));
                    error = true;
                    break;
            }

            // 0x03 follows the same rule as 0x07: 0xFC through 0xFF.
            switch (ConfigReg6)
            {
                case 0xFC:
                case 0xFD:
                case 0xFE:
                case 0xFF:
                    break;
                default:
                    errors.Add(new DriverValidationError(200, $"Invalid value in Configuration Register (0x03) - Value: 0x{ConfigReg6:X2} - Usable Values: 0xFC-0xFF"));
                    error = true;
                    break;
            }

            // 0x01 accepts 0 to 31, so its upper three bits must be clear; 0x20, for example, is
            // rejected.
            if (ConfigReg7 > 31)
            {
                errors.Add(new DriverValidationError(200, $"Invalid value in Configuration Register (0x01) - Value: 0x{ConfigReg7:X2} - Usable Values: 0x00-0x1F"));
                error = true;
            }

            // 0x00 accepts exactly these four values; any other, such as 0xEF, is rejected.
            switch (ConfigReg8)
            {
                case 0xC7:
                case 0xDF:
                case 0xE7:
                case 0xFF:
                    break;
                default:
                    errors.Add(new DriverValidationError(200, $"Invalid value in Configuration Register (0x00) - Value: 0x{ConfigReg8:X2} - Usable Values: 0xFF, 0xDF, 0xE7, 0xC7"));
                    error = true;
                    break;
            }

            // True means at least one rule failed and false means every check passed, so callers
            // must read the result as errors found rather than as valid.
            return error;
        }

        /// <summary>
        /// Test, GetData, PutData, Get and Put have no behaviour here: Test reports no error and
        /// the others return null.
        /// </summary>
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
