/*
 * Checks that no information row chosen for programming is already locked. Run reads one byte from
 * the function register with opcode 0x48 and walks its bits 4 to 7, one per information row 0 to
 * 3, against the same bits of the InformationRowDataFlags setting. A row whose bit is set in both
 * raises a Mismatch exception. The object writes nothing to the device and starts disabled.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoApi;

namespace AlgoDallariaIs25
{
    [Serializable]
    public class AlgoIs25CheckInfoRowProtection : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;                       // stores API reference

        private AlgoIs25AlgorithmSettings _parms;       // Store parameters pointer

        public bool Optional => false;                    // This Run Object is optional

        public string Name => "Check Information Row Lock";   // Name of Run Object

        public bool ModifiesDevice => false;              // Modify the Flash Device

        public bool RunSerial => false;                   // Run this operation once per serial

        public bool Enabled { get; set; }                 // Enable/Disable Execution

        public AlgoIs25CheckInfoRowProtection(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;

            // Unlike the other run objects in this document, the constructor leaves this one
            // disabled.
            Enabled = false;
        }

        public void Run()
        {
            // Bits 4 to 7 of this flag byte mark which information rows are to be programmed; the
            // lower bits are not examined.
            var infoRowData = _parms.Ref.InformationRowDataFlags;

            SQspiCommandParameters parms = new SQspiCommandParameters("Read Function Register", 0x48, 1, 1, 1, 0, 0, 0);
            spiApiResponse response =  _api.ReadDataFifo(parms, 0, 1, 1, out var rdData);     // Issue Read Flash lock register command 

            if (response.Fail)
                throw new ViperException(ErrorCodes.EccReadFailure, "Failed to Read Function Register - " + response.ResponseString);


            // The mask starts at bit 4 and shifts left once per row, giving 0x10, 0x20, 0x40 and
            // 0x80 for rows 0 to 3.
            byte programmingIrLock = 0x10;

            for (int index = 0; index < 4; index++)
            {
                bool flagCurrIrPgEnable = ((infoRowData & programmingIrLock) != 0);
                bool flagCurrIrIsLocked = ((rdData[0] & programmingIrLock) != 0);

                // Example: flags 0x30 and register 0x20 pass row 0, where mask 0x10 is set only in
                // the flags, and throw at row 1, where mask 0x20 is set in both.
                if (flagCurrIrPgEnable && flagCurrIrIsLocked)
                    throw new ViperException(ErrorCodes.Mismatch, $"One or more for programming enabled Information Row is already protected - Programming enabled Information Row: 0x{infoRowData:X2} - IR Lock 0-3 (Bit4-7):0x{rdData[0]:X2}");

                programmingIrLock <<=  1;
            }
        }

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
