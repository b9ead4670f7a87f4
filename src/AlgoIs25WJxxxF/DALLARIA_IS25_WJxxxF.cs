namespace AlgoDallariaIs25
{
    /// <summary>
    /// IS25WJxxxF opcodes, as the clear operation and the erase send them.
    /// </summary>
    public static class DALLARIA_IS25_Commands
    {
        public const uint Wr_Status_Reg1 = 0x01;
        public const uint Rd_Status_Reg1 = 0x05;
        public const uint Write_Status_Register2 = 0x31;
        public const uint Read_Status_Register2 = 0x35;
        public const uint Wr_Status_Reg3 = 0x11;
        public const uint Read_Status_Register3 = 0x15;
        public const uint Block_Erase = 0xD8;
        // The information rows are written with 0x42 and read with 0x48.
        public const uint InformationRowErase = 0x44;
    }

    /// <summary>
    /// IS25WJxxxF timings in nanoseconds, as the SpiDeviceOperation form of the command parameters takes them.
    /// </summary>
    public static class DALLARIA_IS25_Timing
    {
        public const uint Block_Erase = 2_000_000_000;
        public const uint Write_Non_Volatile = 15_000_000;
        public const uint Ce_Pulse_Width = 50;
        public const uint Ce_Setup_Hold = 5;
        public const uint Ce_Deselect = 50;
    }

    /// <summary>
    /// IS25WJxxxF geometry: 64 KB blocks of 256-byte pages, and the information-row pages.
    /// </summary>
    public static class DALLARIA_IS25_WJxxxF
    {
        public const uint USER_DEVICE_BLOCK_PAGE_COUNT = 256;
        public const uint USER_DEVICE_BLOCK_BYTE_COUNT = 0x10000;
        public const uint OTP_INFORMATION_ROW_PAGE_COUNT = 4;
    }

    /// <summary>
    /// Positions in PreRegionOperations, in the order AlgoIs25WJxxxF.Init adds them.
    /// </summary>
    public enum AlgoIs25OperationIndices
    {
        IdCheck = 0,
        ReadUniqueId = 1,
        CheckLockedInfoRegions = 2,
        ReadStatusRegisters = 3,
        StatusRegisterLv = 4
    }
}
