/*
 * Writes eight caller-chosen bytes to configuration register addresses 0x0B, 0x0A, 0x07, 0x06,
 * 0x05, 0x03, 0x01 and 0x00, in that order, then reads each address back with a separate read
 * command and requires an exact byte match. Each value is fixed at construction and defaults to
 * zero, and Run uses them in field order, so _clearValue1 belongs to 0x0B and _clearValue8 to
 * 0x00. A failed write stops the run before any later write, so earlier addresses are already
 * changed. Failed reads and mismatches also throw, and the error code tells which stage failed.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoDallariaIs25.AlgoIs25xXxxx {
	/// <summary>
	/// This class is used to implement clearing the Non-Volatile Configuration Register
	/// </summary>
	[Serializable]
	public class AlgoIs25xXxxxClearConfigurationRegister : IRun, IOperation {
		#region Private Fields

		private IAlgoFpgaV04 _api;
		private AlgoIs25AlgorithmSettings _parms;
	  /// <summary>
	  /// Target value for address 0x0B; the fields below map in order to 0x0A, 0x07, 0x06, 0x05,
	  /// 0x03, 0x01 and 0x00, the same order in which Run writes and verifies them.
	  /// </summary>
	  private byte _clearValue1;
		private byte _clearValue2;
		private byte _clearValue3;
		private byte _clearValue4;
		private byte _clearValue5;
		private byte _clearValue6;
		private byte _clearValue7;
		private byte _clearValue8;
	  #endregion

		#region Public Properties
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		/// <summary>
		/// Optional and ModifiesDevice are both true here because Run changes register contents.
		/// </summary>
		public bool Optional => true;

		public string Name => "Clear Non-Volatile Configuration Register";

		public bool ModifiesDevice => true;

		public bool RunSerial => false;

		public bool Enabled { get; set; }
		#endregion

		#region Constructors

		/// <summary>
		/// All eight values are optional and default to 0, so a call with only api and parms writes
		/// zero to every address; Enabled starts true.
		/// </summary>
		public AlgoIs25xXxxxClearConfigurationRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms, byte clearValue1 = 0, byte clearValue2 = 0, byte clearValue3 = 0, byte clearValue4 = 0, byte clearValue5 = 0, byte clearValue6 = 0, byte clearValue7 = 0, byte clearValue8 = 0) {
			_api = api;
			_parms = parms;
			Enabled = true;
			_clearValue1 = clearValue1;
			_clearValue2 = clearValue2;
			_clearValue3 = clearValue3;
			_clearValue4 = clearValue4;
			_clearValue5 = clearValue5;
			_clearValue6 = clearValue6;
			_clearValue7 = clearValue7;
			_clearValue8 = clearValue8;
		}
		#endregion

		#region Public Methods
		public void Run() {
			// Clear the Configuration Register
			SQspiCommandParameters cmdParams = new SQspiCommandParameters("Write Configuration Register", 0xB1, 1, 1, 1, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
			// The second argument is the register address, here 11 = 0x0B, matching the address in
			// the error message; the data is a one-byte array.
			var response = _api.WriteCmdFifoData(cmdParams, 11, new byte[]{_clearValue1}, true, true);
			if(response.Fail) {
				// Write failures throw OperationNotSupported and report the response value in hex,
				// while read failures further down throw FPGACommunicationError and mismatches
				// throw VerifyFailed.
				throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to write Configuration Register (0x0B) - Status: {response.ResponseValue:X}");
			}
			response = _api.WriteCmdFifoData(cmdParams, 10, new byte[]{_clearValue2}, true, true);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to write Configuration Register (0x0A)- Status: {response.ResponseValue:X}");
			}
			response = _api.WriteCmdFifoData(cmdParams, 7, new byte[]{_clearValue3}, true, true);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to write Configuration Register (0x07)- Status: {response.ResponseValue:X}");
			}
			response = _api.WriteCmdFifoData(cmdParams, 6, new byte[]{_clearValue4}, true, true);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to write Configuration Register (0x06)- Status: {response.ResponseValue:X}");
			}
			response = _api.WriteCmdFifoData(cmdParams, 5, new byte[]{_clearValue5}, true, true);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to write Configuration Register (0x05)- Status: {response.ResponseValue:X}");
			}
			response = _api.WriteCmdFifoData(cmdParams, 3, new byte[]{_clearValue6}, true, true);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to write Configuration Register (0x03)- Status: {response.ResponseValue:X}");
			}
			response = _api.WriteCmdFifoData(cmdParams, 1, new byte[]{_clearValue7}, true, true);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to write Configuration Register (0x01)- Status: {response.ResponseValue:X}");
			}
			// Last write, to address 0x00; reaching the read-back below means all eight writes
			// reported success.
			response = _api.WriteCmdFifoData(cmdParams, 0, new byte[]{_clearValue8}, true, true);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to write Configuration Register (0x00)- Status: {response.ResponseValue:X}");
			}

			// Read back the Configuration Register
			cmdParams = new SQspiCommandParameters("Read Configuration Register", 0xB5, 1, 1, 1, 4, 0, 0, 8);
			// Reads one byte from address 0x0B into readData; later reads reuse the same variable,
			// so each check sees only the byte just read.
			response = _api.ReadDataFifo(cmdParams, 11, 1, 1, out var readData);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Configuration Register (0x0B) - " + response.ResponseString);
			}
			// Compares the whole byte with no mask: a value of 0x00 that reads back as 0x01 fails
			// with VerifyFailed.
			if(_clearValue1 != (readData[0])) {
				throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x0B) - Bit:[7-0] - Expected:0x{_clearValue1:X2} - Actual:0x{readData[0]:X2}");
			}
			// Reads are sequential and each is checked before the next, so a mismatch at 0x0B
			// stops the run before 0x0A and the lower addresses are read.
			response = _api.ReadDataFifo(cmdParams, 10, 1, 1, out readData);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Configuration Register (0x0A) - " + response.ResponseString);
			}
			if(_clearValue2 != (readData[0])) {
				throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x0A)- Bit:[7-0] - Expected:0x{_clearValue2:X2} - Actual:0x{readData[0]:X2}");
			}
			response = _api.ReadDataFifo(cmdParams, 7, 1, 1, out readData);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Configuration Register (0x07) - " + response.ResponseString);
			}
			if(_clearValue3 != (readData[0])) {
				throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x07)- Bit:[7-0] - Expected:0x{_clearValue3:X2} - Actual:0x{readData[0]:X2}");
			}
			response = _api.ReadDataFifo(cmdParams, 6, 1, 1, out readData);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Configuration Register (0x06) - " + response.ResponseString);
			}
			if(_clearValue4 != (readData[0])) {
				throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x06)- Bit:[7-0] - Expected:0x{_clearValue4:X2} - Actual:0x{readData[0]:X2}");
			}
			response = _api.ReadDataFifo(cmdParams, 5, 1, 1, out readData);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Configuration Register (0x05) - " + response.ResponseString);
			}
			if(_clearValue5 != (readData[0])) {
				throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x05)- Bit:[7-0] - Expected:0x{_clearValue5:X2} - Actual:0x{readData[0]:X2}");
			}
			response = _api.ReadDataFifo(cmdParams, 3, 1, 1, out readData);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Configuration Register (0x03) - " + response.ResponseString);
			}
			if(_clearValue6 != (readData[0])) {
				throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x03)- Bit:[7-0] - Expected:0x{_clearValue6:X2} - Actual:0x{readData[0]:X2}");
			}
			response = _api.ReadDataFifo(cmdParams, 1, 1, 1, out readData);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Configuration Register (0x01) - " + response.ResponseString);
			}
			if(_clearValue7 != (readData[0])) {
				throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x01)- Bit:[7-0] - Expected:0x{_clearValue7:X2} - Actual:0x{readData[0]:X2}");
			}
			response = _api.ReadDataFifo(cmdParams, 0, 1, 1, out readData);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Configuration Register (0x00) - " + response.ResponseString);
			}
			// Final check; Run returns normally only when all eight addresses read back exactly as
			// written.
			if(_clearValue8 != (readData[0])) {
				throw new ViperException(ErrorCodes.VerifyFailed, $"Configuration Register (0x00)- Bit:[7-0] - Expected:0x{_clearValue8:X2} - Actual:0x{readData[0]:X2}");
			}
		}


		#region Operation Implementations
		/// <summary>
		/// Returns false and leaves errors untouched; Test does the same, and the data and string
		/// members below all return null.
		/// </summary>
		public bool Validate(Collection<DriverValidationError> errors) {
			return false;
		}

		public virtual bool Test(Collection<DriverValidationError> errors) {
			return false;
		}

		public byte[] GetData(byte[] dat) => null;

		public byte[] PutData(byte[] dat) => null;

		public string Get(string msg) => null;

		public string Put(string cmd) => null;

		#endregion
		#endregion

	}
}
