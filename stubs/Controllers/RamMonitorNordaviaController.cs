// Stand-in for a controller that runs the RAM monitor spoken by
// DataProtocol.Protocol.CProtocolRamMonitorNordavia, at 9600 baud 8E1. It keeps an EEPROM, three flash banks
// and an NVM image and answers info, extended info, software version, the U and A suspend commands, EEPROM
// init/completion, write and 1- and 16-byte reads, flash erase/read/write/CRC and NVM init/write/read/CRC.
// Requests are [length][command][subcommand?][data][checksum], replies [command][subcommand?][data][checksum];
// the checksum is 255 - (byte sum mod 256). Frames with a bad checksum or at other line settings go unanswered.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Stubs.Controllers
{
    public class RamMonitorNordaviaController : ControllerPort
    {
        private const byte SoftwareIdCmd = 0x56, SoftwareExtIdCmd = 0x4C, SoftwareVersionCmd = 0x7A;
        private const byte InitEepromCmd = 0x43, InitCompletionCmd = 0x47, WriteEepromCmd = 0x45;
        private const byte Read1ByteCmd = 0x49, Read16BytesCmd = 0x65, CheckerModeCmd = 0x61, FlashCmd = 0x4B;
        private const byte UCommand = 0x21;

        // INIT_STATUS and CRC_STATUS values as the protocol class casts them from the reply byte.
        private const byte StatusNormal = 0, StatusBusy = 1, StatusComplete = 2;
        private const byte CrcNormal = 0, CrcAbnormalEnd = 1, CrcBusy = 2;

        private int eepromInitPolls = -1;
        private int nvmInitPolls;
        private int nvmCrcPolls = -1;
        private byte nvmInitRegion;

        public byte[] Eeprom { get; set; } = Blank(0x2000);

        /// <summary>Flash banks indexed by FLASH_BANK (BANKA, BANKB, ROM2).</summary>
        public byte[][] Flash { get; set; } = { Blank(0x4000), Blank(0x4000), Blank(0x4000) };

        public byte[] Nvm { get; set; } = Blank(0x4000);

        public ushort SoftwareId { get; set; } = 0x0C12;
        public uint SoftwareIdExt { get; set; } = 0x00010203;

        /// <summary>The 10 bytes the software version command returns.</summary>
        public byte[] SoftwareVersion { get; set; } = { (byte)'V', (byte)'1', (byte)'.', (byte)'0', (byte)'2', 0, 0, 0, 0, 0 };

        /// <summary>Value EEPROM cells take when the EEPROM is initialised (at once; the polls only report it).</summary>
        public byte EepromInitValue { get; set; } = 0xFF;

        /// <summary>How many status polls an EEPROM init, an NVM init or an NVM CRC run reports busy.</summary>
        public int BusyPolls { get; set; } = 1;

        /// <summary>The next so many replies go out with a wrong checksum.</summary>
        public int CorruptReplies { get; set; }

        /// <summary>Set by the U command (configurator mode).</summary>
        public bool Suspended { get; private set; }

        /// <summary>Set by the A command; LongA tells the long form (activation byte 2) from the short one.</summary>
        public bool CheckerMode { get; private set; }
        public bool LongA { get; private set; }

        protected override void OnReceived()
        {
            if (BaudRate != 9600 || DataBits != 8 || Parity != Parity.Even || StopBits != StopBits.One)
            {
                Input.Clear();
                return;
            }

            while (Input.Count > 0 && Input.Count >= Input[0] + 1)
            {
                byte[] frame = Take(Input[0] + 1);
                byte[] content = frame.Take(frame.Length - 1).ToArray();
                if (frame.Length < 2 || frame.Last() != Checksum(content))
                {
                    continue;
                }

                Handle(frame[1], content.Skip(2).ToArray());
            }
        }

        private void Handle(byte command, byte[] data)
        {
            switch (command)
            {
                case SoftwareIdCmd:
                    Reply(command, BitConverter.GetBytes(SoftwareId));
                    break;
                case SoftwareExtIdCmd:
                    Reply(command, BitConverter.GetBytes(SoftwareIdExt));
                    break;
                case SoftwareVersionCmd:
                    Reply(command, SoftwareVersion.Concat(new byte[10]).Take(10).ToArray());
                    break;
                case UCommand:
                    if (data.Length == 5 && data[0] == (byte)'U' && data[1] == 0x80 && data[2] == (byte)'%')
                    {
                        Suspended = true;
                        Reply(UCommand, (byte)'U');
                    }
                    break;
                case CheckerModeCmd:
                    CheckerMode = true;
                    LongA = data.Length == 1 && data[0] == 0x02;
                    Reply(command);
                    break;
                case InitEepromCmd:
                    for (int i = 0; i < Eeprom.Length; i++) Eeprom[i] = EepromInitValue;
                    eepromInitPolls = BusyPolls;
                    Reply(command);
                    break;
                case InitCompletionCmd:
                    Reply(command, EepromInitStatus());
                    break;
                case WriteEepromCmd:
                    int address = data[0] | (data[1] << 8);
                    if (address < Eeprom.Length)
                    {
                        Eeprom[address] = data[2];
                        Reply(command);
                    }
                    break;
                case Read1ByteCmd:
                case Read16BytesCmd:
                    int count = command == Read1ByteCmd ? 1 : 16;
                    int from = data[0] | (data[1] << 8);
                    if (from + count <= Eeprom.Length)
                    {
                        Reply(command, Eeprom.Skip(from).Take(count).ToArray());
                    }
                    break;
                case FlashCmd:
                    if (data[0] <= 3)
                    {
                        HandleFlash(data);
                    }
                    else
                    {
                        HandleNvm(data[0], data.Skip(1).ToArray());
                    }
                    break;
            }
        }

        private byte EepromInitStatus()
        {
            if (eepromInitPolls < 0)
            {
                return StatusNormal;
            }

            if (eepromInitPolls > 0)
            {
                eepromInitPolls--;
                return StatusBusy;
            }

            return StatusComplete;
        }

        /// <summary>Operation 0 erase, 1 write a word, 2 read, 3 CRC-32 of the bank. Addresses are word indices.</summary>
        private void HandleFlash(byte[] data)
        {
            byte[] bank = data[1] < Flash.Length ? Flash[data[1]] : null;
            switch (data[0])
            {
                case 0:
                    if (bank != null)
                    {
                        for (int i = 0; i < bank.Length; i++) bank[i] = 0xFF;
                    }
                    Reply(FlashCmd, (byte)(bank != null ? 0 : 1));
                    break;
                case 1:
                    int to = (data[2] | (data[3] << 8)) * 4;
                    if (bank != null && to + 4 <= bank.Length)
                    {
                        // Programming only clears bits; a word that was not erased keeps its ones cleared.
                        for (int i = 0; i < 4; i++) bank[to + i] &= data[4 + i];
                        Reply(FlashCmd);
                    }
                    break;
                case 2:
                    int size = data[2];
                    int from = (data[3] | (data[4] << 8)) * 4;
                    if (bank != null && from + size <= bank.Length)
                    {
                        Reply(FlashCmd, bank.Skip(from).Take(size).ToArray());
                    }
                    break;
                case 3:
                    if (bank != null)
                    {
                        Reply(FlashCmd, BitConverter.GetBytes(Crc32(bank)));
                    }
                    break;
            }
        }

        /// <summary>Subcommands 4/5 init request/status, 6 write, 7 read, 8 start CRC, 9 CRC of a range.</summary>
        private void HandleNvm(byte sub, byte[] data)
        {
            switch (sub)
            {
                case 0x04:
                    nvmInitRegion = data[0];
                    for (int i = 0; i < Nvm.Length; i++) Nvm[i] = 0xFF;
                    nvmInitPolls = BusyPolls;
                    Reply(FlashCmd, sub);
                    break;
                case 0x05:
                    byte status = nvmInitPolls > 0 ? StatusBusy : StatusNormal;
                    if (nvmInitPolls > 0) nvmInitPolls--;
                    // Region 1 is the EEPROM part, 2 the flash part, any other value both.
                    byte eepromPart = nvmInitRegion == 2 ? StatusNormal : status;
                    byte flashPart = nvmInitRegion == 1 ? StatusNormal : status;
                    Reply(FlashCmd, sub, eepromPart, flashPart);
                    break;
                case 0x06:
                    int to = data[0] | (data[1] << 8);
                    if (to + data.Length - 2 <= Nvm.Length)
                    {
                        Array.Copy(data, 2, Nvm, to, data.Length - 2);
                        Reply(FlashCmd, sub);
                    }
                    break;
                case 0x07:
                    int from = data[1] | (data[2] << 8);
                    if (from + data[0] <= Nvm.Length)
                    {
                        Reply(FlashCmd, new[] { sub }.Concat(Nvm.Skip(from).Take(data[0])).ToArray());
                    }
                    break;
                case 0x08:
                    nvmCrcPolls = BusyPolls;
                    Reply(FlashCmd, sub);
                    break;
                case 0x09:
                    // The reply carries the request's subcommand 8, a CRC_STATUS and a CRC-24/OpenPGP (LE).
                    uint start = BitConverter.ToUInt32(data, 0);
                    uint end = BitConverter.ToUInt32(data, 4);
                    if (nvmCrcPolls > 0)
                    {
                        nvmCrcPolls--;
                        Reply(FlashCmd, 0x08, CrcBusy, 0, 0, 0);
                    }
                    else if (nvmCrcPolls < 0 || start > end || end >= Nvm.Length)
                    {
                        Reply(FlashCmd, 0x08, CrcAbnormalEnd, 0, 0, 0);
                    }
                    else
                    {
                        uint crc = Crc24(Nvm.Skip((int)start).Take((int)(end - start + 1)));
                        Reply(FlashCmd, 0x08, CrcNormal, (byte)crc, (byte)(crc >> 8), (byte)(crc >> 16));
                    }
                    break;
            }
        }

        private void Reply(byte command, params byte[] data)
        {
            byte[] reply = new[] { command }.Concat(data).ToArray();
            byte checksum = Checksum(reply);
            if (CorruptReplies > 0)
            {
                CorruptReplies--;
                checksum ^= 0xFF;
            }
            Answer(reply.Concat(new[] { checksum }).ToArray());
        }

        private static byte Checksum(byte[] data)
        {
            return (byte)(255 - data.Sum(b => (int)b) % 256);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        private static uint Crc24(IEnumerable<byte> data)
        {
            uint crc = 0xB704CE;
            foreach (byte b in data)
            {
                crc ^= (uint)b << 16;
                for (int i = 0; i < 8; i++) crc = (crc & 0x800000) != 0 ? (crc << 1) ^ 0x864CFB : crc << 1;
            }
            return crc & 0xFFFFFF;
        }

        private static byte[] Blank(int size)
        {
            return Enumerable.Repeat((byte)0xFF, size).ToArray();
        }
    }
}
