// Stand-in: an SH7046 controller in boot mode, the far end of
// DataProtocol.Protocol.CProtocolRenesasSH7046. The boot ROM syncs on 0x00 bytes at the host's
// rate and takes the micro kernel with each byte echoed; the micro kernel answers device, clock
// mode and bit rate selection and takes the main kernel, which erases the flash; the main
// kernel answers status, blank check and sum check and takes the write program, which
// programs 128-byte units until the write to 0xFFFFFFFF. The kernels are taken as sent and
// kept; the flash image is what the answers are computed from.
using System.Collections.Generic;
using System.Linq;

namespace Stubs.Controllers
{
    public class RenesasSH7046Controller : ControllerPort
    {
        public const int WriteUnit = 128;

        private const byte ACK = 0x06;
        private const byte MICRO_WAIT = 0x01, ERASE_RUN = 0x02, MAIN_WAIT = 0x03, WRITE_RUN = 0x04;

        private enum State { Sync, Boot, MicroKernelSize, MicroKernel, Inquiry, MainKernel, Main, WriteProgram, Programming }

        private State state = State.Sync;
        private int deviceBaudRate;
        private int size;
        private readonly List<byte> received = new List<byte>();
        private byte bootStatus;
        private byte lastError;
        private int eraseLeft;

        /// <summary>The program flash from address 0; erased bytes are 0xFF.</summary>
        public byte[] Flash { get; }

        /// <summary>The device code that device selection must name.</summary>
        public byte[] DeviceCode { get; set; } = { 0x30, 0x34, 0x30, 0x37 };

        /// <summary>The clock mode that clock mode selection must name.</summary>
        public byte ClockMode { get; set; } = 0x03;

        /// <summary>Status inquiries answered with the erase still running after the main kernel starts.</summary>
        public int EraseInquiries { get; set; }

        /// <summary>When set, noise flips a bit of the next data answer on its way to the host.</summary>
        public bool Noise { get; set; }

        public byte[] MicroKernel { get; private set; }
        public byte[] MainKernel { get; private set; }
        public byte[] WriteProgram { get; private set; }

        public RenesasSH7046Controller(int flashSize = 0x40000)
        {
            Flash = Enumerable.Repeat((byte)0xFF, flashSize).ToArray();
        }

        protected override void OnReceived()
        {
            // Bytes sent at another rate than the controller's own arrive as garbage and are lost.
            if (state != State.Sync && BaudRate != deviceBaudRate)
            {
                Input.Clear();
                return;
            }
            while (Input.Count > 0 && Step())
            {
            }
        }

        /// <summary>Consumes one byte or one frame; false when the frame is not complete yet.</summary>
        private bool Step()
        {
            switch (state)
            {
                case State.Sync:
                    if (Input.All(b => b == 0x00))
                    {
                        deviceBaudRate = BaudRate;
                        state = State.Boot;
                        Answer(0x00);
                    }
                    Input.Clear();
                    return true;
                case State.Boot:
                    if (Take(1)[0] == 0x55)
                    {
                        state = State.MicroKernelSize;
                        Answer(0xAA);
                    }
                    return true;
                case State.MicroKernelSize:
                case State.MicroKernel:
                    byte b = Take(1)[0];
                    Answer(b);
                    received.Add(b);
                    if (state == State.MicroKernelSize && received.Count == 2)
                    {
                        size = received[0] << 8 | received[1];
                        received.Clear();
                        state = State.MicroKernel;
                    }
                    if (state == State.MicroKernel && received.Count == size)
                    {
                        MicroKernel = received.ToArray();
                        received.Clear();
                        bootStatus = MICRO_WAIT;
                        state = State.Inquiry;
                        Answer(0xAA);
                    }
                    return true;
                case State.MainKernel:
                case State.WriteProgram:
                    return TakeProgram();
                case State.Inquiry:
                    return Inquiry();
                case State.Main:
                    return MainCommand();
                default:
                    return Program();
            }
        }

        /// <summary>4-byte size, the image, and a sum byte that makes size, image and sum add to zero.</summary>
        private bool TakeProgram()
        {
            int length = Input.Count < 4 ? 4 : 4 + (Input[0] << 24 | Input[1] << 16 | Input[2] << 8 | Input[3]) + 1;
            if (Input.Count < length)
            {
                return false;
            }
            byte[] frame = Take(length);
            if (!SumIsZero(frame))
            {
                Answer(0x11);
                return true;
            }
            byte[] image = frame.Skip(4).Take(length - 5).ToArray();
            if (state == State.MainKernel)
            {
                MainKernel = image;
                // The main kernel erases the whole flash before it takes commands.
                for (int i = 0; i < Flash.Length; i++)
                {
                    Flash[i] = 0xFF;
                }
                eraseLeft = EraseInquiries;
                bootStatus = ERASE_RUN;
                state = State.Main;
            }
            else
            {
                WriteProgram = image;
                bootStatus = WRITE_RUN;
                state = State.Programming;
            }
            Answer(ACK);
            return true;
        }

        /// <summary>The micro kernel's selection commands: command, size, data, sum.</summary>
        private bool Inquiry()
        {
            byte command = Input[0];
            if (command == ACK || command == 0x40 || command == 0x4F)
            {
                Take(1);
                if (command == 0x4F)
                {
                    AnswerData(0x5F, bootStatus, lastError);
                    return true;
                }
                state = command == 0x40 ? State.MainKernel : state;
                Answer(ACK);
                return true;
            }
            if (command != 0x10 && command != 0x11 && command != 0x3F)
            {
                Take(1);
                Answer(0x80);
                return true;
            }
            if (Input.Count < 2 || Input.Count < Input[1] + 3)
            {
                return false;
            }
            byte[] frame = Take(Input[1] + 3);
            byte[] data = frame.Skip(2).Take(frame[1]).ToArray();
            byte error = 0;
            if (!SumIsZero(frame))
            {
                error = 0x11;
            }
            else if (command == 0x10 && !data.SequenceEqual(DeviceCode))
            {
                error = 0x21;
            }
            else if (command == 0x11 && (data.Length != 1 || data[0] != ClockMode))
            {
                error = 0x22;
            }
            else if (command == 0x3F && data.Length != 7)
            {
                error = 0x24;
            }
            Reply(command, error);
            if (command == 0x3F && error == 0)
            {
                // The new rate holds from after the acknowledge; the host confirms with 0x06 there.
                deviceBaudRate = (data[0] << 8 | data[1]) * 100;
            }
            return true;
        }

        /// <summary>The main kernel's one-byte commands.</summary>
        private bool MainCommand()
        {
            switch (Take(1)[0])
            {
                case 0x4F:
                    if (bootStatus == ERASE_RUN && eraseLeft-- <= 0)
                    {
                        bootStatus = MAIN_WAIT;
                    }
                    AnswerData(0x5F, bootStatus, lastError);
                    break;
                case 0x4D:
                    Reply(0x4D, Flash.All(b => b == 0xFF) ? (byte)0 : (byte)0x52);
                    break;
                case 0x4B:
                    uint sum = (uint)Flash.Sum(b => b);
                    AnswerData(0x5B, (byte)(sum >> 24), (byte)(sum >> 16), (byte)(sum >> 8), (byte)sum);
                    break;
                case 0x43:
                    state = State.WriteProgram;
                    Answer(ACK);
                    break;
                default:
                    Answer(0x80);
                    break;
            }
            return true;
        }

        /// <summary>0x50, a 4-byte address, 128 data bytes and a sum; the address 0xFFFFFFFF alone ends programming.</summary>
        private bool Program()
        {
            if (Input[0] != 0x50)
            {
                Take(1);
                Answer(0x80);
                return true;
            }
            if (Input.Count < 5)
            {
                return false;
            }
            uint address = (uint)(Input[1] << 24 | Input[2] << 16 | Input[3] << 8 | Input[4]);
            int length = address == 0xFFFFFFFF ? 6 : 6 + WriteUnit;
            if (Input.Count < length)
            {
                return false;
            }
            byte[] frame = Take(length);
            byte error = 0;
            if (!SumIsZero(frame))
            {
                error = 0x11;
            }
            else if (address == 0xFFFFFFFF)
            {
                bootStatus = MAIN_WAIT;
                state = State.Main;
            }
            else if (address % WriteUnit != 0 || address + WriteUnit > Flash.Length)
            {
                error = 0x2A;
            }
            else
            {
                for (int i = 0; i < WriteUnit; i++)
                {
                    // Flash bits only go from 1 to 0.
                    byte data = frame[5 + i];
                    if ((Flash[address + i] & data) != data)
                    {
                        error = 0x53;
                    }
                    Flash[address + i] &= data;
                }
            }
            Reply(0x50, error);
            return true;
        }

        /// <summary>ACK, or the command with bit 7 set followed by the error code.</summary>
        private void Reply(byte command, byte error)
        {
            lastError = error;
            if (error == 0)
            {
                Answer(ACK);
            }
            else
            {
                Answer((byte)(command | 0x80), error);
            }
        }

        private void AnswerData(byte code, params byte[] data)
        {
            byte[] frame = new byte[] { code, (byte)data.Length }.Concat(data).ToArray();
            byte sum = (byte)(0 - frame.Sum(b => b));
            if (Noise)
            {
                Noise = false;
                frame[frame.Length - 1] ^= 0x01;
            }
            Answer(frame.Concat(new[] { sum }).ToArray());
        }

        private static bool SumIsZero(byte[] frame)
        {
            return (byte)frame.Sum(b => b) == 0;
        }
    }
}
