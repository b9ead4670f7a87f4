/*
 * Reads the one-byte Protection Management Register over the FPGA command interface, records the
 * raw byte in the shared algorithm settings, and stops the sequence with an exception when bit 0
 * or bit 1 is clear. The caller supplies the FPGA API and the settings object at construction, and
 * Run does all the work, returning nothing on success.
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
	/// This class is used to implement the Protection Management Register Check algorithm operation
	/// </summary>
	[Serializable]
	public class AlgoIs25xXxxxCheckProtectionManagement : IRun, IOperation {
		#region Private Fields

		private IAlgoFpgaV04 _api;
		/// <summary>
		/// Shared settings object; Run writes the raw register byte into it.
		/// </summary>
		private AlgoIs25AlgorithmSettings _parms;
	  #endregion

		#region Public Properties
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		public bool Optional => false;

		public string Name => "Check Protection Management Register OTP Bits";

		public bool ModifiesDevice => false;

		public bool RunSerial => false;

		public bool Enabled { get; set; }
		#endregion

		#region Constructors

		public AlgoIs25xXxxxCheckProtectionManagement(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter) {
			_api = api;
			_parms = parameter;
			Enabled = true;
		}
		#endregion

		#region Public Methods
		public void Run() {
			// Read the Protection Management Register to verify that
			// bits 0 and 1 are not locked.
			SQspiCommandParameters cmdParams = new SQspiCommandParameters("Read Protection Management Register", 0x2B, 1, 0, 1, 0, 0, 0);
			var response = _api.ReadDataFifo(cmdParams, 0, 1, 1, out var readData);
			if(response.Fail) {
				throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Protection Management Register - " + response.ResponseString);
			}
			// Stored before the bit check, so the settings hold the read value even when the check
			// below throws.
			_parms.ProtManRegisterBeforeProgramming = readData[0];

			// Both low bits must read 1: 0xFF & 0x03 = 0x03 passes, while 0x02 & 0x03 = 0x02
			// throws OperationNotSupported.
			if((readData[0] & 0x03) != 0x03) {
				throw new ViperException(ErrorCodes.OperationNotSupported, $"Unable to Program with Bit 0 and/or 1 locked in Protection Management Register - Actual: 0x{readData[0]:X2}");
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
