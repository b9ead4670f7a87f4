/*
 * Writes one caller-chosen byte to the Status Register, then reads the register back and compares
 * it with that byte, with bits 0 and 1 masked off. The value is set at construction and defaults
 * to 0. A write failure, a read failure and a mismatch each throw with a different error code.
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
	/// This class is used to implement clearing the Status Register
	/// </summary>
	[Serializable]
	public class AlgoIs25xXxxxClearStatusRegister : IRun, IOperation {
		#region Private Fields

		private IAlgoFpgaV04 _api;
		private AlgoIs25AlgorithmSettings _parms;
	  private byte _clearValue;
	  #endregion

		#region Public Properties
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		public bool Optional => true;

		public string Name => "Clear Status Register";

		public bool ModifiesDevice => true;

		public bool RunSerial => false;

		public bool Enabled { get; set; }
		#endregion

		#region Constructors

		/// <summary>
		/// clearValue defaults to 0, so a default run writes 0x00 and expects the upper six bits to
		/// read back as zero.
		/// </summary>
		public AlgoIs25xXxxxClearStatusRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms, byte clearValue = 0) {
			_api = api;
			_parms = parms;
			Enabled = true;
			_clearValue = clearValue;
		}
		#endregion

		#region Public Methods
		public void Run() {
			// Clear the Status Register
			SQspiCommandParameters cmdParams = new SQspiCommandParameters("Write Status Register", 0x01, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
			var response = _api.WriteCmdFifoData(cmdParams, 0, new byte[]{_clearValue}, true, true);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to write Status Register - Status: {response.ResponseValue:X}");
			}

			// Read back the Status Register
			cmdParams = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0, 0, 0);
			response = _api.ReadDataFifo(cmdParams, 0, 1, 1, out var readData);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Status Register - " + response.ResponseString);
			}
			// Only bits 7 to 2 of the readback are compared: with _clearValue 0x00, a read of 0x03
			// gives 0x03 & 0xFC = 0x00 and passes, while 0x04 gives 0x04 and throws VerifyFailed;
			// the message prints the unmasked byte.
			if(_clearValue != (readData[0] & 0b11111100)) {
				throw new ViperException(ErrorCodes.VerifyFailed, $"Status Register - Bit:[7-0] - Expected:0x{_clearValue:X2} - Actual:0x{readData[0]:X2}");
			}
		}


		#region Operation Implementations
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
