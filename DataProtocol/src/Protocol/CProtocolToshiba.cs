/*
 * Drives a byte-level serial loader protocol on a fixed 76800 baud line. Each operation starts
 * with a command byte that the device must echo back. Data blocks then follow, each with a
 * checksum byte appended, and the device acknowledges each block with the command byte again. Some
 * operations end with a further one-byte acknowledgement (GetCommandResponse) or a two-byte value
 * plus checksum (ReadChecksumData). The port and the shared helpers are protected and several
 * operations are virtual, so derived classes can reuse the same framing.
 */
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Updater;
using System;
using System.IO.Ports;
using System.Linq;

namespace DataProtocol.Protocol
{
    public class CProtocolToshiba : IProtocolToshiba
    {
        /// <summary>
        /// ROM and RAM command sets reuse some values (64 and 32 appear in both); only the command
        /// byte value reaches the wire, so the enum name does not change what is sent.
        /// </summary>
        public enum E_ROM_COMMANDS : byte
        {
            TRANSFER_RAM = 16,
            ERASE_CHIP = 64,
            ERASE_ENABLE = 84,
            SET_BAUDRATE = 134,
            GET_CHECKSUM = 32
        }

        public enum E_ROM_ANSWERS : byte
        {
            ERASE_CONFIRM = 79,
            ERASE_ERROR = 76,
            ERASE_RECONFIRM = 93,
            ERASE_RECONFIRMERROR = 96
        }

        public enum E_RAM_COMMANDS : byte
        {
            CHECK_BLANK = 112,
            ERASE_MEMORY = 64,
            GET_CHECKSUM = 32,
            ERASE_PROTECTION_BIT = 128,
            WRITE = 80
        }

        /// <summary>
        /// Sent as the data block for the RAM checksum and blank-check commands.
        /// </summary>
        protected byte[] fullAddress = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x06 };
        protected ICommunication communicationObj;
        private CLogger logger;


        public CProtocolToshiba(ICommunication communicationObj, CLogger logger)
        {
            this.communicationObj = communicationObj;
            this.logger = logger;
        }

        /// <summary>
        /// Opens the port only if it is closed; a failed open throws before any settings are
        /// applied.
        /// </summary>
        public void OpenCommunicationAndSetBaudrate()
        {
            if (communicationObj.IsOpen() == false)
            {
                if (communicationObj.Open() != E_RESULT.OK)
                {
                    throw new DUAException("Opening communication failed");
                }
            }

            // Baudrate 76800, Data bit 8, No Parity, Stop bit 1

            communicationObj.Settings = new CSerialPortSettings(76800, 8, StopBits.One, Parity.None, Handshake.None);
            // Only DUACommandException is swallowed; a communication error, an unknown reply or a
            // read failure still propagates to the caller.
            try
            {
                SendOperationCommand((byte)E_ROM_COMMANDS.SET_BAUDRATE); // Set Baud rate command
            }
            catch (DUACommandException)
            {
                // Note: we expected error here because we are in the wrong baudrate yet. Therefore, catch and throw away the exception.
            }
        }

        /// <summary>
        /// Returns the two checksum bytes combined high byte first; 0x12 then 0x34 gives 0x1234.
        /// </summary>
        public ushort GetRomChecksum()
        {
            SendOperationCommand((byte)E_ROM_COMMANDS.GET_CHECKSUM);
            byte[] resultChecksum = ReadChecksumData();
            return (ushort)((resultChecksum[0] << 8) + resultChecksum[1]);
        }

        /// <summary>
        /// Both commands must be echoed before the two-byte answer is read.
        /// </summary>
        public virtual void ChipErase()
        {
            SendOperationCommand((byte)E_ROM_COMMANDS.ERASE_CHIP);
            SendOperationCommand((byte)E_ROM_COMMANDS.ERASE_ENABLE);
            // Only the two error values are rejected. Any other byte in either position, not just
            // the confirm codes, is accepted as success.
            byte[] answerResult = CProtocolHelper.ReadNumberOfBytes(communicationObj, 2, 0);
            if (answerResult[0] == (byte)E_ROM_ANSWERS.ERASE_ERROR)
            {
                throw new DUAException("Chip Erase failed");
            }

            if (answerResult[1] == (byte)E_ROM_ANSWERS.ERASE_RECONFIRMERROR)
            {
                throw new DUAException("Chip Erase reconfirmation failed");
            }
        }

        /// <summary>
        /// Sends three data blocks under the TRANSFER_RAM command. Each block gets its own checksum
        /// and must be acknowledged with 16 before the next one goes out.
        /// </summary>
        public virtual void TransferRamProgram()
        {
            SendOperationCommand((byte)E_ROM_COMMANDS.TRANSFER_RAM);
            // The first block is twelve 0xFF bytes.
            var fill = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            SendDataCommand(fill, (byte)E_ROM_COMMANDS.TRANSFER_RAM);
            var toshibaRamCode = new ToshibaRamCode();

            // The second block is the RAM code's storage address followed by its size, sent as one
            // block with a single checksum.
            var allData = toshibaRamCode.StorageAddress.Concat(toshibaRamCode.CodeSize).ToArray();
            SendDataCommand(allData, (byte)E_ROM_COMMANDS.TRANSFER_RAM);

            //send code data
            SendDataCommand(toshibaRamCode.Code, (byte)E_ROM_COMMANDS.TRANSFER_RAM);
        }

        /// <summary>
        /// Same result format as GetRomChecksum, but the device first needs the fullAddress data
        /// block.
        /// </summary>
        public ushort GetRamChecksum()
        {
            SendOperationCommand((byte)E_RAM_COMMANDS.GET_CHECKSUM);
            SendDataCommand(fullAddress, (byte)E_RAM_COMMANDS.GET_CHECKSUM);
            byte[] resultChecksum = ReadChecksumData();
            return (ushort)((resultChecksum[0] << 8) + resultChecksum[1]);
        }

        /// <summary>
        /// Returns false only when the final acknowledgement byte differs from 112. Failures while
        /// sending the command or the address block, and a failed final read, still throw.
        /// </summary>
        public virtual bool CheckBlank()
        {
            SendOperationCommand((byte)E_RAM_COMMANDS.CHECK_BLANK);
            SendDataCommand(fullAddress, (byte)E_RAM_COMMANDS.CHECK_BLANK);

            try
            {
                GetCommandResponse((byte)E_RAM_COMMANDS.CHECK_BLANK);
                return true;
            }
            catch (DUACommandException)
            {
                return false;
            }
        }

        /// <summary>
        /// Requires a 4-byte address and a 2-byte length, sent together as one 6-byte data block;
        /// other sizes throw before anything is written.
        /// </summary>
        public virtual void EraseRamMemory(byte[] address, byte[] length)
        {
            if (address.Length == 4 && length.Length == 2)
            {
                SendOperationCommand((byte)E_RAM_COMMANDS.ERASE_MEMORY);
                SendDataCommand(address.Concat(length).ToArray(), (byte)E_RAM_COMMANDS.ERASE_MEMORY);
                GetCommandResponse((byte)E_RAM_COMMANDS.ERASE_MEMORY);
            }
            else
            {
                throw new DUAInvalidInputException("The input is not correct");
            }
        }

        /// <summary>
        /// The sequence is: the write command, a block with the address and 16-bit length, a block
        /// with the page data, and then a final acknowledgement byte of 80.
        /// </summary>
        public void WritePage(Parser.Page page)
        {
            var addressAndLength = GetAddressAndLength(page);

            SendOperationCommand((byte)E_RAM_COMMANDS.WRITE);

            SendDataCommand(addressAndLength, (byte)E_RAM_COMMANDS.WRITE);

            SendDataCommand(page.Data.ToArray(), (byte)E_RAM_COMMANDS.WRITE);

            GetCommandResponse((byte)E_RAM_COMMANDS.WRITE);
        }

        /// <summary>
        /// The device echoes the command byte on success. Otherwise it answers with the high nibble
        /// of the command plus 0x01 for a command error or plus 0x08 for a communication error. For
        /// WRITE (0x50) these are 0x51 and 0x58.
        /// </summary>
        protected void SendOperationCommand(byte commandByte)
        {
            byte errorByte = (byte)((commandByte & 0xF0) | 0x01);
            byte otherErrorByte = (byte)((commandByte & 0xF0) | 0x08);
            if (communicationObj.Write(new byte[] { commandByte }, 0, 1) == E_RESULT.OK)
            {
                byte[] cmdResponse = new byte[1];
                if (communicationObj.Read(cmdResponse) == E_RESULT.OK)
                {
                    if (cmdResponse[0] != commandByte)
                    {
                        if (cmdResponse[0] == errorByte)
                        {
                            throw new DUACommandException("Command error occurred");
                        }

                        if (cmdResponse[0] == otherErrorByte)
                        {
                            throw new DUACmdCommunicationException("Communication error");
                        }

                        throw new DUAException("Unknown response");
                    }

                    return;
                }

                throw new DUAGetResponseException("Failed to read");
            }

            throw new DUASendCommandException("Failed to send command");
        }

        /// <summary>
        /// Appends a checksum byte computed over the block, so the frame written is one byte longer
        /// than the data passed in.
        /// </summary>
        protected void SendDataCommand(byte[] data, byte command)
        {
            var checkSum = CProtocolHelper.CalculateChecksum(data);
            data = data.Concat(new byte[] { checkSum }).ToArray();

            if (communicationObj.Write(data, 0, data.Length) == E_RESULT.OK)
            {
                byte[] response = new byte[1];
                if (communicationObj.Read(response) == E_RESULT.OK)
                {
                    // The device answers a data block with the command byte. Any other byte is
                    // taken as a checksum rejection.
                    if (response[0] != command)
                    {
                        throw new DUAChecksumException("Data sent has wrong checksum");
                    }
                }
                else
                {
                    throw new DUAGetResponseException("Failed to read");
                }
            }
            else
            {
                throw new DUASendCommandException("Send data failed");
            }
        }

        /// <summary>
        /// Reads three bytes: a two-byte value and a checksum over those two bytes.
        /// </summary>
        protected byte[] ReadChecksumData()
        {
            var sum = new byte[2];
            try
            {
                byte[] bytesRead = CProtocolHelper.ReadNumberOfBytes(communicationObj, 3, 15);
                byte checkSum = bytesRead[2];
                Array.Copy(bytesRead, sum, 2);
                if (CProtocolHelper.CalculateChecksum(sum) != checkSum)
                {
                    throw new DUAException("Data corrupted");
                }
                return sum;
            }
            catch
            {
                // Every failure, including the "Data corrupted" check above, is replaced by this
                // exception, so callers cannot tell a checksum mismatch from a read failure.
                throw new DUAGetResponseException("Cannot get checksum values");
            }
        }

        /// <summary>
        /// Reads one byte that must equal the command byte. A mismatch raises DUACommandException,
        /// which CheckBlank catches to report false.
        /// </summary>
        protected void GetCommandResponse(byte command)
        {
            byte[] response = new byte[1];
            if (communicationObj.Read(response) == E_RESULT.OK)
            {
                if (response[0] != command)
                {
                    throw new DUACommandException("operation ACK error");
                }
            }
            else
            {
                throw new DUAGetResponseException("Cannot get command response");
            }
        }
        /// <summary>
        /// Builds the address and length block for WritePage, with each value placed most
        /// significant byte first. BitConverter gives little-endian bytes on most hosts, so they
        /// are reversed.
        /// </summary>
        private static byte[] GetAddressAndLength(Parser.Page page)
        {
            var address = BitConverter.GetBytes(page.Start);
            var dataSize = page.Data.Count;

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(address);
            }

            // The length is cast to a 16-bit short, so only the low 16 bits of the count are sent.
            // A 300-byte page gives 0x01, 0x2C, and a count of 65536 gives 0x00, 0x00.
            var length = BitConverter.GetBytes((short)dataSize);

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(length);
            }

            return address.Concat(length).ToArray();
        }

        public void CloseCommunication()
        {
            if (communicationObj.IsOpen() == true)
            {
                if (communicationObj.Close() != E_RESULT.OK)
                {
                    throw new DUAException("Cannot close communication");
                }
            }
        }

        /// <summary>
        /// Returns true unconditionally; it is virtual, so derived classes can report a different
        /// answer.
        /// </summary>
        public virtual bool CanEraseChip() { return true; }
    }
}
