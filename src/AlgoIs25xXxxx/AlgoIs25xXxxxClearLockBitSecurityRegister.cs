using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;
using System.Linq;

namespace AlgoDallariaIs25.AlgoIs25xXxxx {
	/// <summary>
	/// This class is used to implement clearing the Lock Bit Security Register
	/// </summary>
	[Serializable]
	public class AlgoIs25xXxxxClearLockBitSecurityRegister : IRun, IOperation {
		#region Private Fields

		private IAlgoFpgaV04 _api;
		private AlgoIs25AlgorithmSettings _parms;
		private bool _passwordEnabled;
	  #endregion

		#region Public Properties
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		public bool Optional => true;

		public string Name => "Clear Lock Bit Security Register";

		public bool ModifiesDevice => true;

		public bool RunSerial => false;

		public bool Enabled { get; set; }
		#endregion

		#region Constructors

		public AlgoIs25xXxxxClearLockBitSecurityRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms, bool passwordEnabled = false) {
			_api = api;
			_parms = parms;
			Enabled = true;
			_passwordEnabled = passwordEnabled;
		}
		#endregion

		#region Public Methods
		public void Run() {
			// The unlock sequence runs only when the operation was built with passwordEnabled.
			// Without it, the lock bits are erased straight away.
			if(_passwordEnabled) {
				// First read the Sector Protection register at address 0x2D and check Bit[2] is a 0
				// If it is, the A32 - A0 are locked and you will need to unlock them.
				SQspiCommandParameters cmdParams = new SQspiCommandParameters("Read Sector Protection Register", 0x2D, 1, 0, 1, 0, 0, 0);
				var response = _api.ReadDataFifo(cmdParams, 0, 1, 1, out var readData);
				if(response.Fail) {
					throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Sector Protection Register - " + response.ResponseString);
				}
				else {
					// ORing with 0b11111011 leaves the byte unchanged only if bit 2 is 0. For
					// example, 0x00 or 0xFB means locked, while 0x04 skips the unlock.
					if((readData[0] | 0b11111011) == 0b11111011) {
						// A32 - A0 are locked.
						// Send command to unlock A32 - A0

						// This will reverse the order of the Password bytes and store the reversed parameters in a new
						// array to pass to the foundation.
						// It is required to send the first Password byte read in to the Flash device first and that will
						// need to be done in reverse order from what is passed in.
						
						// Example. Given Password =  0xDE, 0xAD, 0xBE, 0xEF
						// Reverse  New Password =    0xEF, 0xBE, 0xAD, 0xDE
						// Order to send to Flash
						//		Byte ID 0:		 0xEF
						//		Byte ID 1:		 0xBE
						//		Byte ID 2:		 0xAD
						//		Byte ID 3:		 0xDE
						var newPassword = _parms.Ref.Password.Reverse().ToArray();
						cmdParams = new SQspiCommandParameters("Unlock Password Operation", 0x29, 1, 0, 1, 0, 0, 0);
						// The reversed bytes are sent starting at index 0, in the order shown in
						// the example above.
						var unlockResponse = _api.WriteCmdFifoData(cmdParams, 0, newPassword, true, true);
						if(unlockResponse.Fail) {
							throw new ViperException(ErrorCodes.OperationNotSupported, $"Failed to send password unlock command - Status:0x{unlockResponse.ResponseValue:X8} - {unlockResponse.ResponseString}");
						}

						// This will check the Global Freeze Register to see if the password was successfully sent. If the
						// status returns that the Global Freeze Register bit is still 0 then it was not unlocked.
						cmdParams = new SQspiCommandParameters("Read Global Freeze Bit", 0xA7, 1, 0, 1, 0, 0, 0);
						var globalFreezeResponse = _api.ReadDataFifo(cmdParams, 0, 1, 1, out var globalFreezeBitData);
						if(globalFreezeResponse.Fail) {
							throw new ViperException(ErrorCodes.FPGACommunicationError, "Failed to Read Global Freeze Bit - " + globalFreezeResponse.ResponseString);
						}
						else {
							// Only bit 0 of the Global Freeze register is checked. A 0 there means
							// the unlock did not take, and the run stops before any erase.
							if((globalFreezeBitData[0] & 0b1) == 0) {
								throw new ViperException(ErrorCodes.VerifyFailed, $"The Device is in Password Protection Mode, password unlock command failed to unlock - Global Freeze Bit: 0x{globalFreezeBitData[0]:X}");
							}
						}
					}
				}
			}
			
			// Send the Erase Lock bit command to clear the Lock Bit Security Register
			SQspiCommandParameters cmdParams2 = new SQspiCommandParameters("Erase Lock Bits", 0xE4, 1, 0, 0, 0, 0, 0, 5, 6, 0xFC, 0, 0xFF);
			// The erase command takes no data bytes, so an empty array is passed.
			var response2 = _api.WriteCmdFifoData(cmdParams2, 0, Array.Empty<byte>(), true, true);
			if(response2.Fail) {
				throw new ViperException(ErrorCodes.OperationNotSupported, $" Failed to clear Lock Bits - Status: {response2.ResponseValue:X}");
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
