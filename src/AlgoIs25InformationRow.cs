/*
 * Describes a memory region whose pages are read, programmed, verified and blank checked over SPI,
 * with every slice position shifted by a fixed device offset. The constructor builds one instance
 * of each of four nested operation classes around the same api, settings and memPageOffset. Write,
 * read and verify go into Operations, and blank check goes into BlankCheckOperation. Write, verify
 * and blank check each use a BeginWrite/EndWrite pair: BeginWrite starts a transfer at SliceOffset
 * plus the offset, and EndWrite waits for it through EndVerifyData, turning a failed response into
 * a ViperException. The read operation needs BeginRange before Read, since Read takes its slice
 * size from the region stored there.
 */
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDallariaIs25;

public class AlgoIs25InformationRow : MemoryRegionV4
{
    #region Constructor

    /// <summary>
    /// readCommand is shared by the read, verify and blank check operations, and writeCommand is
    /// used only by the write operation. parameters.PageSize is passed to the base constructor in
    /// two positions.
    /// </summary>
    public AlgoIs25InformationRow(string name, long numUserPages, IDictionary<string, string> regionFeature,
        IAlgoFpgaV04 api,
        AlgoDioBase.StdSpiAlgorithmSettings parameters,
        SQspiCommandParameters readCommand,
        SQspiCommandParameters writeCommand, uint memPageOffset)
        : base(name, numUserPages, parameters.PageSize, 0x00, byte.MaxValue, parameters.PageSize, false, 0U,
            regionFeature)
    {
        // Program, Read and Verify are added in that order to the same Operations list.
        Operations.Add(new InfoRowFlashWriteOperation(api, parameters, writeCommand, memPageOffset));
        Operations.Add(new InfoRowReadOperation(api, parameters, readCommand, memPageOffset));
        Operations.Add(new InfoRowVerifyOperation(api, parameters, readCommand, memPageOffset));
        // The blank check is kept in its own list, apart from the other three operations.
        BlankCheckOperation.Add(new InfoRowBlankCheckOperation(api, parameters, readCommand, memPageOffset));
    }

    #endregion

    #region Operations

    #region Nested type: InfoRowFlashWriteOperation

    [Serializable]
    public class InfoRowFlashWriteOperation : IConsumeData
    {
        /// <summary>
        /// Settings, api, write command and offset are fixed at construction; per-slice values come
        /// from the IMultiSlice passed to each call.
        /// </summary>
        private AlgoDioBase.StdSpiAlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        private SQspiCommandParameters _writeCommand;
        private uint _memOffset;

        public InfoRowFlashWriteOperation(IAlgoFpgaV04 api, AlgoDioBase.StdSpiAlgorithmSettings parameters,
            SQspiCommandParameters writeCommand, uint memOffset)
        {
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            _memOffset = memOffset;
            Enabled = true;
        }

        #region IConsumeData Members

        /// <summary>
        ///     Prepares device to accept data
        /// </summary>
        /// <param name="slice"> Packet information containing expected response to read </param>
        public void BeginWrite(IMultiSlice slice)
        {
            // The device offset is SliceOffset plus _memOffset; for example, SliceOffset 3 with
            // _memOffset 0x40 starts at 0x43. The error message shows only SliceOffset, without
            // the added offset.
            spiApiResponse response = _api.BeginWriteData(_writeCommand, slice.NumberOfSlices, _parms.OtpPageSize,
                slice.SliceOffset + _memOffset, _parms.OtpPageSize);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ProgramIo, $"Address: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        /// <summary>
        ///     Waits for transfer to complete
        /// </summary>
        public void EndWrite(IMultiSlice slice)
        {

            // Completion of a write is awaited through EndVerifyData with 9000, the same argument
            // the verify and blank check operations pass. A failure reports the response value as
            // eight hex digits.
            var response = _api.EndVerifyData(9000);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ProgramIo, $"Program {response.ResponseString} - Status:0x{response.ResponseValue:X8}");
            }
        }

        #endregion

        #region IMemoryOperation Members

        public string Name => "Program";

        public bool Optional => true;

        public bool ModifiesDevice => true;

        /// <summary>
        /// BeginRange and EndRange are empty, so this operation keeps no state between slices.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange()
        {
        }

        #endregion

        #region IOperation Members

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IRun Members

        /// <summary>
        /// Set to true by the constructor.
        /// </summary>
        public bool Enabled { get; set; }

        #endregion

        #region ISliceOperation Members

        /// <summary>
        /// Read-only, and follows the settings' PageSize each time it is read.
        /// </summary>
        public long SliceSize => _parms.PageSize;

        #endregion

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region ICommunicate Member

        /// <summary>
        /// Get and Put below return null.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }

    #endregion

    #region Nested type: InfoRowVerifyOperation

    [Serializable]
    public class InfoRowVerifyOperation : IConsumeData
    {
        /// <summary>
        /// Holds the same kind of state as the write operation, but keeps the read command.
        /// </summary>
        private AlgoDioBase.StdSpiAlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        private SQspiCommandParameters _readCommand;
        private uint _memOffset;

        public InfoRowVerifyOperation(IAlgoFpgaV04 api, AlgoDioBase.StdSpiAlgorithmSettings parameters,
            SQspiCommandParameters readCommand, uint memOffset)
        {
            _parms = parameters;
            _api = api;
            _readCommand = readCommand;
            _memOffset = memOffset;
            Enabled = true;
        }

        #region IConsumeData Members

        /// <summary>
        ///     Prepares device to accept data
        /// </summary>
        /// <param name="slice"> Packet information containing expected response to read </param>
        public void BeginWrite(IMultiSlice slice)
        {
            // Same offset rule as the write operation. It also passes SliceSize, and any setup
            // failure is reported as VerifyData.
            spiApiResponse response = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize,
                SliceSize, slice.SliceOffset + _memOffset, _parms.OtpPageSize);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyData, $"Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        /// <summary>
        ///     Waits for transfer to complete
        /// </summary>
        public void EndWrite(IMultiSlice slice)
        {
            // Waits with the same 9000 argument; a failed response throws VerifyData without the
            // response value.
            var response = _api.EndVerifyData(9000);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyData, $"Verify {response.ResponseString}");
            }
        }

        #endregion

        #region IMemoryOperation Members

        public bool Optional => true;

        public string Name => "Verify";

        public bool ModifiesDevice => false;

        /// <summary>
        /// BeginRange and EndRange are empty; each slice is handled on its own.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange()
        {
        }

        #endregion

        #region IOperation Members

        /// <summary>
        /// Validate and Test report no failure, and Get and Put below return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IRun Members

        public bool Enabled { get; set; }

        #endregion

        #region ISliceOperation Members

        public long SliceSize => _parms.PageSize;

        #endregion

        #region ICommunicate Member

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }

    #endregion

    #region Nested type: InfoRowBlankCheckOperation

    [Serializable]
    public class InfoRowBlankCheckOperation : IRepeatDataV3
    {
        private AlgoDioBase.StdSpiAlgorithmSettings _parms;
        /// <summary>
        /// One page of 0xFF bytes, built once in the constructor and returned as RepeatData.
        /// </summary>
        private byte[] buffer;
        private IAlgoFpgaV04 _api;
        private SQspiCommandParameters _readCommand;
        private uint _memOffset;

        public InfoRowBlankCheckOperation(IAlgoFpgaV04 api, AlgoDioBase.StdSpiAlgorithmSettings parameters,
            SQspiCommandParameters readCommand, uint memOffset)
        {
            _parms = parameters;
            _api = api;
            _readCommand = readCommand;
            _memOffset = memOffset;

            Enabled = true;
            // Sized from PageSize at construction time; if PageSize later changes, the buffer
            // keeps its original length.
            buffer = new byte[_parms.PageSize];
            for (var i = 0; i < _parms.PageSize; i++)
            {
                buffer[i] = 0xFF;
            }
        }

        #region IConsumeData Members

        /// <summary>
        ///     Prepares device to accept data
        /// </summary>
        /// <param name="slice"> Packet information containing expected response to read </param>
        public void BeginWrite(IMultiSlice slice)
        {
            // Same transfer setup as the verify operation, with the same offset rule, but failures
            // are reported as BlankCheckData.
            spiApiResponse response = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize,
                SliceSize, slice.SliceOffset + _memOffset, _parms.OtpPageSize);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.BlankCheckData, $"Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        /// <summary>
        ///     Waits for transfer to complete
        /// </summary>
        public void EndWrite(IMultiSlice slice)
        {
            // Waits with the same 9000 argument as the other operations and reports failure as
            // BlankCheckData.
            var response = _api.EndVerifyData(9000);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.BlankCheckData, $"Blank Check {response.ResponseString}");
            }
        }

        #endregion

        #region IMemoryOperation Members

        public bool Optional => true;

        public string Name => "Verify";

        public bool ModifiesDevice => false;


        /// <summary>
        /// Both EndRange overloads and BeginRange are empty.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange()
        {
        }

        #endregion

        #region IOperation Members

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IRun Members

        public bool Enabled { get; set; }

        #endregion

        #region ISliceOperation Members

        public long SliceSize => _parms.PageSize;

        #endregion

        #region IRepeatData Members

        /// <summary>
        /// Both setters discard the assigned value, so the length stays PageSize and the data stays
        /// the 0xFF buffer.
        /// </summary>
        public long RepeatLength { get => _parms.PageSize; set { } }

        /// <summary>
        /// Returns the same array on every call, so changing its contents would change every later
        /// blank check.
        /// </summary>
        public byte[] RepeatData { get => buffer; set { } }

        public void EndRange(int[] rangeCrcs)
        {
        }

        #endregion

        #region ICommunicate Member

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion
    }

    #endregion

    #region Nested type: InfoRowReadOperation

    [Serializable]
    private class InfoRowReadOperation : IProduceData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoDioBase.StdSpiAlgorithmSettings _parms;
        /// <summary>
        /// Set by BeginRange and read by Read; it stays null until BeginRange runs.
        /// </summary>
        private IMemoryRegion _currentRegion;
        /// <summary>
        /// Start of the current range, used only in log messages; it does not include _memOffset.
        /// </summary>
        private uint _startOffset;
        private long _pageSize;
        private SQspiCommandParameters _readCommand;
        private uint _memOffset;

        public InfoRowReadOperation(IAlgoFpgaV04 api, AlgoDioBase.StdSpiAlgorithmSettings parameters,
            SQspiCommandParameters readCommand, uint memOffset)
        {
            _api = api;
            _parms = parameters;
            _readCommand = readCommand;
            // Starts as the settings' PageSize, but can be changed through the SliceSize setter.
            _pageSize = parameters.PageSize;
            _memOffset = memOffset;
            Enabled = true;
        }

        #region IProduceData Members

        /// <summary>
        /// Logs the range start and slice details, then reads NumberOfSlices slices into
        /// dataSlice.Data.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  ****   InfoRowReadOperation **** - Read @ 0x{1:X} - Page Size: 0x{2:X} ",
                _parms.DutId, _startOffset, _pageSize);

            Logger.Info(
                "   DUT{0}  ****   InfoRowReadOperation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ",
                _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

            // Needs BeginRange to have run first, because the slice length comes from
            // _currentRegion.SliceSizeBytes. The offset and counts are cast to uint. For example,
            // SliceOffset 2 with _memOffset 0x100 reads from 0x102. The response from ReadData is
            // not checked here.
            _api.ReadData(_readCommand, (uint)dataSlice.SliceOffset + _memOffset,
                (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes, (uint)_parms.OtpPageSize,
                dataSlice.Data, (uint)_parms.BusyTimeoutMs);
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // For example, startSliceIndex 4 with a page size of 0x100 gives 0x400; the result is
            // only logged.
            _startOffset = (uint)(startSliceIndex * _pageSize);
            Logger.Info(
                "  ****   InfoRowReadOperation - BeginRange**** : DUT{0} Read @ 0x{1:X} - Page Size: 0x{2:X} ",
                _parms.DutId, _startOffset, _pageSize);
        }

        public void EndRange()
        {
        }

        #endregion

        #region ISliceOperation Members

        /// <summary>
        /// The setter changes _pageSize, which feeds the log values and BeginRange's start offset,
        /// but not the read length in Read.
        /// </summary>
        public long SliceSize
        {
            get => _pageSize;
            set => _pageSize = value;
        }

        #endregion

        #region IOperation Members

        /// <summary>
        /// Validate and Test report no failure, and Get and Put below return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IMemoryOperation Members

        public bool Optional => true;

        public bool Enabled { get; set; }

        public string Name => "Read";

        public bool ModifiesDevice => false;

        #endregion

        #region IOperation Members

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region ICommunicate Member

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }

    #endregion

    #endregion
}
