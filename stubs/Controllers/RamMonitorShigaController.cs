// Stand-in for an outdoor unit that answers DataProtocol.Protocol.CProtocolRamMonitorShiga at 2400 baud 8E2.
// Frames are STX, command, three raw address bytes, two ASCII data characters (low hex digit first), checksum
// (byte sum of command, address and data) and ETX. A good frame is answered with ACK, a bad one with NAK; a read
// (0x58) is followed by a 0x5A frame with the value, and a software ID read (0x56) by a 0x56 frame whose bytes
// 2-5 hold four hex digits, low digit first. Writing 0 to "Ze0" starts the EEPROM init, reading "Cr0" polls it
// ("BY" or "OK"); "000" gives the software ID, "S10"/"S20" the upper/lower half of the extended ID.
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace Stubs.Controllers
{
    public class RamMonitorShigaController : ControllerPort
    {
        private const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
        private const byte ReadCmd = 0x58, WriteCmd = 0x59, SoftwareIdCmd = 0x56, ContentCmd = 0x5A;
        private const int VersionAddr = 0x303030, DelConfirmAddr = 0x437230, DeletionAddr = 0x5A6530;
        private const int Version1Addr = 0x533130, Version2Addr = 0x533230;

        private int initPolls;

        public byte[] Eeprom { get; set; } = Enumerable.Repeat((byte)0xFF, 0x800).ToArray();

        public ushort SoftwareId { get; set; } = 0x0C12;
        public uint SoftwareIdExt { get; set; } = 0x00010203;

        /// <summary>Value EEPROM cells take when the EEPROM is initialised.</summary>
        public byte EepromInitValue { get; set; } = 0xFF;

        /// <summary>How many "Cr0" polls an EEPROM init reports busy ("BY").</summary>
        public int BusyPolls { get; set; } = 1;

        /// <summary>The next so many frame replies go out with a wrong checksum.</summary>
        public int CorruptReplies { get; set; }

        protected override void OnReceived()
        {
            if (BaudRate != 2400 || DataBits != 8 || Parity != Parity.Even || StopBits != StopBits.Two)
            {
                Input.Clear();
                return;
            }

            while (Input.Count >= 9)
            {
                if (Input[0] != STX)
                {
                    Input.RemoveAt(0);
                    continue;
                }

                byte[] frame = Take(9);
                if (frame[8] != ETX || frame[7] != Sum(frame))
                {
                    Answer(NAK);
                    continue;
                }

                Handle(frame[1], (frame[2] << 16) | (frame[3] << 8) | frame[4], "" + (char)frame[6] + (char)frame[5]);
            }
        }

        /// <summary>data is the two data characters in reading order (high digit first).</summary>
        private void Handle(byte command, int address, string data)
        {
            if (command == WriteCmd && address == DeletionAddr)
            {
                for (int i = 0; i < Eeprom.Length; i++) Eeprom[i] = EepromInitValue;
                initPolls = BusyPolls;
                Answer(ACK);
            }
            else if (command == WriteCmd && address < Eeprom.Length && IsHex(data))
            {
                Eeprom[address] = Convert.ToByte(data, 16);
                Answer(ACK);
            }
            else if (command == ReadCmd && address == DelConfirmAddr)
            {
                string state = initPolls > 0 ? "BY" : "OK";
                if (initPolls > 0) initPolls--;
                Answer(ACK);
                Reply(ContentCmd, address, state);
            }
            else if (command == ReadCmd && address < Eeprom.Length)
            {
                Answer(ACK);
                Reply(ContentCmd, address, Eeprom[address].ToString("X2"));
            }
            else if (command == SoftwareIdCmd && (address == VersionAddr || address == Version1Addr || address == Version2Addr))
            {
                ushort value = address == VersionAddr ? SoftwareId
                    : address == Version1Addr ? (ushort)(SoftwareIdExt >> 16) : (ushort)SoftwareIdExt;
                byte[] digits = Encoding.ASCII.GetBytes(value.ToString("X4")).Reverse().ToArray();
                Answer(ACK);
                Send(new byte[] { STX, SoftwareIdCmd, digits[0], digits[1], digits[2], digits[3], (byte)'0', 0, ETX });
            }
            else
            {
                Answer(NAK);
            }
        }

        /// <summary>A frame for address with text (reading order) sent low character first.</summary>
        private void Reply(byte command, int address, string text)
        {
            Send(new byte[] { STX, command, (byte)(address >> 16), (byte)(address >> 8), (byte)address, (byte)text[1], (byte)text[0], 0, ETX });
        }

        private void Send(byte[] frame)
        {
            frame[7] = Sum(frame);
            if (CorruptReplies > 0)
            {
                CorruptReplies--;
                frame[7] ^= 0xFF;
            }
            Answer(frame);
        }

        private static byte Sum(byte[] frame)
        {
            return (byte)frame.Skip(1).Take(6).Sum(b => (int)b);
        }

        private static bool IsHex(string text)
        {
            return text.All(c => Uri.IsHexDigit(c));
        }
    }
}
