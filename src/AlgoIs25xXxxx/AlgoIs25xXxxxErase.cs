/*
 * Erases the device's user area in batches of sixteen 128 KB blocks. NumUserPages in the shared
 * AlgoIs25AlgorithmSettings sets the size of the range, and the first batch that fails stops the
 * erase with a ViperException.
 */
using System;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoDallariaIs25.AlgoIs25xXxxx
{
    [Serializable]
    public class AlgoIs25xXxxxErase : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _apiV04;

        private AlgoIs25AlgorithmSettings _parms;

        public bool Optional => false;
        public bool Enabled { get; set; }
        public string Name { get => "DALLARIA IS25xXxxx Erase operation"; }
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        public AlgoIs25xXxxxErase(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parms)
        {
            _apiV04 = api;
            _parms = parms;

            Enabled = true;
        }

        /// <summary>
        /// i counts 128K blocks: NumUserPages / 512 is the block count, i steps by 16 per batch and
        /// addr = i * 131072. Example: 32768 pages give 64 blocks, so four batches start at 0x0,
        /// 0x200000, 0x400000 and 0x600000. Fewer than 512 pages give no batches, and nothing is
        /// erased.
        /// </summary>
        public void Run()
        {
            uint loopCount = 16; // is equal to 16 128 K Blocks
            SQspiCommandParameters cmdParams = new SQspiCommandParameters(@"4 Byte Block Erase Command - 128K", 0xDC, 1, 1, 0, 4, 0, 0, 5, 6, 0xFFFFFFFE);

            for (uint i = 0; i < (_parms.NumUserPages / 512); i += loopCount)
            {
                uint addr = i * 131072U;

                _apiV04.EraseDevice(cmdParams, loopCount, 131072U, addr, 131072U);

                // Each batch is waited on, with the argument 20000, before the next one starts; on
                // failure the error names the batch's start address.
                spiApiResponse r2 = _apiV04.EndVerifyData(20000);

                if (r2.Fail)
                {
                    throw new ViperException(ErrorCodes.EraseFailed, $" {r2.ResponseString} at address 0x{addr:X} ");
                }
            }
        }

        /// <summary>
        /// Adds nothing and returns false; the members below likewise have no behaviour.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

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
