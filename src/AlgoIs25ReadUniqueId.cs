/*
 * Reads 16 bytes from the device at address 0 and stores a copy in the shared settings' UniqueId,
 * the same way for every JobOperation. A failed read or a reply of the wrong length throws a
 * ViperException. Validate and Test always report no errors, and the data and message members
 * return null.
 */
using System;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDallariaIs25
{
    /// <summary>
    ///      Unique Device ID Storage
    /// </summary>
    [Serializable]
    public class AlgoIs25ReadUniqueId : IRun, IOperation
    {
        #region Privates

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly IAlgoFpgaV04 _api;

        private AlgoIs25AlgorithmSettings _parms;

        #endregion

        #region Constructors

        public AlgoIs25ReadUniqueId(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }
        #endregion

        public bool Optional => true;
        public string Name => "Read Unique ID";

        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        public bool Enabled { get; set; }

        public void Run()
        {
            SQspiCommandParameters FifoParams = new SQspiCommandParameters("Read Unique ID from Device", 0x4B, 1, 1, 1, 0x3, 0, 0);
            // 0x10 is the expected length of 16 bytes; any other reply length is rejected below.
            var ret = _api.ReadDataFifo(FifoParams, 0x0, 1, 0x10, out var data);
            if (ret.Fail) { throw new ViperException(ErrorCodes.DataVerificationComparisonFailure, $"Failed to Read Unique ID - {ret.ResponseString}"); }

            if (data.Length != 0x10)
            {
                throw new ViperException(ErrorCodes.DriverVerificationError, $"Read Unique ID Error - unexpected ID length from device - {data.Length} !!! ");
            }

            // A new array is allocated on each run, so any earlier ID in the settings is replaced
            // rather than overwritten in place.
            _parms.UniqueId = new byte[0x10];
            Array.Copy(data, 0, _parms.UniqueId, 0, 0x10);
        }

        /// <summary>
        /// There is no configuration to check, so this always returns false.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors) => false;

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
