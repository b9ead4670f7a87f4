/*
 * Sets and checks the lock byte of each 128 KiB sector in a serial flash security register, as a
 * configurable operation. Validate turns the LockBits text into Regions, one byte per sector, with
 * 0xFF for sectors left open and 0 for sectors to protect. Run relies on Regions from Validate and
 * dispatches on JobOperation. Program sends a set command for every zero entry and then reads each
 * sector back against Regions. Verify only does the read-back. The default case only builds a
 * run-length summary into PpbSettingsAfterProgramming. The sector count is fixed once in the
 * constructor and bounds both Regions and the summary loop.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using ViperExceptions;

namespace AlgoDallariaIs25.AlgoIs25xXxxx
{

    /// <summary>
    /// Operation to program and verify the sector lock bits of the security register.
    /// </summary>
    [Serializable]

    public class AlgoIs25xXxxxLockBitSecurityRegister : IRun
    {

        /// <summary>
        /// Equal to 131072 bytes. It is used both to count sectors and to turn a sector index into
        /// its address, so index 3 maps to 0x60000.
        /// </summary>
        private const long SECTOR_SIZE_BYTES = 0x20000;

        /// <summary>
        /// Opcode sent when reading a sector's lock byte, in both verification and the summary.
        /// </summary>
        private readonly byte _readCommand = 0xE2;
        /// <summary>
        /// Opcode sent to set the lock byte of one sector.
        /// </summary>
        private readonly byte _writeCommand = 0xE3;
        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;
        /// <summary>
        /// Computed only once, in the constructor. Later changes to PageSize or NumUserPages are
        /// not seen here.
        /// </summary>
        private long _numberOfSectors;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="api">The interface that communicates directly with the hardware using a protocol defined in the physical FPGA itself.</param>
        /// <param name="parms">Algorithm settings defined by the user.</param>
        public AlgoIs25xXxxxLockBitSecurityRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            // Total bytes divided by the sector size, with integer division dropping any partial
            // sector. A page size of 256 with 65536 pages gives 16777216 bytes, which is 128
            // sectors. A device smaller than one sector gives 0 sectors and an empty Regions.
            _numberOfSectors = SectorsCount(parms.PageSize * _parms.NumUserPages);
        }

        #region IRun
        /// <summary>
        /// OTP security is optional, Not required for pattern.
        /// </summary>
        public bool Optional => true;

        /// <summary>
        /// Name of the operation as it appears in the algorithm.
        /// </summary>
        public string Name { get { return "Security Settings"; } }

        /// <summary>
        /// This operation modifies the device.
        /// </summary>
        public bool ModifiesDevice { get { return true; } }

        /// <summary>
        /// Indicates whether most of the work is handled by the FPGA or if the PC has to do most of the work.
        /// </summary>
        public bool RunSerial => false;

        /// <summary>
        /// When this is false, the LockBits setting below is hidden because of its
        /// DependentConfigurable condition.
        /// </summary>
        [Configurable("Set Lock Bit - Enable", ConfigurationAccess.Global, "Enables the Lock bit register operation\n Disabling this operation can reduce overhead time if the operation is not needed.")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Built by Validate with one byte per sector. Only entries that are 0 are programmed, and
        /// every entry is compared during verification.
        /// </summary>
        [Configurable("Set Lock Bit", ConfigurationAccess.History, "Lock Bit Array", ConfigurationPresentation.Hidden)]
        public byte[] Regions { get; set; }

        /// <summary>
        /// Accepts comma-separated sector indices or inclusive "a-b" ranges in strictly ascending
        /// order, such as "0-3,7". Whitespace is removed before parsing.
        /// </summary>
        [Configurable("Lock Bits Security Register", ConfigurationAccess.Goal, "Enter the indices of the Lock Bit registers to be set to 0xFF(Protected)\nSee Notes " +
            "for more info...")]
        [DependentConfigurable("Set Lock Bit - Enable", Condition.Equals, true)]
        public string LockBits { get; set; }

        /// <summary>
        /// Run the security register command.
        /// </summary>
        public void Run()
        {
            // Only JobOperation.None passes 1 here, which is the one path where the sector summary
            // is also written to the log.
            int readFromMasterFlag = 0;
            // Program writes the bits and then reads them back, and Verify only checks them. None
            // only summarises, and any other operation does nothing.
            switch (_parms.JobOperation)
            {
                // The read-back right after programming makes a failed lock surface in the same
                // run.
                case JobOperation.Program:
                    ProgramLockBits();
                    VerifyLockBits();
                    return;
                case JobOperation.Verify:
                    VerifyLockBits();
                    return;
                // Matches the enum's zero value. Only this path passes 1, so only here does the
                // summary also go to the log.
                case default(JobOperation):
                    readFromMasterFlag = 1;
                    ReadSectorProtection(readFromMasterFlag);
                    return;
            }
        }
        #endregion

        /// <summary>
        /// Refreshes the summary string first without logging. Then it reads one byte at each
        /// sector's base address and throws on the first byte that differs from Regions. For
        /// example, if Regions[2] is 0 but the device returns 0xFF, the error reports index 2 at
        /// address 0x20000 * 2 = 0x40000.
        /// </summary>
        private void VerifyLockBits()
        {

            ReadSectorProtection(0);


            for (int i = 0; i < Regions.Length; i++)
            {
                long address = GetAddressFromRegionIndex(i);
                // Uses the same command parameters as the reads in ReadSectorProtection.
                SQspiCommandParameters readLockBitCommand = new SQspiCommandParameters("Read Lock Bits", _readCommand, 1, 1, 1, 4, preBuffer: 0, postBuffer: 0);
                spiApiResponse response = _api.ReadDataFifo(readLockBitCommand, (uint)address, 1, 1, out byte[] actualLockBits);
                if (response.Fail)
                    throw new ViperException(ErrorCodes.DutReadFailed, "Failed to Read Lock Bits - " + response.ResponseString);
                // The comparison covers every sector, so an unexpected lock on a sector meant to
                // stay open also fails.
                if (actualLockBits[0] != Regions[i])
                    throw new ViperException(ErrorCodes.LockBitVerify, $"Verify Lock Bits Error: Lock Bits Index {i} - Address 0x{address:X4} - Expected:0x{Regions[i]:X2} - Actual:0x{actualLockBits[0]:X2} ");
            }
        }

        /// <summary>
        /// Returns a long. Callers cast it to uint before passing it to the API.
        /// </summary>
        private long GetAddressFromRegionIndex(int regionIndex)
        {
            return regionIndex * SECTOR_SIZE_BYTES;
        }

        /// <summary>
        /// Prints the current sector security bits
        /// </summary>
        /// <param name="readFromMasterFlag">A flag indicating whether to log the sector security bits</param>
        private void ReadSectorProtection(int readFromMasterFlag)
        {
            // RDMRG #1: Read Lock bits from sector 0 that is needed to check against next sector lock bits.
            SQspiCommandParameters readLockBitCommand = new SQspiCommandParameters("Read Lock Bits", _readCommand, 1, 1, 1, 4, preBuffer: 0, postBuffer: 0);
            // This first read of sector 0 seeds the current run. The loop reads sector 0 again at
            // index 0, which matches, so the first run is not split.
            spiApiResponse response = _api.ReadDataFifo(readLockBitCommand, (uint)GetAddressFromRegionIndex(0), 1, 1, out byte[] actualLockBits);
            if (response.Fail)
                throw new ViperException(ErrorCodes.DutReadFailed, "Failed to Read Lock Bits - " + response.ResponseString);
            byte current_lock_bits_val = actualLockBits[0];
            int current_run_start = 0;
            // Cleared on every call, so a repeated verify or summary does not append to an old
            // result.
            _parms.PpbSettingsAfterProgramming = "";

            // Groups consecutive sectors with the same lock byte into runs. With bytes
            // 00,00,FF,FF, index 2 closes the run "0 - 1 == 0x00 - Protected", and the last index
            // closes "2 - 3 == FF". With 00,00,00,FF, the last index emits both "0 - 2" and "3 -
            // 3". With one sector, the result is "0 - 0". With zero sectors, the string stays
            // empty.
            for (int index = 0; index < _numberOfSectors; index++)
            {


                // RDMRG #2~n: All sector to sector lock bits value will be compared with previous read value.
                response = _api.ReadDataFifo(readLockBitCommand, (uint)GetAddressFromRegionIndex(index), 1, 1, out actualLockBits);
                if (response.Fail)
                    throw new ViperException(ErrorCodes.DutReadFailed, "Failed to Read Lock Bits - " + response.ResponseString);

                // Specifically to print the last sector range
                if (index == (_numberOfSectors - 1))
                {
                    // consecutive sector have similar lock bit value, print the both sector number
                    if (actualLockBits[0] == current_lock_bits_val)
                    {
                        if (readFromMasterFlag == 1)
                            Logger.Info($"Lock Bits {current_run_start} - {index} == {FormatValue(current_lock_bits_val)}");

                        // Each entry ends with ", ", so the string also ends with a trailing comma
                        // and space.
                        _parms.PpbSettingsAfterProgramming += $"Lock Bits {current_run_start} - {index} == {FormatValue(current_lock_bits_val)}, ";
                    }
                    // new lock bit value detected, print only the last sector number
                    else
                    {
                        if (readFromMasterFlag == 1)
                        {
                            Logger.Info($"Lock Bits {current_run_start} - {index - 1} == {FormatValue(current_lock_bits_val)}");
                            Logger.Info($"Lock Bits {index} - {index} == {FormatValue(actualLockBits[0])}");
                        }
                        _parms.PpbSettingsAfterProgramming += $"Lock Bits {current_run_start} - {index - 1} == {FormatValue(current_lock_bits_val)}, ";
                        _parms.PpbSettingsAfterProgramming += $"Lock Bits {index} - {index} == {FormatValue(actualLockBits[0])}, ";
                    }
                }
                // normal sector print
                else
                {
                    // A run only ends when the byte changes. Equal bytes just extend the run
                    // started at current_run_start.
                    if (actualLockBits[0] != current_lock_bits_val)
                    {
                        if (readFromMasterFlag == 1)
                            Logger.Info($"Lock Bits {current_run_start} - {index - 1} == {FormatValue(current_lock_bits_val)}");
                        _parms.PpbSettingsAfterProgramming += $"Lock Bits {current_run_start} - {index - 1} == {FormatValue(current_lock_bits_val)}, ";
                        current_lock_bits_val = actualLockBits[0];
                        current_run_start = index;
                    }
                }
            }
        }


        /// <summary>
        /// Zero is labelled as protected. Any other value is printed as two hex digits without a 0x
        /// prefix.
        /// </summary>
        private string FormatValue(byte value)
        {
            if (value == 0)
                return "0x00 - Protected";
            else
                return $"{value:X2}";
        }

        /// <summary>
        /// Writes Lock bits
        /// </summary>
        private void ProgramLockBits()
        {
            // Only entries of 0 send a command. Entries left at 0xFF send nothing to the device.
            for (int i = 0; i < Regions.Length; i++)
            {
                if (Regions[i] == 0)
                {
                    uint address = (uint)GetAddressFromRegionIndex(i);
                    SQspiCommandParameters setLockBitCommand = new SQspiCommandParameters("Set Lock Bit", _writeCommand, 1, 1, 1, 4, preBuffer: 0, postBuffer: 0, cmdParmChkStart: 0x05, cmdParmChkMask: 6, cmdParmChkValue: 0xFC, cmdParmChkCompare: 0x00, cmdParmChkTimout: 0xFF);
                    // The payload is empty, so the address alone selects the sector.
                    spiApiResponse response = _api.WriteCmdFifoData(setLockBitCommand, address, new byte[] { }, true, true);
                    if (response.Fail)
                        throw new ViperException(ErrorCodes.WriteFail, $" Failed to write Lock Bit At Address {address:X2}- Status:0x{response.ResponseValue:X8} - {response.ResponseString}");
                }
            }
        }

        /// <summary>
        /// This is public and static, so it can be called without an instance. A remainder smaller
        /// than one sector is dropped.
        /// </summary>
        public static long SectorsCount(long sizeInBytes)
        {
            return sizeInBytes / SECTOR_SIZE_BYTES;
        }



        /// <summary>
        /// Validate Enabled Regions.
        /// </summary>
        /// <param name="errors">To contain validation errors if validation fails.</param>
        /// <returns>False if validation passes, and true if validation fails.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Regex.Replace throws ArgumentNullException when the input is null, so an unset
            // LockBits becomes empty text here.
            try
            {
                LockBits = Regex.Replace(LockBits, @"\s+", "");
            }
            catch (ArgumentNullException)
            {
                LockBits = "";
            }

            // Rebuilt on every call with all entries at 0xFF. Empty text therefore locks nothing,
            // and a previous selection never carries over.
            Regions = new byte[_numberOfSectors];
            for (int i = 0; i < Regions.Length; i++) Regions[i] = 0xFF;

            if (!LockBits.Equals(string.Empty))
            {
                // Rejects any character other than a digit, comma or hyphen, and reports the first
                // one found.
                Regex invalidCharacters = new Regex("[^0-9,-]");
                if (invalidCharacters.IsMatch(LockBits))
                {
                    errors.Add(new DriverValidationError(error: (ushort)AlgoError.OtpRegionError, errorString: $"Invalid Character \"{invalidCharacters.Match(LockBits)}\" in lock bit enabled Regions Definition: {LockBits} "));
                    return true;
                }

                Regex range = new Regex(@"^[0-9]+-[0-9]+$");
                Regex single = new Regex(@"^[0-9]+$");
                // An empty piece, such as in "1,,2" or from a trailing comma, matches neither
                // pattern and ends at the invalid-definition error.
                var regions = LockBits.Split(',');
                // Starts at 0, but the order checks skip the first entry, so index 0 is still
                // allowed first.
                int lastMaxRegionDefined = 0;
                for (int i = 0; i < regions.Length; ++i)
                {
                    var region = regions[i];
                    if (range.IsMatch(region))
                    {
                        var maxMin = region.Split('-');
                        // The regex already guarantees digits, so parsing fails only when the
                        // number is too large for int, such as "99999999999".
                        if (!int.TryParse(maxMin[0], out int minRegionDefined))
                        {
                            errors.Add(new DriverValidationError(error: (ushort)AlgoError.OtpRegionError, errorString: $"Error parsing lower lock bit region range index. lock bit range: {region}"));
                            return true;
                        }
                        if (!int.TryParse(maxMin[1], out int maxRegionDefined))
                        {
                            errors.Add(new DriverValidationError(error: (ushort)AlgoError.OtpRegionError, errorString: $"Error parsing upper lock bit region range index. lock bit range: {region}"));
                            return true;
                        }
                        // Only the upper bound is checked against the sector count. The lower
                        // bound is covered by the min-greater-than-max check that follows.
                        if (maxRegionDefined >= _numberOfSectors)
                        {
                            errors.Add(new DriverValidationError(error: (ushort)AlgoError.OtpRegionError, errorString: $"Lock bit region index cannot be higher than highest lock bit region index. lock bit range: {region} highest lock bit region index {_numberOfSectors - 1}"));
                            return true;
                        }
                        if (minRegionDefined > maxRegionDefined)
                        {
                            errors.Add(new DriverValidationError(error: (ushort)AlgoError.OtpRegionError, errorString: $"Lower lock bit region index cannot be higher than upper lock bit region index when defining a lock bit region range. lock bit region range: {region}"));
                            return true;
                        }
                        // Ordering must be strictly ascending. "0-3,3" and "0-3,2-5" are rejected,
                        // while "0-3,4-5" is accepted.
                        if (minRegionDefined <= lastMaxRegionDefined && i != 0)
                        {
                            errors.Add(new DriverValidationError(error: (ushort)AlgoError.OtpRegionError, errorString: $"Lock bit region ranges must be defined in ascending order and contain no duplicate or overlapping lock bit region ranges. lock bit range: {region}"));
                            return true;
                        }
                        lastMaxRegionDefined = maxRegionDefined;
                        // A 0 marks the sector for locking, so ProgramLockBits will send it a set
                        // command.
                        for (int r = minRegionDefined; r <= maxRegionDefined; r++) Regions[r] = 0;
                    }
                    else if (single.IsMatch(region))
                    {
                        if (!int.TryParse(region, out int regionDefined))
                        {
                            errors.Add(new DriverValidationError(error: (ushort)AlgoError.OtpRegionError, errorString: $"Error parsing lock bit region index. lock bit region index: {region}"));
                            return true;
                        }
                        if (regionDefined >= _numberOfSectors)
                        {
                            errors.Add(new DriverValidationError(error: (ushort)AlgoError.OtpRegionError, errorString: $"Lock bit region index cannot be higher than highest lock bit region index. lock bit region index: {region} highest lock bit region index {_numberOfSectors - 1}"));
                            return true;
                        }
                        // The same strict ordering applies to single indices, so "5,5" or "5,2"
                        // fails.
                        if (regionDefined <= lastMaxRegionDefined && i != 0)
                        {
                            errors.Add(new DriverValidationError(error: (ushort)AlgoError.OtpRegionError, errorString: $"Lock bit region indexes must be defined in ascending order and contain no duplicate or overlapping lock bit region ranges. lock bit range: {region}"));
                            return true;
                        }
                        lastMaxRegionDefined = regionDefined;
                        Regions[regionDefined] = 0;
                    }
                    else
                    {
                        // Each validation step returns on its first error, so at most one error is
                        // added per call.
                        errors.Add(new DriverValidationError(error: (ushort)AlgoError.OtpRegionError, errorString: $"Invalid lock bit region range definition \"{region}\" in lock bit region range Definition: {LockBits} "));
                        return true;
                    }
                }
            }

            // Returning false means validation passed, and Regions then holds the full lock
            // pattern.
            return false;
        }

        /// <param name="errors">To contain test errors if validation fails.</param>
        /// <returns>True if validation fails.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // This operation reports no test errors.
            return false;
        }


        #region Data Methods
        /// <summary>
        /// Function Not Defined
        /// </summary>
        /// <param name="dat">Binary Data</param> 
        /// <returns>Null</returns>
        public byte[] GetData(byte[] dat)
        {
            // None of the data methods carry data for this operation, and each one returns null.
            return null;
        }

        /// <param name="dat">Binary Data</param> 
        /// <returns>Null</returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <param name="msg">Text Command</param>
        /// <returns>Null</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <param name="cmd">Text Command</param>
        /// <returns>Null</returns>
        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }
}
