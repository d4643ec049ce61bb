// Stand-in: a Renesas RX66T controller started in boot mode, at the far end of the serial line.
// It plays the boot program's side of CProtocolRenesasRX66T: bit rate automatic adjustment, then
// SOH command frames answered with SOD status and data frames (device type, endian, clocks, bit
// rate, ID authentication, area and trusted-memory information, lock status, blank check, erase,
// write, read, checksum, option setting), all worked on the images in CodeFlash, DataFlash and
// OptionSettings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Stubs.Controllers
{
    /// <summary>
    /// Input moves through a small state machine: in AutoBaud each byte is dropped until a 0x00
    /// arrives at 9600 or 19200 baud, Confirm then wants 0x55, and after that whole frames are cut
    /// by their length field and checked for sum and end byte. SOH frames go to Command, which
    /// clears any queued data and any open write; SOD frames go to DataFrame. Commands that answer
    /// with data send a status first and queue the data, which comes back only when an empty SOD
    /// frame with the same command arrives, in 1024-byte chunks for reads. Flash commands answer
    /// FlowError until the endian and frequency settings have been made, and until the ID has
    /// matched when IdAuthentication is set. A new bit rate takes effect after its status goes out,
    /// and frames that then arrive at any other rate are thrown away.
    /// </summary>
    public class RenesasRX66TController : ControllerPort
    {
        private enum State { AutoBaud, Confirm, Command }

        private const byte SOH = 0x01, SOD = 0x81, ETX = 0x03, ETB = 0x17;
        private const byte Ok = 0x00, Unsupported = 0xC0, PacketError = 0xC1, SumError = 0xC2, FlowError = 0xC3,
            AddressError = 0xD0, FrequencyError = 0xD3, MarginError = 0xD4, ProtectionError = 0xDA,
            IdMismatch = 0xDB, NotBlank = 0xE0;

        /// <summary>Clock limits in Hz: system clock, peripheral clock, input clock.</summary>
        private const uint MaxSystemClock = 160000000, MinSystemClock = 8000000, MaxPeripheralClock = 60000000,
            MaxInputClock = 24000000, MinInputClock = 8000000;

        /// <summary>Largest deviation of the real bit rate from the requested one.</summary>
        private const double MaxBitRateError = 0.04;

        /// <summary>Frames sent back for a read hold at most this many data bytes.</summary>
        private const int MaxPacketData = 1024;

        public const string DeviceType = "R5F566TE";
        public const uint OptionSettingsStart = 0xFE7F5D00, TmStart = 0xFFFE0000, TmEnd = 0xFFFEFFFF;

        public readonly uint CodeFlashStart, DataFlashStart;

        /// <summary>The user area (code flash) and data area images; erased bytes are 0xFF.</summary>
        public readonly byte[] CodeFlash, DataFlash;

        public readonly byte[] OptionSettings = Enumerable.Repeat((byte)0xFF, 0x80).ToArray();

        /// <summary>The serial programming ID the device compares when IdAuthentication is set.</summary>
        public byte[] Id = Enumerable.Repeat((byte)0xFF, 16).ToArray();

        public bool IdAuthentication { get; set; }

        /// <summary>When set, the user area can be neither erased nor written.</summary>
        public bool Locked { get; set; }

        public bool TmEnabled { get; set; }

        private State state = State.AutoBaud;
        private int rate;
        private bool authenticated, littleEndian;
        private uint peripheralClock;
        private byte pendingCommand;
        private readonly Queue<byte[]> pending = new Queue<byte[]>();
        private byte[] writeArea;
        private int writeOffset, writeRemaining;

        public RenesasRX66TController(uint codeFlashStart, int codeFlashSize, uint dataFlashStart, int dataFlashSize)
        {
            CodeFlashStart = codeFlashStart;
            DataFlashStart = dataFlashStart;
            CodeFlash = Enumerable.Repeat((byte)0xFF, codeFlashSize).ToArray();
            DataFlash = Enumerable.Repeat((byte)0xFF, dataFlashSize).ToArray();
        }

        protected virtual void Reply(params byte[] data)
        {
            Answer(data);
        }

        protected override void OnReceived()
        {
            while (Input.Count > 0)
            {
                if (state == State.AutoBaud)
                {
                    if (Take(1)[0] == 0x00 && (BaudRate == 9600 || BaudRate == 19200))
                    {
                        rate = BaudRate;
                        state = State.Confirm;
                        Reply(0x00);
                    }
                    continue;
                }

                if (BaudRate != rate)
                {
                    // The two sides do not run at the same rate: what arrives is noise.
                    Input.Clear();
                    return;
                }

                if (state == State.Confirm)
                {
                    bool confirmed = Take(1)[0] == 0x55;
                    state = confirmed ? State.Command : State.AutoBaud;
                    Reply(confirmed ? (byte)0xC1 : (byte)0xFF);
                    continue;
                }

                if (Input.Count < 3 || Input.Count < (Input[1] << 8 | Input[2]) + 5)
                {
                    return;
                }

                int length = Input[1] << 8 | Input[2];
                byte[] f = Take(length + 5);
                byte command = f[3], end = f[length + 4];
                if ((f[0] != SOH && f[0] != SOD) || length == 0 || (end != ETX && end != ETB))
                {
                    Status(command, PacketError);
                }
                else if (Sum(f.Skip(1).Take(length + 3)) != 0)
                {
                    Status(command, SumError);
                }
                else if (f[0] == SOD)
                {
                    DataFrame(command, f.Skip(4).Take(length - 1).ToArray());
                }
                else
                {
                    Command(command, f.Skip(4).Take(length - 1).ToArray());
                }
            }
        }

        /// <summary>An empty SOD frame asks for the next data frame; a written page comes in SOD frames too.</summary>
        private void DataFrame(byte command, byte[] data)
        {
            if (data.Length == 0 && command == pendingCommand && pending.Count > 0)
            {
                byte[] chunk = pending.Dequeue();
                Reply(Frame(command, chunk, pending.Count == 0 ? ETX : ETB));
            }
            else if (command == 0x13 && writeArea != null && data.Length <= writeRemaining)
            {
                Array.Copy(data, 0, writeArea, writeOffset, data.Length);
                writeOffset += data.Length;
                writeRemaining -= data.Length;
                writeArea = writeRemaining > 0 ? writeArea : null;
                Status(command, Ok);
            }
            else
            {
                Status(command, FlowError);
            }
        }

        private void Command(byte command, byte[] data)
        {
            pending.Clear();
            writeArea = null;
            pendingCommand = command;

            switch (command)
            {
                case 0x00:
                    Status(command, Ok);
                    return;
                case 0x38:
                    StatusWithData(command, Encoding.ASCII.GetBytes(DeviceType).Concat(BigEndian(MaxSystemClock)).Concat(BigEndian(MinSystemClock))
                        .Concat(BigEndian(MaxPeripheralClock)).Concat(BigEndian(MinSystemClock / 2)).ToArray());
                    return;
                case 0x36:
                    littleEndian = data.Length == 1 && data[0] == 0x01;
                    Status(command, data.Length == 1 && data[0] <= 1 ? Ok : PacketError);
                    return;
                case 0x32:
                    SetFrequencies(command, data);
                    return;
                case 0x34:
                    SetBitRate(command, data);
                    return;
                case 0x2C:
                    StatusWithData(command, new[] { IdAuthentication ? (byte)0x00 : (byte)0xFF });
                    return;
                case 0x30:
                    authenticated = data.SequenceEqual(Id);
                    Status(command, authenticated ? Ok : IdMismatch);
                    return;
                case 0x3B:
                    StatusWithData(command, new byte[] { 2, 0x00 }.Concat(BigEndian(CodeFlashStart)).Concat(BigEndian(End(CodeFlashStart, CodeFlash)))
                        .Concat(new byte[] { 0x01 }).Concat(BigEndian(DataFlashStart)).Concat(BigEndian(End(DataFlashStart, DataFlash))).ToArray());
                    return;
                case 0x3C:
                    StatusWithData(command, new[] { TmEnabled ? (byte)0x00 : (byte)0xFF }.Concat(BigEndian(TmStart)).Concat(BigEndian(TmEnd)).ToArray());
                    return;
                case 0x3E:
                    StatusWithData(command, new[] { Locked ? (byte)0x00 : (byte)0xFF });
                    return;
            }

            if (command != 0x10 && command != 0x12 && command != 0x13 && command != 0x15 && command != 0x18 && command != 0x40)
            {
                Status(command, Unsupported);
                return;
            }

            if ((IdAuthentication && !authenticated) || !littleEndian || peripheralClock == 0)
            {
                // Flash commands come only after the setting commands (and the ID, if asked for).
                Status(command, FlowError);
                return;
            }

            if (command == 0x40)
            {
                long optionOffset = data.Length < 4 ? -1 : (long)BigEndian(data, 0) - OptionSettingsStart;
                if (optionOffset < 0 || optionOffset + data.Length - 4 > OptionSettings.Length)
                {
                    Status(command, AddressError);
                    return;
                }
                Array.Copy(data, 4, OptionSettings, optionOffset, data.Length - 4);
                Status(command, Ok);
                return;
            }

            int offset = 0;
            byte[] area = data.Length == 8 ? AreaOf(BigEndian(data, 0), BigEndian(data, 4), out offset) : null;
            int size = area == null ? 0 : (int)(BigEndian(data, 4) - BigEndian(data, 0) + 1);
            if (area == null)
            {
                Status(command, data.Length == 8 ? AddressError : PacketError);
                return;
            }

            var range = area.Skip(offset).Take(size);
            switch (command)
            {
                case 0x10:
                    Status(command, range.All(b => b == 0xFF) ? Ok : NotBlank);
                    break;
                case 0x12:
                    if (Locked && area == CodeFlash)
                    {
                        Status(command, ProtectionError);
                        break;
                    }
                    for (int i = 0; i < size; i++) area[offset + i] = 0xFF;
                    Status(command, Ok);
                    break;
                case 0x13:
                    byte status = offset % 256 != 0 || size % 256 != 0 ? AddressError
                        : Locked && area == CodeFlash ? ProtectionError
                        : range.Any(b => b != 0xFF) ? (byte)0xE2 : Ok;
                    if (status == Ok)
                    {
                        writeArea = area;
                        writeOffset = offset;
                        writeRemaining = size;
                    }
                    Status(command, status);
                    break;
                case 0x15:
                    byte[] bytes = range.ToArray();
                    Status(command, Ok);
                    for (int i = 0; i < bytes.Length; i += MaxPacketData)
                    {
                        pending.Enqueue(bytes.Skip(i).Take(MaxPacketData).ToArray());
                    }
                    break;
                case 0x18:
                    uint sum = 0;
                    foreach (byte b in range) sum += b;
                    StatusWithData(command, BigEndian(sum));
                    break;
            }
        }

        /// <summary>Input and system clock in Hz; the peripheral clock runs at half the system clock.</summary>
        private void SetFrequencies(byte command, byte[] data)
        {
            uint input = data.Length == 8 ? BigEndian(data, 0) : 0, system = data.Length == 8 ? BigEndian(data, 4) : 0;
            if (input < MinInputClock || input > MaxInputClock || system < MinSystemClock || system > MaxSystemClock)
            {
                Status(command, FrequencyError);
                return;
            }

            peripheralClock = Math.Min(system / 2, MaxPeripheralClock);
            StatusWithData(command, BigEndian(system).Concat(BigEndian(peripheralClock)).ToArray());
        }

        /// <summary>The SCI divides the peripheral clock by 32 * (N + 1); the rate changes after the status.</summary>
        private void SetBitRate(byte command, byte[] data)
        {
            if (peripheralClock == 0)
            {
                Status(command, FlowError);
                return;
            }

            uint bitRate = data.Length == 4 ? BigEndian(data, 0) : 0;
            double n = bitRate == 0 ? -1 : Math.Round(peripheralClock / (32.0 * bitRate)) - 1;
            if (n < 0 || n > 255 || Math.Abs(peripheralClock / (32.0 * (n + 1)) / bitRate - 1) > MaxBitRateError)
            {
                Status(command, MarginError);
                return;
            }

            Status(command, Ok);
            rate = (int)bitRate;
        }

        private byte[] AreaOf(uint start, uint end, out int offset)
        {
            foreach (var area in new[] { Tuple.Create(CodeFlashStart, CodeFlash), Tuple.Create(DataFlashStart, DataFlash) })
            {
                if (start >= area.Item1 && end >= start && end <= End(area.Item1, area.Item2))
                {
                    offset = (int)(start - area.Item1);
                    return area.Item2;
                }
            }

            offset = 0;
            return null;
        }

        private void Status(byte command, byte status)
        {
            Reply(Frame(status == Ok ? command : (byte)(command | 0x80), new[] { status }, ETX));
        }

        private void StatusWithData(byte command, byte[] data)
        {
            Status(command, Ok);
            pending.Enqueue(data);
        }

        /// <summary>SOD, length (high byte first, counting the response code), response code, data, sum, end.</summary>
        private static byte[] Frame(byte response, byte[] data, byte end)
        {
            int length = data.Length + 1;
            byte[] content = new[] { (byte)(length >> 8), (byte)length, response }.Concat(data).ToArray();
            return new[] { SOD }.Concat(content).Concat(new[] { (byte)(0x100 - Sum(content)), end }).ToArray();
        }

        private static uint End(uint start, byte[] area)
        {
            return (uint)(start + area.Length - 1);
        }

        private static byte Sum(IEnumerable<byte> data)
        {
            int sum = 0;
            foreach (byte b in data) sum += b;
            return (byte)sum;
        }

        private static uint BigEndian(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        private static byte[] BigEndian(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
