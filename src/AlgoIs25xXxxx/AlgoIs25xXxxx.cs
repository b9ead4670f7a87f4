/*
 * Describes one serial NOR flash part to the programming framework and assembles the work done on
 * it. The constructor sets fixed identity, timing and voltage values and builds the footnote text
 * shown to the user. Init then creates the shared settings object, the main flash and OTP array
 * regions, and ordered lists of pre- and post-region operations, all sharing one FPGA API and one
 * settings instance. Init must run before the other methods, because they use the Parameters and
 * operation lists it creates. ConstructOperationQueue picks operations from those lists by
 * position, so the order of the Add calls in Init matters. CollectDeviceInfo reports the values
 * held in the shared settings as JSON and then resets them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;
using BaseAlgo = AlgoDioBase.BaseAlgo;

namespace AlgoDallariaIs25.AlgoIs25xXxxx
{
    /// <summary>
    /// Algorithm for the IS25LX01G parts. Everything device-specific is set either as plain
    /// property values in the constructor or as operation objects built in Init.
    /// </summary>
    public class AlgoIs25xXxxx : AlgoIs25
    {
        #region "Constructor"

        /// <summary>
        ///     Defines the device description, the part settings and the footnotes.
        /// </summary>
        public AlgoIs25xXxxx()
        {
            // The constructor only assigns descriptive and electrical values and builds text. It
            // creates no hardware objects; those are created in Init.
            Name = "DALLARIA IS25xXxxx support";
            DriverFeature = "Unique ID, Status Register, Configuration Register, Password, Sector Protection Security Register, Lock Bit Security Register, Protection Management Register, OTP Array Control Byte";
            Keywords = "Serial IS25 NOR Flash";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            DeviceId = 66190;
            MemorySize = "1-GBit";
            Manufacturer = ManufacturerList.Dallaria;
            DeviceMenuName = "IS25LX01G-JILE";
            // Comma-separated list of part names. Init turns it into the PartNames list with
            // CreatePartNamesListFromPartNamesString.
            PartNamesString = "IS25LX01G-JILE,IS25LX01G-JILA3";
            DevicePackage = "BGA24";
            // Comma-separated adapter identifiers. Init parses them into AdapterIds.
            AdapterListString = "110122,310122";
            // Besides sizing the flash region, this value decides whether the footnote gets the
            // RCRCENB line below. It also feeds the sector count given for the Lock Bit Security
            // Register.
            NumUserPages = 524288;
            // CollectDeviceInfo reports byte 0 as MANID and bytes 1 and 2 together as DEVICE_TYPE.
            // This array is also copied into Parameters.ChipId in Init.
            ChipId = new byte[] { 0x9D, 0x5A, 0x1B };
            // Also selects which drive-strength table is added to the footnotes further down.
            IoVoltage = VoltageLevel.Voltage330;
            // Derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor. It must stay after
            // those four assignments, and changing any of them changes the resulting ID.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.Freq50Mhz;

            //Footnotes
            FootNotes = "Device Register description:\r\n";
            // The footnotes are built by appending to FootNotes, so the blocks appear to the user
            // in the order they are added here.
            FootNotes += "\r\nStatus Register:\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "   7         SRWD                                               0: Enabled (Default), 1: Disabled\r\n" +
                         "   5         TB                                                 0: Top (Default), 1: Bottom\r\n" +
                         "  6,4-2      BP[3:0]                                            See Protected Area table, 0: (Default)   \r\n";
            FootNotes += "\r\nConfiguration Register (Address: 0x0Bh):\r\n" +
                         "  Bit        Name                                               Settings: ";
            // With NumUserPages set to 524288 this test is false, so the footnote for this part
            // has no RCRCENB line. Only the Reserved entry for bit 7 is shown.
            if (NumUserPages == 32768)
            {
                FootNotes += "\r\n   7         RCRCENB                                            0: CRC Enabled, 1: CRC Disabled (Default)";
            }
            // The register blocks from here down to address 0x00 follow the same order, from
            // address 0x0B downward, as the bytes of ConfigRegisterInitValue set in Init.
            FootNotes += "\r\n   7         Reserved                                           1: (Default)\r\n" +
                         "   6         SSOENB                                             0: DQ3 Inverted, 1: DQs are same (Default)\r\n" +
                         "  5-4        CRCSIZE                                            00: 128-byte, 01: 64-byte, 10: 32-byte, 11: 16-byte (Default)\r\n" +
                         "   3         WCRCENB                                            0: CRC Enabled, 1: CRC Disabled (Default)\r\n" +
                         "   2         ERRBECC                                            0: ERR# LOW indicates 1-bit correction, 1: ERR# indicates 2-bit detection (Default)\r\n" +
                         "   1         ERRBENB                                            0: ERR# ON, 1: ERR# OFF (Default)\r\n" +
                         "   0         ECCENB                                             0: ECC ON, 1: ECC OFF (Default)\r\n";
            FootNotes += "\r\nConfiguration Register (Address: 0x0Ah):\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "  7-0        DLP Pattern                                        55h: Bit 7 is MSB (Default)\r\n";
            FootNotes += "\r\nConfiguration Register (Address: 0x07h):\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "  7-0        Wrap Configuration                                 FFh: Continuous (Default), FEh: 64-byte wrap, FDh: 32-byte wrap, FCh: 16-byte wrap\r\n"; 
            FootNotes += "\r\nConfiguration Register (Address: 0x06h):\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "  7-0        XIP Configuration                                  FFh: XIP Disabled (Default), FEh: 8IOFR XIP, FDh: 8OFR XIP, F8h: Fast Read XIP\r\n";
            FootNotes += "\r\nConfiguration Register (Address: 0x05h):\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "  7-0        Address Configuration                              FFh: 3-byte Address (Default), FEh: 4-byte Address\r\n";
            // Only one of the two 0x03 tables is added. Here IoVoltage is Voltage330, so the
            // second branch is taken. A voltage other than these two would leave the 0x03 register
            // out of the footnotes entirely.
            if (IoVoltage == VoltageLevel.Voltage180)
            {
                FootNotes += "\r\nConfiguration Register (Address: 0x03h):\r\n" +
                             "  Bit        Name                                               Settings:    \r\n" +
                             "  7-0        Drive Output Strength                              FFh: 50 ohm (Default), FEh: 75 ohm, FDh: 35 ohm, FCh: 18 ohm\r\n";
            }
            else if (IoVoltage == VoltageLevel.Voltage330)
            {
                FootNotes += "\r\nConfiguration Register (Address: 0x03h):\r\n" +
                             "  Bit        Name                                               Settings:    \r\n" +
                             "  7-0        Drive Output Strength                              FFh: 50 ohm (Default), FEh: 35 ohm, FDh: 25 ohm, FCh: 18 ohm\r\n";
            }
            FootNotes += "\r\nConfiguration Register (Address: 0x01h):\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "  5-0        Dummy Cycle Configuration                          1Fh: (Default), 1Eh: 30 dummy cycles, 03h-1Dh: 3-29 dummy cycles\r\n" +
                         "                                                                02h: 2 dummy cycles, 01h: 1 dummy cycle, 00h: Identical to 1Fh\r\n";
            FootNotes += "\r\nConfiguration Register (Address: 0x00h):\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "  7-0        I/O Mode                                           FFh: Extended SPI (Default), DFh: Extended SPI without DQS, E7h: Octal DDR, C7h: Octal DDR without DQS\r\n";
            FootNotes += "\r\nLock Bit Security Register:\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "  7-0        Protection Status                                  00h: Sector PROTECTED from modify operations, FFh: Sector UNPROTECTED from modify operations (Default)\r\n";
            FootNotes += "\r\nPassword:\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "  63-0       Password                                           64-bit Password (OTP)\r\n";
            FootNotes += "\r\nSector Protection Register:\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "  15-3       Reserved                                           1: (Default)\r\n" +
                         "   2         Password Protection Lock                           1: Disabled (Default), 0: Enabled (OTP)\r\n" +
                         "   1         Sector Protection Lock                             1: Enabled with Password Protection (Default), 0: Enabled without Password Protection (OTP)\r\n" +
                         "   0         Reserved                                           1: (Default)\r\n";
            FootNotes += "\r\nProtection Management Register:\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "  7-5        Reserved                                           1: (Default)\r\n" +
                         "   4         Status Register Lock                               1: Unlock (Default), 0: Lock (OTP)\r\n" +
                         "   3         Reserved                                           1: (Default)\r\n" +
                         "   2         PMR Lockdown                                       1: Unlock (Default), 0: Lock (OTP)\r\n" +
                         "   1         Sector lock bit register lockdown                  1: Unlock (Default), 0: Lock (OTP)\r\n" +
                         "   0         Sector lock bit erase lock                         1: Unlock (Default), 0: Lock (OTP)\r\n";
            // The OTP control byte described here is the one that AlgoIs25xXxxxCheckOtpControlByte
            // reads at offset 0x40. Only its bit 0 is tested there.
            FootNotes += "\r\nOTP Array Control Byte (Byte 64):\r\n" +
                         "  Bit        Name                                               Settings:    \r\n" +
                         "  7-1        Reserved                                           1: (Default)\r\n" +
                         "   0         OTP Control Bit                                    1: Unlock (Default), 0: Lock (OTP)\r\n";
            // The sector count comes from the total byte size, PageSize times NumUserPages. The
            // user-facing index range below is then given as 0 through the count minus one.
            var numLockSecSectors = AlgoIs25xXxxxLockBitSecurityRegister.SectorsCount(PageSize * NumUserPages);
            FootNotes += "\r\nAdditional Notes:\r\n" +
                         "    Lock Bit Security Register default to 0xFF\r\n" +
                         "    Setting a sector to 0x00 will protect the data in that sector from modification.";
            FootNotes += "\r\n\r\n" +
                         "    This device has " + numLockSecSectors +
                         " sectors, indexed 0 - " + (numLockSecSectors - 1);
            // These examples show the index-list syntax the user enters for the Lock Bit Security
            // Register: single indexes, low-high ranges, and comma-separated mixes of both.
            FootNotes += "\r\n\r\n" +
                         "    To set a Lock Bit Security Register, enter its index\r\n" +
                         "    Example: To set Sector at index 13, enter 13\r\n\r\n" +
                         "    To set a range, separate the low and high register indexes with a hyphen\r\n" +
                         "    Example: To set Sectors at indexes 3 - 17, enter 3-17\r\n\r\n" +
                         "    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\r\n" +
                         "    Example: To set Sectors at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";
            FootNotes += "\r\n\r\nAll registers are assumed to be nonvolatile.\r\n";

            PinResourceFilter = new[]
            {
                "EX1&SKIP",
                "EX9",
                "EX10",
                "EX11",
                "EX12",
                "EX13",
                "EX14",
                "EX15",
                "EX16",
                "EX17&SKIP",
                "EX18&SKIP"
            };

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        #endregion

        #region "Public Properties"

        /// <summary>
        ///     One-Time Programmable (OTP) Array
        /// </summary>
        public AlgoIs25xXxxxOtpArray Otp { get; set; }

        #endregion

        #region "Thread Operations"

        /// <summary>
        ///     Performs Init specific to the memory part required.
        /// </summary>
        public override void Init()
        {
            //Ensures that all nonvolatile DeviceText parameters are relayed to VIPER.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            // Turns the comma-separated PartNamesString set in the constructor into the PartNames
            // list. The adapter list on the line above is handled the same way.
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            //Defines the FPGA driver to be used for this algorithm.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            //Define algorithm specific command parameters. T = n for dummy cycles.
            SQspiCommandParameters readSpiCommandParameters =
                new SQspiCommandParameters("Read Octal 4-Byte", 0x7C, 1, 1, 8, 4, 0, 8);

            // The positional arguments of SQspiCommandParameters set the command's phase widths
            // and dummy cycles. The read and program pairs here are used only by the flash region
            // created below.
            SQspiCommandParameters programSpiCommandParameters = new SQspiCommandParameters("Page Programming Octal 4-Byte",
                0x84, 1, 1, 8, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            // The OTP read uses command 0x4B, the same command the OTP control byte check issues
            // at offset 0x40. The OTP program command is the 0x42 definition that follows.
            SQspiCommandParameters otpReadCommandParameters = new SQspiCommandParameters("Read OTP Array", 0x4B, 1, 1, 1, 4, 0, 8);

            SQspiCommandParameters otpProgramCommandParameters = new SQspiCommandParameters("Program OTP Array",
                0x42, 1, 1, 1, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            //Defines the algorithm parameters used to define a valid part.
            Parameters = new AlgoIs25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = 256,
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
                OtpPageSize = 0x40,
                InformationRowErasable = false,
                StatusRegisterDefaultValue = StatusRegisterInitValue,
                StatusRegisterMask = 0xFC,
                ConfigRegisterInitValue = new byte[] { 0xFF, 0x55, 0xFF, 0xFF, 0xFF, 0xFF, 0x1F, 0xFF }
            };

            //Defines the flash memory region for the algorithm.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages,
                new Dictionary<string, string>
                {
                    {
                        "MaxSubRangeSize",
                        "8388608"
                    }
                },
                FpgaApiV04, Parameters, readSpiCommandParameters,
                programSpiCommandParameters);
            // The flash region is added first and the OTP array second. StoreCurrentImageSizes
            // sets its OTP array flag for ranges whose MemoryRegionIndex is 1.
            MemoryRegions.Add(FlashCrc32);

            // The region is kept in the public Otp property as well as added to MemoryRegions. It
            // shares the same FPGA API and Parameters as every other operation built here.
            Otp = new AlgoIs25xXxxxOtpArray("OTP Array", 1, new Dictionary<string, string>(),
                           FpgaApiV04, Parameters, otpReadCommandParameters,
                           otpProgramCommandParameters, 0);
            MemoryRegions.Add(Otp);

            //Defines that the PowerUp and PowerDown operations to be the ones that are 
            //standard for all DALLARIA parts.
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            // PowerUp and PowerDown receive the same settings instance as the other operations, so
            // they see every value Init just set in Parameters.
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            //Defines the OperationList for the pre-region operations.
            PreRegionOperations.Add(new AlgoIs25xXxxxIdCheck(FpgaApiV04, Parameters));
            // The order of these Adds is relied on by index in ConstructOperationQueue. The
            // indexes are: 0 ID check, 1 OTP control byte check, 2 protection management check, 3
            // status clear, 4 configuration clear, 5 lock bit clear, 6 status and configuration
            // read. Inserting or reordering entries changes which operation each job step runs.
            PreRegionOperations.Add(new AlgoIs25xXxxxCheckOtpControlByte(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoIs25xXxxxCheckProtectionManagement(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoIs25xXxxxClearStatusRegister(FpgaApiV04, Parameters, 0));
            // The eight ConfigRegisterInitValue bytes are passed individually. They match, in
            // order, the defaults the footnotes list from address 0x0B down to 0x00: 0x55 where
            // the DLP pattern appears, and 0x1F where the dummy cycle setting appears.
            PreRegionOperations.Add(new AlgoIs25xXxxxClearConfigurationRegister(
                FpgaApiV04, Parameters, Parameters.ConfigRegisterInitValue[0],
                Parameters.ConfigRegisterInitValue[1], Parameters.ConfigRegisterInitValue[2],
                Parameters.ConfigRegisterInitValue[3], Parameters.ConfigRegisterInitValue[4],
                Parameters.ConfigRegisterInitValue[5], Parameters.ConfigRegisterInitValue[6],
                Parameters.ConfigRegisterInitValue[7]));
            // Index 5. In a Program job it runs after the status and configuration clears.
            PreRegionOperations.Add(new AlgoIs25xXxxxClearLockBitSecurityRegister(FpgaApiV04, Parameters, true));
            // Index 6. ConstructOperationQueue enqueues this right after the ID check, ahead of
            // the Program-only entries 1 to 5.
            PreRegionOperations.Add(new AlgoIs25xXxxxReadStatusAndConfigRegister(FpgaApiV04, Parameters));

            // Defines the OperationList for the post-region operations.
            PostRegionOperations.Add(new AlgoIs25xXxxxStatusRegister(FpgaApiV04, Parameters, 0));
            // Receives the same eight initial configuration bytes as the clear operation at index
            // 4.
            PostRegionOperations.Add(new AlgoIs25xXxxxConfigurationRegister(
                FpgaApiV04, Parameters, Parameters.ConfigRegisterInitValue[0],
                Parameters.ConfigRegisterInitValue[1], Parameters.ConfigRegisterInitValue[2],
                Parameters.ConfigRegisterInitValue[3], Parameters.ConfigRegisterInitValue[4],
                Parameters.ConfigRegisterInitValue[5], Parameters.ConfigRegisterInitValue[6],
                Parameters.ConfigRegisterInitValue[7]));
            // Unlike the pre-region list, post-region operations are never picked by index.
            // ConstructOperationQueue walks them in this order, so this order is the order in
            // which they run on the device.
            PostRegionOperations.Add(new AlgoIs25xXxxxLockBitSecurityRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoIs25xXxxxOtpControlByte(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoIs25xXxxxPassword(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoIs25xXxxxSectorProtectSecurityRegister(FpgaApiV04, Parameters));
            // Constructed with 0xFF, which is the all-unlocked default the footnotes list for
            // every Protection Management Register bit.
            PostRegionOperations.Add(new AlgoIs25xXxxxProtectionManagementRegister(FpgaApiV04, Parameters, 0xFF));

            //Defines the EraseOperation to operate uniquely on these parts
            EraseOperation = new AlgoIs25xXxxxErase(FpgaApiV04, Parameters);
        }

        /// <summary>
        ///     Collects the device information as a JSON string and resets the stored values.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // The DUT ID and the three ChipId bytes are formatted as two-digit uppercase hex. For
            // example, 0x9D becomes "9D", and bytes 1 and 2 are joined with a space.
            var dutId = $"{DutId:X2}";
            var manId = $"{Parameters.ChipId[0]:X2}";
            var memoryType = $"{Parameters.ChipId[1]:X2} {Parameters.ChipId[2]:X2}";

            var uniqueIdString = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);

            // Only byte 0 of each status and ASP array is reported, even if the arrays are longer.
            // The configuration arrays, by contrast, are turned into strings in full through
            // CreateStringFromBuffer.
            var statusRegistersBeforeProgramming = $"{Parameters.StatusRegisterBeforeProgramming[0]:X2}";
            var statusRegistersAfterProgramming = $"{Parameters.StatusRegisterAfterProgramming[0]:X2}";

            var configRegisterBeforeProgrammingString =
                FpgaApi.CreateStringFromBuffer("", Parameters.ConfigRegisterBeforeProgramming);
            var configRegisterAfterProgrammingString =
                FpgaApi.CreateStringFromBuffer("", Parameters.ConfigRegisterAfterProgramming);

            var aspRegsBeforeProgramming = $"{Parameters.AspRegBeforeProgramming[0]:X2}";
            var aspRegsAfterProgramming = $"{Parameters.AspRegAfterProgramming[0]:X2}";

            // PpbSettingsAfterProgramming and PasswordProtected are already strings. They are
            // passed through with only trimming applied.
            var lockVal = Parameters.PpbSettingsAfterProgramming;

            var password = Parameters.PasswordProtected;

            var protectionManagementRegistersBeforeProgramming = $"{Parameters.ProtManRegisterBeforeProgramming:X2}";
            var protectionManagementRegistersAfterProgramming = $"{Parameters.ProtManRegisterAfterProgramming:X2}";

            var otpControlByteBeforeProgramming = $"{Parameters.OtpControlByteBeforeProgramming:X2}";
            var otpControlByteAfterProgramming = $"{Parameters.OtpControlByteAfterProgramming:X2}";

            // X8 pads the count to eight hex digits. For example, 256 programmed bytes are
            // reported as "00000100".
            var programBytes = $"{Parameters.ProgrammedBytes:X8}";

            // Property names of this anonymous object become the JSON keys. Renaming any of them
            // changes the output format that readers of this JSON depend on.
            var deviceInfo =
                new
                {
                    DUTID = dutId.TrimEnd(' '),
                    MANID = manId.TrimEnd(' '),
                    DEVICE_TYPE = memoryType.TrimEnd(' '),
                    UID = uniqueIdString.TrimEnd(' '),

                    STATUS_REGISTER_BEFORE = statusRegistersBeforeProgramming.TrimEnd(' '),
                    STATUS_REGISTER_AFTER = statusRegistersAfterProgramming.TrimEnd(' '),
                    CONFIGURATION_REGISTER_BEFORE =
                    configRegisterBeforeProgrammingString.TrimEnd(' '),
                    CONFIGURATION_REGISTER_AFTER =
                    configRegisterAfterProgrammingString.TrimEnd(' '),
                    ASP_REGISTER_BEFORE = aspRegsBeforeProgramming.TrimEnd(' '),
                    ASP_REGISTER_AFTER = aspRegsAfterProgramming.TrimEnd(' '),
                    PPB_SETTINGS = lockVal.TrimEnd(' ').TrimEnd(','),
                    PASSWORD = password.TrimEnd(' '),
                    PROTECTION_MANAGEMENT_REGISTER_BEFORE =
                    protectionManagementRegistersBeforeProgramming.TrimEnd(' '),
                    PROTECTION_MANAGEMENT_REGISTER_AFTER = protectionManagementRegistersAfterProgramming.TrimEnd(' '),
                    OTP_CONTROL_BYTE_BEFORE = otpControlByteBeforeProgramming.TrimEnd(' '),
                    OTP_CONTROL_BYTE_AFTER = otpControlByteAfterProgramming.TrimEnd(' '),

                    PROGRAMMED_BYTES = programBytes.TrimEnd(' '),
                    Failures = Parameters.Failures.TrimEnd(' ')
                };

            // The empty anonymous object serializes as {}, so ERRORS is always present but empty.
            // Failures are reported inside DATA instead.
            var extraInfo = new { };
            // Serialize the object into the json string
            var jsonString = JsonConvert.SerializeObject(new { DATA = deviceInfo, ERRORS = extraInfo });
            // The same JSON string is both logged and returned to the caller.
            BaseAlgo.Logger.Info("{0}", jsonString);


            //Reset return variables when CollectDeviceInfo completes
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            // Clearing happens after serialization, so the current run's values are still
            // reported. A second call without a new run would report zeros and the reset texts
            // below.
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0,
                Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            Array.Clear(Parameters.ConfigRegisterBeforeProgramming, 0,
                Parameters.ConfigRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.ConfigRegisterAfterProgramming, 0, Parameters.ConfigRegisterAfterProgramming.Length);
            Array.Clear(Parameters.AspRegBeforeProgramming, 0, Parameters.AspRegBeforeProgramming.Length);
            Array.Clear(Parameters.AspRegAfterProgramming, 0, Parameters.AspRegAfterProgramming.Length);
            // Reset to these default texts rather than to empty strings. This also keeps the
            // TrimEnd calls above from receiving null on the next call.
            Parameters.PpbSettingsAfterProgramming = "NOT ENABLED";
            Parameters.PasswordProtected = "Password is NOT Protected";
            Parameters.ProtManRegisterBeforeProgramming = 0x00;
            Parameters.ProtManRegisterAfterProgramming = 0x00;
            Parameters.OtpControlByteBeforeProgramming = 0x00;
            Parameters.OtpControlByteAfterProgramming = 0x00;
            Parameters.ProgrammedBytes = 0;
            Parameters.Failures = "None";

            // The returned string has the form {"DATA":{...},"ERRORS":{}}.
            return jsonString;
        }
        #endregion

        #region Thread main Run
        /// <summary>
        ///     Constructs the OperationQueues
        /// </summary>
        /// <param name="type">Type of execution, as defined in IRun.ExecutionFlowType</param>
        /// <param name="enabledRegions">Array of the region indexes enabled for program/verify.</param>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // A flow type other than JobProcess or ProcessRegions adds nothing before the
            // post-region loop. Such a queue then holds only the enabled post-region operations.
            var operations = new Queue<DriverOperation>();

            if (type == ExecutionFlowType.JobProcess)
            {
                // Any JobProcessEnum value other than Program is treated as Verify.
                Parameters.JobOperation = JobProcessEnum == JobProcessOption.Program ? JobOperation.Program : JobOperation.Verify;

                // Every job first runs the ID check (index 0) and then the status and
                // configuration read (index 6). Both run whether the job programs or verifies.
                operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[0]));
                operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[6]));

                if (Parameters.JobOperation == JobOperation.Program)
                {
                    // Only a Program job runs the OTP and protection checks and then clears the
                    // status, configuration and lock bit registers (indexes 1 to 5). A Verify job
                    // leaves these registers untouched.
                    operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[1]));
                    operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[2]));
                    operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[3]));
                    operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[4]));
                    operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[5]));
                }

                // The option is compared as an int against each JobBceProcessOption value cast to
                // int.
                var jobBceProcessEnum = Convert.ToInt32(JobBceProcessEnum);

                if (jobBceProcessEnum == (int)JobBceProcessOption.BlankCheckEraseProgramVerifyProtect)
                {
                    // A blank check is queued only for the BlankCheckEraseProgramVerifyProtect
                    // option.
                    operations.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                // Erase needs both a Program job and an option that contains an erase step.
                // Example: a Verify job with EraseProgramVerifyProtect erases nothing.
                if (Parameters.JobOperation == JobOperation.Program &&
                    (jobBceProcessEnum == (int)JobBceProcessOption.BlankCheckEraseProgramVerifyProtect ||
                    jobBceProcessEnum == (int)JobBceProcessOption.EraseCrcCheckProgramVerifyProtect ||
                    jobBceProcessEnum == (int)JobBceProcessOption.EraseProgramVerifyProtect))
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                // The CRC check is queued for both Program and Verify jobs whenever the option
                // includes it.
                if (jobBceProcessEnum == (int)JobBceProcessOption.BlankCheckEraseProgramVerifyProtect ||
                    jobBceProcessEnum == (int)JobBceProcessOption.EraseCrcCheckProgramVerifyProtect ||
                    jobBceProcessEnum == (int)JobBceProcessOption.CrcCheckProgramVerifyProtect)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.CrcCheck, null, enabledRegions));
                }

                // A null or empty array skips program and verify. Unlike ProcessRegions, a job
                // does not throw in that case, and the post-region operations are still queued.
                // Example: Program with EraseProgramVerifyProtect and regions {0} gives ID check,
                // read, indexes 1 to 5, Erase, Program, Verify, then the enabled post operations.
                if (enabledRegions is { Length: > 0 })
                {
                    switch (Parameters.JobOperation)
                    {
                        case JobOperation.Program:
                            operations.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            operations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case JobOperation.Verify:
                            operations.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.ProcessRegions)
            {
                // Region processing runs only the ID check before the regions. It skips the
                // register clears and the status and configuration read at index 6.
                Parameters.JobOperation = JobOperation.None;
                operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, PreRegionOperations[0]));

                if (enabledRegions is { Length: > 0 })
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.RegionProcessing, null, enabledRegions));
                }
                else
                {
                    // Region processing requires at least one enabled region. A null or empty
                    // array stops queue construction with an exception.
                    throw new ViperException(ErrorCodes.JobOperationNotSet,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            foreach (var postRegionOperation in PostRegionOperations)
            {
                // In ProcessRegions every post-region operation is queued even if disabled. In
                // other flows only those with Enabled set are queued.
                if (postRegionOperation.Enabled || type == ExecutionFlowType.ProcessRegions)
                    operations.Enqueue(new DriverOperation(DriverOperationType.OperationSingle, postRegionOperation));
            }

            return operations;
        }

        #endregion

        #region Validation

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The image flags must be derived before the operations are validated, because they
            // describe which regions the current image contains.
            StoreCurrentImageSizes(MemoryRanges);
            // The Set2 lists are passed in alongside the lists that Init fills.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        ///     Given the current image size, set the appropriate control flags
        /// </summary>
        /// <param name="currentRange">The current image ranges as defined in Viper</param>
        public override void StoreCurrentImageSizes(IList<MemoryRange> currentRange)
        {
            // Reset first, so a flag left over from an earlier image cannot survive. An empty
            // range list leaves the flag at 0x00.
            InformationRowDataFlags = 0x00;

            foreach (var range in currentRange)
            {
                // Region index 1 is the OTP array. Any number of ranges in that region set the
                // same single bit, so duplicates have no extra effect.
                if (range.MemoryRegionIndex == 1)
                {
                    // AlgoIs25xXxxxCheckOtpControlByte reads this flag through its settings' Ref.
                    // When the flag is nonzero and bit 0 of the OTP control byte reads 0, it
                    // throws DeviceAlreadyProtected.
                    InformationRowDataFlags |= 0x01;
                }
            }

            // Logs the final flag value, 0x00 or 0x01, once after all ranges have been examined.
            BaseAlgo.Logger.Info(" OTP Array Flag = 0x{0:X2}", InformationRowDataFlags);
        }

        #endregion
    }
}
