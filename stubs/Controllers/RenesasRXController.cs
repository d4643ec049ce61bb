// Stand-in: a Renesas RX controller (RX62x/RX63x style) started in boot mode, at the far end of
// the serial line. It plays the boot program's side of CProtocolRenesasRX: bit rate automatic
// adjustment, device, clock mode and bit rate selection, erase block inquiry, program/erase
// state, block erasure, 256-byte programming, blank check, checksum, memory read and lock bits,
// all worked on the user-area image in Memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Stubs.Controllers
{
    public class RenesasRXController : ControllerPort
    {
        private enum State { AutoBaud, Confirm, Inquiry, ProgramErase, Erasure, Programming }

        /// <summary>Highest system clock and peripheral clock the device runs at, in MHz.</summary>
        private const double MaxSystemClock = 100, MaxPeripheralClock = 50;

        /// <summary>Largest deviation of the real bit rate from the requested one.</summary>
        private const double MaxBitRateError = 0.04;

        public readonly string DeviceCode;
        public readonly uint Start;
        public readonly int BlockSize;

        /// <summary>The user area, from Start on; erased bytes are 0xFF.</summary>
        public readonly byte[] Memory;

        /// <summary>Blocks whose lock bit is programmed; they cannot be erased.</summary>
        public readonly HashSet<int> LockedBlocks = new HashSet<int>();

        /// <summary>When set, the device asks for an ID code on the program/erase transition.</summary>
        public bool IdProtection { get; set; }

        private State state = State.AutoBaud;
        private int rate;
        private bool deviceSelected, clockSelected, confirmingRate;

        public RenesasRXController(string deviceCode, uint start, int blockSize, int blockCount)
        {
            DeviceCode = deviceCode;
            Start = start;
            BlockSize = blockSize;
            Memory = Enumerable.Repeat((byte)0xFF, blockSize * blockCount).ToArray();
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
                    // The low period of 0x00 is measured only at 9600 or 19200 bps.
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
                    state = confirmed ? State.Inquiry : State.AutoBaud;
                    Reply(confirmed ? (byte)0xE6 : (byte)0xFF);
                    continue;
                }

                int length = FrameLength();
                if (length < 0 || Input.Count < length)
                {
                    return;
                }

                byte[] frame = Take(length);
                if (length > 1 && Sum(frame) != 0)
                {
                    Error(frame[0], 0x11);
                    continue;
                }

                Handle(frame);
            }
        }

        /// <summary>Length of the frame at the head of Input, or -1 while it cannot be known yet.</summary>
        private int FrameLength()
        {
            switch (Input[0])
            {
                case 0x10: case 0x11: case 0x3F: case 0x52: case 0x58: case 0x71:
                    return Input.Count < 2 ? -1 : Input[1] + 3;
                case 0x50:
                    return Input.Count < 5 ? -1 : (BigEndian(Input.ToArray(), 1) == 0xFFFFFFFF ? 6 : 262);
                default:
                    return 1;
            }
        }

        private void Handle(byte[] f)
        {
            bool confirming = confirmingRate;
            confirmingRate = false;
            bool pe = state != State.AutoBaud && state != State.Confirm && state != State.Inquiry;

            switch (f[0])
            {
                case 0x06 when confirming:
                    Reply(0x06);
                    break;
                case 0x10:
                    deviceSelected = Encoding.ASCII.GetString(f, 2, f[1]) == DeviceCode;
                    Acknowledge(f[0], deviceSelected, 0x21);
                    break;
                case 0x11 when deviceSelected:
                    clockSelected = f[2] == 0x00;
                    Acknowledge(f[0], clockSelected, 0x22);
                    break;
                case 0x3F when clockSelected:
                    SelectBitRate(f);
                    break;
                case 0x26:
                    var blocks = new List<byte> { 0x36, 0, 0, (byte)(Memory.Length / BlockSize) };
                    for (int i = 0; i < blocks[3]; i++)
                    {
                        blocks.AddRange(BigEndian(BlockStart(i)).Concat(BigEndian(BlockStart(i + 1) - 1)));
                    }
                    blocks[2] = (byte)(blocks.Count - 3);
                    blocks[1] = (byte)((blocks.Count - 3) >> 8);
                    ReplyWithSum(blocks.ToArray());
                    break;
                // With IdProtection set, the state only returns to Inquiry after the 0x16 reply,
                // and no case in Handle takes an ID code afterwards, so this stub never reaches
                // the program/erase states; the device itself goes on to accept a matching ID code
                // and then enters them.
                case 0x40 when clockSelected:
                    state = IdProtection ? State.Inquiry : State.ProgramErase;
                    Reply(IdProtection ? (byte)0x16 : (byte)0x26);
                    break;
                case 0x71 when pe:
                    int locked = BlockOf((uint)(f[3] << 8 | f[4] << 16 | f[5] << 24));
                    if (f[2] != 0x01 || locked < 0)
                        Error(f[0], 0x2A);
                    else
                        Reply(LockedBlocks.Contains(locked) ? (byte)0x00 : (byte)0x40);
                    break;
                case 0x48 when state == State.ProgramErase:
                    state = State.Erasure;
                    Reply(0x06);
                    break;
                case 0x58 when state == State.Erasure:
                    EraseBlock(f[2]);
                    break;
                case 0x43 when state == State.ProgramErase:
                    state = State.Programming;
                    Reply(0x06);
                    break;
                case 0x50 when state == State.Programming:
                    Program(BigEndian(f, 1), f.Skip(5).Take(f.Length - 6).ToArray());
                    break;
                case 0x4D when state == State.ProgramErase:
                    Acknowledge(f[0], Memory.All(b => b == 0xFF), 0x52);
                    break;
                case 0x4B when state == State.ProgramErase:
                    uint sum = 0;
                    foreach (byte b in Memory) sum += b;
                    ReplyWithSum(new byte[] { 0x5B, 4 }.Concat(BigEndian(sum)).ToArray());
                    break;
                case 0x52 when state == State.ProgramErase:
                    long offset = (long)BigEndian(f, 3) - Start, size = BigEndian(f, 7);
                    if (f[2] != 0x01 || offset < 0 || offset + size > Memory.Length)
                        Error(f[0], 0x2A);
                    else
                        ReplyWithSum(new byte[] { 0x52 }.Concat(BigEndian((uint)size)).Concat(Memory.Skip((int)offset).Take((int)size)).ToArray());
                    break;
                default:
                    // Unknown command, or one the current state does not accept.
                    Reply(0x80);
                    break;
            }
        }

        /// <summary>
        /// Bit rate / 100, input frequency in MHz * 100, the number of multipliers, then the
        /// system and peripheral clock multipliers (negative values divide).
        /// </summary>
        private void SelectBitRate(byte[] f)
        {
            int bitRate = (f[2] << 8 | f[3]) * 100;
            double input = (f[4] << 8 | f[5]) / 100.0;
            sbyte systemMultiplier = (sbyte)f[7], peripheralMultiplier = (sbyte)f[8];

            if (f[6] != 2 || !ValidMultiplier(systemMultiplier) || !ValidMultiplier(peripheralMultiplier))
            {
                Error(f[0], 0x26);
                return;
            }

            double system = Clock(input, systemMultiplier), peripheral = Clock(input, peripheralMultiplier);
            if (system > MaxSystemClock || peripheral > MaxPeripheralClock)
            {
                Error(f[0], 0x27);
                return;
            }

            // The SCI divides the peripheral clock by 32 * (N + 1).
            double n = Math.Round(peripheral * 1e6 / (32.0 * bitRate)) - 1;
            if (bitRate == 0 || n < 0 || n > 255 || Math.Abs(peripheral * 1e6 / (32.0 * (n + 1)) / bitRate - 1) > MaxBitRateError)
            {
                Error(f[0], 0x24);
                return;
            }

            Reply(0x06);
            rate = bitRate;
            confirmingRate = true;
        }

        private void EraseBlock(byte block)
        {
            if (block == 0xFF)
            {
                state = State.ProgramErase;
                Reply(0x06);
            }
            else if (block >= Memory.Length / BlockSize)
            {
                Error(0x58, 0x29);
            }
            else if (LockedBlocks.Contains(block))
            {
                Error(0x58, 0x51);
            }
            else
            {
                for (int i = 0; i < BlockSize; i++) Memory[block * BlockSize + i] = 0xFF;
                Reply(0x06);
            }
        }

        private void Program(uint address, byte[] data)
        {
            long offset = (long)address - Start;
            if (address == 0xFFFFFFFF)
            {
                state = State.ProgramErase;
                Reply(0x06);
            }
            else if (offset < 0 || offset % 256 != 0 || offset + data.Length > Memory.Length)
            {
                Error(0x50, 0x2A);
            }
            else if (Memory.Skip((int)offset).Take(data.Length).Any(b => b != 0xFF))
            {
                // Flash is only programmed over erased bytes.
                Error(0x50, 0x53);
            }
            else
            {
                Array.Copy(data, 0, Memory, offset, data.Length);
                Reply(0x06);
            }
        }

        private void Acknowledge(byte command, bool ok, byte errorCode)
        {
            if (ok)
                Reply(0x06);
            else
                Error(command, errorCode);
        }

        private void Error(byte command, byte errorCode)
        {
            Reply((byte)(command | 0x80), errorCode);
        }

        private void ReplyWithSum(byte[] data)
        {
            Reply(data.Concat(new[] { (byte)(0x100 - Sum(data)) }).ToArray());
        }

        private int BlockOf(uint address)
        {
            long offset = (long)address - Start;
            return offset < 0 || offset >= Memory.Length ? -1 : (int)(offset / BlockSize);
        }

        private uint BlockStart(int block)
        {
            return (uint)(Start + (long)block * BlockSize);
        }

        private static bool ValidMultiplier(sbyte m)
        {
            return m == 1 || (m >= 2 && m <= 64) || (m >= -64 && m <= -2);
        }

        private static double Clock(double input, sbyte multiplier)
        {
            return multiplier > 0 ? input * multiplier : input / -multiplier;
        }

        private static byte Sum(byte[] data)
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
