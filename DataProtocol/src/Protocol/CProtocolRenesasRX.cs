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
    /// Drives the boot-mode protocol of the Renesas RX family (RX62x/RX63x style). The expected
    /// order is sync, device and clock selection, bit rate change, erase block inquiry,
    /// program/erase state transition, then erase, write, checksum or read.
    /// </summary>
    public class CProtocolRenesasRX : IProtocolRenesasRX
    {
        /// <summary>
        /// Bit rates the boot program can be switched to, in ascending order; the updater tries
        /// them from the last one down.
        /// </summary>
        public enum E_SUPPORTED_BAUDRATES
        {
            BAUDRATE_9600 = 9600,
            BAUDRATE_19200 = 19200,
            BAUDRATE_38400 = 38400,
            BAUDRATE_57600 = 57600,
            BAUDRATE_115200 = 115200
        }

        public enum E_COMMANDS : byte
        {
            DEVICE_SELECTION = 0x10,
            CLOCK_MODE_SELECTION = 0x11,
            ERASURE_BLOCK_INQUIRY = 0x26,
            NEW_BITRATE_SELECTION = 0x3F,
            PE_STATE_TRANSITION = 0x40,
            USER_AREA_PROGRAMMING_SELECTION = 0x43,
            ERASURE_SELECTION = 0x48,
            USER_AREA_CHECKSUM = 0x4B,
            USER_AREA_BLANK_CHECK = 0x4D,
            PROGRAMMING = 0x50,
            MEMORY_READ = 0x52,
            BLOCK_ERASURE = 0x58,
            LOCK_BIT_STATUS_READ = 0x71
        }

        private const byte ACK = 0x06;
        private const byte COMMAND_ERROR = 0x80;
        private const byte SYNC_CONFIRMED = 0xE6;
        private const byte ID_PROTECTION_DISABLED = 0x26;
        private const byte ID_PROTECTION_ENABLED = 0x16;
        private const byte LOCK_BIT_PROGRAMMED = 0x00;
        private const byte LOCK_BIT_ERASED = 0x40;
        private const byte USER_AREA = 0x01;
        private const byte ERROR_ADDRESS = 0x2A;
        private const int PAGE_SIZE = 256;
        private const UInt32 END_OF_PROGRAMMING = 0xFFFFFFFF;
        private const byte END_OF_ERASURE = 0xFF;

        private ICommunication communicationObj;
        private CLogger logger;

        public CProtocolRenesasRX(ICommunication communicationObj, CLogger logger)
        {
            this.communicationObj = communicationObj;
            this.logger = logger;
        }

        public void OpenCommunicationAndSyncBaudrate()
        {
            CProtocolHelper.OpenAndSyncBootProgram(communicationObj, logger, this, SYNC_CONFIRMED);
        }

        public void SelectDevice(string deviceCode)
        {
            byte[] code = System.Text.Encoding.ASCII.GetBytes(deviceCode);
            SendCommand(CProtocolHelper.BuildCommand((byte)E_COMMANDS.DEVICE_SELECTION, code));
            CheckAck(E_COMMANDS.DEVICE_SELECTION);
        }

        /// <summary>
        /// Selects clock mode 0, the only mode of the supported devices.
        /// </summary>
        public void SelectClockMode()
        {
            SendCommand(CProtocolHelper.BuildCommand((byte)E_COMMANDS.CLOCK_MODE_SELECTION, new byte[] { 0x00 }));
            CheckAck(E_COMMANDS.CLOCK_MODE_SELECTION);
        }

        /// <summary>
        /// Sends the bit rate (bps / 100) and the input frequency (MHz * 100), both high byte
        /// first, with the two multipliers. After the ACK the host switches its own rate and
        /// confirms with 0x06, which the device echoes at the new rate. A rejected rate throws
        /// DUAGetResponseException.
        /// </summary>
        public void SelectBaudRate(int baudRate, float clockFrequency, sbyte systemClockMultiplier, sbyte peripheralClockMultiplier)
        {
            UInt16 rate = (UInt16)(baudRate / 100);
            UInt16 frequency = (UInt16)Math.Round(clockFrequency * 100);
            byte[] data = { (byte)(rate >> 8), (byte)rate, (byte)(frequency >> 8), (byte)frequency, 0x02,
                              (byte)systemClockMultiplier, (byte)peripheralClockMultiplier };

            SendCommand(CProtocolHelper.BuildCommand((byte)E_COMMANDS.NEW_BITRATE_SELECTION, data));
            CheckAck(E_COMMANDS.NEW_BITRATE_SELECTION);

            communicationObj.BaudRate = baudRate;
            SendCommand(new byte[] { ACK });
            byte[] rxBytes = new byte[1];
            if (communicationObj.Read(rxBytes) != E_RESULT.OK || rxBytes[0] != ACK)
            {
                throw new DUAGetResponseException("Bit rate " + baudRate + " not confirmed");
            }
        }

        /// <summary>
        /// The answer is 0x36, a 2-byte size, the number of blocks, then the start and last
        /// address of each block. The block number is the position in that list.
        /// </summary>
        public Dictionary<Tuple<UInt32, UInt32>, int> ErasureBlockInformationInquiry()
        {
            SendCommand(new byte[] { (byte)E_COMMANDS.ERASURE_BLOCK_INQUIRY });
            byte[] data = ReadData(E_COMMANDS.ERASURE_BLOCK_INQUIRY, 2);

            if (data.Length < 1 || data.Length != 1 + data[0] * 8)
            {
                throw new DUAIncorrectSizeResponseException("Erasure block information has " + data.Length + " bytes");
            }

            var blocks = new Dictionary<Tuple<UInt32, UInt32>, int>();
            for (int i = 0; i < data[0]; i++)
            {
                blocks[Tuple.Create(CProtocolHelper.ToUInt32(data, 1 + i * 8), CProtocolHelper.ToUInt32(data, 5 + i * 8))] = i;
            }

            return blocks;
        }

        /// <summary>
        /// Enters the programming/erasure state. A device with ID code protection enabled answers
        /// 0x16 and would need an ID code this updater does not have.
        /// </summary>
        public void PEStateTransition()
        {
            SendCommand(new byte[] { (byte)E_COMMANDS.PE_STATE_TRANSITION });
            byte answer = ReadAnswer(E_COMMANDS.PE_STATE_TRANSITION);

            if (answer == ID_PROTECTION_ENABLED)
            {
                logger.Log(this, "UPR_IdCodeCheckFailed", E_DEBUG_LEVEL.INFO);
                throw new DUAIDCodeNotComparedException("ID code protection is enabled");
            }

            if (answer != ID_PROTECTION_DISABLED)
            {
                throw new DUAGetUnknownResponseException("Unexpected response 0x" + answer.ToString("X2") + " to the state transition");
            }

            logger.Log(this, "UPR_RenesasReadWriteEnabled", E_DEBUG_LEVEL.DEBUG);
        }

        /// <summary>
        /// Returns when the whole user area is blank. A not blank answer throws
        /// DUAGetResponseException, which the updater takes as "not blank".
        /// </summary>
        public void CheckBlank()
        {
            SendCommand(new byte[] { (byte)E_COMMANDS.USER_AREA_BLANK_CHECK });
            try
            {
                CheckAck(E_COMMANDS.USER_AREA_BLANK_CHECK);
            }
            catch (DUAGetResponseException)
            {
                logger.Log(this, "UPR_BlankCheckFailed", E_DEBUG_LEVEL.DEBUG);
                throw;
            }
        }

        public bool CheckBlockLockStatus(uint address)
        {
            byte[] data = { USER_AREA, (byte)(address >> 8), (byte)(address >> 16), (byte)(address >> 24) };
            SendCommand(CProtocolHelper.BuildCommand((byte)E_COMMANDS.LOCK_BIT_STATUS_READ, data));

            byte answer = ReadAnswer(E_COMMANDS.LOCK_BIT_STATUS_READ);
            if (answer == LOCK_BIT_PROGRAMMED)
            {
                return true;
            }

            if (answer == LOCK_BIT_ERASED)
            {
                return false;
            }

            throw new DUAGetUnknownResponseException("Unexpected lock bit status 0x" + answer.ToString("X2"));
        }

        public void BeginEraseMode()
        {
            SendCommand(new byte[] { (byte)E_COMMANDS.ERASURE_SELECTION });
            CheckAck(E_COMMANDS.ERASURE_SELECTION);
        }

        public void BlockErase(UInt32 blockID)
        {
            SendCommand(CProtocolHelper.BuildCommand((byte)E_COMMANDS.BLOCK_ERASURE, new byte[] { (byte)blockID }));
            try
            {
                CheckAck(E_COMMANDS.BLOCK_ERASURE);
            }
            catch (DUAGetResponseException)
            {
                logger.Log(this, "UPR_BlockEraseFailed", E_DEBUG_LEVEL.INFO);
                throw;
            }
        }

        /// <summary>
        /// Block number 0xFF ends the erasure.
        /// </summary>
        public void EndEraseMode()
        {
            SendCommand(CProtocolHelper.BuildCommand((byte)E_COMMANDS.BLOCK_ERASURE, new byte[] { END_OF_ERASURE }));
            CheckAck(E_COMMANDS.BLOCK_ERASURE);
            logger.Log(this, "UPR_BlockEraseSuccessful", E_DEBUG_LEVEL.DEBUG);
        }

        public void BeginWriteMode()
        {
            SendCommand(new byte[] { (byte)E_COMMANDS.USER_AREA_PROGRAMMING_SELECTION });
            CheckAck(E_COMMANDS.USER_AREA_PROGRAMMING_SELECTION);
        }

        /// <summary>
        /// Sends 0x50, the 4-byte address high byte first, the 256 data bytes and the sum.
        /// </summary>
        public void WritePage(Page page)
        {
            byte[] data = page.Data.ToArray();
            if (data.Length != PAGE_SIZE)
            {
                throw new DUAInvalidInputException("A page must hold " + PAGE_SIZE + " bytes");
            }

            SendCommand(BuildProgrammingCommand(page.Start, data));
            try
            {
                CheckAck(E_COMMANDS.PROGRAMMING);
            }
            catch (DUAGetResponseException)
            {
                logger.Log(this, "UPR_WriteError", E_DEBUG_LEVEL.INFO);
                throw;
            }
        }

        /// <summary>
        /// A programming command to address 0xFFFFFFFF without data ends the programming.
        /// </summary>
        public void EndWriteMode()
        {
            SendCommand(BuildProgrammingCommand(END_OF_PROGRAMMING, new byte[0]));
            CheckAck(E_COMMANDS.PROGRAMMING);
            logger.Log(this, "UPR_ProgrammingSuccessful", E_DEBUG_LEVEL.DEBUG);
        }

        /// <summary>
        /// The byte sum of the whole user area, as the device computes it.
        /// </summary>
        public UInt32 GetChecksum()
        {
            SendCommand(new byte[] { (byte)E_COMMANDS.USER_AREA_CHECKSUM });
            byte[] data = ReadData(E_COMMANDS.USER_AREA_CHECKSUM, 1);
            if (data.Length != 4)
            {
                throw new DUAIncorrectSizeResponseException("Checksum has " + data.Length + " bytes");
            }

            UInt32 checksum = CProtocolHelper.ToUInt32(data, 0);
            logger.Log(this, "UPR_CpuCrc", checksum.ToString("X8"), E_DEBUG_LEVEL.DEBUG);
            return checksum;
        }

        /// <summary>
        /// Reads the 256 bytes of the user area from the given address. The answer is 0x52, the
        /// 4-byte size, the data and the sum.
        /// </summary>
        public byte[] ReadBlock(uint address)
        {
            byte[] data = new byte[] { USER_AREA }.Concat(CProtocolHelper.IntTo4Bytes(address))
                .Concat(CProtocolHelper.IntTo4Bytes(PAGE_SIZE)).ToArray();
            SendCommand(CProtocolHelper.BuildCommand((byte)E_COMMANDS.MEMORY_READ, data));

            try
            {
                byte[] block = ReadData(E_COMMANDS.MEMORY_READ, 4, E_COMMANDS.MEMORY_READ);
                if (block.Length != PAGE_SIZE)
                {
                    throw new DUAIncorrectSizeResponseException("Read " + block.Length + " bytes instead of " + PAGE_SIZE);
                }

                return block;
            }
            catch (DUAGetResponseException)
            {
                logger.Log(this, "UPR_ReadError", E_DEBUG_LEVEL.INFO);
                throw;
            }
        }

        public void CloseCommunication()
        {
            CProtocolHelper.CloseCommunication(communicationObj);
        }

        private static byte[] BuildProgrammingCommand(UInt32 address, byte[] data)
        {
            byte[] pack = new byte[] { (byte)E_COMMANDS.PROGRAMMING }.Concat(CProtocolHelper.IntTo4Bytes(address)).Concat(data).ToArray();
            return pack.Concat(new byte[] { CProtocolHelper.CalculateChecksum(pack) }).ToArray();
        }

        private void SendCommand(byte[] command)
        {
            if (communicationObj.Write(command, 0, command.Length) != E_RESULT.OK)
            {
                throw new DUASendCommandException("Failed to send a command to the device");
            }
        }

        private void CheckAck(E_COMMANDS command)
        {
            byte answer = ReadAnswer(command);
            if (answer != ACK)
            {
                throw new DUAGetUnknownResponseException("Unexpected response 0x" + answer.ToString("X2") + " from cmd " + command);
            }
        }

        /// <summary>
        /// Reads the first byte of an answer. An error answer (the command plus 0x80, then an
        /// error code) throws; so does 0x80 alone, the answer to an unknown command.
        /// </summary>
        private byte ReadAnswer(E_COMMANDS command)
        {
            byte answer = CProtocolHelper.ReadNumberOfBytes(communicationObj, 1)[0];

            if (answer == ((byte)command | 0x80))
            {
                byte errorCode = CProtocolHelper.ReadNumberOfBytes(communicationObj, 1)[0];
                logger.Log(this, "UPR_Status", errorCode.ToString("X2"), E_DEBUG_LEVEL.DEBUG);
                if (errorCode == ERROR_ADDRESS)
                {
                    throw new DUAIncorrectAddressException("Address error from cmd " + command);
                }

                throw new DUAGetResponseException("Error response 0x" + errorCode.ToString("X2") + " from cmd " + command);
            }

            if (answer == COMMAND_ERROR)
            {
                throw new DUASendCommandException($"Command {command} is incorrect or unacceptable");
            }

            return answer;
        }

        /// <summary>
        /// Reads a data answer: the command plus 0x10 (or the given code), a size of sizeLength
        /// bytes, the data and a sum over all of it.
        /// </summary>
        private byte[] ReadData(E_COMMANDS command, int sizeLength, E_COMMANDS? responseCode = null)
        {
            byte expected = responseCode.HasValue ? (byte)responseCode.Value : (byte)((byte)command + 0x10);
            byte answer = ReadAnswer(command);
            if (answer != expected)
            {
                throw new DUAGetUnknownResponseException("Unexpected response 0x" + answer.ToString("X2") + " from cmd " + command);
            }

            byte[] sizeBytes = CProtocolHelper.ReadNumberOfBytes(communicationObj, sizeLength);
            int size = sizeBytes.Aggregate(0, (s, b) => (s << 8) | b);
            byte[] rest = CProtocolHelper.ReadNumberOfBytes(communicationObj, size + 1);
            byte[] frame = new byte[] { answer }.Concat(sizeBytes).Concat(rest.Take(size)).ToArray();

            if (!CProtocolHelper.VerifyChecksum(frame, rest[size]))
            {
                throw new DUAGetResponseException("Checksum error in the response to cmd " + command);
            }

            return rest.Take(size).ToArray();
        }
    }
}
