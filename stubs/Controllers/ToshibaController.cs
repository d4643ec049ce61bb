// Stand-in for a Toshiba controller in single-boot mode, the far end of CProtocolToshiba and
// CProtocolToshibaTX03: its boot ROM (baud setting, flash checksum, chip erase, RAM transfer) and
// the RAM loader that the host transfers into it (blank check, erase, page write, flash checksum).
// It keeps the flash and RAM images, and computes every answer from them and the frames received.
using System;
using System.Linq;

namespace Stubs.Controllers
{
    public class ToshibaController : ControllerPort
    {
        private const byte SetBaudrate = 0x86, TransferRam = 0x10, Checksum = 0x20, Erase = 0x40,
            EraseEnable = 0x54, CheckBlank = 0x70, Write = 0x50;

        private int need = 1;
        private Action<byte[]> step;
        private bool baudrateSet;

        public uint FlashStart { get; }
        public byte[] Flash { get; }
        public uint RamStart { get; }
        public byte[] Ram { get; }

        /// <summary>Set once the transferred program runs; from then on the loader answers.</summary>
        public bool LoaderRunning { get; private set; }

        public ToshibaController(uint flashStart, int flashSize, uint ramStart, int ramSize)
        {
            FlashStart = flashStart;
            Flash = Enumerable.Repeat((byte)0xFF, flashSize).ToArray();
            RamStart = ramStart;
            Ram = new byte[ramSize];
        }

        /// <summary>A TX03: in single-boot mode its flash lies at 0x3F800000, its RAM at 0x20000000.</summary>
        public static ToshibaController TX03(int flashSize, int ramSize)
        {
            return new ToshibaController(0x3F800000, flashSize, 0x20000000, ramSize);
        }

        protected override void OnReceived()
        {
            while (Input.Count >= need)
            {
                Action<byte[]> handler = step ?? OnCommand;
                int count = need;
                step = null;
                need = 1;
                handler(Take(count));
            }
        }

        private void Expect(int count, Action<byte[]> next)
        {
            need = count;
            step = next;
        }

        /// <summary>
        /// A data block and its checksum byte. It is acknowledged with the command byte and handed
        /// on; a bad checksum, or a block that accept refuses, is answered with the error byte.
        /// </summary>
        private void ExpectBlock(byte command, int count, Action<byte[]> next, Func<byte[], bool> accept = null)
        {
            Expect(count + 1, frame =>
            {
                byte[] data = frame.Take(count).ToArray();
                if (Sum8(data) != frame[count] || (accept != null && !accept(data)))
                {
                    Answer(ErrorOf(command));
                    return;
                }
                Answer(command);
                next(data);
            });
        }

        private void OnCommand(byte[] frame)
        {
            byte command = frame[0];
            if (!baudrateSet)
            {
                // The first byte sets the rate; only the UART mode byte is echoed.
                if (command == SetBaudrate)
                {
                    baudrateSet = true;
                    Answer(command);
                }
            }
            else if (LoaderRunning)
            {
                LoaderCommand(command);
            }
            else
            {
                RomCommand(command);
            }
        }

        private void RomCommand(byte command)
        {
            switch (command)
            {
                case Checksum:
                    Answer(command);
                    AnswerSum(0, Flash.Length);
                    break;
                case Erase:
                    Answer(command);
                    Expect(1, enable =>
                    {
                        if (enable[0] != EraseEnable)
                        {
                            Answer(ErrorOf(enable[0]));
                            return;
                        }
                        Answer(EraseEnable);
                        Fill(0, Flash.Length);
                        Answer(0x4F, 0x5D);
                    });
                    break;
                case TransferRam:
                    Answer(command);
                    // No password is stored: the ROM takes the transfer only from an erased chip.
                    ExpectBlock(command, 12, password => ExpectBlock(command, 6, LoadRam, InRam),
                        password => Flash.All(b => b == 0xFF));
                    break;
                default:
                    Answer(ErrorOf(command));
                    break;
            }
        }

        private bool InRam(byte[] header)
        {
            long offset = ReadUInt32(header) - (long)RamStart;
            return offset >= 0 && offset + SizeOf(header) <= Ram.Length;
        }

        /// <summary>Takes the code into RAM and runs it: from then on the loader answers.</summary>
        private void LoadRam(byte[] header)
        {
            ExpectBlock(TransferRam, SizeOf(header), code =>
            {
                Array.Copy(code, 0, Ram, ReadUInt32(header) - RamStart, code.Length);
                LoaderRunning = true;
            });
        }

        /// <summary>
        /// The loader reads a 6-byte address and length block after each command, where all 0xFF
        /// means the whole flash; bytes that are no command are passed over, such as the 0x00 that
        /// ends the host's whole-flash block (its 0x06 is already the checksum of the six 0xFF).
        /// </summary>
        private void LoaderCommand(byte command)
        {
            if (command != Checksum && command != Erase && command != CheckBlank && command != Write)
            {
                return;
            }
            Answer(command);
            ExpectBlock(command, 6, header =>
            {
                int length;
                int offset = FlashOffset(header, out length);
                if (command == Write)
                {
                    ExpectBlock(command, length, data =>
                    {
                        bool ok = offset >= 0;
                        for (int i = 0; ok && i < length; i++)
                        {
                            // Programming only clears bits, so unerased bytes fail the verify.
                            Flash[offset + i] &= data[i];
                            ok = Flash[offset + i] == data[i];
                        }
                        Answer(ok ? command : ErrorOf(command));
                    });
                }
                else if (offset < 0)
                {
                    Answer(ErrorOf(command));
                }
                else if (command == Checksum)
                {
                    AnswerSum(offset, length);
                }
                else if (command == Erase)
                {
                    Fill(offset, length);
                    Answer(command);
                }
                else
                {
                    bool blank = Flash.Skip(offset).Take(length).All(b => b == 0xFF);
                    Answer(blank ? command : ErrorOf(command));
                }
            });
        }

        /// <summary>Offset into the flash image of an address and length block, or -1 outside it.</summary>
        private int FlashOffset(byte[] header, out int length)
        {
            uint address = ReadUInt32(header);
            length = SizeOf(header);
            if (address == 0xFFFFFFFF && length == 0xFFFF)
            {
                length = Flash.Length;
                return 0;
            }
            long offset = address - (long)FlashStart;
            return offset >= 0 && offset + length <= Flash.Length ? (int)offset : -1;
        }

        private void Fill(int offset, int length)
        {
            for (int i = offset; i < offset + length; i++) Flash[i] = 0xFF;
        }

        /// <summary>The 16-bit byte sum, high byte first, and a checksum over those two bytes.</summary>
        private void AnswerSum(int offset, int length)
        {
            int sum = 0;
            for (int i = offset; i < offset + length; i++) sum += Flash[i];
            byte[] value = { (byte)(sum >> 8), (byte)sum };
            Answer(value[0], value[1], Sum8(value));
        }

        private static uint ReadUInt32(byte[] data)
        {
            return (uint)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]);
        }

        private static int SizeOf(byte[] header)
        {
            return (header[4] << 8) | header[5];
        }

        private static byte ErrorOf(byte command)
        {
            return (byte)((command & 0xF0) | 0x01);
        }

        /// <summary>Two's complement of the byte sum, so a block and its checksum add to zero.</summary>
        private static byte Sum8(byte[] data)
        {
            int sum = 0;
            foreach (byte b in data) sum += b;
            return (byte)-sum;
        }
    }
}
