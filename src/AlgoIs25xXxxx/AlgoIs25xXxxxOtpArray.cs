using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlgoDallariaIs25.AlgoIs25xXxxx
{
    /// <summary>
    /// OTP array Driver
    /// </summary>
    public class AlgoIs25xXxxxOtpArray : MemoryRegionV4
    {
        /// <summary>
        /// The OTP array is sliced into pages of OtpPageSize. Its erase value is 0xFF, which
        /// matches the blank-check pattern used below.
        /// </summary>
        public AlgoIs25xXxxxOtpArray(string name, long numUserPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters,
                                     SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand, uint memPageOffset) :
                                     base(name: name, sliceCount: numUserPages, sliceSizeBytes: parameters.OtpPageSize, sliceOverheadBytes: 0, eraseValue: 0xFF, addressableSliceSize: parameters.OtpPageSize, permanentDataChanges: false,
                                          layer: 0, regionFeature: regionFeature)
        {
            // Every operation adds memPageOffset to the slice offset, so the slice offsets stay
            // relative to the start of the OTP area.
            Operations.Add(new WriteOperation(api, parameters, writeCommand, memPageOffset));
            Operations.Add(new ReadOperation(api, parameters, readCommand, memPageOffset));
            Operations.Add(new VerifyOperation(api, parameters, readCommand, memPageOffset));

            // Blank Check Operations
            BlankCheckOperation.Add(new OtpArrayBlankCheckOperation(api, parameters, readCommand, memPageOffset));
        }

        /// <summary>
        /// Operation to write (program) the OTP array
        /// </summary>
        [System.Serializable]
        public class WriteOperation : IConsumeData
        {
            private StdSpiAlgorithmSettings _parms;
            private IAlgoFpgaV04 _api;
            private SQspiCommandParameters _writeCommand;
            private uint _memOffset;

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            /// <summary>
            /// Name of the operation as it appears in the algorithm.
            /// </summary>
            public string Name { get { return "Program"; } }

            /// <summary>
            /// This operation is optional.
            /// </summary>
            public bool Optional => true;

            public bool Enabled { get; set; }

            /// <summary>
            /// This operation modifies the device.
            /// </summary>
            public bool ModifiesDevice { get { return true; } }

            public long SliceSize { get { return _parms.OtpPageSize; } }

            /// <summary>
            /// Parameterized Constructor.
            /// </summary>
            /// <param name="api">The interface that communicates directly with the hardware using a protocol defined in the physical FPGA itself.</param>
            /// <param name="parameters">Algorithm settings defined by the user.</param>
            /// <param name="writeCommand">Information about how to send the write command through the SPI interface.</param>
            /// <param name="memOffset">Offset for reading the data pages.</param>
            public WriteOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters writeCommand, uint memOffset)
            {
                _parms = parameters;
                _api = api;
                _writeCommand = writeCommand;
                _memOffset = memOffset;
                Enabled = true;
            }

            /// <summary>
            /// Not implemented because the FPGA is in charge of this method.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            /// <summary>
            /// Tells the FPGA to start writing.
            /// </summary>
            /// <param name="slice">Contains information about how much data it will write onto the FPGA, the offset at which the writing will start and the amount of pages it will write.</param>
            public void BeginWrite(IMultiSlice slice)
            {
                spiApiResponse response;
                // The page size is passed as both the slice size and the program chunk size, so
                // each slice is exactly one OTP page.
                response = _api.BeginWriteData(_writeCommand, slice.NumberOfSlices, _parms.OtpPageSize,
                                               slice.SliceOffset + _memOffset, _parms.OtpPageSize);
                if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.WriteFail,
                                                                            string.Format("Address: {0} - {1}", slice.SliceOffset, response.ResponseString));
            }


            /// <summary>
            /// Sends an end command to the FPGA.
            /// </summary>
            /// <param name="slice">Not used.</param>
            public void EndWrite(IMultiSlice slice)
            {
                // A write is also finished with EndVerifyData, here with a 9000 wait value. This
                // call is where program failures come back.
                spiApiResponse response = ((IAlgoApi)_api).EndVerifyData(9000);
                if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.WriteFail,
                                                                            string.Format("Program {0} - Status:0x{1:X8}", response.ResponseString, response.ResponseValue));
            }

            /// <summary>
            /// Not implemented because the FPGA is in charge of this method.
            /// </summary>
            public void EndRange() { } // Not Implemented

            /// <summary>
            /// Write operation does not need validation.
            /// </summary>
            /// <param name="errors">Error collection that will contain the validation errors.</param>
            /// <returns>False.</returns>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <param name="errors">To contain test errors if validation fails.</param>
            /// <returns>False.</returns>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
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

        }

        /// <summary>
        /// Operation to verify the OTP array (against the image).
        /// </summary>
        [System.Serializable]
        public class VerifyOperation : IConsumeData
        {
            private StdSpiAlgorithmSettings _parms;
            private IAlgoFpgaV04 _api;
            private SQspiCommandParameters _readCommand;
            private uint _memOffset;

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            /// <summary>
            /// This operation is optional for the pattern.
            /// </summary>
            public bool Optional => true;

            public bool Enabled { get; set; }

            /// <summary>
            /// Name of the operation as it appears in the algorithm.
            /// </summary>
            public string Name { get { return "Verify"; } }

            /// <summary>
            /// This operation does not modify the device.
            /// </summary>
            public bool ModifiesDevice { get { return false; } }

            public long SliceSize
            {
                get { return _parms.OtpPageSize; }
            }


            /// <summary>
            /// Parameterized Constructor.
            /// </summary>
            /// <param name="api">The interface that communicates directly with the hardware using a protocol defined in the physical FPGA itself.</param>
            /// <param name="parameters">Algorithm settings defined by the user.</param>
            /// <param name="readCommand">Information about how to send the read command throught the SPI interface.</param>
            /// <param name="memOffset">Offset for reading the program data.</param>
            public VerifyOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memOffset)
            {
                _parms = parameters;
                _api = api;
                _readCommand = readCommand;
                _memOffset = memOffset;
                Enabled = true;
            }

            /// <summary>
            /// Not implemented because the FPGA is in charge of this method.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            /// <summary>
            /// Tells the FPGA to start verifying.
            /// </summary>
            /// <param name="slice">Contains information about how much data it will verify onto the FPGA, the offset at which the verification will start and the amount of pages it will verify.</param>
            public void BeginWrite(IMultiSlice slice)
            {
                spiApiResponse response;
                // The FPGA compares the device contents with the image data it receives, one OTP
                // page per slice.
                response = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize,
                                                SliceSize, slice.SliceOffset + _memOffset, _parms.OtpPageSize);
                // A failed OTP verify is reported with the LockBitVerify error code.
                if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.LockBitVerify,
                                                                            string.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
            }


            /// <summary>
            /// Sends an end command to the FPGA.
            /// </summary>
            /// <param name="slice">Not used.</param>
            public void EndWrite(IMultiSlice slice)
            {
                spiApiResponse response = ((IAlgoApi)_api).EndVerifyData(9000);
                if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.LockBitVerify,
                                                                            string.Format("Verify {0}", response.ResponseString));
            }

            /// <summary>
            /// Not implemented because the FPGA is in charge of this method.
            /// </summary>
            public void EndRange() { }

            /// <summary>
            /// Verify operation does not need validation.
            /// </summary>
            /// <param name="errors">Error collection that will contain the validation errors.</param>
            /// <returns>False.</returns>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <param name="errors">To contain test errors if validation fails.</param>
            /// <returns>False.</returns>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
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

        }

        /// <summary>
        /// Operation to blank check the OTP array.
        /// </summary>
        [System.Serializable]
        public class OtpArrayBlankCheckOperation : IRepeatDataV3
        {
            private StdSpiAlgorithmSettings _parms;
            private IAlgoFpgaV04 _api;
            private byte[] buffer;
            private SQspiCommandParameters _readCommand;
            private uint _memOffset;

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            /// <summary>
            /// OTP Array verification is optional.
            /// </summary>
            public bool Optional => true;

            public bool Enabled { get; set; }

            /// <summary>
            /// Name of the operation as it appears in the algorithm.
            /// </summary>
            public string Name { get { return "Verify OTP Array"; } }

            /// <summary>
            /// This operation does not modify the device.
            /// </summary>
            public bool ModifiesDevice { get { return false; } }

            public long SliceSize { get { return _parms.OtpPageSize; } }


            /// <summary>
            /// The setters ignore any value assigned to them. The repeat pattern is always one page
            /// of 0xFF, fixed when the object is constructed.
            /// </summary>
            public long RepeatLength { get { return _parms.OtpPageSize; } set { } }

            public byte[] RepeatData { get { return buffer; } set { } }

            /// <summary>
            /// Parameterized Constructor.
            /// </summary>
            /// <param name="api">The interface that communicates directly with the hardware using a protocol defined in the physical FPGA itself.</param>
            /// <param name="parameters">Algorithm settings defined by the user.</param>
            /// <param name="readCommand">Information about how to send the read command through the SPI interface.</param>
            /// <param name="memOffset">Offset for reading the blank check data.</param>
            public OtpArrayBlankCheckOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memOffset)
            {
                _parms = parameters;
                _api = api;
                _readCommand = readCommand;
                _memOffset = memOffset;
                Enabled = true;

                // Blank data pattern
                buffer = new byte[_parms.OtpPageSize];
                // This is the blank pattern, and it has to equal the region's erase value of 0xFF.
                // If OtpPageSize changes after construction, the buffer no longer matches
                // SliceSize.
                for (int i = 0; i < _parms.OtpPageSize; i++) buffer[i] = 0xFF;
            }

            /// <summary>
            /// Not implemented because the FPGA is in charge of this method.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }


            /// <summary>
            /// Tells the FPGA to start the blank check
            /// </summary>
            /// <param name="slice">Contains information about how much data it will verify onto the FPGA, the offset at which the verification will start and the amount of pages it will verify.</param>
            public void BeginWrite(IMultiSlice slice)
            {
                spiApiResponse response;
                // Blank check uses the same verify path as Verify, but the FPGA compares against
                // the repeated 0xFF buffer instead of the image.
                response = _api.BeginVerifyData(_readCommand, slice.NumberOfSlices, _parms.OtpPageSize,
                                                SliceSize, slice.SliceOffset + _memOffset, _parms.OtpPageSize);
                // A blank-check failure is reported as SectorErased, which keeps it distinct from
                // a verify failure.
                if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.SectorErased,
                                                                            string.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
            }


            /// <summary>
            /// Sends an end command to the FPGA.
            /// </summary>
            /// <param name="slice">Not used.</param>
            public void EndWrite(IMultiSlice slice)
            {
                spiApiResponse response = ((IAlgoApi)_api).EndVerifyData(9000);
                if (response.Fail) throw new ViperExceptions.ViperException(ErrorCodes.SectorErased,
                                                                            string.Format("Blank Check {0}", response.ResponseString));
            }

            /// <summary>
            /// Not implemented because the FPGA is in charge of this method.
            /// </summary>
            public void EndRange() { }

            /// <summary>
            /// Not implemented because the FPGA is in charge of this method.
            /// </summary>
            /// <param name="rangeCrcs">Integer array that contains the region's CRC.</param>
            public void EndRange(int[] rangeCrcs) { }

            /// <summary>
            /// Blank check operation does not need validation.
            /// </summary>
            /// <param name="errors">Error collection that will contain the validation errors.</param>
            /// <returns>False.</returns>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <param name="errors">To contain test errors if validation fails.</param>
            /// <returns>False.</returns>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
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
        }

        /// <summary>
        /// Operation Read the OTP array.
        /// </summary>
        [System.Serializable]
        class ReadOperation : IProduceData
        {
            private IAlgoFpgaV04 _api;
            private StdSpiAlgorithmSettings _parms;
            private IMemoryRegion _currentRegion;
            private uint _startOffset;
            private long _pageSize;
            private SQspiCommandParameters _readCommand;
            private uint _memOffset;

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            /// <summary>
            /// Parameterized constructor.
            /// </summary>
            /// <param name="api">The interface that communicates directly with the hardware using a protocol defined in the physical FPGA itself.</param>
            /// <param name="parameters">Algorithm settings defined by the user.</param>
            /// <param name="readCommand">Information about how to send the read command</param>
            /// <param name="memOffset">Offset for reading the data pages.</param>
            public ReadOperation(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parameters, SQspiCommandParameters readCommand, uint memOffset)
            {
                _api = api;
                _parms = parameters;
                _readCommand = readCommand;
                _pageSize = parameters.OtpPageSize;
                _memOffset = memOffset;
                Enabled = true;
            }

            /// <summary>
            /// Read the specified memory area through the FPGA.
            /// </summary>
            /// <param name="dataSlice">Memory Slice to read.</param>
            public void Read(IMultiSlice dataSlice)
            {
                // _startOffset is the page-relative start set by BeginRange. It is used only for
                // logging, and the read itself uses the slice offset.
                Logger.Info("   DUT{0}  ****   OTP Array Read **** - Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId, _startOffset, _pageSize);
                Logger.Info("   DUT{0}  ****   OTP Array Read **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

                // _currentRegion is set in BeginRange, so BeginRange must be called before Read.
                // The read fills dataSlice.Data in place, and its response is not checked.
                _api.ReadData(_readCommand, (uint)dataSlice.SliceOffset + _memOffset, (uint)dataSlice.NumberOfSlices, (uint)_currentRegion.SliceSizeBytes, (uint)_parms.OtpPageSize, dataSlice.Data, (uint)_parms.BusyTimeoutMs);
            }

            /// <summary>
            /// Configures some variables before the read process.
            /// </summary>
            /// <param name="region">Memory region to read.</param>
            /// <param name="startSliceIndex">Starting slice to read.</param>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // The uint cast wraps around if the byte offset exceeds 4 GiB.
                _startOffset = (uint)(startSliceIndex * _pageSize);
                Logger.Info("  ****   OTP Array Read - BeginRange**** : DUT{0} Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId, _startOffset, _pageSize);

            }

            /// <summary>
            /// Not implemented.
            /// </summary>
            public void EndRange() { }

            /// <summary>
            /// Read single slice size.
            /// </summary>
            public long SliceSize
            {
                get { return _pageSize; }
                // Setting the slice size changes the logged page size only. Read still transfers
                // OtpPageSize per slice.
                set
                {
                    _pageSize = value;
                }
            }

            /// <summary>
            /// Read operation does not need validation.
            /// </summary>
            /// <param name="errors">Error string collection that will contain the validation errors.</param>
            /// <returns>A boolean value telling if the validation had errors.</returns>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// The read operation is optional not required.
            /// </summary>
            public bool Optional => true;

            public bool Enabled { get; set; }

            /// <summary>
            /// Name of the operation as it appears in the algorithm.
            /// </summary>
            public string Name { get { return "Read"; } }

            /// <summary>
            /// This operation does not modify the device.
            /// </summary>
            public bool ModifiesDevice { get { return false; } }

            /// <param name="errors">To contain test errors if validation fails.</param>
            /// <returns>False.</returns>
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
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
        }
    }
}
