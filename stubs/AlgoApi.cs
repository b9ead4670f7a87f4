// Stand-in for the programmer FPGA (AlgoApi): AlgoFpgaApiv04 drives a simulated flash part (SimulatedPart.cs)
// instead of the hardware, with the calls the algorithms make.
using AlgoFoundation;

namespace AlgoApi
{
    public interface IAlgoApi
    {
        spiApiResponse EndVerifyData(int timeoutMs = 9000);
        string CreateStringFromBuffer(string prefix, byte[] buffer);
    }

    public interface IAlgoFpgaV04 : IAlgoApi
    {
        spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, uint n, uint length, out byte[] data);
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool enableDeviceSelect = true, bool enableWp = true);
        spiApiResponse EraseDevice(SQspiCommandParameters cmd, uint count, uint blockSize, uint address, uint length);
        spiApiResponse BeginWriteData(SQspiCommandParameters cmd, long numberOfSlices, long sliceSize, long address, long pageSize);
        spiApiResponse BeginVerifyData(SQspiCommandParameters cmd, long numberOfSlices, long pageSize, long sliceSize, long address, long chunk);
        spiApiResponse ReadData(SQspiCommandParameters cmd, uint address, uint numberOfSlices, uint sliceSize, uint pageSize, byte[] data, uint timeoutMs);
        void ResetCommandInterface();
        spiApiResponse ReadSpecialMemory(byte[] buffer, uint area, uint address, uint length, uint mode);
        spiApiResponse SendCommand(out byte[] data, uint cmd, uint address, uint length);
        void SetPin(string pin, bool level);
        bool ReadPin(string pin);
    }

    /// <summary>
    /// The programmer FPGA with a simulated part in its socket. A command reaches the storage space of the part
    /// that owns its opcode; an opcode the part does not have fails.
    /// </summary>
    public class AlgoFpgaApiv04 : IAlgoFpgaV04
    {
        private FlashSpace _transferSpace;
        private long _transferAddress;
        private long _transferLength;
        private bool _transferIsWrite;
        private readonly MemoryStream _streamed = new();
        private spiApiResponse _pending = spiApiResponse.Ok();

        public AlgoFpgaApiv04(SimulatedPart part)
        {
            Part = part;
        }

        public SimulatedPart Part { get; }

        public spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, uint n, uint length, out byte[] data)
        {
            data = new byte[length];
            var space = Part.SpaceFor(cmd.Command, s => s.ReadOpcodes);
            if (space == null) return Unknown(cmd);
            space.Read(address, data, length);
            return spiApiResponse.Ok();
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool enableDeviceSelect = true, bool enableWp = true)
        {
            if (Part.PlainCommands.Contains(cmd.Command)) return spiApiResponse.Ok();
            var space = Part.SpaceFor(cmd.Command, s => s.WriteOpcodes);
            if (space != null)
            {
                if (data.Length == 0) space.Set(address, 0x00);
                for (int i = 0; i < data.Length; i++) space.Set(address + i, data[i]);
                return spiApiResponse.Ok();
            }
            space = Part.SpaceFor(cmd.Command, s => s.EraseOpcodes);
            if (space == null || data.Length != 0) return Unknown(cmd);
            space.Erase(0, space.Size);
            return spiApiResponse.Ok();
        }

        public spiApiResponse EraseDevice(SQspiCommandParameters cmd, uint count, uint blockSize, uint address, uint length)
        {
            var space = Part.SpaceFor(cmd.Command, s => s.EraseOpcodes);
            if (space == null) return _pending = Unknown(cmd);
            space.Erase(address, (long)count * blockSize);
            return _pending = spiApiResponse.Ok();
        }

        public spiApiResponse BeginWriteData(SQspiCommandParameters cmd, long numberOfSlices, long sliceSize, long address, long pageSize) =>
            BeginTransfer(cmd, s => s.WriteOpcodes, address * pageSize, numberOfSlices * sliceSize, true);

        public spiApiResponse BeginVerifyData(SQspiCommandParameters cmd, long numberOfSlices, long pageSize, long sliceSize, long address, long chunk) =>
            BeginTransfer(cmd, s => s.ReadOpcodes, address * pageSize, numberOfSlices * sliceSize, false);

        /// <summary>The host streams the slice data of an open write or verify transfer to the FPGA.</summary>
        public void StreamData(byte[] data) => _streamed.Write(data);

        public spiApiResponse EndVerifyData(int timeoutMs = 9000)
        {
            var result = _pending;
            _pending = spiApiResponse.Ok();
            if (_transferSpace == null) return result;

            var space = _transferSpace;
            _transferSpace = null;
            byte[] data = _streamed.ToArray();
            _streamed.SetLength(0);
            if (data.Length > _transferLength) Array.Resize(ref data, (int)_transferLength);
            if (_transferIsWrite)
            {
                for (int i = 0; i < data.Length; i++) space.Set(_transferAddress + i, data[i]);
                return result;
            }
            long address = space.Compare(_transferAddress, data);
            return address < 0 ? result : spiApiResponse.Failed(
                $"mismatch at address 0x{address:X}: expected 0x{data[address - _transferAddress]:X2}, read 0x{space.Get(address):X2}", (uint)address);
        }

        public spiApiResponse ReadData(SQspiCommandParameters cmd, uint address, uint numberOfSlices, uint sliceSize, uint pageSize, byte[] data, uint timeoutMs)
        {
            var space = Part.SpaceFor(cmd.Command, s => s.ReadOpcodes);
            if (space == null) return Unknown(cmd);
            space.Read((long)address * pageSize, data, Math.Min(data.Length, (long)numberOfSlices * sliceSize));
            return spiApiResponse.Ok();
        }

        public void ResetCommandInterface()
        {
        }

        public spiApiResponse ReadSpecialMemory(byte[] buffer, uint area, uint address, uint length, uint mode) => spiApiResponse.Ok();

        public spiApiResponse SendCommand(out byte[] data, uint cmd, uint address, uint length)
        {
            data = new byte[length];
            return Part.PlainCommands.Contains(cmd) ? spiApiResponse.Ok() : spiApiResponse.Failed($"Unknown command 0x{cmd:X2}");
        }

        public void SetPin(string pin, bool level)
        {
        }

        public bool ReadPin(string pin) => false;

        public string CreateStringFromBuffer(string prefix, byte[] buffer) =>
            prefix + string.Concat(buffer.Select(b => $"{b:X2} "));

        private spiApiResponse BeginTransfer(SQspiCommandParameters cmd, Func<FlashSpace, uint[]> opcodes, long address, long length, bool write)
        {
            var space = Part.SpaceFor(cmd.Command, opcodes);
            if (space == null) return Unknown(cmd);
            _transferSpace = space;
            _transferAddress = address;
            _transferLength = length;
            _transferIsWrite = write;
            _streamed.SetLength(0);
            return spiApiResponse.Ok();
        }

        private spiApiResponse Unknown(SQspiCommandParameters cmd) =>
            spiApiResponse.Failed($"{Part.Name} has no command 0x{cmd.Command:X2} ({cmd.Name})");
    }
}
