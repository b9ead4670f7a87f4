/*
 * Builds the driver algorithm for a 64 Mbit SPI flash part. The constructor fixes the device
 * identity, timing and register defaults. Init builds one shared settings object and the
 * operations that use it. ConstructOperationQueue turns a job type and the selected regions into
 * an ordered queue of driver operations. Init must run before the queue is built, because the
 * queue code reads Parameters and indexes the pre- and post-region operation lists that Init
 * fills. The queue builder writes Parameters.JobOperation, and that tells every operation holding
 * the shared settings whether to program, verify or only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;

using AlgoApi;
using ViperExceptions;
using AlgoDioBase.StdOperations;
using AlgoDioBase;
using AlgoFoundation;
using Newtonsoft.Json;


namespace AlgoDallariaIs25
{
    /// <summary>
    /// Implements IDriverOperationQueue through ConstructOperationQueue. The operation lists,
    /// MemoryRegions and the timing fields come from BaseAlgo.
    /// </summary>
    public class AlgoIs25 : BaseAlgo, IDriverOperationQueue
    {
        /// <summary>
        /// Device OTP Memory Size
        /// </summary>
        public uint NumberOfOtpPages;

        public AlgoIs25()
        {
            Name = "DALLARIA IS25 support";
            DriverFeature = "IS25LQxxB support";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            DeviceId = 0x3863;
            MemorySize = "64MBit";
            Manufacturer = ManufacturerList.Dallaria;
            DeviceMenuName = "IS25WP064D-JBLE";
            DevicePackage = "SO8";
            AdapterListString = "130104,330104";
            NumUserPages = 32768;
            IoVoltage = VoltageLevel.V180;
            // Init copies these expected identification bytes into Parameters.ChipId.
            ChipId = new byte[] { 0x9D, 0x70, 0x17 };
            PartNamesString = "IS25WP064D-JBLE,IS25WP064D-JBLA3";

            StatusRegisterInitValue = 0;  // Value of 1 indicates SR write protection is enabled based on values in 4.10.1.1 IS25Lx064
            FunctionRegisterInitValue = 1;
            FunctionRegisterMask = 0xF3;
            // Per-byte mask of usable AutoBoot bits, copied into Parameters in Init. The AutoBoot
            // operation ANDs read-back bytes with it and rejects configured bytes that have bits
            // outside it, so byte 0 here accepts only zero.
            AutoBootRegisterMask = new byte[] { 0, 0x7F, 0xFF, 0xFF };
            QuadDefault = false;

            // Must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
            // because the ID is computed from their values at this point.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.F70M;

            FunctionRegisterInitValue = 0; // Default Factory value for Function register is based on Quad_default - See[2]
            FunctionRegisterMask = 0;      // All are reserved in IS25LQ064

            // Use AlgorithmSettings, Notes shows up in GUI driver settings tab
            if (NumUserPages <= 4096)
            {
                // Set only when NumUserPages is at most 4096. With the 32768 assigned above, this
                // constructor does not set the footnote text.
                FootNotes = "Status Register:\r\n" +
                            "  Bit        Name                            Settings:    \r\n" +
                            "   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled\r\n" +
                            "  4-2        BP[1:0]                         See Protected Area table";
            }
            //----------------------------------------------------

            // Set default filter values
            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        #region Indvidual Settings

        /// <summary>
        /// Init copies AutoBootRegisterMask and BankAddressRegisterMask into Parameters. The other
        /// register defaults here are not copied there.
        /// </summary>
        public bool QuadDefault { get; set; }
        public byte StatusRegisterInitValue { get; set; }
        public byte FunctionRegisterInitValue { get; set; }
        public byte FunctionRegisterMask { get; set; }
        public byte[] AutoBootRegisterMask { get; set; }
        public byte BankAddressRegisterMask { get; set; }

        /// <summary>
        /// Exposed as a setting only at engineering-debug access.
        /// </summary>
        [Configurable("Device Password", ConfigurationAccess.EngineeringDebug)]
        public byte[] Password { get; set; }
        #endregion

        /// <summary>
        /// Null until Init runs. Every operation built in Init holds this same instance.
        /// </summary>
        public AlgoIs25AlgorithmSettings Parameters { get; set; }

        /// <summary>
        /// Rebuilt from scratch by StoreCurrentImageSizes each time that method is called.
        /// </summary>
        [Configurable("Information Row File Flags", ConfigurationAccess.EngineeringDebug)]
        public byte InformationRowDataFlags { get; set; }

        public AlgoIs25InformationRow InformationRow1;
        public AlgoIs25InformationRow InformationRow2;
        public AlgoIs25InformationRow InformationRow3;
        public AlgoIs25InformationRow InformationRow4;

        // Outside algo...
        public override void Init()
        {
            // Both lists are parsed from the comma-separated strings set in the constructor, so
            // those strings must be assigned before Init.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The "as" cast yields null when FpgaApi is not an AlgoFpgaApiv04. Every operation
            // below receives this value.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Settings for standard operations
            SQspiCommandParameters flashReadParameters = new("Fast Read", 0x0B, 1, 1, 1, 3, 0, 8);

            // Program-page command settings for the flash region, paired with the fast-read
            // settings above.
            SQspiCommandParameters flashProgramPageParameters = new("Page Programming", 0x02, 1, 1, 1, 3, 0, 0,
                5, 6, 0xFC, 0, 0xFF);

            // The object initializer runs after the settings constructor, so these values
            // overwrite its zeroed defaults, including StatusRegisterMask.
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
                AutoBootRegisterMask = AutoBootRegisterMask,
                BankAddressRegisterMask = BankAddressRegisterMask,
                StatusRegisterMask = 0x000000FC // Hex value = 11111100 // - See[1])
            };
            // An empty parameter dictionary for the flash region.
            IDictionary<string, string> flashParams = new Dictionary<string, string>();
            
            // Creating standard operations
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashParams, FpgaApiV04, Parameters,
                flashReadParameters, flashProgramPageParameters);

            // The only memory region this class adds. The queue builder refers to it as region
            // index 0.
            MemoryRegions.Add(FlashCrc32);
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // Order matters: the ID check is added first and the status-register clear second, and
            // ConstructOperationQueue reads PreRegionOperations[0] and [1] in that order.
            PreRegionOperations.Add(new AlgoIs25IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoIs25ClearStatusRegister(FpgaApiV04, Parameters, 0));
            // Read as PostRegionOperations[0] by the queue builder, which appends it last.
            PostRegionOperations.Add(new AlgoIs25StatusRegister(FpgaApiV04, Parameters, 0));
            EraseOperation = new AlgoIs25Erase(FpgaApiV04, Parameters, NumberOfOtpPages);
        }

        /// <summary>
        /// Serializes an anonymous object to JSON, so the property names are the member names
        /// below. Both rows are newly created objects, not values read from the device.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var flashInformationRow1 = new AlgoIs25LockStatusRegion();
            var flashInformationRow2 = new AlgoIs25LockStatusRegion();

            var DeviceInformation = new
            {
                DeviceIndex = 1,
                Information_Row1 = flashInformationRow1,
                Information_Row2 = flashInformationRow2
            };

            return JsonConvert.SerializeObject(DeviceInformation);
        }

        /// <summary>
        /// Example for a job with JobProcessEnum 0, JobBceProcessEnum 3 and regions {0}: ID check
        /// if enabled, status clear if enabled, erase, CRC check, program, verify, then the post
        /// step if it is enabled. With JobBceProcessEnum 2 the erase is dropped. With 1 only the
        /// erase remains.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
            // Zero selects programming. Any other value sets JobOperation to Verify just below.
            int jobOp = Convert.ToInt32(JobProcessEnum);

            // Take in operation selected, enqueue only what you see fit
            if (type == ExecutionFlowType.JobProcess)
            {
                // POWER MODES - Program, Verify, Blank Check and Read
                Parameters.JobOperation = jobOp == 0 ? JobOperation.Program : JobOperation.Verify;

                //enqueue power up
                if (PreRegionOperations[0].Enabled)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[0], null)); //power up bit
                }

                // The config step is only queued when programming and enabled, so read jobs leave
                // the status register untouched.
                if (Parameters.JobOperation == JobOperation.Program && PreRegionOperations[1].Enabled)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[1], null)); //config verify
                }

                // Create Section for Blank Check Erase Verify and Check Section Enable conditions for Erase, Blank Check and Verify
                int jobEnableCondition = Convert.ToInt32(JobBceProcessEnum);

                // Erase Operations
                if (jobEnableCondition == 4)
                {
                    // Only condition 4 adds this blank check on region 0, and it comes before the
                    // erase.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[] { 0 }));  // Addtional ID Check for erase process only 
                }


                // Check if Erase Conditions is set; a verify job never erases
                if (Parameters.JobOperation == JobOperation.Program && (jobEnableCondition == 4 || jobEnableCondition == 3 || jobEnableCondition == 1))
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));  // Erase then Blank Check
                }


                // Do Verify alone or Verify after Blank Check or Erase
                if (jobEnableCondition == 4 || jobEnableCondition == 3 || jobEnableCondition == 2)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.CrcCheck, null, new int[] { 0 }));  // Verify after erase and duing Blank Check
                }


                // Region 0 must be enabled. With null or a list without 0, no program or verify
                // step is queued.
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    // A jobOp other than 0 or 1 queues nothing here, even though it was treated as
                    // Verify above.
                    switch (jobOp) // program/read...
                    {
                        case 0: // Program
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, new int[] { 0 }));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 0 }));
                            break;
                        case 1: // Read
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 0 }));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.ProcessRegions)
            {
                // DEVICE MODE - run the selected device operations without programming the memory
                Parameters.JobOperation = JobOperation.None;

                //enqueue power up
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[0], null)); //power

                //device selected 
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // All enabled regions are passed together in one RegionProcessing operation.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionProcessing, null, enabledRegions));

                }
                else
                {
                    // Reached when enabledRegions is null or empty. By then the first pre-region
                    // operation has already been queued, but the queue is never returned.
                    throw new ViperException(ErrorCodes.AlgoAdapterError, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // Appended for both flow types. For any other type value, this is the only step the
            // queue can contain.
            if (PostRegionOperations[0].Enabled)
            {
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PostRegionOperations[0], null));
            }

            return operationQueue;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Validation is delegated to the base class with both sets of pre- and post-region
            // operations.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
        // Achieving the same results as store virtual size
        // This function translates which bits in information row should be set based on what region files are selected
        public virtual void StoreCurrentImageSizes(IList<MemoryRange> currentRange)
        {
            // Cleared first so that flags from an earlier selection do not carry over.
            InformationRowDataFlags = 0x00000000;

            foreach (var memoryRange in currentRange)
            {
                // Region indexes 1 to 4 map to bits 0x10, 0x20, 0x40 and 0x80, and other indexes
                // are ignored. For example, ranges for regions 1 and 3 give 0x10 | 0x40 = 0x50.
                if (memoryRange.MemoryRegionIndex == 1) InformationRowDataFlags = (byte)(InformationRowDataFlags | 0x10);
                if (memoryRange.MemoryRegionIndex == 2) InformationRowDataFlags = (byte)(InformationRowDataFlags | 0x20);
                if (memoryRange.MemoryRegionIndex == 3) InformationRowDataFlags = (byte)(InformationRowDataFlags | 0x40);
                if (memoryRange.MemoryRegionIndex == 4) InformationRowDataFlags = (byte)(InformationRowDataFlags | 0x80);
            }

            // Logged as two uppercase hex digits, for example 0x50.
            Logger.Info(" Info Row Flag = 0x{0:X2}", InformationRowDataFlags);
        }
    }
}
