// Stand-in: an M16C controller in standard serial I/O (boot) mode, the far end of
// DataProtocol.Protocol.CProtocolRenesasM16. It syncs on sixteen 0x00 bytes, checks the 7-byte
// ID code, keeps the two status register bytes and runs clear status, block erase, lock bit
// status, blank check, 256-byte page program, CRC checksum and page read over a flash image.
using System.Collections.Generic;
using System.Linq;

namespace Stubs.Controllers
{
    public class RenesasM16Controller : ControllerPort
    {
        public const int PageSize = 256;

        // Status register 1 (first byte) and 2 (second byte) bits.
        private const byte READY = 0x80, ERASE_ERROR = 0x20, PROGRAM_ERROR = 0x10;
        private const byte ID_MISMATCHED = 0x04, ID_MATCHED = 0x0C;

        private int zeros;
        private bool synced;
        private byte status1 = READY;
        private byte idStatus;
        private int busyLeft;
        /// <summary>Size of an erase block; blocks are aligned to FlashStart.</summary>
        private readonly int blockSize;

        /// <summary>Address of Flash[0].</summary>
        public uint FlashStart { get; }

        /// <summary>The program flash; erased bytes are 0xFF.</summary>
        public byte[] Flash { get; }


        /// <summary>The ID code stored at 0x0FFFDF; the ID check command compares against it.</summary>
        public byte[] IdCode { get; set; } = Enumerable.Repeat((byte)0xFF, 7).ToArray();

        /// <summary>Start addresses of the blocks whose lock bit is set; erasing them fails.</summary>
        public HashSet<uint> LockedBlocks { get; } = new HashSet<uint>();

        /// <summary>Status reads that show the CPU busy after each erase or program.</summary>
        public int BusyReads { get; set; }

        public RenesasM16Controller(uint flashStart = 0xF0000, int flashSize = 0x10000, int blockSize = 0x1000)
        {
            FlashStart = flashStart;
            this.blockSize = blockSize;
            Flash = Enumerable.Repeat((byte)0xFF, flashSize).ToArray();
        }

        protected override void OnReceived()
        {
            while (Input.Count > 0)
            {
                if (!synced)
                {
                    zeros = Take(1)[0] == 0x00 ? zeros + 1 : 0;
                    if (zeros == 16)
                    {
                        synced = true;
                        Answer(0xB0);
                    }
                    continue;
                }

                int length = FrameLength(Input[0]);
                if (Input.Count < length)
                {
                    return;
                }
                Execute(Take(length));
            }
        }

        private static int FrameLength(byte command)
        {
            switch (command)
            {
                case 0x20: return 4;
                case 0x41: return 3 + PageSize;
                case 0x71:
                case 0xFF: return 3;
                case 0xF5: return 12;
                case 0xF7:
                case 0xF9: return 5;
                default: return 1;
            }
        }

        private void Execute(byte[] frame)
        {
            uint address = (uint)((frame.Length > 2 ? frame[2] << 16 : 0) | (frame.Length > 1 ? frame[1] << 8 : 0));
            switch (frame[0])
            {
                case 0x70:
                    if (busyLeft > 0)
                    {
                        busyLeft--;
                        Answer((byte)(status1 & ~READY), idStatus);
                    }
                    else
                    {
                        Answer(status1, idStatus);
                    }
                    return;
                case 0x50:
                    status1 = READY;
                    return;
                case 0xF5:
                    bool atIdAddress = frame[1] == 0xDF && frame[2] == 0xFF && frame[3] == 0x0F && frame[4] == 7;
                    idStatus = atIdAddress && frame.Skip(5).SequenceEqual(IdCode) ? ID_MATCHED : ID_MISMATCHED;
                    return;
            }

            // Every other command is ignored until the ID code has matched.
            if (idStatus != ID_MATCHED)
            {
                return;
            }

            uint end = (uint)(frame.Length > 4 ? (frame[4] << 16 | frame[3] << 8 | 0xFF) : 0);
            switch (frame[0])
            {
                case 0x20:
                    Erase(address, frame[3]);
                    break;
                case 0x71:
                    Answer(LockedBlocks.Contains(BlockOf(address)) ? (byte)0x00 : (byte)0x40);
                    break;
                case 0x41:
                    Program(address, frame.Skip(3).ToArray());
                    break;
                case 0xFF:
                    Answer(Enumerable.Range(0, PageSize).Select(i => At(address + (uint)i)).ToArray());
                    break;
                case 0xF7:
                    // Scans up to the first byte that is not 0xFF and answers where it stopped
                    // (low byte first) and the byte found there.
                    uint a = address;
                    while (a < end && At(a) == 0xFF)
                    {
                        a++;
                    }
                    Answer((byte)a, (byte)(a >> 8), (byte)(a >> 16), At(a));
                    break;
                case 0xF9:
                    ushort crc = Crc(address, end);
                    Answer((byte)crc, (byte)(crc >> 8));
                    break;
            }
        }

        private void Erase(uint address, byte confirm)
        {
            uint block = BlockOf(address);
            if (confirm != 0xD0)
            {
                status1 |= ERASE_ERROR | PROGRAM_ERROR;
            }
            else if (!Inside(address) || LockedBlocks.Contains(block))
            {
                status1 |= ERASE_ERROR;
            }
            else
            {
                for (uint i = block - FlashStart; i < block - FlashStart + blockSize && i < Flash.Length; i++)
                {
                    Flash[i] = 0xFF;
                }
            }
            busyLeft = BusyReads;
        }

        private void Program(uint address, byte[] data)
        {
            if (!Inside(address))
            {
                status1 |= PROGRAM_ERROR;
            }
            else
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // Flash bits only go from 1 to 0; a byte that needs a 0 turned back into a 1
                    // fails its verify.
                    uint n = address - FlashStart + (uint)i;
                    if ((Flash[n] & data[i]) != data[i])
                    {
                        status1 |= PROGRAM_ERROR;
                    }
                    Flash[n] &= data[i];
                }
            }
            busyLeft = BusyReads;
        }

        /// <summary>CRC-16 with polynomial 0x1021 run LSB first (reflected 0x8408), from 0xFFFF.</summary>
        private ushort Crc(uint start, uint end)
        {
            int crc = 0xFFFF;
            for (uint a = start; a <= end; a++)
            {
                crc ^= At(a);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
                }
            }
            return (ushort)crc;
        }

        private bool Inside(uint address)
        {
            return address >= FlashStart && address - FlashStart + PageSize <= Flash.Length;
        }

        private uint BlockOf(uint address)
        {
            return address < FlashStart ? address : FlashStart + (address - FlashStart) / (uint)blockSize * (uint)blockSize;
        }

        private byte At(uint address)
        {
            return address >= FlashStart && address - FlashStart < Flash.Length ? Flash[address - FlashStart] : (byte)0xFF;
        }
    }
}
