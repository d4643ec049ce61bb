/*
 * Drives a serial flash-loading session with a boot loader: opening and syncing the line, sending
 * two RAM programs, switching the bit rate, then selecting, blank-checking, writing and
 * checksumming the device. Every public step writes a command frame and then calls CheckResponse,
 * which reads the reply. CheckResponse chooses how to parse the reply from
 * GetExpectedResponseType. It turns error replies into exceptions, and some of those carry a
 * message looked up in ErrorCodeDictionary. All methods share one ICommunication object whose baud
 * rate Init and ChangeBaudRate change, so later calls depend on earlier ones having left the port
 * at the rate the device expects.
 */
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Updater;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace DataProtocol.Protocol
{
    public class CProtocolRenesasSH7046 : IProtocolRenesasSH7046
    {
        /// <summary>
        /// Classifies how CheckResponse parses the reply to a command; MEMORY_READ has no parsing
        /// branch there and ends in NotImplementedException.
        /// </summary>
        internal enum E_ResponseType
        {
            ACK, // there is a response to every command
            DATA_RESPONSE, //there is a data response
            MEMORY_READ, // there is a memory read response
            UNKNOWN
        }
        /// <summary>
        /// Command bytes of the frames sent to the device. ACK is also the byte the device returns
        /// for accepted commands. ERROR_COMMAND is the reply byte that CheckResponse rejects
        /// outright for any command.
        /// </summary>
        public enum E_MainCommands : byte
        {
            WRITE = 0x50,
            PROG_UNIT = 0x27,
            DEVICE_SELECTION = 0x10,
            DEVICECODE_INQUIRY = 0x20,
            CLOCK_SELECTION = 0x11,
            CHANGE_BAUDRATE = 0x3F,
            STATUS_INQUIRY = 0x4F,
            CHECK_BLANK = 0x4D,
            PROGRAMMING_SELECTION = 0x43,
            GET_CHECKSUM = 0x4B,
            ACK = 0x06,
            PROGRAMMING_OR_ERASE = 0x40,
            MEMORY_READ = 0x52,
            ERROR_COMMAND = 0x80
        }

        public enum E_ClockMode : byte
        {
            Mode3 = 0x03
        }

        public enum E_BootStatus : byte
        {
            MODE_MICRO_WAIT = 0x01,
            MODE_ERASE_RUN = 0x02,
            MODE_MAIN_WAIT = 0x03,
            MODE_WRITE_RUN = 0x04
        }
        
        /// <summary>
        /// Bytes used only in the echo-based handshake of LoadMicroKernel and
        /// TransferProgramDataWithEcho, separate from the 0x06 acknowledgement of the main command
        /// set.
        /// </summary>
        public enum E_BootCommands : byte
        {
            ACK = 0xAA,
            WRITE = 0x55,
            ERROR = 0xFF
        }

        public enum E_ErrorCode : byte
        {
            NONE = 0x00,
            SUM = 0x11,
            DEVICE_CODE_MISMATCH = 0x21,
            CLOCK_M_MISMATCH = 0x22,
            BIT_RATE_SELECTION = 0x24,
            INPUT_FREQUENCY = 0x25,
            MULTIPL_RATIO = 0x26,
            OPERATING_FREQ = 0x27,
            BLOCK_NB = 0x29,
            ADDRESS = 0x2A,
            DATA_LENGTH = 0x2B,
            ERASURE = 0x51,
            ERASURE_INCOMPLETE = 0x52,
            PROGRAMMING = 0x53,
            SELECTION = 0x54,
            COMMAND = 0x80,
            BIT_RATE_CONFIRMATION = 0xFF
        }

        /// <summary>
        /// Keyed by the raw error byte the device sends after an error reply. GetErrorMsg uses the
        /// indexer, so a byte not listed here raises KeyNotFoundException instead of a protocol
        /// exception.
        /// </summary>
        private static readonly Dictionary<byte, string> ErrorCodeDictionary = new Dictionary<byte, string>
        {
            { (byte)E_ErrorCode.NONE, "No error" },
            { (byte)E_ErrorCode.SUM, "Sum check error" },
            { (byte)E_ErrorCode.DEVICE_CODE_MISMATCH, "Device code mismatch error" },
            { (byte)E_ErrorCode.CLOCK_M_MISMATCH, "Clock mode mismatch error" },
            { (byte)E_ErrorCode.BIT_RATE_SELECTION, "Bit rate selection error" },
            { (byte)E_ErrorCode.INPUT_FREQUENCY, "Input frequency error" },
            { (byte)E_ErrorCode.MULTIPL_RATIO, "Multiplication ratio error" },
            { (byte)E_ErrorCode.OPERATING_FREQ, "Operating frequency error" },
            { (byte)E_ErrorCode.BLOCK_NB, "Block number error" },
            { (byte)E_ErrorCode.ADDRESS, "Address error" },
            { (byte)E_ErrorCode.DATA_LENGTH, "Data length error" },
            { (byte)E_ErrorCode.ERASURE, "Erasure error" },
            { (byte)E_ErrorCode.ERASURE_INCOMPLETE, "Erasure incompletion error" },
            { (byte)E_ErrorCode.PROGRAMMING, "Programming error" },
            { (byte)E_ErrorCode.SELECTION, "Selection error" },
            { (byte)E_ErrorCode.COMMAND, "Command error" },
            { (byte)E_ErrorCode.BIT_RATE_CONFIRMATION, "Bit rate adjustment confirmation error" }
        };

        private ICommunication communicationObj;
        private CLogger logger;
        private int requestedBaudrate;
        /// <summary>
        /// Chunk length for Echo(byte[]); each full chunk is written and then read back as one
        /// block of this size.
        /// </summary>
        private int echoSize;

        public CProtocolRenesasSH7046(ICommunication communicationObj, CLogger logger)
        {
            this.communicationObj = communicationObj;
            this.logger = logger;
            this.echoSize = 128;
        }

        /// <summary>
        /// Opens the port only when it is closed, then always applies 8 data bits, one stop bit, no
        /// parity and no handshake at the given rate. The Open result is returned, but the settings
        /// are applied even when opening failed.
        /// </summary>
        private E_RESULT Init(int baudrate)
        {
            E_RESULT result = E_RESULT.OK;
            if (!communicationObj.IsOpen())
            {
                result = communicationObj.Open();
            }

            communicationObj.Settings = new CSerialPortSettings(baudrate, 8, StopBits.One, Parity.None, Handshake.None);
            requestedBaudrate = communicationObj.BaudRate;
            return result;
        }

        /// <summary>
        /// This function is to open the communication and sync with the bootloader
        /// to lead to the same baudrate.
        /// The communication is opened with the given baudrate, then zero bytes are sent
        /// up to five times until the device answers with 0x00.
        /// </summary>
        public void OpenCommunicationAndSyncBaudrate(int baudrate)
        {
            byte[] rxBytes = new byte[1];
            // The return value of Init is not checked here; a port that failed to open shows up as
            // five failed reads and the sync exception.
            Init(baudrate);
            // Send a few 0x00 with the same baudrate
            bool bGotResponse = false;
            // Each of the five attempts writes four zero bytes and waits for a single byte. Only a
            // successful read of 0x00 ends the loop, so a wrong byte or a read failure both count
            // as a failed attempt.
            for (int i = 0; i < 5; i++)
            {
                communicationObj.Write(new byte[4], 0, 4); // send 4 zero bytes
                bGotResponse = communicationObj.Read(rxBytes) == E_RESULT.OK;
                if (bGotResponse == true && rxBytes[0] == 0x00)
                {
                    return;
                }
            }

            throw new DUAGetResponseException("Cannot sync the baudrate");
        }

        /// <summary>
        /// Sends the size as two bytes, high byte first, then echoes the whole image. The device
        /// must finish with 0xAA. Only bytes 2 and 3 of the size are used, so the image length must
        /// fit in 16 bits.
        /// </summary>
        private void TransferProgramDataWithEcho(byte[] programmingData)
        {
            // The two size bytes are echoed one at a time before the image. Each must come back
            // unchanged, or the image is never sent.
            byte[] programmingDataSize = CProtocolHelper.GetDataSizeInBytes(programmingData);
            byte programmingDataSizeLSB = programmingDataSize[3];
            byte programmingDataSizeMSB = programmingDataSize[2];
            byte[] rxBytes = new byte[1];
            if (Echo(programmingDataSizeMSB) == E_RESULT.OK && Echo(programmingDataSizeLSB) == E_RESULT.OK)
            {
                // Now send the data
                if (Echo(programmingData) != E_RESULT.OK)
                {
                    throw new DUAGetResponseException("Failed to echo");
                }
                else
                {
                    // After the last chunk echoes correctly, the device must send one more byte,
                    // 0xAA (E_BootCommands.ACK), to confirm it took the whole image.
                    if (communicationObj.Read(rxBytes) != E_RESULT.OK || rxBytes[0] != (byte)E_BootCommands.ACK)
                    {
                        throw new DUAGetResponseException("Failed to echo the programming data");
                    }
                }
            }
            else
            {
                throw new DUAGetResponseException("Failed to echo size");
            }
        }

        /// <summary>
        /// Writes one byte and succeeds only if the next byte read equals it; a read failure and a
        /// different byte both give FALSE.
        /// </summary>
        private E_RESULT Echo(byte data)
        {
            byte[] responseData = new byte[1];
            communicationObj.Write(new byte[] { data }, 0, 1);
            if (communicationObj.Read(responseData) == E_RESULT.OK && responseData[0] == data)
            {
                return E_RESULT.OK;
            }

            return E_RESULT.FALSE;
        }

        /// <summary>
        /// Splits the data into echoSize blocks, each written and compared with its read-back
        /// before the next is sent, followed by one final shorter block.
        /// </summary>
        private E_RESULT Echo(byte[] data)
        {
            byte[] actualResponse = new byte[echoSize];
            byte[] expectedResponse = new byte[echoSize];
            int dataSize = data.Length;
            int iAlreadyHandled = 0;
            // The loop runs only while more than echoSize bytes remain, so a final block of
            // exactly echoSize goes through the remainder path. For 300 bytes, blocks at offsets 0
            // and 128 are sent here and the last 44 bytes after it; for 256 bytes only one block
            // is sent here and 128 bytes remain.
            while(iAlreadyHandled < dataSize && ((dataSize - iAlreadyHandled) > echoSize))
            {
                if (communicationObj.Write(data, iAlreadyHandled, echoSize) == E_RESULT.OK)
                {
                    Array.Copy(data, iAlreadyHandled, expectedResponse, 0, echoSize);
                    // A failed read, like a mismatch, stops the transfer.
                    if (communicationObj.Read(actualResponse) != E_RESULT.OK || !actualResponse.SequenceEqual(expectedResponse))
                    {
                        return E_RESULT.FALSE;
                    }
                    iAlreadyHandled = iAlreadyHandled + echoSize;
                }
                else
                {
                    return E_RESULT.FALSE;
                }
            }
            //to write the remained bytes
            int remainDataSize = dataSize - iAlreadyHandled;
            // The remainder buffers are sized to what is left after the loop, so the read below
            // expects exactly that many bytes.
            byte[] remainData = new byte[remainDataSize];
            byte[] remainActualRep = new byte[remainDataSize];
            Array.Copy(data, iAlreadyHandled, remainData, 0, remainDataSize);
            // A failed write or read of the remainder fails the transfer, as does an empty input,
            // which leaves nothing to read back.
            if (communicationObj.Write(remainData, 0, remainDataSize) == E_RESULT.OK && communicationObj.Read(remainActualRep) == E_RESULT.OK)
            {
                if (!remainData.SequenceEqual<byte>(remainActualRep))
                {
                    return E_RESULT.FALSE;
                }
            }            
            else
            {
                return E_RESULT.FALSE;
            }
            return E_RESULT.OK;
        }

        public void TransferProgramWithoutEcho(byte[] programmingData)
        {
            byte[] programmingDataSize = CProtocolHelper.GetDataSizeInBytes(programmingData);
            // The checksum covers the image followed by its four size bytes, but only the image
            // and the checksum byte are sent in the second write; the size goes first on its own.
            byte programmingDataSum = CProtocolHelper.CalculateChecksum(programmingData.Concat(programmingDataSize).ToArray());

            // The size is written as exactly four bytes, so GetDataSizeInBytes must return at
            // least four.
            if (communicationObj.Write(programmingDataSize, 0, 4) == E_RESULT.OK) // size of image without size or checksum
            {
                E_RESULT programmingError =
                    communicationObj.Write(programmingData.Concat(new byte[] { programmingDataSum }).ToArray(), 0,
                        programmingData.Length + 1); // add checksum
                byte[] rxBytes = new byte[1];
                if (programmingError == E_RESULT.OK)
                {
                    // Unlike the echoed transfer, success here is the main-command acknowledgement
                    // 0x06, read once after the image and checksum are written.
                    if (communicationObj.Read(rxBytes) != E_RESULT.OK || rxBytes[0] != (byte)E_MainCommands.ACK)
                    {
                        throw new DUAGetResponseException("Failed to get ack from TransferProgramWithoutEcho");
                    }
                }
                else
                {
                    throw new DUASendCommandException("Failed to write data for TransferProgramWithoutEcho");
                }
            }
            else
            {
                throw new DUASendCommandException("Failed to write size for TransferProgramWithoutEcho");
            }
        }

        /// <summary>
        /// Reads one reply byte and interprets it by response type. ACK commands either return true
        /// or throw. DATA_RESPONSE commands return the payload with true, return false only on a
        /// bad checksum, and throw on any read failure or unexpected header.
        /// </summary>
        private bool CheckResponse(E_MainCommands command, out byte[] resultData)
        {
            byte[] rxBytes = new byte[1];
            resultData = new byte[0];
            byte[] dataSizeBytes = new byte[1];
            E_ResponseType responseType = GetExpectedResponseType(command);

            // A failed first read skips every branch and reaches the final throw, so callers never
            // see false for a missing reply.
            if (communicationObj.Read(rxBytes) == E_RESULT.OK)
            {
                // 0x80 on its own is checked before the per-type branches, so it is rejected for
                // every command, including data-response ones.
                if (rxBytes[0] == (byte)E_MainCommands.ERROR_COMMAND)
                {
                    throw new DUASendCommandException($"Command {command} is incorrect or unacceptable");
                }

                switch (responseType)
                {
                    // For an ACK-type command the device answers 0x06. An error is the command
                    // byte plus 0x80 (for DEVICE_SELECTION 0x10 that is 0x90), followed by an
                    // error code byte.
                    case E_ResponseType.ACK:
                        {
                            if (rxBytes[0] == (byte)E_MainCommands.ACK)
                            {
                                resultData = rxBytes;
                                return true;
                            }
                            else if (rxBytes[0] == (byte)command + 0x80) // error command + response command. Needs to open 1 more byte to get error
                            {
                                // LogErrorToUser always throws, so the generic "Unexpected
                                // response" throw below is reached only for bytes that are neither
                                // 0x06 nor the error form.
                                LogErrorToUser();
                            }

                            throw new DUAGetResponseException("Unexpected response from cmd " + command.ToString());
                        }
                    case E_ResponseType.DATA_RESPONSE:
                        {
                            // A data reply starts with the command byte plus 0x10; STATUS_INQUIRY
                            // 0x4F must answer 0x5F and GET_CHECKSUM 0x4B must answer 0x5B. Next
                            // come a length byte, that many data bytes and a checksum byte.
                            if (rxBytes[0] == (byte)command + 0x10)
                            {
                                // The length byte sizes the payload buffer, so a payload can be 0
                                // to 255 bytes long.
                                if (communicationObj.Read(dataSizeBytes) == E_RESULT.OK)
                                {
                                    byte[] dataBuffer = new byte[dataSizeBytes[0]];
                                    byte[] checkSum = new byte[1];
                                    if (communicationObj.Read(dataBuffer) == E_RESULT.OK)
                                    {
                                        if (communicationObj.Read(checkSum) == E_RESULT.OK)
                                        {
                                            // The checksum is verified over the header byte, the
                                            // length byte and the payload together, not over the
                                            // payload alone.
                                            if (CProtocolHelper.VerifyChecksum(new byte[] { rxBytes[0] }.Concat(dataSizeBytes).ToArray().Concat(dataBuffer).ToArray(), checkSum[0]))
                                            {
                                                resultData = dataBuffer;
                                                return true;
                                            }

                                            // A failed checksum read falls through to the "Failed
                                            // to read data." throw below, the same as a failed
                                            // payload read.
                                            return false;
                                        }                                        
                                    }
                                    throw new DUAGetResponseException("Failed to read data.");
                                }

                                throw new DUAGetResponseException("Failed to read data size");
                            }

                            throw new DUAGetResponseException("Unexpected response from cmd " + command.ToString());
                        }                        
                    // MEMORY_READ commands also end here, because no branch handles that response
                    // type.
                    case E_ResponseType.UNKNOWN:
                    default:
                        throw new NotImplementedException("Command not yet implemented!");
                }
            }

            throw new DUAGetResponseException("Failed to read response command");
        }

        /// <summary>
        /// Reads the error code byte that follows an error reply and always ends with an exception.
        /// EnsureDeviceBlank relies on the "Error response" prefix of the message to tell a
        /// device-reported error from a read failure, so that text must not change.
        /// </summary>
        private void LogErrorToUser()
        {
            byte[] rxBytes = new byte[1];
            if (communicationObj.Read(rxBytes) == E_RESULT.OK)
            {
                logger.Log(this, GetErrorMsg(rxBytes[0]), E_DEBUG_LEVEL.DEBUG);
                throw new DUAGetResponseException("Error response " + GetErrorMsg(rxBytes[0]));
            }

            throw new DUAGetResponseException("Read error code failed");
        }

        /// <summary>
        /// Closes the port only if it is open; a failed close raises DUAException.
        /// </summary>
        public void CleanUp()
        {
            if (communicationObj.IsOpen())
            {
                if (communicationObj.Close() != E_RESULT.OK)
                {
                    throw new DUAException("Cannot close communication");
                }
            }
        }

        /// <remarks>
        /// This function is only reponsible for loading the micro kernel
        /// and wait for the response from the device.
        /// Note: the baudrate change is not done yet!
        /// </remarks>
        public void LoadMicroKernel()
        {
            logger.Log(this, "UPSH_MicroKernel", E_DEBUG_LEVEL.INFO);
            byte[] rxBytes = new byte[1];
            // 0x55 asks the boot loader to accept a program; it must answer 0xAA before the micro
            // kernel image is sent with per-byte echo.
            communicationObj.Write(new byte[] { (byte)E_BootCommands.WRITE }, 0, 1);
            if (communicationObj.Read(rxBytes) == E_RESULT.OK && rxBytes[0] == (byte)E_BootCommands.ACK)
            {
                TransferProgramDataWithEcho(RenesasSH7046RamCodeFactory.GetRenesasSH7046RamCode(SH7046PRGDATA.MICROKERNEL).Code);
            }
            else
            {
                throw new DUAException("Prepare Writing Micro Kernel Failed");
            }
        }

        public void SelectDevice(byte[] deviceCode)
        {
            // The frame is built by CProtocolHelper.BuildCommand around the 0x10 command byte and
            // the caller's device code; the reply must be a plain ACK.
            var command = CProtocolHelper.BuildCommand((byte)E_MainCommands.DEVICE_SELECTION, deviceCode);

            byte[] result;
            if (communicationObj.Write(command, 0, command.Length) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.DEVICE_SELECTION, out result);
            }
            else
            {
                throw new DUASendCommandException("Failed to send SelectDevice command to the device");
            }
        }

        public void SelectClockMode(E_ClockMode mode)
        {
            byte[] command = new byte[4];
            byte[] result = new byte[0];
            command = CProtocolHelper.BuildCommand((byte)E_MainCommands.CLOCK_SELECTION, new[] { (byte) mode});

            if (communicationObj.Write(command, 0, command.Length) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.CLOCK_SELECTION, out result);
            }
            else
            {
                throw new DUASendCommandException("Failed to send ClockModeSelection command to the device");
            }
        }

        /// <summary>
        /// Only 115200, 57600, 38400 and 19200 have a command payload. The first two payload bytes
        /// differ per rate and the remaining five are the same in every case.
        /// </summary>
        public bool ChangeBaudRate(int baudrate)
        {
            byte[] responseBuffer = new byte[1];
            byte[] command = new byte[0];

            switch (baudrate)
            {
                case 115200:
                    {
                        command = CProtocolHelper.BuildCommand((byte)E_MainCommands.CHANGE_BAUDRATE, new byte[] { 0x04, 0x80, 0x04, 0xE2, 0x02, 0x04, 0x02 });
                        break;
                    }
                case 57600:
                    {
                        command = CProtocolHelper.BuildCommand((byte)E_MainCommands.CHANGE_BAUDRATE, new byte[] { 0x02, 0x40, 0x04, 0xE2, 0x02, 0x04, 0x02 });
                        break;
                    }
                case 38400:
                    {
                        command = CProtocolHelper.BuildCommand((byte)E_MainCommands.CHANGE_BAUDRATE, new byte[] { 0x01, 0x80, 0x04, 0xE2, 0x02, 0x04, 0x02 });
                        break;
                    }
                case 19200:
                    {
                        command = CProtocolHelper.BuildCommand((byte)E_MainCommands.CHANGE_BAUDRATE, new byte[] { 0x00, 0xC0, 0x04, 0xE2, 0x02, 0x04, 0x02 });
                        break;
                    }
            }
            
            // The device acknowledges the request at the old rate. Only after CheckResponse
            // returns is the local port switched, because switching earlier would garble that
            // acknowledgement.
            if (communicationObj.Write(command, 0, command.Length) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.CHANGE_BAUDRATE, out responseBuffer);

                // now change the baudrate on the application side:
                communicationObj.BaudRate = baudrate;
                byte[] rxBytes = new byte[1];

                // A confirmation round trip at the new rate: 0x06 is sent and 0x06 must come back.
                // A failure here returns false instead of throwing, so callers must check the
                // result.
                if (communicationObj.Write(new byte[] { (byte)E_MainCommands.ACK }, 0, 1) == E_RESULT.OK && communicationObj.Read(rxBytes) == E_RESULT.OK && rxBytes[0] == (byte)E_MainCommands.ACK)
                {
                    return true;
                }

                return false;
            }
            throw new DUASendCommandException("Failed to send change baudrate command to the device");
        }

        public void LoadMainKernel()
        {
            logger.Log(this, "UPSH_MainKernel", E_DEBUG_LEVEL.INFO);
            byte[] responseBuffer = new byte[1];

            // 0x40 must be acknowledged before the main kernel image can be sent; a write failure
            // throws before any image data goes out.
            if (communicationObj.Write(new byte[] { (byte)E_MainCommands.PROGRAMMING_OR_ERASE }, 0, 1) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.PROGRAMMING_OR_ERASE, out responseBuffer);
            }
            else
            {
                throw new DUASendCommandException("Failed to send program/erase command to the device");
            }

            // The main kernel goes through the size-plus-checksum transfer, not the echoed one
            // used for the micro kernel.
            TransferProgramWithoutEcho(RenesasSH7046RamCodeFactory.GetRenesasSH7046RamCode(SH7046PRGDATA.MAINKERNEL).Code);
        }

        private bool VerifyBootStatus()
        {
            byte[] responseData = new byte[0];

            // STATUS_INQUIRY is a data-response command, so CheckResponse returns false here only
            // on a checksum mismatch, which is turned into an exception below.
            if (communicationObj.Write(new byte[] { (byte)E_MainCommands.STATUS_INQUIRY }, 0, 1) == E_RESULT.OK)
            {
                if (CheckResponse(E_MainCommands.STATUS_INQUIRY, out responseData))
                {
                    // Only the first payload byte is inspected; true means the device reports
                    // MODE_MAIN_WAIT (0x03).
                    if (responseData[0] == (byte)E_BootStatus.MODE_MAIN_WAIT)
                    {
                        return true;
                    }
                    return false;
                }
                throw new DUAGetResponseException("Failed to get VerifyBootStatus response from the device");
            }
            throw new DUASendCommandException("Failed to send VerifyBootStatus command to the device");
        }

        public void EnsureBootStatusVerified()
        {
            if (!VerifyBootStatus())
            {
                throw new DUAException("Boot status not MODE_MAIN_WAIT status");
            }
        }

        private void CheckBlank()
        {
            byte[] result = new byte[0];
            if (communicationObj.Write(new byte[] { (byte)E_MainCommands.CHECK_BLANK }, 0, 1) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.CHECK_BLANK, out result);
            }
            else
            {
                throw new DUASendCommandException("Failed to send check blank command  to the device");
            }
        }

        /// <summary>
        /// Converts a device-reported error on the blank check into "Device is not erased"; read
        /// failures and other DUAGetResponseException cases are rethrown unchanged.
        /// </summary>
        public void EnsureDeviceBlank()
        {
            try
            {
                CheckBlank();
            }
            catch (DUAGetResponseException e)
            {
                // The test depends on the message text built in LogErrorToUser, not on a dedicated
                // exception type.
                if (e.Message.Contains("Error response"))
                {
                    throw new DUAException("Device is not erased");
                }
                else
                {
                    throw;
                }                
            }
        }

        /// <summary>
        /// Returns the payload of the 0x5B data reply exactly as the device sent it; its length
        /// comes from the reply's length byte.
        /// </summary>
        public byte[] GetDeviceCheckSum()
        {
            byte[] data = new byte[0];

            if (communicationObj.Write(new byte[] { (byte)E_MainCommands.GET_CHECKSUM }, 0, 1) == E_RESULT.OK)
            {
                if (CheckResponse(E_MainCommands.GET_CHECKSUM, out data))
                {
                    return data;
                }
                throw new DUAGetResponseException("Failed to get the checksum from the device");
            }
            throw new DUASendCommandException("Failed to send the getChecksum command to the device");
        }

        /// <summary>
        /// The command is the single byte 0x43 with no payload or checksum; the reply must be a
        /// plain ACK.
        /// </summary>
        public void EnterProgrammingMode()
        {
            var command = E_MainCommands.PROGRAMMING_SELECTION;
            byte[] byteBuffer = new byte[] { (byte)command };
            byte[] data = new byte[0];

            if (communicationObj.Write(byteBuffer, 0, byteBuffer.Length) == E_RESULT.OK)
            {
                CheckResponse(E_MainCommands.PROGRAMMING_SELECTION, out data);
            }
            else
            {
                throw new DUASendCommandException("Failed to send enter programming selection command to the device");
            }
        }

        public void LoadWriteProgram()
        {
            logger.Log(this, "UPSH_WriteProgram", E_DEBUG_LEVEL.INFO);
            TransferProgramWithoutEcho(RenesasSH7046RamCodeFactory.GetRenesasSH7046RamCode(SH7046PRGDATA.WRITEPROGRAM).Code);
        }

        /// <summary>
        /// Sends one page as a 0x50 frame built by BuildWriteCommand from the page's start address
        /// and data, then expects a plain ACK.
        /// </summary>
        public void WriteData(Parser.Page page)
        {
            var command = E_MainCommands.WRITE;
            var data = page.Data.ToArray();

            var byteBuffer = BuildWriteCommand(page.Start, data);

            if (communicationObj.Write(byteBuffer, 0, byteBuffer.Length) == E_RESULT.OK)
            {
                byte[] response = new byte[0];

                CheckResponse(command, out response);
            }
            else
            {
                throw new DUASendCommandException("Failed to send write command to the device");
            }
        }

        /// <summary>
        /// Ends a write sequence with a 0x50 frame that has an all-0xFF address and no data.
        /// </summary>
        public void FinishWrite()
        {
            var command = E_MainCommands.WRITE;
            // The trailing 0xB4 is fixed in the position where BuildWriteCommand would place its
            // computed checksum.
            var byteBuffer = new byte[] { (byte)command, 0xFF, 0xFF, 0xFF, 0xFF, 0xB4 };

            if (communicationObj.Write(byteBuffer, 0, byteBuffer.Length) == E_RESULT.OK)
            {
                byte[] response = new byte[0];
                CheckResponse(command, out response);
            }
            else
            {
                throw new DUASendCommandException("Failed to send finish writing command to the device");
            }
        }

        /// <summary>
        /// Lists every command that CheckResponse can parse. A command missing from both lists gets
        /// UNKNOWN, which makes CheckResponse throw NotImplementedException.
        /// </summary>
        private E_ResponseType GetExpectedResponseType(E_MainCommands command)
        {
            switch (command)
            {
                case E_MainCommands.ACK:
                case E_MainCommands.DEVICE_SELECTION:
                case E_MainCommands.CLOCK_SELECTION:
                case E_MainCommands.CHANGE_BAUDRATE:
                case E_MainCommands.PROGRAMMING_OR_ERASE:
                case E_MainCommands.PROGRAMMING_SELECTION:
                case E_MainCommands.CHECK_BLANK:
                case E_MainCommands.WRITE:
                    return E_ResponseType.ACK;
                case E_MainCommands.DEVICECODE_INQUIRY:
                case E_MainCommands.PROG_UNIT:
                case E_MainCommands.GET_CHECKSUM:
                case E_MainCommands.STATUS_INQUIRY:
                    return E_ResponseType.DATA_RESPONSE;
                case E_MainCommands.MEMORY_READ:
                    return E_ResponseType.MEMORY_READ;
                default:
                    return E_ResponseType.UNKNOWN;
            }
        }

        /// <summary>
        /// Uses the dictionary indexer, so a code missing from ErrorCodeDictionary raises
        /// KeyNotFoundException.
        /// </summary>
        private string GetErrorMsg(byte errorCode)
        {
            return ErrorCodeDictionary[errorCode];
        }

        /// <summary>
        /// Frame layout: 0x50, the address bytes as given, the data, and one checksum byte computed
        /// over everything before it.
        /// </summary>
        public static byte[] BuildWriteCommand(byte[] address, byte[] data)
        {
            byte writeMin = (byte)E_MainCommands.WRITE;
            var pack = new byte[] { writeMin }.Concat(address).Concat(data).ToArray();
            byte checkSum = CProtocolHelper.CalculateChecksum(pack);
            return pack.Concat(new byte[] { checkSum }).ToArray();
        }

        /// <summary>
        /// Same frame as the byte[] overload, with the address first converted to four bytes by
        /// CProtocolHelper.IntTo4Bytes.
        /// </summary>
        public static byte[] BuildWriteCommand(UInt32 address, byte[] data)
        {
            byte writeMin = (byte)E_MainCommands.WRITE;
            var bAddress = CProtocolHelper.IntTo4Bytes(address);
            var pack = new byte[] { writeMin }.Concat(bAddress).Concat(data).ToArray();
            byte checkSum = CProtocolHelper.CalculateChecksum(pack);
            return pack.Concat(new byte[] { checkSum }).ToArray();
        }
    }
}
