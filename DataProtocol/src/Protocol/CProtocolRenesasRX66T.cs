using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Parser;
using DataProtocol.Protocol.ProtocolInterface;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace DataProtocol.Protocol
{
    /// <summary>
    /// Drives the boot-mode protocol of the Renesas RX66T. Commands go in SOH frames and data in
    /// SOD frames (CProtocolHelper.BuildCommandRX66T); the device answers each command with a
    /// status frame, and sends its data in SOD frames when the host asks for them with an empty
    /// SOD frame of the same command. ETB ends a frame that more frames follow.
    /// </summary>
    public class CProtocolRenesasRX66T : IProtocolRenesasRX66T
    {
        public enum E_COMMANDS : byte
        {
            INQUIRY = 0x00,
            BLANK_CHECK = 0x10,
            ERASE = 0x12,
            WRITE = 0x13,
            READ = 0x15,
            CHECKSUM = 0x18,
            ID_AUTHENTICATION_MODE = 0x2C,
            ID_AUTHENTICATION = 0x30,
            FREQUENCY_SETTING = 0x32,
            BAUDRATE_SETTING = 0x34,
            ENDIAN_SETTING = 0x36,
            DEVICE_TYPE = 0x38,
            AREA_INFORMATION = 0x3B,
            TM_AREA_INFORMATION = 0x3C,
            LOCK_STATUS = 0x3E,
            OPTION_SETTING = 0x40
        }

        /// <summary>
        /// Status codes the device reports in an error status frame.
        /// </summary>
        public enum E_STATUS : byte
        {
            OK = 0x00,
            UNSUPPORTED_COMMAND = 0xC0,
            PACKET_ERROR = 0xC1,
            CHECKSUM_ERROR = 0xC2,
            FLOW_ERROR = 0xC3,
            ADDRESS_ERROR = 0xD0,
            FREQUENCY_ERROR = 0xD3,
            BAUDRATE_MARGIN_ERROR = 0xD4,
            PROTECTION_ERROR = 0xDA,
            ID_MISMATCH = 0xDB,
            NOT_BLANK = 0xE0,
            ERASE_ERROR = 0xE1,
            WRITE_ERROR = 0xE2
        }

        private const byte SOD = 0x81;
        private const byte ETX = 0x03;
        private const byte ETB = 0x17;
        private const byte SYNC_CONFIRMED = 0xC1;
        private const byte LITTLE_ENDIAN = 0x01;
        private const byte USER_AREA = 0x00;
        private const byte ENABLED = 0x00;
        private const byte DISABLED = 0xFF;
        private const int PAGE_SIZE = 256;
        private const int MAX_PACKET_DATA = 1024;
        private const int DEVICE_TYPE_SIZE = 24;
        private const int TM_AREA_SIZE = 9;

        private ICommunication communicationObj;
        private CLogger logger;

        /// <summary>
        /// Kind, start and end address of each flash area, from GetFlashMemoryConfiguration.
        /// </summary>
        private List<Tuple<byte, UInt32, UInt32>> areas;

        public CProtocolRenesasRX66T(ICommunication communicationObj, CLogger logger)
        {
            this.communicationObj = communicationObj;
            this.logger = logger;
        }

        public void OpenCommunicationAndSyncBaudrate()
        {
            CProtocolHelper.OpenAndSyncBootProgram(communicationObj, logger, this, SYNC_CONFIRMED);
        }

        /// <summary>
        /// Returns the 24 bytes of the device type: the type code, then the highest and lowest
        /// system clock and peripheral clock.
        /// </summary>
        public byte[] GetDeviceType()
        {
            return Inquire(E_COMMANDS.DEVICE_TYPE, new byte[0], DEVICE_TYPE_SIZE);
        }

        public void SetEndianNotation()
        {
            Execute(E_COMMANDS.ENDIAN_SETTING, new byte[] { LITTLE_ENDIAN });
        }

        /// <summary>
        /// Sends the input and system clock in Hz. The device answers with the system and
        /// peripheral clock it runs at, which must be the ones the multipliers give.
        /// </summary>
        public void SetClockFrequencies(float clockFrequency, float systemClockMultiplier, float peripheralClockMultiplier)
        {
            UInt32 input = (UInt32)Math.Round(clockFrequency * 1e6);
            UInt32 system = (UInt32)Math.Round(clockFrequency * systemClockMultiplier * 1e6);
            UInt32 peripheral = (UInt32)Math.Round(clockFrequency * peripheralClockMultiplier * 1e6);

            byte[] clocks = Inquire(E_COMMANDS.FREQUENCY_SETTING,
                CProtocolHelper.IntTo4Bytes(input).Concat(CProtocolHelper.IntTo4Bytes(system)).ToArray(), 8);

            if (CProtocolHelper.ToUInt32(clocks, 0) != system || CProtocolHelper.ToUInt32(clocks, 4) != peripheral)
            {
                throw new DUAGetResponseException("Device runs at " + CProtocolHelper.ToUInt32(clocks, 0) + " / " + CProtocolHelper.ToUInt32(clocks, 4) + " Hz");
            }
        }

        /// <summary>
        /// After the device accepts the rate, the host switches its own and checks the link with
        /// an inquiry at the new rate.
        /// </summary>
        public void SetBaudRate(int baudRate)
        {
            Execute(E_COMMANDS.BAUDRATE_SETTING, CProtocolHelper.IntTo4Bytes((UInt32)baudRate));
            communicationObj.BaudRate = baudRate;
            Execute(E_COMMANDS.INQUIRY, new byte[0]);
        }

        public bool IsIDAuthenticationModeEnabled()
        {
            return ReadFlag(E_COMMANDS.ID_AUTHENTICATION_MODE);
        }

        /// <summary>
        /// Tries the all-zero ID, then the all-0xFF ID. Returns false when the device matches
        /// neither.
        /// </summary>
        public bool SetSerialProgrammingID()
        {
            foreach (byte fill in new byte[] { 0x00, 0xFF })
            {
                try
                {
                    Execute(E_COMMANDS.ID_AUTHENTICATION, Enumerable.Repeat(fill, 16).ToArray());
                    logger.Log(this, "UPR_IdCodeMatched", E_DEBUG_LEVEL.DEBUG);
                    return true;
                }
                catch (DUARX66TGetResponseException e) when (e.ErrorCode == (byte)E_STATUS.ID_MISMATCH)
                {
                }
            }

            logger.Log(this, "UPR_IdCodeMismatched", E_DEBUG_LEVEL.INFO);
            return false;
        }

        /// <summary>
        /// Returns the number of areas, then kind (0x00 user area, 0x01 data area), start and end
        /// address of each; the areas are kept for EraseData and GetChecksum.
        /// </summary>
        public byte[] GetFlashMemoryConfiguration()
        {
            byte[] data = Inquire(E_COMMANDS.AREA_INFORMATION, new byte[0]);
            if (data.Length < 1 || data.Length != 1 + data[0] * 9)
            {
                throw new DUAIncorrectSizeResponseException("Area information has " + data.Length + " bytes");
            }

            areas = Enumerable.Range(0, data[0])
                .Select(i => Tuple.Create(data[1 + i * 9], CProtocolHelper.ToUInt32(data, 2 + i * 9), CProtocolHelper.ToUInt32(data, 6 + i * 9)))
                .ToList();
            return data;
        }

        /// <summary>
        /// Returns the trusted memory flag (0x00 enabled) with the start and end of its area.
        /// </summary>
        public byte[] GetTMAreas()
        {
            return Inquire(E_COMMANDS.TM_AREA_INFORMATION, new byte[0], TM_AREA_SIZE);
        }

        public bool IsBlank(uint startAddress, uint endAddress)
        {
            try
            {
                Execute(E_COMMANDS.BLANK_CHECK, Range(startAddress, endAddress));
                return true;
            }
            catch (DUARX66TGetResponseException e) when (e.ErrorCode == (byte)E_STATUS.NOT_BLANK)
            {
                logger.Log(this, "UPR_BlankCheckFailed", E_DEBUG_LEVEL.DEBUG);
                return false;
            }
        }

        public byte[] ReadBlock(uint address)
        {
            return ReadBlock(address, address + PAGE_SIZE - 1);
        }

        /// <summary>
        /// Reads from startAddress to endAddress, both included.
        /// </summary>
        public byte[] ReadBlock(uint startAddress, uint endAddress)
        {
            try
            {
                return Inquire(E_COMMANDS.READ, Range(startAddress, endAddress), (int)(endAddress - startAddress + 1));
            }
            catch (DUAGetResponseException)
            {
                logger.Log(this, "UPR_ReadError", E_DEBUG_LEVEL.INFO);
                throw;
            }
        }

        /// <summary>
        /// Erases every flash area the device reports. A protected area throws
        /// LockStatusException.
        /// </summary>
        public void EraseData()
        {
            foreach (var area in Areas())
            {
                try
                {
                    Execute(E_COMMANDS.ERASE, Range(area.Item2, area.Item3));
                }
                catch (DUARX66TGetResponseException e)
                {
                    logger.Log(this, "UPR_BlockEraseFailed", E_DEBUG_LEVEL.INFO);
                    if (e.ErrorCode == (byte)E_STATUS.PROTECTION_ERROR)
                    {
                        throw new LockStatusException("Area " + area.Item2.ToString("X8") + " is protected", e);
                    }

                    throw;
                }
            }

            logger.Log(this, "UPR_BlockEraseSuccessful", E_DEBUG_LEVEL.DEBUG);
        }

        /// <summary>
        /// The byte sum of the user area, added up from the device's sum of each user area.
        /// </summary>
        public uint GetChecksum()
        {
            UInt32 checksum = 0;
            foreach (var area in Areas().Where(a => a.Item1 == USER_AREA))
            {
                checksum += CProtocolHelper.ToUInt32(Inquire(E_COMMANDS.CHECKSUM, Range(area.Item2, area.Item3), 4), 0);
            }

            logger.Log(this, "UPR_CpuCrc", checksum.ToString("X8"), E_DEBUG_LEVEL.DEBUG);
            return checksum;
        }

        public bool CheckLockStatus()
        {
            return ReadFlag(E_COMMANDS.LOCK_STATUS);
        }

        public bool CheckBlockLockStatus(uint address)
        {
            return CheckLockStatus();
        }

        /// <summary>
        /// Announces the range, then sends the data in SOD frames of at most 1024 bytes; the device
        /// answers each with a status frame.
        /// </summary>
        public void WritePage(Page page)
        {
            byte[] data = page.Data.ToArray();
            try
            {
                Execute(E_COMMANDS.WRITE, Range(page.Start, page.End));
                for (int offset = 0; offset < data.Length; offset += MAX_PACKET_DATA)
                {
                    byte[] packet = data.Skip(offset).Take(MAX_PACKET_DATA).ToArray();
                    Send(CProtocolHelper.BuildCommandRX66T((byte)E_COMMANDS.WRITE, packet, false, offset + packet.Length >= data.Length));
                    CheckStatus(E_COMMANDS.WRITE);
                }
            }
            catch (DUAGetResponseException)
            {
                logger.Log(this, "UPR_WriteError", E_DEBUG_LEVEL.INFO);
                throw;
            }
        }

        /// <summary>
        /// Sends the start address and the bytes of the option-setting page in one command.
        /// </summary>
        public void WriteOptionSettings(Page p)
        {
            Execute(E_COMMANDS.OPTION_SETTING, CProtocolHelper.IntTo4Bytes(p.Start).Concat(p.Data).ToArray());
        }

        public void CloseCommunication()
        {
            CProtocolHelper.CloseCommunication(communicationObj);
        }

        private List<Tuple<byte, UInt32, UInt32>> Areas()
        {
            if (areas == null)
            {
                GetFlashMemoryConfiguration();
            }

            return areas;
        }

        private static byte[] Range(UInt32 startAddress, UInt32 endAddress)
        {
            return CProtocolHelper.IntTo4Bytes(startAddress).Concat(CProtocolHelper.IntTo4Bytes(endAddress)).ToArray();
        }

        private void Send(byte[] frame)
        {
            if (communicationObj.Write(frame, 0, frame.Length) != E_RESULT.OK)
            {
                throw new DUASendCommandException("Failed to send a frame to the device");
            }
        }

        /// <summary>
        /// Sends a command and expects an OK status.
        /// </summary>
        private void Execute(E_COMMANDS command, byte[] data)
        {
            Send(CProtocolHelper.BuildCommandRX66T((byte)command, data));
            CheckStatus(command);
        }

        /// <summary>
        /// Sends a command, then asks for its data until a frame ends with ETX. With an expected
        /// size, any other size throws DUAIncorrectSizeResponseException.
        /// </summary>
        private byte[] Inquire(E_COMMANDS command, byte[] data, int expectedSize = -1)
        {
            Execute(command, data);

            var result = new List<byte>();
            bool last;
            do
            {
                Send(CProtocolHelper.BuildCommandRX66T((byte)command, new byte[0], false));
                result.AddRange(ReadFrame(command, out last));
            } while (!last);

            if (expectedSize >= 0 && result.Count != expectedSize)
            {
                throw new DUAIncorrectSizeResponseException("Cmd " + command + " returned " + result.Count + " bytes instead of " + expectedSize);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Reads a one-byte flag: 0x00 for enabled, 0xFF for disabled.
        /// </summary>
        private bool ReadFlag(E_COMMANDS command)
        {
            byte flag = Inquire(command, new byte[0], 1)[0];
            if (flag != ENABLED && flag != DISABLED)
            {
                throw new DUAGetUnknownResponseException("Unexpected value 0x" + flag.ToString("X2") + " from cmd " + command);
            }

            return flag == ENABLED;
        }

        private void CheckStatus(E_COMMANDS command)
        {
            bool last;
            byte[] status = ReadFrame(command, out last);
            if (status.Length != 1)
            {
                throw new DUAIncorrectSizeResponseException("Status of cmd " + command + " has " + status.Length + " bytes");
            }

            if (status[0] != (byte)E_STATUS.OK)
            {
                throw new DUAGetUnknownResponseException("Unexpected status 0x" + status[0].ToString("X2") + " from cmd " + command);
            }
        }

        /// <summary>
        /// Reads one SOD frame: length (high byte first, counting the response code), response
        /// code, data, sum and ETX or ETB. A response code of the command plus 0x80 carries the
        /// error status and throws DUARX66TGetResponseException.
        /// </summary>
        private byte[] ReadFrame(E_COMMANDS command, out bool last)
        {
            byte[] head = CProtocolHelper.ReadNumberOfBytes(communicationObj, 4);
            int length = (head[1] << 8) | head[2];
            if (head[0] != SOD || length < 1)
            {
                throw new DUAGetUnknownResponseException("Unexpected frame start from cmd " + command);
            }

            byte[] rest = CProtocolHelper.ReadNumberOfBytes(communicationObj, length + 1);
            byte[] data = rest.Take(length - 1).ToArray();
            if (!CProtocolHelper.VerifyChecksum(head.Skip(1).Concat(data).ToArray(), rest[length - 1]))
            {
                throw new DUAGetResponseException("Checksum error in the response to cmd " + command);
            }

            if (rest[length] != ETX && rest[length] != ETB)
            {
                throw new DUAGetUnknownResponseException("Unexpected frame end from cmd " + command);
            }

            last = rest[length] == ETX;
            if (head[3] == ((byte)command | 0x80))
            {
                byte errorCode = data.Length > 0 ? data[0] : (byte)0;
                logger.Log(this, "UPR_Status", errorCode.ToString("X2"), E_DEBUG_LEVEL.DEBUG);
                throw new DUARX66TGetResponseException("Error response 0x" + errorCode.ToString("X2") + " from cmd " + command, errorCode);
            }

            if (head[3] != (byte)command)
            {
                throw new DUAGetUnknownResponseException("Unexpected response 0x" + head[3].ToString("X2") + " to cmd " + command);
            }

            return data;
        }
    }
}
