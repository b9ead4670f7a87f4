/*
 * Configures a serial NOR flash programming algorithm for one device family. The constructor fixes
 * identity, timing, pin and footnote properties. Init builds one shared settings object, then the
 * flash region, four information-row regions, and the pre-region, post-region, power and erase
 * operations, all of which receive that same object. ConstructOperationQueue turns a flow type and
 * the enabled regions into an ordered queue, picking pre-region operations by list position, so
 * the order they are added in Init must be kept. CollectDeviceInfo logs the values held in the
 * shared settings as JSON and resets them, and Validate checks the operation lists after storing
 * image sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using System.Collections.ObjectModel;
using ViperExceptions;
using System.Collections;
using Newtonsoft.Json;

namespace AlgoDallariaIs25.AlgoIs25LPxxx
{
    /// <summary>
    /// Algorithm for the DALLARIA IS25LP128 serial NOR flash devices.
    /// </summary>
    public class AlgoIs25LPxxx : AlgoIs25
    {
        /// <summary>
        /// Sets only plain properties here; regions and operations need FpgaApi and are built later
        /// in Init, so Init must run before any queue is constructed.
        /// </summary>
        public AlgoIs25LPxxx()
        {
            // Frequently Changing Properties
            this.Name = "DALLARIA IS25xPxxD support";
            this.DriverFeature = "Unique ID reporting, Status Register, Function Register";
            this.Keywords = "Serial IS25 NOR Flash";
            this.ReleaseStatus = DriverReleaseStatus.Release;

            // Version Properties
            this.AlgoTypeVersion = 1;
            // Version, AlgoTypeVersion, AlgoFlavor and DeviceId must be assigned before the
            // DriverId line below, which derives its value from all four.
            this.Version = 0;
            this.AlgoFlavor = 0;

            // Part-Number Related Properties
            this.DeviceId = 34541;
            this.MemorySize = "128-MBit";
            this.Manufacturer = ManufacturerList.Dallaria;
            this.DeviceMenuName = "IS25LP128-JLLE";
            this.PartNamesString = "IS25LP128-JLLE,IS25LP128-JLLA3";
            this.DevicePackage = "WSON8";
            this.AdapterListString = "120104";

            // Chip-Specific Properties
            this.NumUserPages = 65536;
            // Expected identification bytes. CollectDeviceInfo prints byte 0 as the manufacturer
            // and bytes 1 and 2 as the device ID, and Init hands this array to the settings used
            // by the ID check.
            this.ChipId = new byte[3] { 0x9D, 0x60, 0x18 };

            // Feature Flags
            this.QuadDefault = false;

            // Calculated and Computed Properties
            this.DriverId = this.CalculateDriverId(this.DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);

            // Algorithm Defaults
            this.IoVoltage = VoltageLevel.V3_30;
            // These millisecond limits are copied into the settings object in Init, so changing
            // them here changes every operation built there.
            this.InitTimeoutMs = 3000;
            this.BusyTimeoutMs = 500;
            this.ClockSpeed = ClockFrequency.F2_0;

            // Initialize footnotes here:
            this.FootNotes = String.Concat("Device Register description:\r\nStatus Register:\r\n  Bit        Name                               Settings:    \r\n   7         Status Register Write Disable      0: Not Write-Protected (Default), 1: Write-Protected");
            // QuadDefault was set to false a few lines above, so this constructor always takes the
            // else branch and describes bit 6 as changeable. The footnote text must stay
            // consistent with the QuadDefault value passed to the settings in Init.
            if (QuadDefault == true)
            {
                this.FootNotes = String.Concat(FootNotes, "\r\n   6         Quad Enable                        1: Enabled (Default) (cannot be changed)");
            }
            else
            {
                this.FootNotes = String.Concat(FootNotes, "\r\n   6         QE - Quad Bit                      0: Disabled (Default), 1: Enabled");
            }

            // Bits 5 to 2 of the status register, together with bits 7 and 6 above, are the bits
            // kept by the 0xFC StatusRegisterMask set in Init.
            this.FootNotes = String.Concat(FootNotes, "\r\n  5-2        BP[3:0]                            See Protected Area table");
            // Bits 7, 6, 5, 4 and 1 listed here match the 0xF2 FunctionRegisterMask set in Init
            // (binary 11110010).
            this.FootNotes += 
"\r\n\r\nFunction Register\r\n  Bit        Name                               Settings:    \r\n   7         IRL3 - Lock the Info Row           0: IRow3 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n   6         IRL2 - Lock the Info Row           0: IRow2 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n   5         IRL1 - Lock the Info Row           0: IRow1 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n   4         IRL0 - Lock the Info Row           0: IRow0 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n   1         Top/Bottom Selection (TBS)         0: Top (Default), 1: Bottom (OTP)";

            // Entries marked SKIP sit alongside the active signal pins; the trailing comments give
            // the device pin each resource drives.
            this.PinResourceFilter = new string[] {
                "EX1 &SKIP",  //"WP" pin 3 on the device
                "EX9",  //"SCK"
                "EX10",  //"CE"
                "EX11",  //"SO or IO0"
                "EX12",  //"SI or IO1"
                "EX18&SKIP", //"Vcc" connected to an always on voltage A_PP2V5
                };

            // Names the FPGA API level; Init casts FpgaApi to AlgoFpgaApiv04 to match it.
            this.AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        #region Methods

        /// <summary>
        /// Builds everything that depends on the FPGA API, so it runs after the constructor and
        /// before ConstructOperationQueue or Validate.
        /// </summary>
        public override void Init()
        {
            // Turns the comma-separated strings from the constructor into the adapter ID and
            // part-name lists.
            this.AdapterIds = CreateAdapterListFromAdapterString(this.AdapterListString);
            this.PartNames = this.CreatePartNamesListFromPartNamesString(this.PartNamesString);

            // The "as" cast yields null when FpgaApi is not an AlgoFpgaApiv04, and that value is
            // what every region and operation below receives.
            this.FpgaApiV04 = this.FpgaApi as AlgoFpgaApiv04;

            #region ---------- Parameter -------------------

            // Command descriptions passed to the flash region (dual read, quad read, quad page
            // program) and to each information row (verify and write).
            SQspiCommandParameters ReadDual = new SQspiCommandParameters("Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);
            SQspiCommandParameters ReadQuad = new SQspiCommandParameters("Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            SQspiCommandParameters PageProgWithQuad = new SQspiCommandParameters("Page Programming Quad", 0x32, 1, 1, 4, 3, 0, 0, 5, 6, 252, 0, 255);
            SQspiCommandParameters VerifyInfoRow = new SQspiCommandParameters("Verify Information Row", 0x68, 1, 1, 1, 3, 0, 8);
            SQspiCommandParameters WriteInfoRow = new SQspiCommandParameters("Write Information Row", 0x62, 1, 1, 1, 3, 0, 0, 5, 6, 252, 0, 255);

            // Snapshot of the device properties plus fixed values. This single instance is shared
            // by every region and operation below and by CollectDeviceInfo, which reads and resets
            // the values it holds.
            this.Parameters = new AlgoIs25AlgorithmSettings(this)
            {
                DutId = this.DutId,
                PageSize = this.PageSize,
                NumUserPages = this.NumUserPages,
                ClockSpeed = this.ClockSpeed,
                DataWidth = this.DataWidth,
                DataMode = this.DataMode,
                IoVoltage = this.IoVoltage,
                InitTimeoutMs = this.InitTimeoutMs,
                BusyTimeoutMs = this.BusyTimeoutMs,
                EraseTimeoutMs = this.EraseTimeoutMs,
                ChipId = this.ChipId,
                BlankState = this.BlankState,
                OtpPageSize = 256,
                StatusRegisterDefaultValue = StatusRegisterInitValue,
                StatusRegisterMask = 0xFC,
                FunctionRegisterMask = 0xF2,
                InformationRowErasable = true,
                QuadDefault = QuadDefault
            };

            #endregion ---------- Parameter -------------------

            // Flash Region
            IDictionary<string, string> flashParams = new Dictionary<string, string>();
            // One region covering all NumUserPages pages (65536 here), given both read command
            // sets and the quad program command.
            this.FlashCrc32 = new FlashOperationCrc32("Flash", this.NumUserPages, flashParams, FpgaApiV04, Parameters, ReadDual, ReadQuad, PageProgWithQuad);
            // MemoryRegions order decides the region indices that enabledRegions refers to: flash
            // first, then rows 1 to 4.
            this.MemoryRegions.Add(FlashCrc32);

            // Information Row #1
            IDictionary<string, string> iRParams = new Dictionary<string, string>();
            // NOTE: This defines the address used to program/read the Information Row
            InformationRow1 = new AlgoIs25InformationRow("Information Row 1", 1, iRParams, FpgaApiV04, Parameters, VerifyInfoRow, WriteInfoRow, 0);
            this.MemoryRegions.Add(InformationRow1);

            // Information Row #2
            InformationRow2 = new AlgoIs25InformationRow("Information Row 2", 1, iRParams, FpgaApiV04, Parameters, VerifyInfoRow, WriteInfoRow, 16);
            // Each information row is one page long and differs only in its last argument (0, 16,
            // 32, 48), the address described in the NOTE above. All four share the iRParams
            // dictionary and the same command sets.
            this.MemoryRegions.Add(InformationRow2);

            // Information Row #3
            InformationRow3 = new AlgoIs25InformationRow("Information Row 3", 1, iRParams, FpgaApiV04, Parameters, VerifyInfoRow, WriteInfoRow, 32);
            this.MemoryRegions.Add(InformationRow3);

            // Information Row #4
            InformationRow4 = new AlgoIs25InformationRow("Information Row 4", 1, iRParams, FpgaApiV04, Parameters, VerifyInfoRow, WriteInfoRow, 48);
            this.MemoryRegions.Add(InformationRow4);

            // Pre/Post Region Operations
            this.PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            this.PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // ConstructOperationQueue selects these by index: 0 ID check, 1 unique ID read, 2
            // info-row protection check, 3 status register clear. Reordering these Add calls
            // changes which operation runs at each step.
            this.PreRegionOperations.Add(new AlgoIs25IdCheckOperation(this.FpgaApiV04, Parameters));
            this.PreRegionOperations.Add(new AlgoIs25ReadUniqueId(FpgaApiV04, Parameters));
            this.PreRegionOperations.Add(new AlgoIs25CheckInfoRowProtection(FpgaApiV04, Parameters));
            // ORs in 0x40, which sets bit 6, the QE bit in the footnote. For example, an init
            // value of 0x00 is passed as 0x40.
            this.PreRegionOperations.Add(new AlgoIs25ClearStatusRegister(FpgaApiV04, Parameters, (byte)(StatusRegisterInitValue | 0x40)));
            // Post-region operations run in this order, status register first, then function
            // register, at the end of every queue.
            this.PostRegionOperations.Add(new AlgoIs25StatusRegister(FpgaApiV04, Parameters, StatusRegisterInitValue));
            this.PostRegionOperations.Add(new AlgoIs25FunctionRegister(FpgaApiV04, Parameters, FunctionRegisterInitValue));

            // Erase Operations
            this.EraseOperation = new AlgoIs25Erase(FpgaApiV04, Parameters, 1);
        }

        /// <summary>
        /// Formats the values held in the shared settings, logs and returns them as JSON, then
        /// resets them so the next device starts from empty values.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // DutId is printed as two uppercase hex digits; for example, 5 becomes "05".
            string DUT = string.Format("{0:X2}", DutId);
            string MF = string.Format("{0:X2}", this.Parameters.ChipId[0]);
            string DEV = string.Format("{0:X2} {1:X2}", this.Parameters.ChipId[1], this.Parameters.ChipId[2]);

            String UID = this.FpgaApi.CreateStringFromBuffer("", this.Parameters.UniqueId);

            // Only element 0 of each status register array is printed, so both arrays must hold at
            // least one byte.
            String SR_BEFORE = this.FpgaApi.CreateStringFromBuffer("", new byte[1] { this.Parameters.StatusRegisterBeforeProgramming[0] });
            String SR_AFTER = this.FpgaApi.CreateStringFromBuffer("", new byte[1] { this.Parameters.StatusRegisterAfterProgramming[0] });

            String FR_BEFORE = this.FpgaApi.CreateStringFromBuffer("", new byte[1] { this.Parameters.FunctionRegisterBeforeProgramming });
            String FR_AFTER = this.FpgaApi.CreateStringFromBuffer("", new byte[1] { this.Parameters.FunctionRegisterAfterProgramming });

            // Eight hex digits; for example, 4096 programmed bytes become "00001000".
            string PB = string.Format("{0:X8}", this.Parameters.ProgrammedBytes);

            var infoVals = new
            {
                Dut = DUT.TrimEnd(' '),
                Manf = MF.TrimEnd(' '),
                DevID = DEV.TrimEnd(' '),
                UniqueID = UID.TrimEnd(' '),
                SRbefore = SR_BEFORE.TrimEnd(' '),
                SRafter = SR_AFTER.TrimEnd(' '),
                FRbefore = FR_BEFORE.TrimEnd(' '),
                FRafter = FR_AFTER.TrimEnd(' '),
                bytesPrg = PB.TrimEnd(' '),
                failures = Parameters.Failures.TrimEnd(' ')
            };

            // Produces {"data":{...},"errorCodes":{}}; errorCodes is always an empty object here.
            string json = JsonConvert.SerializeObject(new { data = infoVals, errorCodes = new { } });
            BaseAlgo.Logger.Info("{0}", json);
            
            // Clears the arrays in place rather than replacing them, so any code holding
            // references to these arrays sees the zeros. Failures is reset to "None" rather than
            // to an empty string.
            Array.Clear(this.Parameters.UniqueId, 0, this.Parameters.UniqueId.Length);
            Array.Clear(this.Parameters.StatusRegisterBeforeProgramming, 0, this.Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(this.Parameters.StatusRegisterAfterProgramming, 0, this.Parameters.StatusRegisterAfterProgramming.Length);
            this.Parameters.FunctionRegisterBeforeProgramming = 0;
            this.Parameters.FunctionRegisterAfterProgramming = 0;
            this.Parameters.ProgrammedBytes = 0;
            this.Parameters.Failures = "None";

            return json;
        }

        /// <summary>
        /// Builds the queue in a fixed sequence: ID-related pre-region steps, then optional blank
        /// check, erase and CRC check, then program and verify, then post-region operations. For a
        /// JobProcess with jobProcess 0, jobBceProcess 4 and regions {0}, the queue is: ID check,
        /// UID read, protection check, status clear, BlankCheck, Erase, CrcCheck, Program, Verify,
        /// then the enabled post-region operations.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
            // Both enums are compared as integers: jobProcess 0 means Program and any other value
            // means Verify, and jobBceProcess 1 to 4 selects the optional steps below.
            int jobBceProcess = Convert.ToInt32(this.JobBceProcessEnum);
            int jobProcess = Convert.ToInt32(this.JobProcessEnum);

            if (type == ExecutionFlowType.JobProcess)
            {
                // Job Operation (Default - 0x20/Blank Check - 0x30)
                Parameters.JobOperation = (jobProcess == 0 ? JobOperation.Program : JobOperation.Verify);

                // Load the pre-region & low-level operations
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[0])); // ID Check
                // Steps 0 and 1 are queued in both Program and Verify flows.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[1])); // Read UID (unconditionally)

                // If this is the Default operation, then go ahead and read/check protection
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[2])); // Check Info Row Protection Only (don't program yet)
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[3])); // Clear Status Register (to make sure we are able to update Function Register)
                }

                // Execute the Flash Image for programming operations only
                if (jobBceProcess == 4)
                {
                    // Only jobBceProcess 4 adds this step, and it is queued before the erase.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                // Execute the erase operation only if the operation requires it, and never in the verify flow
                if (Parameters.JobOperation == JobOperation.Program && (jobBceProcess == 4 || jobBceProcess == 3 || jobBceProcess == 1))
                {
                    // Values 1, 3 and 4 erase, but only when programming. With Verify, or with
                    // jobBceProcess 2, nothing is erased.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                // Execute the blank-check
                if (jobBceProcess == 4 || jobBceProcess == 3 || jobBceProcess == 2)
                {
                    // Values 2, 3 and 4 add the CrcCheck step over the enabled regions, after any
                    // erase.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.CrcCheck, null, enabledRegions));
                }

                // Validate all the regions
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // A null or empty region list skips both program and verify, yet the
                    // pre-region steps above still run.
                    switch (Parameters.JobOperation)
                    {
                        case (JobOperation.Program):
                            // For Default, we need to only validate the Flash
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (JobOperation.Verify):
                            // For Blank Check, we only want to validate the erased flag which is inside the "Validate Flash" step
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.ProcessRegions)
            {
                // Job type is Process Regions (no job operation)
                Parameters.JobOperation = default(JobOperation);

                // Load the pre-region operation
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[0])); // ID Check

                // Execute regions (no erase)
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionProcessing, null, enabledRegions));
                }
                else
                {
                    // Unlike the JobProcess flow, ProcessRegions rejects a null or empty region
                    // list. The exception is raised before any post-region operation is queued.
                    throw new ViperException(ErrorCodes.InvalidParameter, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Execute Post-Region opertions regardless
            foreach (IRun postRegionOperation in PostRegionOperations)
            {
                // In ProcessRegions every post-region operation is queued whatever its Enabled
                // flag. In JobProcess, or any other flow type, only enabled ones are queued.
                if (postRegionOperation.Enabled || (type == ExecutionFlowType.ProcessRegions))
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, postRegionOperation));
                }
            }

            // Return the operation Queue
            return operationQueue;
        }

        /// <summary>
        /// Stores the current image sizes first, so that ValidateOperations sees them when checking
        /// both pre-region and both post-region operation sets.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            StoreCurrentImageSizes(this.MemoryRanges);

            return (ValidateOperations(ref errors, this.PreRegionOperations, this.PreRegionOperationsSet2, this.PostRegionOperations, this.PostRegionOperationsSet2));
        }

        #endregion Methods
    }
}
