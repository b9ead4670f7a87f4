// Stand-in for the flash chip in the programmer's socket: a simulated part made of storage spaces, with a
// profile for each part that an algorithm names.
namespace AlgoApi
{
    /// <summary>
    /// One storage space of the chip (array, register, information rows...): its opcodes, byte addresses, erased
    /// value 0xFF and power-on contents. Storage is sparse, in 4 KB pages.
    /// </summary>
    public class FlashSpace
    {
        private const int PageBytes = 4096;
        private readonly Dictionary<long, byte[]> _pages = new();
        private readonly byte[] _powerOn;

        public FlashSpace(string name, long size, uint[] read, uint[] write = null, uint[] erase = null, byte[] powerOn = null)
        {
            Name = name;
            Size = size;
            ReadOpcodes = read;
            WriteOpcodes = write ?? Array.Empty<uint>();
            EraseOpcodes = erase ?? Array.Empty<uint>();
            _powerOn = powerOn ?? Array.Empty<byte>();
            for (int i = 0; i < _powerOn.Length; i++) Page(i)[i % PageBytes] = _powerOn[i];
        }

        public string Name { get; }
        public long Size { get; }
        public uint[] ReadOpcodes { get; }
        public uint[] WriteOpcodes { get; }
        public uint[] EraseOpcodes { get; }

        /// <summary>One-time bits by address: once such a bit has left its power-on value, nothing brings it back.</summary>
        public Dictionary<long, byte> Otp { get; } = new();

        public byte Get(long address) =>
            _pages.TryGetValue(address / PageBytes, out var page) ? page[address % PageBytes] : (byte)0xFF;

        /// <summary>
        /// Outside the one-time bits, Set stores any value, so bits can go from 0 back to 1 without
        /// an erase, whereas programming a NOR flash array only clears bits.
        /// </summary>
        public void Set(long address, byte value)
        {
            byte current = Get(address);
            if (Otp.TryGetValue(address, out byte otp))
            {
                byte powerOn = address < _powerOn.Length ? _powerOn[address] : (byte)0xFF;
                byte spent = (byte)(otp & (current ^ powerOn));
                value = (byte)((value & ~spent) | (current & spent));
            }
            if (value != current) Page(address)[address % PageBytes] = value;
        }

        public void Read(long address, byte[] data, long length)
        {
            for (long done = 0; done < length;)
            {
                long at = address + done;
                int count = (int)Math.Min(length - done, PageBytes - at % PageBytes);
                var target = data.AsSpan((int)done, count);
                if (_pages.TryGetValue(at / PageBytes, out var page)) page.AsSpan((int)(at % PageBytes), count).CopyTo(target);
                else target.Fill(0xFF);
                done += count;
            }
        }

        /// <summary>The address of the first byte that differs from expected, or -1.</summary>
        public long Compare(long address, byte[] expected)
        {
            var actual = new byte[expected.Length];
            Read(address, actual, expected.Length);
            int index = actual.AsSpan().CommonPrefixLength(expected);
            return index == expected.Length ? -1 : address + index;
        }

        public void Erase(long address, long length)
        {
            foreach (long key in _pages.Keys.Where(k => k * PageBytes < address + length && (k + 1) * PageBytes > address).ToList())
            {
                long first = Math.Max(address, key * PageBytes), last = Math.Min(address + length, (key + 1) * PageBytes);
                for (long a = first; a < last; a++) Set(a, 0xFF);
            }
        }

        private byte[] Page(long address)
        {
            if (!_pages.TryGetValue(address / PageBytes, out var page))
            {
                page = Enumerable.Repeat((byte)0xFF, PageBytes).ToArray();
                _pages[address / PageBytes] = page;
            }
            return page;
        }
    }

    /// <summary>A flash part as a set of storage spaces, plus the commands it accepts with no effect.</summary>
    public class SimulatedPart
    {
        public SimulatedPart(string name, IEnumerable<FlashSpace> spaces, params uint[] plainCommands)
        {
            Name = name;
            Spaces = spaces.ToList();
            PlainCommands = new HashSet<uint>(plainCommands);
        }

        public string Name { get; }
        public List<FlashSpace> Spaces { get; }
        public HashSet<uint> PlainCommands { get; }

        public FlashSpace this[string spaceName] => Spaces.First(s => s.Name == spaceName);

        public FlashSpace SpaceFor(uint opcode, Func<FlashSpace, uint[]> opcodes) =>
            Spaces.FirstOrDefault(s => opcodes(s).Contains(opcode));

        public static readonly string[] PartNames = { "IS25WP064D-JBLE", "IS25LP128-JLLE", "IS25WJ128F-JBLE", "IS25LX01G-JILE" };

        /// <summary>A fresh chip of one of the four parts, as it leaves the factory.</summary>
        public static SimulatedPart Create(string partName)
        {
            // Every simulated chip of a part gets the same unique ID, derived from the length of
            // the part name, whereas real chips carry a unique ID set per device in the factory.
            byte[] uniqueId = Enumerable.Range(0, 17).Select(i => (byte)(0x30 + i * 7 + partName.Length)).ToArray();
            FlashSpace Register(string name, uint read, uint write, params byte[] powerOn) =>
                new(name, powerOn.Length, new[] { read }, new[] { write }, null, powerOn);

            switch (partName)
            {
                case "IS25WP064D-JBLE":
                    var asp = Register("ASP", 0x2B, 0x2F, 0xFF, 0xFF);
                    asp.Otp[0] = 0x06;
                    asp.Otp[1] = 0x80;
                    var wpPassword = Register("Password", 0xE7, 0xE8, Enumerable.Repeat((byte)0xFF, 8).ToArray());
                    for (int i = 0; i < 8; i++) wpPassword.Otp[i] = 0xFF;
                    return new SimulatedPart(partName, new[]
                    {
                        new FlashSpace("ID", 3, new uint[] { 0x9F }, null, null, new byte[] { 0x9D, 0x70, 0x17 }),
                        new FlashSpace("Flash", 0x800000, new uint[] { 0x03, 0x0B }, new uint[] { 0x02 }, new uint[] { 0x20, 0xD8 }),
                        Register("Status", 0x05, 0x01, 0x00),
                        asp,
                        Register("AutoBoot", 0x14, 0x15, 0x00, 0x00, 0x00, 0x00),
                        Register("BankAddress", 0x16, 0x18, 0x00),
                        new FlashSpace("PPB", 0x800000, new uint[] { 0xE2 }, new uint[] { 0xE3 }, new uint[] { 0xE4 }),
                        new FlashSpace("PPBLock", 1, new uint[] { 0xA7 }, null, null, new byte[] { 0x01 }),
                        Register("ExtendedRead", 0x81, 0x85, 0xE0),
                        Register("ReadRegister", 0x61, 0x65, 0x00),
                        wpPassword,
                    }, 0x06, 0x04, 0xE9, 0x66, 0x99);

                case "IS25LP128-JLLE":
                    var function = Register("Function", 0x48, 0x42, 0x00);
                    function.Otp[0] = 0xF2;
                    return new SimulatedPart(partName, new[]
                    {
                        new FlashSpace("ID", 3, new uint[] { 0x9F }, null, null, new byte[] { 0x9D, 0x60, 0x18 }),
                        new FlashSpace("UniqueId", 16, new uint[] { 0x4B }, null, null, uniqueId[..16]),
                        new FlashSpace("Flash", 0x1000000, new uint[] { 0x3B, 0x6B }, new uint[] { 0x32 }, new uint[] { 0x20, 0xD8 }),
                        Register("Status", 0x05, 0x01, 0x00),
                        function,
                        new FlashSpace("InformationRows", 0x4000, new uint[] { 0x68 }, new uint[] { 0x62 }, new uint[] { 0x64 }),
                    }, 0x06, 0x04);

                case "IS25WJ128F-JBLE":
                    var status2 = Register("Status2", 0x35, 0x31, 0x00);
                    status2.Otp[0] = 0x38;
                    return new SimulatedPart(partName, new[]
                    {
                        new FlashSpace("ID", 3, new uint[] { 0x9F }, null, null, new byte[] { 0x9D, 0x71, 0x18 }),
                        new FlashSpace("UniqueId", 16, new uint[] { 0x4B }, null, null, uniqueId[..16]),
                        new FlashSpace("Flash", 0x1000000, new uint[] { 0x3B, 0x6B }, new uint[] { 0x32 }, new uint[] { 0xD8 }),
                        Register("Status1", 0x05, 0x01, 0x00),
                        status2,
                        Register("Status3", 0x15, 0x11, 0x40),
                        new FlashSpace("InformationRows", 0x4000, new uint[] { 0x48 }, new uint[] { 0x42 }, new uint[] { 0x44 }),
                    }, 0x06, 0x04, 0x50);

                case "IS25LX01G-JILE":
                    byte[] configuration = { 0xFF, 0x1F, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x55, 0xFF };
                    var otpArray = new FlashSpace("OtpArray", 0x41, new uint[] { 0x4B }, new uint[] { 0x42 });
                    otpArray.Otp[0x40] = 0x01;
                    var protectionManagement = Register("ProtectionManagement", 0x2B, 0x68, 0xFF);
                    protectionManagement.Otp[0] = 0x17;
                    var sectorProtection = Register("SectorProtection", 0x2D, 0x2C, 0xFF, 0xFF);
                    sectorProtection.Otp[0] = 0x06;
                    var lxPassword = Register("Password", 0x27, 0x28, Enumerable.Repeat((byte)0xFF, 8).ToArray());
                    for (int i = 0; i < 8; i++) lxPassword.Otp[i] = 0xFF;
                    return new SimulatedPart(partName, new[]
                    {
                        new FlashSpace("ID", 20, new uint[] { 0x9F }, null, null, new byte[] { 0x9D, 0x5A, 0x1B }.Concat(uniqueId).ToArray()),
                        new FlashSpace("Flash", 0x8000000, new uint[] { 0x7C }, new uint[] { 0x84 }, new uint[] { 0xDC }),
                        Register("Status", 0x05, 0x01, 0x00),
                        Register("Configuration", 0xB5, 0xB1, configuration),
                        Register("VolatileConfiguration", 0x85, 0x81, configuration),
                        otpArray,
                        protectionManagement,
                        sectorProtection,
                        lxPassword,
                        new FlashSpace("LockBits", 0x8000000, new uint[] { 0xE2 }, new uint[] { 0xE3 }, new uint[] { 0xE4 }),
                        new FlashSpace("GlobalFreeze", 1, new uint[] { 0xA7 }, null, null, new byte[] { 0x01 }),
                    }, 0x06, 0x04, 0xB7, 0x29, 0x66, 0x99);

                default:
                    throw new ArgumentException($"No simulated part named {partName}; known parts: {string.Join(", ", PartNames)}");
            }
        }
    }
}
