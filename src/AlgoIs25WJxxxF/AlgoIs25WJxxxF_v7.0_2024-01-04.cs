/*
 * Describes one serial NOR flash part to the driver framework and builds the work the framework
 * runs for it. The constructor fills in fixed part data. Init casts FpgaApi and builds one
 * settings object, then the flash region, three information-row regions and the pre- and
 * post-region operations, all sharing that settings object and API reference. Validate refreshes
 * the information-row flags from the current memory ranges before checking the operations.
 * ConstructOperationQueue picks operations out of the lists Init filled to order a job or a region
 * pass, and CollectDeviceInfo reports what was gathered in the settings and then resets it.
 */
namespace AlgoDallariaIs25.AlgoIs25WJxxxF
{
    using System;
    using AlgoApi;
    using AlgoDioBase;
    using AlgoDioBase.StdOperations;
    using AlgoFoundation;
    using DataIO.Logger;
    using ViperExceptions;
    using DataIO.Viper.DriverInterface.Driver;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using AlgoDallariaIs25.AlgoIs25xXxxx;
    using System.Threading;
    using AlgoDallariaIs25;

    public class AlgoIs25WJxxxF : AlgoIs25
    {
        public AlgoIs25WJxxxF()
        {
            Name = "DALLARIA IS25WJxxxF support";
            DriverFeature = "Unique ID reporting, Sec Information Rows, 3 Status Registers";
            Keywords = "Serial IS25 NOR Flash";

            ReleaseStatus = DriverReleaseStatus.Production;

            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 0xDE7D;
            MemorySize = "128-MBit";

            Manufacturer = ManufacturerList.Dallaria;

            // Part Number definition
            DeviceMenuName = "IS25WJ128F-JBLE";
            PartNamesString = "IS25WJ128F-JBLE,IS25WJ128F-JBLA2";

            // Package information
            DevicePackage = "SO8";

            // Driver compatibility
            AdapterListString = "130104,330104";

            // There are 65,536 pages; for a 128-Mbit (16,777,216-byte) part that is 256 bytes per
            // page.
            NumUserPages = 0x1_0000;

            IoVoltage = VoltageLevel.VoltageLow_Medium;
            // CollectDeviceInfo reports byte 0 as the chip id and bytes 1 and 2 as the SPI id.
            ChipId = new byte[3] { 0x9D, 0x71, 0x18 };
            // The id is computed from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so those
            // four must be set before this line.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.Spi_40MHz;

            // This is text only. The bit numbers count across all three status registers, so
            // register bit 11 is bit 3 of the second byte (mask 0x08), the same bit the info-row
            // lock check tests for row 1.
            FootNotes = "Device Register description:" +
            "\r\nStatus Register 1:\r\n  Bit        Name                           Settings:    " +
            "\r\n   7         Status Register Protect        0: Software Protected (Default), 1: Hardware Unprotected" +
            "\r\n  6-2        BP[4:0]                        See Protected Area table";
            FootNotes += "\r\n\r\nStatus Register 2:\r\n  Bit        Name                           Settings:    " +
            "\r\n  14         CMP                            Used in conjunction with BP[4:0]" +
            "\r\n  13         IRL3 - Lock the Info Row       0: IRow3 can be programmed (Default), 1: IR can not be programmed (OTP)" +
            "\r\n  12         IRL2 - Lock the Info Row       0: IRow2 can be programmed (Default), 1: IR can not be programmed (OTP)" +
            "\r\n  11         IRL1 - Lock the Info Row       0: IRow1 can be programmed (Default), 1: IR can not be programmed (OTP)" +
            "\r\n   9         Quad Enable                    0: IRow0 can be programmed (Default), 1: IR can not be programmed (OTP)";
            FootNotes += "\r\n\r\nStatus Register 3:\r\n  Bit        Name                           Settings:    " +
            "\r\n  23         HOLD#/RESET#                   0: HOLD# pin selected (Default), 1: RESET# pin selected" +
            "\r\n22-21        Output Driver Strength         10: 50% (Default)";

            PinResourceFilter = new string[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };

            AlgoVersioning = new AlgoVersioning("spi_V04");

        }

        public override void Init()
        {
            // AdapterIds and PartNames are parsed from the comma-separated strings the constructor
            // set.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The 'as' cast gives null if FpgaApi is not an AlgoFpgaApiv04, and every region and
            // operation built below receives this reference.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            //--------------
            // SPI Commands
            //--------------
            // Fast Read Dual Comands - 
            //  - CMD 0x3B
            //  - Operation Mode - 0000 (Normal Mode) - see Section 12.1.2
            //  - 3-Bytes Ext Address, 1-Dummy Byte
            SQspiCommandParameters readDualCommand = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);

            // Quad Read Command - 
            //  - CMD 0x6B
            //  - Operation Mode - 0000 (Normal Mode) - see Section 13.1.2
            //  - 3-Bytes Ext Address, 1-Dummy Byte
            SQspiCommandParameters quadReadCommand = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);

            // Quad Page Programming Command - 
            //  - CMD 0x32
            //  - Operation Mode - 0000 (Normal Operation)
            //  - 3-Bytes Ext Address, no dummy bytes
            SQspiCommandParameters pageProgramQuad = new SQspiCommandParameters("Page Programming Quad", 0x32, 1, 1, 4, 3, 0, 0, 5, 6, 0xFC, 0, 0xff); // bits 0-2 and 5-7

            // Read Information Row Command - 
            //  - CMD 0x48
            //  - 3-Bytes Ext Address, 1-Dummy Byte
            SQspiCommandParameters verifyInfoRow = new SQspiCommandParameters("Verify Information Row", 0x48, 1, 1, 1, 3, 0, 8);

            // Write Info Row #1/#2/#3 Command - 
            //  - CMD 0x42
            //  - Information row is locked and can not be changed
            //  - IRLn bit is set to 1 in Status Register
            //  - 3-Bytes Ext Address, no dummy bytes      
            SQspiCommandParameters writeInfoRow = new SQspiCommandParameters("Write Information Row", 0x42, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 0xff); // bits 0-2 and 5-7

            // This is built before any region or operation, because each of them is handed this
            // one shared settings object.
            Parameters = new AlgoIs25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                OtpPageSize = 256,
                InformationRowErasable = true,
                Is25StatusRegisterDefault = new byte[] { 0x00, 0x00, 0x40 },
                Is25StatusRegisterMask = new byte[] { 0xFC, 0x7A, 0xE0 },
            };

            IDictionary<string, string> rangeParmsLine = new Dictionary<string, string>();

            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, rangeParmsLine,
               FpgaApiV04, Parameters, readDualCommand, quadReadCommand, pageProgramQuad);
            // The flash region is added before the three information rows; StoreCurrentImageSizes
            // treats region indices 1 to 3 as the information rows.
            MemoryRegions.Add(FlashCrc32);

            IDictionary<string, string> rangeParmsLineInfoRow = new Dictionary<string, string>();
            // The three rows get the same size, dictionary, commands and settings, and differ only
            // in name and the final argument.
            InformationRow1 = new AlgoIs25InformationRow("Information Row 1", 4, rangeParmsLineInfoRow,
               FpgaApiV04, Parameters, verifyInfoRow, writeInfoRow, 0x10);
            MemoryRegions.Add(InformationRow1);

            InformationRow2 = new AlgoIs25InformationRow("Information Row 2", 4, rangeParmsLineInfoRow,
               FpgaApiV04, Parameters, verifyInfoRow, writeInfoRow, 0x20);
            MemoryRegions.Add(InformationRow2);

            InformationRow3 = new AlgoIs25InformationRow("Information Row 3", 4, rangeParmsLineInfoRow,
               FpgaApiV04, Parameters, verifyInfoRow, writeInfoRow, 0x30);
            MemoryRegions.Add(InformationRow3);

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // The position of each Add matters. ConstructOperationQueue fetches these by index
            // from AlgoIs25OperationIndices, so reordering them changes which operation each index
            // picks.
            PreRegionOperations.Add(new AlgoIs25IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoIs25ReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoIs25WJxxxF_CheckInfoRowProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoIs25WJxxxF_ReadStatusRegisters(FpgaApiV04, Parameters));
            // Register 2 is cleared to its default with 0x02 ORed in; that is bit 1 of the byte,
            // which FootNotes lists as Quad Enable (bit 9). With the Init defaults the three
            // values are 0x00, 0x02 and 0x40.
            PreRegionOperations.Add(new AlgoIs25WJxxxF_ClearStatusRegister3Byte(FpgaApiV04, Parameters, Parameters.Is25StatusRegisterDefault[0],
                (byte)(Parameters.Is25StatusRegisterDefault[1] | 0x02), Parameters.Is25StatusRegisterDefault[2]));
            PostRegionOperations.Add(new AlgoIs25WJxxxF_StatusRegister3Byte(FpgaApiV04, Parameters));
            EraseOperation = new AlgoIs25WJxxxF_Erase(FpgaApiV04, Parameters, 4);
        }

        public override string CollectDeviceInfo()
        {
            string dut = $"{DutId:X2}";
            string chipId = $"{Parameters.ChipId[0]:X2}";
            string spiId = $"{Parameters.ChipId[1]:X2} {Parameters.ChipId[2]:X2}";
            string uniqueId = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            string statusBefore = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterBeforeProgramming);
            string statusAfter = FpgaApi.CreateStringFromBuffer("", Parameters.StatusRegisterAfterProgramming);
            string programmedBytes = $"{Parameters.ProgrammedBytes:X8}";

            var results = new
            {
                Dut = dut.TrimEnd(' '),
                ChipId = chipId.TrimEnd(' '),
                Id = spiId.TrimEnd(' '),
                uniqueId = uniqueId.TrimEnd(' '),
                StatusRegBefore = statusBefore.Substring(0, 9).TrimEnd(' '),
                StatusRegAfter = statusAfter.Substring(0, 9).TrimEnd(' '),
                ProgammedBytes = programmedBytes.TrimEnd(' '),
                Failures = Parameters.Failures.TrimEnd(' ')
            };

            var other = new { };
            // The output has the shape {"results":{...},"other":{}}, and the empty other object is
            // always present.
            string resultString = JsonConvert.SerializeObject(new { results, other });
            BaseAlgo.Logger.Info("{0}", resultString);

            // clear data after collection
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            Parameters.ProgrammedBytes = 0;
            Parameters.Failures = "None";

            return resultString;
        }

        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operations = new Queue<DriverOperation>();
            int jobProcess = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.JobProcess)
            {
                // A value of 0 selects programming; any other JobProcessEnum value selects verify
                // only.
                if (jobProcess == 0)
                {
                    Parameters.JobOperation = JobOperation.Program;
                }
                else
                {
                    // Verify jobs skip the lock check, the StatusRegisterLv operation and the
                    // erase below.
                    Parameters.JobOperation = JobOperation.Verify;
                }

                // Add the operations that are always done when job completes
                operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle,
                    PreRegionOperations[(int)AlgoIs25OperationIndices.IdCheck]));
                operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle,
                    PreRegionOperations[(int)AlgoIs25OperationIndices.ReadUniqueId]));
                operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle,
                    PreRegionOperations[(int)AlgoIs25OperationIndices.ReadStatusRegisters]));

                if (Parameters.JobOperation == JobOperation.Program)
                {
                    // The info-row lock check is queued here regardless of its Enabled flag, which
                    // its constructor sets to false.
                    operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle,
                        PreRegionOperations[(int)AlgoIs25OperationIndices.CheckLockedInfoRegions]));
                    operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle,
                        PreRegionOperations[(int)AlgoIs25OperationIndices.StatusRegisterLv]));
                }

                int jobBceProcess = Convert.ToInt32(JobBceProcessEnum);
                if (jobBceProcess == (int)JobBceProcessOption.BlankCheckEraseProgramVerifyProtect) // Blank Check
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }
                // Erase is queued before the memory verify and the region writes, so programming
                // always starts from an erased device. The verify-only flow never erases.
                if (Parameters.JobOperation == JobOperation.Program &&
                    (jobBceProcess == (int)JobBceProcessOption.BlankCheckEraseProgramVerifyProtect ||
                    jobBceProcess == (int)JobBceProcessOption.EraseCrcCheckProgramVerifyProtect ||
                    jobBceProcess == (int)JobBceProcessOption.EraseProgramVerifyProtect))
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.Erase,
                        EraseOperation));
                }
                // The CRC check is queued in both program and verify jobs; unlike the erase, it
                // does not depend on JobOperation.
                if (jobBceProcess == (int)JobBceProcessOption.BlankCheckEraseProgramVerifyProtect ||
                    jobBceProcess == (int)JobBceProcessOption.EraseCrcCheckProgramVerifyProtect ||
                    jobBceProcess == (int)JobBceProcessOption.CrcCheckProgramVerifyProtect)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.CrcCheck, null, enabledRegions));
                }

                // With no enabled regions, a job still runs the ID, status and checking steps, but
                // it neither programs nor verifies memory and raises no exception.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    if (Parameters.JobOperation == JobOperation.Program)
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                        operations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                    }
                    else if (Parameters.JobOperation == JobOperation.Verify)
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                    }
                }
            }
            else if (type == ExecutionFlowType.ProcessRegions)
            {
                // None tells the status register setup operation to only read and record the
                // register, without writing or comparing it.
                Parameters.JobOperation = JobOperation.None;

                // Add the operations that are always done when job completes
                operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle,
                    PreRegionOperations[(int)AlgoIs25OperationIndices.IdCheck]));
                operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle,
                    PreRegionOperations[(int)AlgoIs25OperationIndices.ReadStatusRegisters]));

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.RegionProcessing, null, enabledRegions));
                }
                else
                {
                    // A region pass without regions is rejected here, unlike the job flow, which
                    // just skips programming.
                    throw new ViperException(ErrorCodes.BadParameter,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Any other flow type builds a queue of post-region operations only.
            foreach (var postOp in PostRegionOperations)
            {
                // In a region pass every post-region operation runs, even disabled ones; in a job
                // only the enabled ones do.
                if (postOp.Enabled || type == ExecutionFlowType.ProcessRegions)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, postOp));
                }
            }

            return operations;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // InformationRowDataFlags is recomputed first, so the operation checks see the rows
            // present in the current image.
            StoreCurrentImageSizes(MemoryRanges);

            return ValidateOperations(ref errors,
                PreRegionOperations, PreRegionOperationsSet2,
                PostRegionOperations, PostRegionOperationsSet2);
        }

        public override void StoreCurrentImageSizes(IList<MemoryRange> currentRange)
        {
            // The flags are reset before the loop so that a row dropped from the image clears its
            // flag. Indices 1, 2 and 3 map to 0x08, 0x10 and 0x20, the lock-bit positions in
            // status register 2. Example: ranges with indices 0 and 2 give 0x10.
            InformationRowDataFlags = 0;
            foreach (var memoryRange in currentRange)
            {
                if (memoryRange.MemoryRegionIndex == 1) { InformationRowDataFlags |= 0x08; }
                if (memoryRange.MemoryRegionIndex == 2) { InformationRowDataFlags |= 0x10; }
                if (memoryRange.MemoryRegionIndex == 3) { InformationRowDataFlags |= 0x20; }
            }
            Logger.Info(" Info Row Flag = 0x{0:X2}", InformationRowDataFlags);


        }
    }
}
