/*
 * Refuses to start programming when an information row that has data to program is already locked
 * on the device. Run takes the requested-row flags from the settings' Ref and reads status
 * register 2 once. It then tests the three lock bits one at a time and throws on the first row
 * that is both requested and locked. The operation writes nothing to the device.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDallariaIs25;
using AlgoDallariaIs25.AlgoIs25xXxxx;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDallariaIs25.AlgoIs25WJxxxF
{
    using AlgoFoundation;

    [Serializable]
    public class AlgoIs25WJxxxF_CheckInfoRowProtection : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;

        public bool Optional
        {
            get { return false; }
        }

        public string Name
        {
            get { return "Check Information Row Lock"; }
        }

        public bool ModifiesDevice { get { return false; } }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        public AlgoIs25WJxxxF_CheckInfoRowProtection(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
            // Starts disabled, but the program branch of the job flow queues this check by its
            // index in PreRegionOperations without looking at Enabled.
            Enabled = false;
        }

        public void Run()
        {
            // Bits 0x08, 0x10 and 0x20 mark information rows 1, 2 and 3 as having data to program.
            // A value of zero means no row is requested, so the loop below can never throw.
            byte infoRowProgrammingEnabled = _parms.Ref.InformationRowDataFlags;

            // Read Status Register 2
            SQspiCommandParameters command = new SQspiCommandParameters("Read Status Register 2", DALLARIA_IS25_Commands.Read_Status_Register2, 1, 1, 1);
            byte[] buffer;
            spiApiResponse readStatus = _api.ReadDataFifo(command, 0, 1, 1, out buffer);
            if (readStatus.Fail)
            {
                throw new ViperException(ErrorCodes.DeviceIO, "Failed to Read Status Register 2 - " + readStatus.ResponseString);
            }

            // Info Row 1..3 lock bits: 0x08, 0x10, 0x20
            byte infoRowMask = 0x08;
            // There are three passes, with the mask 0x08, then 0x10, then 0x20. Example: flags
            // 0x18 with a read of 0x10 pass row 1 (requested but not locked) and throw at row 2
            // (requested and locked).
            for (int n = 1; n < 4; n++)
            {
                if ((infoRowProgrammingEnabled & infoRowMask) != 0 &&
                    (buffer[0] & infoRowMask) != 0)
                {
                    throw new ViperException(ErrorCodes.FailedDataVerify, $"One or more for programming enabled Information Row is already protected - Programming enabled Information Row: 0x{infoRowProgrammingEnabled:X2} - IR Lock 0-3 (Bit4-7):0x{buffer[0]:X2}");
                }

                infoRowMask <<= 1;
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false; // no errors
        }

        public virtual bool Test(Collection<DriverValidationError> errors) => false;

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
