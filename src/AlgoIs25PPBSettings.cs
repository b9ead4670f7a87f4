/*
 * Builds, programs and checks one byte per Persistent Protection Bit (PPB) register on a flash
 * device, using the IAlgoFpgaV04 command interface. Validate parses the user's
 * PersistentProtectionBits text into Regions: listed indexes get 0x00 and all other indexes get
 * 0xFF. Run then acts on the JobOperation. Every Run path first reads the device through
 * TopBottomBitAtBottom, because GetAddressFromRegionIndex needs that flag to map an index to an
 * address. Device reads are condensed into runs of equal values, and the result is stored in the
 * shared settings' PpbSettingsAfterProgramming.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDallariaIs25
{
    [Serializable]
    public class AlgoIs25PPBSettings : IRun, IOperation
    {
        #region Privates

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly IAlgoFpgaV04 _api;

        /// <summary>
        /// Shared settings object. It supplies JobOperation, PageSize and NumUserPages, and it
        /// receives the PPB summary text.
        /// </summary>
        private AlgoIs25AlgorithmSettings _parms;

        /// <summary>
        /// Fixed at construction from the device size. It sets the length of Regions and bounds
        /// every index check and every read loop.
        /// </summary>
        private long _numberOfPpbRegisters;

        /// <summary>
        /// Set from the device at the start of every Run path. Until then it is false, which
        /// selects the top layout.
        /// </summary>
        private bool _parameterBlockAtBottom;

        /// <summary>
        /// Command byte for every single-register PPB read, shared by the verify step and the
        /// summary reader.
        /// </summary>
        private byte _readPpbCommand = 0xE2;

        #endregion

        #region Constructors

        public AlgoIs25PPBSettings(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            // The size is PageSize times NumUserPages. Example: a 16 MiB device (0x1000000 bytes)
            // gives 256 + 30 = 286 registers.
            _numberOfPpbRegisters = PpbRegistersCount(parms.PageSize * _parms.NumUserPages);
        }
        #endregion

        public bool Optional => true;
        public string Name => "Security Settings";

        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        [Configurable("Set Persistent Protection Bit - Enable", ConfigurationAccess.ReadOnly, "Enables the Persistent Protection bit register operation\n Disabling this operation can reduce overhead time if the operation is not needed.")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Validate rebuilds this with one byte per register: 0x00 for listed indexes, 0xFF for the
        /// rest. Program writes the 0x00 entries and Verify compares every entry.
        /// </summary>
        [Configurable("Set Persistent Protection Bit", ConfigurationAccess.ReadOnlyTopAndBottomParameter0, "Persistent Protection Bit Array", ConfigurationPresentation.Hex)]
        public byte[] Regions { get; set; }

        /// <summary>
        /// Comma-separated single indexes and low-high ranges, such as "0-3,5". Validate strips
        /// whitespace from it before parsing it into Regions.
        /// </summary>
        [Configurable("Set Persistent Protection Bits (PPB)", ConfigurationAccess.Editable, "Enter the indexes of the Persistent Protection Bit registers to be set to 0xFF(Protected)\nSee Notes for more info...", ConfigurationPresentation.Default)]
        [DependentConfigurable("Set Persistent Protection Bit - Enable", Condition.IsEqual, true)]
        public string PersistentProtectionBits { get; set; } // PPBs

        /// <summary>
        /// Program writes and then verifies, Verify only compares, and None reads and logs a range
        /// summary. Any other JobOperation does nothing. Program and Verify rely on Regions having
        /// been filled by Validate.
        /// </summary>
        public void Run()
        {
            int readFromMaster = 0;

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                {
                    // Must come before any address calculation, because GetAddressFromRegionIndex
                    // depends on this flag.
                    _parameterBlockAtBottom = TopBottomBitAtBottom();
                    ProgramPersistentProtectionBits();
                    VerifyPersistentProtectionBits();

                    return;
                }

                case JobOperation.Verify:
                {
                    _parameterBlockAtBottom = TopBottomBitAtBottom();
                    VerifyPersistentProtectionBits();
                    return;
                }

                case JobOperation.None:
                {
                    _parameterBlockAtBottom = TopBottomBitAtBottom();
                    // A flag value of 1 makes ReadSectorProtection also log each range.
                    readFromMaster = 1;
                    ReadSectorProtection(readFromMaster);
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the PPB registers from the device and compares against a PPB Region Byte Array.
        /// </summary>
        private void VerifyPersistentProtectionBits()
        {
            // Refreshes the stored summary without logging before the per-region comparison. A
            // read failure here throws before any comparison is made.
            ReadSectorProtection(0);

            // Throws on the first mismatch, so regions after it are not checked.
            for (int i = 0; i < Regions.Length; i++) // checking array of protection regions (sectors)
            {
                long regionAddress = GetAddressFromRegionIndex(i);

                SQspiCommandParameters fifoParams = new SQspiCommandParameters("Read PPB Sector", _readPpbCommand, 1, 1, 1, 0x4, 0, 0);
                var ret = _api.ReadDataFifo(fifoParams, (uint)regionAddress, 1, 1, out var data);
                if (ret.Fail) { throw new ViperException(ErrorCodes.DataVerificationComparisonFailure, $"Failed to Read PPB Sector - {ret.ResponseString}"); }

                if (data[0] != Regions[i])
                {
                    throw new ViperException(ErrorCodes.VerificationFailure,
                        $"Verify Persistent Protection Bits Error: PPB Region Index {i} - Address 0x{regionAddress:X4} - Expected:0x{Regions[i]:X2} - Actual:0x{data[0]:X2} ");
                }
            }
        }

        /// <summary>
        /// Converts a PPB index to an address.
        /// </summary>
        /// <param name="regionIndex"> PPB index </param>
        /// <returns> Address of the given PPB index </returns>
        private long GetAddressFromRegionIndex(int regionIndex)
        {
            // Bottom layout: the first 32 indexes are 4 KiB (0x1000) regions covering 0x0 to
            // 0x1FFFF, and 64 KiB regions follow. Index 32 maps to (32 - 30) * 0x10000 = 0x20000,
            // directly after the small regions.
            if (_parameterBlockAtBottom)
            {
                if (regionIndex < 32)
                {
                    return regionIndex * 0x1000;
                }
                return (regionIndex - 30) * 0x10000;
            }
            else
            {
                // Top layout: 64 KiB regions come first and the last 32 indexes are 4 KiB regions.
                // With 286 registers, index 253 maps to 0xFD0000, index 254 to 0xFE0000, and index
                // 285 to 31 * 0x1000 + 0xFE0000 = 0xFFF000.
                if (regionIndex < _numberOfPpbRegisters - 32)
                {
                    return regionIndex * 0x10000;
                }
                return ((regionIndex - (_numberOfPpbRegisters - 32)) * 0x1000) + ((_numberOfPpbRegisters - 32) * 0x10000);
            }
        }

        /// <summary>
        /// Reads ASP Register
        /// </summary>
        private bool TopBottomBitAtBottom()
        {
            SQspiCommandParameters fifoParams = new SQspiCommandParameters("Read ASP Register", 0x2B, 1, 1, 1, 0, 0, 0);
            var ret = _api.ReadDataFifo(fifoParams, 0, 1, 2, out var data);
            if (ret.Fail) { throw new ViperException(ErrorCodes.DataVerificationComparisonFailure, $"Failed to Read Advanced Sector Protection Register - {ret.ResponseString}"); }
            // Only bit 7 of the second byte read decides the result. OR-ing with 0x7F differs from
            // 0x7F exactly when that bit is set: 0x80 gives 0xFF (true) and 0x7E gives 0x7F
            // (false).
            return (data[1] | 0x7F) != 0x7F;
        }

        /// <summary>
        /// Reads every PPB register in index order and condenses consecutive equal values into
        /// "start - end == value" entries in PpbSettingsAfterProgramming. A flag of 1 also logs
        /// each entry. Example: the values FF, FF, 00, FF give the ranges 0-1 FF, 2-2 00 and 3-3
        /// FF.
        /// </summary>
        private void ReadSectorProtection(int readFromMasterFlag)
        {
            SQspiCommandParameters fifoParams = new SQspiCommandParameters("Read PPB Sector", _readPpbCommand, 1, 1, 1, 0x4, 0, 0);
            var ret = _api.ReadDataFifo(fifoParams, (uint)GetAddressFromRegionIndex(0), 1, 1, out var data);
            if (ret.Fail) { throw new ViperException(ErrorCodes.DataVerificationComparisonFailure, $"Failed to Read PPB Sector - {ret.ResponseString}"); }

            var currentRangeValue = data[0];
            var currentRangeStart = 0;

            // Cleared here so that each call replaces the previous summary instead of extending
            // it.
            _parms.PpbSettingsAfterProgramming = "";

            // Index 0 was read above to seed the first run. A run is only written out when the
            // value changes or when the last index is reached.
            for (int i = 1; i < _numberOfPpbRegisters; i++)
            {
                ret = _api.ReadDataFifo(fifoParams, (uint)GetAddressFromRegionIndex(i), 1, 1, out var newData);
                if (ret.Fail) { throw new ViperException(ErrorCodes.DataVerificationComparisonFailure, $"Failed to Read PPB Sector - {ret.ResponseString}"); }

                // At the last index the open run is closed. If the last value differs, it is
                // written out as its own one-register range.
                if (i == _numberOfPpbRegisters - 1)
                {
                    if (newData[0] == currentRangeValue)
                    {
                        if (readFromMasterFlag == 1) { Logger.Info($"Persistent Protection Registers {currentRangeStart} - {i} == {FormatPpbValue(currentRangeValue)}"); }
                        _parms.PpbSettingsAfterProgramming += $"Persistent Protection Registers {currentRangeStart} - {i} == {FormatPpbValue(currentRangeValue)}, ";
                    }
                    else
                    {
                        if (readFromMasterFlag == 1)
                        {
                            Logger.Info($"Persistent Protection Registers {currentRangeStart} - {i - 1} == {FormatPpbValue(currentRangeValue)}");
                            Logger.Info($"Persistent Protection Registers {i} - {i} == {FormatPpbValue(newData[0])}");
                        }
                        _parms.PpbSettingsAfterProgramming += $"Persistent Protection Registers {currentRangeStart} - {i - 1} == {FormatPpbValue(currentRangeValue)}, ";
                        _parms.PpbSettingsAfterProgramming += $"Persistent Protection Registers {i} - {i} == {FormatPpbValue(newData[0])}, ";
                    }
                }
                else
                {
                    // A change of value closes the current run at i - 1 and opens a new run at i.
                    if (newData[0] != currentRangeValue)
                    {
                        if (readFromMasterFlag == 1) { Logger.Info($"Persistent Protection Registers {currentRangeStart} - {i - 1} == {FormatPpbValue(currentRangeValue)}"); }
                        _parms.PpbSettingsAfterProgramming += $"Persistent Protection Registers {currentRangeStart} - {i - 1} == {FormatPpbValue(currentRangeValue)}, ";
                        currentRangeValue = newData[0];
                        currentRangeStart = i;
                    }
                }
            }
        }

        /// <summary>
        /// Only 0x00 is labelled Protected, which matches Validate's use of 0x00 for listed
        /// indexes. Other values are printed as two hex digits without a prefix.
        /// </summary>
        private string FormatPpbValue(byte ppbValue)
        {
            if (ppbValue == 0x00) return "0x00 - Protected";
            return $"{ppbValue:X2}";
        }

        /// <summary>
        /// Writes PPB Register At Address
        /// </summary>
        private void ProgramPersistentProtectionBits()
        {
            for (int i = 0; i < Regions.Length; i++)
            {
                // Only 0x00 entries get the set command; regions left at 0xFF are not touched.
                if (Regions[i] == 0x00)
                {
                    uint addressOfPpbReg = (uint)GetAddressFromRegionIndex(i);
                    SQspiCommandParameters fifoParams = new SQspiCommandParameters("Set Persistent Protection Bit", 0xE3, 1, 1, 1, 0x4, 0, 0, 0x5, 0x6, 0xfc, 0x0, 0xff);
                    // The register is chosen by the address alone, and no data bytes are sent.
                    var ret = _api.WriteCmdFifoData(fifoParams, addressOfPpbReg, new byte[] { });
                    if (ret.Fail) { throw new ViperException(ErrorCodes.ProgrammingFailure, $" Failed to write PPB Register At Address {addressOfPpbReg:X2}- Status:0x{ret.ResponseValue:X8} - {ret.ResponseString}"); }
                }
            }
        }

        /// <summary>
        /// Example: 0x1000000 / 0x10000 = 256 blocks, plus 30 gives 286. This matches 32 small
        /// regions standing in for two 64 KiB blocks.
        /// </summary>
        public static long PpbRegistersCount(long sizeInBytes)
        {
            return (sizeInBytes / 0x10000) + 30;
        }
        /// <summary>
        /// Returns true when an error was added and false when the text is valid. Parsing stops at
        /// the first error, which can leave Regions only partly marked.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            try
            {
                // Regex.Replace throws ArgumentNullException for null input, so a null entry ends
                // up treated as empty.
                PersistentProtectionBits = Regex.Replace(PersistentProtectionBits, @"\s+", "");
            }
            catch (ArgumentNullException)
            {
                PersistentProtectionBits = "";
            }

            // if it's in the list each one gets 0x00
            Regions = new byte[_numberOfPpbRegisters];
            // Every call starts from all 0xFF, so indexes from an earlier call do not carry over.
            // Empty text leaves every register at 0xFF.
            for (var i = 0; i < Regions.Length; i++)
            {
                Regions[i] = 0xFF;
            }

            if (!PersistentProtectionBits.Equals(string.Empty))
            {
                // Rejects any character other than digits, commas and hyphens. Only the first bad
                // character is reported.
                var reg = new Regex(@"[^0-9,-]"); // characters not allowed in PersistentProtectionBits
                if (reg.IsMatch(PersistentProtectionBits))
                {
                    errors.Add(new DriverValidationError(200, $"Invalid Character \"{reg.Match(PersistentProtectionBits)}\" in PPB enabled Regions Definition: {PersistentProtectionBits} "));
                    return true;
                }
                // (0x00):protected,(0xFF): un_protected.
                var rangePatternMatch = new Regex(@"^[0-9]+-[0-9]+$"); // check if it is range of PPB in the form of "0-100"
                var indexPatternMatch = new Regex(@"^[0-9]+$");// check if it is a single PPB index in the form of "0".

                // An empty token, from a trailing or doubled comma, matches neither pattern below
                // and is reported as invalid.
                var ppbRegionsListByComma = PersistentProtectionBits.Split(',');

                // Highest index claimed so far. The first token is exempt from the ordering check,
                // so it may start at 0.
                var lastRangeHigh = 0;

                for (var i = 0; i < ppbRegionsListByComma.Length; i++)
                {
                    var ppbRegionsList = ppbRegionsListByComma[i];
                    if (rangePatternMatch.IsMatch(ppbRegionsList)) //range of PPBs i.e. 0-100
                    {
                        var regionRange = ppbRegionsList.Split('-');
                        // Because the pattern allows only digits, TryParse fails only when the
                        // number overflows int, for example 99999999999.
                        if (!int.TryParse(regionRange[0], out var low))
                        {
                            errors.Add(new DriverValidationError(200, $"Error parsing lower PPB region range index. PPB range: {ppbRegionsList}"));
                            return true;
                        }
                        if (!int.TryParse(regionRange[1], out var high))
                        {
                            errors.Add(new DriverValidationError(200, $"Error parsing upper PPB region range index. PPB range: {ppbRegionsList}"));
                            return true;
                        }

                        if (high >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError(200, $"PPB region index cannot be higher than highest PPB region index. PPB range: {ppbRegionsList} highest PPB region index {_numberOfPpbRegisters - 1}"));
                            return true;
                        }
                        if (low > high)
                        {
                            errors.Add(new DriverValidationError(200, $"Lower PPB region index cannot be higher than upper PPB region index when defining a PPB region range. PPB region range: {ppbRegionsList}"));
                            return true;
                        }
                        // Each new range must start above the previous high: after "0-3", "3-5" is
                        // rejected and "4-5" is accepted.
                        if ((low <= lastRangeHigh) && i != 0)
                        {
                            errors.Add(new DriverValidationError(200, $"PPB region ranges must be defined in ascending order and contain no duplicate or overlapping PPB region ranges. PPB range: {ppbRegionsList}"));
                            return true;
                        }
                        lastRangeHigh = high;
                        // The bounds were checked above, so low through high always lies within
                        // Regions.
                        for (var j = low; j <= high; j++)
                        {
                            Regions[j] = 0x00;
                        }
                    }
                    else if (indexPatternMatch.IsMatch(ppbRegionsList)) //single index of PPB region
                    {
                        if (!int.TryParse(ppbRegionsList, out var index))
                        {
                            errors.Add(new DriverValidationError(200, $"Error parsing PPB region index. PPB region index: {ppbRegionsList}"));
                            return true;
                        }
                        if (index >= _numberOfPpbRegisters)
                        {
                            errors.Add(new DriverValidationError(200, $"PPB region index cannot be higher than highest PPB region index. PPB region index: {ppbRegionsList} highest PPB region index {_numberOfPpbRegisters - 1}"));
                            return true;
                        }
                        // The same ordering rule applies to single indexes: "2,2" and "5,3" are
                        // both rejected.
                        if ((index <= lastRangeHigh) && i != 0)
                        {
                            errors.Add(new DriverValidationError(200, $"PPB region indexes must be defined in ascending order and contain no duplicate or overlapping PPB region ranges. PPB range: {ppbRegionsList}"));
                            return true;
                        }

                        lastRangeHigh = index;
                        Regions[index] = 0x00;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(200, $"Invalid PPB region range definition \"{ppbRegionsList}\" in PPB region range Definition: {PersistentProtectionBits} "));
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// This operation reports no test errors.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors) => false;

        /// <summary>
        /// The data and message members of IOperation all return null here.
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
    }
}
