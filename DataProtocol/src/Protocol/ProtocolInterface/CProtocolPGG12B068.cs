/*
 * Implements a framed serial command protocol. Each request is a length byte, an exclamation mark
 * and a command letter, then a payload and a one-byte checksum. Each reply is checked for the same
 * two command bytes and the checksum. Init opens the port at 57600 baud, and WriteBreakCommand and
 * WriteUCommand change the line rate, with WriteUCommand stepping down a fixed list of baudrates
 * when the device stays silent. The other commands send addresses, data or checksums, and most
 * resend the same frame a bounded number of times until a verified reply arrives. Every payload
 * starts with the data object code ORed with the target, and replies are checked against both.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO.Ports;

using DataProtocol.Exceptions;
using DataProtocol.Communication;

namespace DataProtocol.Protocol.ProtocolInterface
{
    public class CProtocolPGG12B068 : IProtocolPGG12B068
    {
        /// <summary>
        /// Candidate rates, fastest first. baudrateIndex points into this array, and WriteUCommand
        /// raises the index, which means a slower rate, when negotiation fails.
        /// </summary>
        private readonly int[] BAUDRATES = { 57600, 38400, 19200, 9600 };
        
        private const byte EXCLAMATION_MARK = (byte)'!';
        
        /// <summary>
        /// Each status enum maps the status byte at offset 3 of one command's reply. In every one
        /// of them, 0xFF means the device is still busy.
        /// </summary>
        private enum R_COMMAND_STATUS : byte
        {
            FINISH_SUCCESSFUL = 0x00,
            READ_ERROR = 0x01,
            DATA_OBJECT_CODE_MISMATCH = 0x02,
            READ_IN_PROCESS = 0xFF,
        }

        private enum W_COMMAND_STATUS : byte
        {
            FINISH_SUCCESSFUL = 0x00,
            WRITE_ERROR = 0x01,
            DATA_OBJECT_CODE_MISMATCH = 0x02,
            WRITE_IN_PROCESS = 0xFF,
        }

        private enum E_COMMAND_STATUS : byte
        {
            FINISH_SUCCESSFUL = 0x00,
            DELETION_ERROR = 0x01,
            DATA_OBJECT_CODE_MISMATCH = 0x02,
            DELETION_IN_PROCESS = 0xFF,
        }

        private enum S_COMMAND_STATUS : byte
        {
            MATCH = 0x00,
            UNMATCH = 0x01,
            DATA_OBJECT_CODE_MISMATCH = 0x02,
            CHECK_IN_PROCESS = 0xFF,
        }

        private enum c_COMMAND_STATUS: byte
        {
            MATCH = 0x00,
            UNMATCH = 0x01,
            DATA_OBJECT_CODE_MISMATCH = 0x02,
            CHECK_IN_PROCESS = 0xFF,
        }

        private enum C_COMMAND_STATUS : byte
        {
            FINISH_SUCCESSFUL = 0x00,
            BUSY = 0xFF,
        }

        private int baudrateIndex;
        /// <summary>
        /// Holds the two-byte prefix of each command, filled in the constructor. CreateCommand and
        /// VerifyCommandAndChecksum both look it up, so a command type without an entry here makes
        /// them throw KeyNotFoundException.
        /// </summary>
        private Dictionary<COMMAND_TYPE, byte[]> commands;
        private ICommunication communicationObj;

        private CLogger logger;
        /// <summary>
        /// dataObjectCode and target are ORed into the first payload byte of every request, and
        /// replies are compared against them in VerifyTargetAndDataObjectCode.
        /// </summary>
        private DATA_OBJECT_CODE dataObjectCode;
        private TARGET target;

        /// <summary>
        /// The getter reads BAUDRATES at baudrateIndex. The setter accepts only values listed in
        /// BAUDRATES and stores their index, so a rate such as 115200 throws DUAException.
        /// </summary>
        private int RequestedBaudrate
        {
            get
            {
                return BAUDRATES[baudrateIndex];
            }

            set
            {
                // Verify that this is a valid baudrate
                int i;
                // The empty-bodied loop is a linear search; i ends equal to BAUDRATES.Length when
                // the value is absent.
                for (i = 0; i < BAUDRATES.Length && BAUDRATES[i] != value; i++) ;
                if (i == BAUDRATES.Length)
                    throw new DUAException("Invalid baudrate requested");

                baudrateIndex = i;
            }
        }

        public CProtocolPGG12B068(ICommunication _Communication, CLogger _Logger, DATA_OBJECT_CODE objectCode, TARGET target)
        {
            communicationObj = _Communication;
            
            logger = _Logger;
            
            // Throws DUAException when the port's current rate is not in BAUDRATES, so
            // construction fails for such a port.
            RequestedBaudrate = _Communication.BaudRate;

            commands = new Dictionary<COMMAND_TYPE, byte[]>();
            commands.Add(COMMAND_TYPE.U_COMMAND, new byte[] { EXCLAMATION_MARK, (byte)'U' });
            commands.Add(COMMAND_TYPE.O_COMMAND, new byte[] { EXCLAMATION_MARK, (byte)'O' });
            commands.Add(COMMAND_TYPE.E_COMMAND, new byte[] { EXCLAMATION_MARK, (byte)'E' });
            commands.Add(COMMAND_TYPE.W_COMMAND, new byte[] { EXCLAMATION_MARK, (byte)'W' });
            commands.Add(COMMAND_TYPE.C_COMMAND, new byte[] { EXCLAMATION_MARK, (byte)'C' });
            commands.Add(COMMAND_TYPE.S_COMMAND, new byte[] { EXCLAMATION_MARK, (byte)'S' });
            commands.Add(COMMAND_TYPE.c_COMMAND, new byte[] { EXCLAMATION_MARK, (byte)'c' });
            commands.Add(COMMAND_TYPE.R_COMMAND, new byte[] { EXCLAMATION_MARK, (byte)'R' });
            commands.Add(COMMAND_TYPE.a_COMMAND, new byte[] { EXCLAMATION_MARK, (byte)'a' }); //Checker Mode Start

            this.target = target;
            this.dataObjectCode = objectCode;
        }

        /// <summary>
        /// Opens the port only when it is closed, then applies fixed line settings and resyncs
        /// baudrateIndex with the port's rate; the result of Open, or OK if no open was needed, is
        /// returned.
        /// </summary>
        public E_RESULT Init()
        {
            E_RESULT result = E_RESULT.OK;

            if (!communicationObj.IsOpen())
            {
                result = communicationObj.Open();
            }

            // 57600 baud, 8 data bits, one stop bit, even parity and no handshake; these settings
            // are applied whether or not Open succeeded.
            communicationObj.Settings = new CSerialPortSettings(57600, 8, StopBits.One, Parity.Even, Handshake.None);

            RequestedBaudrate = communicationObj.BaudRate;

            return result;
        }
        /// <summary>
        /// Sends the BREAK command 
        /// </summary>
        /// <returns></returns>
        public E_RESULT WriteBreakCommand()
        {
            byte[] command = new byte[1];
            // Sends fifteen zero bytes at 1200 baud with 100 ms pauses, about 1.5 s in all. Both
            // exits leave the port at 9600 baud.
            communicationObj.BaudRate = 1200;
            command[0] = 0x00;
            for (int i = 0; i < 15; i++)
            {
                if (communicationObj.Write(command, 0, command.Length) == E_RESULT.FALSE)
                {
                    communicationObj.BaudRate = 9600;
                    return E_RESULT.FALSE;
                }
                Thread.Sleep(100);
            }
            communicationObj.BaudRate = 9600;
            return E_RESULT.OK;
        }

        /// <summary>
        /// Writes the U command to the host
        /// </summary>
        /// <param name="timeout">The timeout for the command</param>
        /// <returns></returns>
        public E_RESULT WriteUCommand(int timeout)
        {
            byte[] command;

            // Negotiation runs only when the port's settings differ from RequestedBaudrate;
            // otherwise only the final request below is sent.
            if (communicationObj.Settings.Baudrate != RequestedBaudrate)
            {
                bool handshakingComplete = false;

                do
                {
                    // Connect at the requested baudrate
                    command = CreateCommand(COMMAND_TYPE.U_COMMAND, BitConverter.GetBytes(RequestedBaudrate));

                    // Starting at -1 makes the first send count as zero. The inner loop therefore
                    // sends at most timeout + 1 times: timeout is a send count, not milliseconds,
                    // and a timeout of 0 means a single send.
                    int elapsedWaitTime = -1;
                    byte[] response = null;

                    //Write the command, then wait for a response
                    //If a response is not given within the timeframe, or a bad response is returned, decrement the baudrate
                    do
                    {
                        if (communicationObj.Write(command, 0, command.Length) == E_RESULT.FALSE)
                            return E_RESULT.FALSE;
                        ++elapsedWaitTime;
                    }
                    while (ReadResponse(out response) == 0 && elapsedWaitTime < timeout);

                    // Any bytes at all end the inner loop, so the reply's prefix and checksum are
                    // checked only here; an empty reply fails because it is shorter than the
                    // prefix.
                    if (VerifyCommandAndChecksum(COMMAND_TYPE.U_COMMAND, response) == E_RESULT.OK)
                    {
                        // Continue at the requested baudrate, so set it now
                        communicationObj.BaudRate = RequestedBaudrate;
                        handshakingComplete = true;
                    }
                    else
                    {
                        // No valid response at this baudrate.  Try the next lower baudrate.  If all baudrates are exhausted, keep the last one.
                        ++baudrateIndex;
                        // Example: failures at 57600, 38400, 19200 and 9600 move the index 0, 1,
                        // 2, 3, 4. The index is then pulled back to 3, so 9600 stays requested and
                        // the port rate is not switched.
                        if (BAUDRATES.Length == baudrateIndex)
                        {
                            baudrateIndex--;
                            handshakingComplete = true;
                        } 
                    }
                } while (!handshakingComplete);   
            }

            // Send the specified baudrate request
            command = CreateCommand(COMMAND_TYPE.U_COMMAND, BitConverter.GetBytes(RequestedBaudrate));

            // The chosen rate is requested once more after any negotiation, and a 3-byte reply is
            // expected: the two command bytes and the checksum.
            if (communicationObj.Write(command, 0, command.Length) == E_RESULT.FALSE)
                return E_RESULT.FALSE;

            // At 9600 the result is OK even when the reply is missing or fails verification.
            if (ReadAndVerifyResponse(COMMAND_TYPE.U_COMMAND, 0x03) == E_RESULT.OK || RequestedBaudrate == 9600)
                return E_RESULT.OK;

            return E_RESULT.FALSE;
        }

        /// <summary>
        /// Sends a 12-byte start request up to 16 times until a verified 7-byte reply arrives. It
        /// then returns the maximum read/write size from reply bytes 4 and 5; maxRWSize stays 0 on
        /// every failure path.
        /// </summary>
        public E_RESULT WriteOCommand(UInt32 startAddress, out ushort maxRWSize, Mode mode)
        {
            byte[] command, response;

            byte[] payload = new byte[12];
            int counter = 0;
            E_RESULT val = E_RESULT.FALSE;

            // Replies carry this combined byte back at index 2, where ReadAndVerifyResponse checks
            // it.
            payload[0] = (byte)((byte)dataObjectCode | (byte)target);
            payload[1] = 0x00;                // Reserved
            payload[2] = 0x00;                // Reserved
            payload[3] = 0x00;                // Reserved
            payload[7] = 0xF0;                // PD0-PD7
            payload[8] = 0x00;                // PD8-PD15
            payload[9] = 0x0F;                // PD16-PD23 (CS2-CS0, PM1/PM0, OSC)
            payload[10] = 0x27;               // PD24-PD31 (Protection, Stop_Code, Secure, BANK)
            // Byte 11 is 1 in checker mode and 0 in any other mode.
            payload[11] = (((mode == Mode.CHECKER) ? (byte)0x1 :(byte)0x0));     // PD32-PD39 (Mode)
            
            
            
            // The start address fills payload bytes 3 to 6, so byte 3 ends up holding the
            // address's first byte rather than the zero set above.
            Array.Copy(BitConverter.GetBytes(startAddress), 0, payload, 3, 4);

            maxRWSize = 0;

            command = CreateCommand(COMMAND_TYPE.O_COMMAND, payload);
            do
            {
                if (communicationObj.Write(command, 0, command.Length) == E_RESULT.FALSE)
                    return E_RESULT.FALSE;

                // Each pass resends the identical frame; only a reply that passes the prefix,
                // checksum and target checks stops the loop early.
                val = ReadAndVerifyResponse(COMMAND_TYPE.O_COMMAND, out response, 0x07);

                counter++;
            }
            while (val != E_RESULT.OK && counter < 16);

            if (val != E_RESULT.OK)
                return E_RESULT.FALSE;

            // The status byte is matched against W_COMMAND_STATUS values 0, 1 and 2. Status 1 is
            // logged as a password error and status 2 as a multiple-start error.
            switch (response[3])
            {
                case (byte)W_COMMAND_STATUS.FINISH_SUCCESSFUL:
                    // Example: on a little-endian machine, reply bytes 4 and 5 of 0x00 0x01 give a
                    // maximum size of 256.
                    maxRWSize = BitConverter.ToUInt16(response, 4);
                    return E_RESULT.OK;

                case (byte)W_COMMAND_STATUS.WRITE_ERROR:
                    logger.Log(this, "CP_PasswordError", E_DEBUG_LEVEL.INFO);
                    return E_RESULT.FALSE;

                case (byte)W_COMMAND_STATUS.DATA_OBJECT_CODE_MISMATCH:
                    logger.Log(this, "CP_MultipleStartRequestError", E_DEBUG_LEVEL.INFO);
                    return E_RESULT.FALSE;

                default:
                    // 0xFF means the device is still busy
                    if (response[3] == (byte)O_COMMAND_STATUS.BUSY)
                        logger.Log(this, "CP_Busy", E_DEBUG_LEVEL.INFO);
                    else
                        logger.Log(this, "CP_UnknownError", E_DEBUG_LEVEL.INFO);

                    return E_RESULT.FALSE;
            }
            
        }

        /// <summary>
        /// The payload is the code/target byte, then the start and end addresses at four bytes
        /// each. The frame is sent up to 8 times until a verified 5-byte reply arrives. Status 0xFF
        /// is returned as BUSY, not as an error, and the caller decides whether to ask again.
        /// </summary>
        public E_COMMAND_RESULT WriteECommand(uint startAddress, uint endAddress)
        {
            byte[] command, response;

            byte[] payload = new byte[9];
            int counter = 0;
            E_RESULT val = E_RESULT.FALSE;

            payload[0] = (byte)((byte)dataObjectCode | (byte)target);
            Array.Copy(BitConverter.GetBytes(startAddress), 0, payload, 1, 4);
            Array.Copy(BitConverter.GetBytes(endAddress), 0, payload, 5, 4);

            command = CreateCommand(COMMAND_TYPE.E_COMMAND, payload);
            do
            {
                if (communicationObj.Write(command, 0, command.Length) == E_RESULT.FALSE)
                    return E_COMMAND_RESULT.ERROR;

                val = ReadAndVerifyResponse(COMMAND_TYPE.E_COMMAND, out response, 0x05);

                counter++;
            }
            while (val != E_RESULT.OK && counter < 8);

            if (val != E_RESULT.OK)
                return E_COMMAND_RESULT.ERROR;

            switch (response[3])
            {
                case (byte)E_COMMAND_STATUS.FINISH_SUCCESSFUL:
                    return E_COMMAND_RESULT.OK;

                case (byte)E_COMMAND_STATUS.DELETION_IN_PROCESS:
                    return E_COMMAND_RESULT.BUSY;

                case (byte)E_COMMAND_STATUS.DATA_OBJECT_CODE_MISMATCH:
                    logger.Log(this, "CP_DataObjectCodeMismatch", E_DEBUG_LEVEL.INFO);
                    return E_COMMAND_RESULT.ERROR;

                case (byte)E_COMMAND_STATUS.DELETION_ERROR:
                    logger.Log(this, "CP_DeletionError", E_DEBUG_LEVEL.INFO);
                    return E_COMMAND_RESULT.ERROR;

                default:
                    logger.Log(this, "CP_UnknownError", E_DEBUG_LEVEL.INFO);
                    return E_COMMAND_RESULT.ERROR;
            }
        }

        /// <summary>
        /// The payload is the code/target byte, the 16-bit serial number and then the block data,
        /// so it is data.Length + 3 bytes long.
        /// </summary>
        public W_COMMAND_RESULT WriteWCommand(ushort serialNumber, byte[] data)
        {
            byte[] command, response;

            byte[] payload = new byte[data.Length + 3];
            int counter = 0;
            E_RESULT val = E_RESULT.FALSE;

            payload[0] = (byte)((byte)dataObjectCode | (byte)target);
            Array.Copy(BitConverter.GetBytes(serialNumber), 0, payload, 1, 2);
            Array.Copy(data, 0, payload, 3, data.Length);
            command = CreateCommand(COMMAND_TYPE.W_COMMAND, payload);
            do
            {
                if (communicationObj.Write(command, 0, command.Length) == E_RESULT.FALSE)
                    return W_COMMAND_RESULT.ERROR;

                // The reply length depends on the object code: 8 bytes for the application and
                // firmware codes and 7 for all others. A wrong length makes the read or the
                // checksum fail and the frame is resent.
                var read_length = ((dataObjectCode == DATA_OBJECT_CODE.APPLICATION_FIRMWARE) ||
                    (dataObjectCode == DATA_OBJECT_CODE.APPLICATION) ||
                    (dataObjectCode == DATA_OBJECT_CODE.FIRMWARE)) ? 8 : 7;
                val = ReadAndVerifyResponse(COMMAND_TYPE.W_COMMAND, out response, read_length);

                counter++;
                
            } 
            while (val != E_RESULT.OK && counter < 8);

            if (val != E_RESULT.OK)
            {
                return W_COMMAND_RESULT.ERROR;
            }
                

            // The serial number echoed in reply bytes 4 and 5 must equal the one sent, so a reply
            // carrying another block's number is rejected before the status is looked at.
            if (serialNumber != BitConverter.ToUInt16(response, 4))
            {
                logger.Log(this, "CP_SerialNumberError", E_DEBUG_LEVEL.INFO);
                return W_COMMAND_RESULT.ERROR;
            }

            switch (response[3])
            {
                case (byte)W_COMMAND_STATUS.FINISH_SUCCESSFUL:

                    return W_COMMAND_RESULT.OK;

                case (byte)W_COMMAND_STATUS.WRITE_IN_PROCESS:

                    return W_COMMAND_RESULT.BUSY;

                case (byte)W_COMMAND_STATUS.DATA_OBJECT_CODE_MISMATCH:
                    logger.Log(this, "CP_DataObjectCodeMismatch", E_DEBUG_LEVEL.INFO);
                    return W_COMMAND_RESULT.ERROR;

                case (byte)W_COMMAND_STATUS.WRITE_ERROR:
                    logger.Log(this, "CP_WriteError", E_DEBUG_LEVEL.INFO);
                    return W_COMMAND_RESULT.ERROR;

                default:
                    logger.Log(this, "CP_UnknownError", E_DEBUG_LEVEL.INFO);
                    return W_COMMAND_RESULT.ERROR;
            }
            
        }

        /// <summary>
        /// Unlike the other retry loops, a reply that fails verification ends this one at once with
        /// ERROR.
        /// </summary>
        public C_COMMAND_RESULT WriteCCommand()
        {
            E_RESULT val = E_RESULT.FALSE;
            byte[] response;

            byte[] payload = new byte[1];
            int count = 0;

            payload[0] = (byte)((byte)dataObjectCode | (byte)target);
            byte[] command = CreateCommand(COMMAND_TYPE.C_COMMAND, payload);
            do
            {
                if (communicationObj.Write(command, 0, command.Length) == E_RESULT.FALSE)
                    return C_COMMAND_RESULT.ERROR;

                val = ReadAndVerifyResponse(COMMAND_TYPE.C_COMMAND, out response, 0x05);
                count++;

                if (val == E_RESULT.FALSE)
                {
                    return C_COMMAND_RESULT.ERROR;
                }

                // A verified reply with any status other than 0 counts as busy and triggers
                // another send, up to 50 sends in all, after which ERROR is returned.
                if (response[3] == (byte)C_COMMAND_STATUS.FINISH_SUCCESSFUL)
                    return C_COMMAND_RESULT.OK;
                else
                    val = E_RESULT.BUSY;

            } while ((val != E_RESULT.OK) && (count < 50));
            return C_COMMAND_RESULT.ERROR;
        }

        /// <summary>
        /// The payload is the code/target byte, then start address, end address and the 32-bit
        /// checksum at four bytes each. The frame is sent up to 8 times until a verified 9-byte
        /// reply arrives. Only status 2 is logged; any status besides 0, 1, 0xFF and 2 is returned
        /// as ERROR.
        /// </summary>
        public S_COMMAND_RESULT WriteSCommand(UInt32 startAddress, UInt32 endAddress, UInt32 checksum)
        {
            byte[] command, response;

            byte[] payload = new byte[13];
            int counter = 0;
            E_RESULT val = E_RESULT.FALSE;

            payload[0] = (byte)((byte)dataObjectCode | (byte)target);
            

            BitConverter.GetBytes(startAddress).CopyTo(payload, 1);
            BitConverter.GetBytes(endAddress).CopyTo(payload, 5);
            BitConverter.GetBytes(checksum).CopyTo(payload, 9);
            
            command = CreateCommand(COMMAND_TYPE.S_COMMAND, payload);
            do
            {
                if (communicationObj.Write(command, 0, command.Length) == E_RESULT.FALSE)
                    return S_COMMAND_RESULT.ERROR;
                val = ReadAndVerifyResponse(COMMAND_TYPE.S_COMMAND, out response, 0x09);

                counter++;
            }
            while (val != E_RESULT.OK && counter < 8);

            if (val != E_RESULT.OK)
                return S_COMMAND_RESULT.ERROR;

            switch (response[3])
            {
                case (byte)S_COMMAND_STATUS.MATCH:
                    return S_COMMAND_RESULT.OK;

                case (byte)S_COMMAND_STATUS.UNMATCH:
                    return S_COMMAND_RESULT.MISMATCH;

                case (byte)S_COMMAND_STATUS.CHECK_IN_PROCESS:
                    return S_COMMAND_RESULT.BUSY;

                case (byte)S_COMMAND_STATUS.DATA_OBJECT_CODE_MISMATCH:
                    logger.Log(this, "CP_DataObjectCodeMismatch", E_DEBUG_LEVEL.INFO);
                    return S_COMMAND_RESULT.ERROR;

                default:
                    return S_COMMAND_RESULT.ERROR;
            }

        }

        /// <summary>
        /// Like the S command, but with an 11-byte payload whose checksum field is only two bytes.
        /// The loop keeps resending while a verified reply reports busy.
        /// </summary>
        public c_COMMAND_RESULT WritecCommand(UInt32 startAddress, UInt32 endAddress, UInt32 checksum)
        {
            byte[] command, response;

            byte[] payload = new byte[11];
            int counter = 0;
            E_RESULT val = E_RESULT.FALSE;

            payload[0] = (byte)((byte)dataObjectCode | (byte)target);

            BitConverter.GetBytes(startAddress).CopyTo(payload, 1);
            BitConverter.GetBytes(endAddress).CopyTo(payload, 5);
            // Convert.ToUInt16 throws OverflowException for a checksum above 65535, so callers
            // must pass a 16-bit value.
            BitConverter.GetBytes(Convert.ToUInt16(checksum)).CopyTo(payload, 9);

            command = CreateCommand(COMMAND_TYPE.c_COMMAND, payload);

            c_COMMAND_RESULT result = c_COMMAND_RESULT.BUSY;
            do
            {
                if (communicationObj.Write(command, 0, command.Length) == E_RESULT.FALSE)
                    return c_COMMAND_RESULT.ERROR;

                // ReadAndVerifyResponse returns only OK or FALSE, so the else-if below handles
                // every verified reply.
                val = ReadAndVerifyResponse(COMMAND_TYPE.c_COMMAND, out response, 0x07);

                counter++;

                if (val == E_RESULT.FALSE)
                {
                    return c_COMMAND_RESULT.ERROR;
                }
                else if (val == E_RESULT.OK)
                {

                    switch (response[3])
                    {
                        case (byte)c_COMMAND_STATUS.MATCH:
                            result = c_COMMAND_RESULT.OK;
                            break;

                        case (byte)c_COMMAND_STATUS.UNMATCH:
                            result = c_COMMAND_RESULT.MISMATCH;
                            break;

                        case (byte)c_COMMAND_STATUS.CHECK_IN_PROCESS:
                            result = c_COMMAND_RESULT.BUSY;
                            break;

                        case (byte)c_COMMAND_STATUS.DATA_OBJECT_CODE_MISMATCH:
                            logger.Log(this, "CP_DataObjectCodeMismatch", E_DEBUG_LEVEL.INFO);
                            result = c_COMMAND_RESULT.ERROR;
                            break;

                        // An unknown status leaves result at BUSY, so it is retried like a busy
                        // reply.
                        default:
                            break;
                    }


                }
            } while ((result == c_COMMAND_RESULT.BUSY) && (counter < 8));

            // A device still busy after 8 sends is reported as ERROR, never as BUSY.
            if (result == c_COMMAND_RESULT.BUSY)
            {
                return c_COMMAND_RESULT.ERROR;
            }

            return result;
        }

        /// <summary>
        /// The payload is the code/target byte and the 16-bit serial number of the block to read.
        /// Replies vary in length, so they are collected with ReadResponse instead of a fixed-size
        /// read.
        /// </summary>
        public R_COMMAND_RESULT WriteRCommand(ushort serialNumber, out byte[] data)
        {
            byte[] command, response;

            byte[] payload = new byte[3];
            E_RESULT val = E_RESULT.FALSE;

            int counter = 0;

            data = null;

            payload[0] = (byte)((byte)dataObjectCode | (byte)target);
            Array.Copy(BitConverter.GetBytes(serialNumber), 0, payload, 1, 2);

            command = CreateCommand(COMMAND_TYPE.R_COMMAND, payload);

            do
            {
                if (communicationObj.Write(command, 0, command.Length) == E_RESULT.FALSE)
                    return R_COMMAND_RESULT.ERROR;

                // Replies shorter than 7 bytes count as no answer and the frame is resent, up to 8
                // times. A longer reply that fails the prefix, checksum or target check ends the
                // call at once.
                if (ReadResponse(out response) >= 7)
                {
                    if (VerifyCommandAndChecksum(COMMAND_TYPE.R_COMMAND, response) != E_RESULT.OK)
                        return R_COMMAND_RESULT.ERROR;

                    if (VerifyTargetAndDataObjectCode(response[2]) == E_RESULT.FALSE)
                        return R_COMMAND_RESULT.ERROR;

                    val = E_RESULT.OK;
                }

                counter++;

            }
            while (val != E_RESULT.OK && counter < 8);

            if (val != E_RESULT.OK)
                return R_COMMAND_RESULT.ERROR;

            // The data is every byte from offset 6 up to the checksum; for example, a 71-byte
            // reply gives 64 data bytes. It is filled before the status is checked, so it is set
            // even when ERROR or BUSY is returned.
            data = new byte[response.Length - 7];
            Array.Copy(response, 6, data, 0, data.Length);

            switch (response[3])
            {
                case (byte)R_COMMAND_STATUS.FINISH_SUCCESSFUL:
                    return R_COMMAND_RESULT.OK;

                case (byte)R_COMMAND_STATUS.READ_ERROR:
                    logger.Log(this, "CP_ReadError", E_DEBUG_LEVEL.INFO);
                    return R_COMMAND_RESULT.ERROR;

                case (byte)R_COMMAND_STATUS.DATA_OBJECT_CODE_MISMATCH:
                    logger.Log(this, "CP_DataObjectCodeMismatch", E_DEBUG_LEVEL.INFO);
                    return R_COMMAND_RESULT.ERROR;

                case (byte)R_COMMAND_STATUS.READ_IN_PROCESS:
                    return R_COMMAND_RESULT.BUSY;

                default:
                    return R_COMMAND_RESULT.ERROR;
            }
            
        }

        /// <summary>
        /// Sends the a command with an empty payload and expects a 3-byte reply. The loop bound of
        /// 1 allows a single pass, so there is no retry; a failed write gives FALSE.
        /// </summary>
        public E_RESULT WriteaCommand()
        {

            byte[] payload = new byte[0];
            int counter = 0;
            E_RESULT val = E_RESULT.FALSE;

            byte[] command = CreateCommand(COMMAND_TYPE.a_COMMAND, payload);

            do
            {
                logger.Log(this, "UPE_CheckerMode", E_DEBUG_LEVEL.INFO);

                if (communicationObj.Write(command, 0, command.Length) == E_RESULT.FALSE)
                {
                    val = E_RESULT.FALSE;
                }
                else
                {
                    val = ReadAndVerifyResponse(COMMAND_TYPE.a_COMMAND, 3);
                }
                counter++;
            } while (val != E_RESULT.OK && counter < 1);
            return val;
        }
        #region Private Methods

        /// <summary>
        /// Reads exactly length bytes with the port's log messages muted, then checks only the
        /// prefix and checksum. A failed read's result is passed through unchanged, and a bad
        /// checksum returns FALSE_CHECKSUM.
        /// </summary>
        private E_RESULT ReadAndVerifyResponse(COMMAND_TYPE type, int length)
        {
            byte[] data = new byte[length];
                communicationObj.SuppressLogMessage = true;
            E_RESULT result = communicationObj.Read(data);
                communicationObj.SuppressLogMessage = false;
            if (result != E_RESULT.OK)
                return result;

            return VerifyCommandAndChecksum(type, data);
        }

        /// <summary>
        /// Also checks the code/target byte at index 2 and folds every failure, including
        /// FALSE_CHECKSUM and read errors, into FALSE. The retry loops and early exits of the
        /// callers compare against this value.
        /// </summary>
        private E_RESULT ReadAndVerifyResponse(COMMAND_TYPE type, out byte[] payload, int length)
        {
            payload = new byte[length];

            E_RESULT result = E_RESULT.OK;

                communicationObj.SuppressLogMessage = true;
                result = communicationObj.Read(payload);
                communicationObj.SuppressLogMessage = false;
            if (result == E_RESULT.OK)
                result = VerifyCommandAndChecksum(type, payload);

            if (result == E_RESULT.OK)
                result = VerifyTargetAndDataObjectCode(payload[2]);

            if (result != E_RESULT.OK)
                return E_RESULT.FALSE;

            return result;
        }

        /// <summary>
        /// Masks the byte with each BITMASK and compares each part with this instance's target and
        /// object code. The first mismatch is logged and returns FALSE.
        /// </summary>
        private E_RESULT VerifyTargetAndDataObjectCode(byte b)
        {
            if ((b & (byte)TARGET.BITMASK) != (byte)target)
            {
                logger.Log(this, "CP_TargetMismatch", E_DEBUG_LEVEL.INFO);
                return E_RESULT.FALSE;
            }

            if ((b & (byte)DATA_OBJECT_CODE.BITMASK) != (byte)dataObjectCode)
            {
                logger.Log(this, "CP_DataObjectCodeMismatch", E_DEBUG_LEVEL.INFO);
                return E_RESULT.FALSE;
            }

            return E_RESULT.OK;
        }

        private E_RESULT VerifyCommandAndChecksum(COMMAND_TYPE type, byte[] data)
        {
            
            // Replies start directly with the two command bytes, without the length byte that
            // requests carry. A reply too short for them and a checksum fails.
            if (data.Length <= commands[type].Length)
                return E_RESULT.FALSE;

            // The prefix is compared byte by byte; a mismatch returns FALSE without logging.
            for (int i = 0; i < commands[type].Length; i++)
            {
                if (data[i] != commands[type][i])
                {
                    return E_RESULT.FALSE;
                }
             }

            // The checksum covers every byte before the last. Example: a 3-byte reply '!', 'U', c
            // passes only when c is 0xFF - (0x21 + 0x55) = 0x89.
            byte[] withoutChecksum = new byte[data.Length - 1];
            Array.Copy(data, withoutChecksum, data.Length - 1);
            return (data[data.Length - 1] == CreateChecksum(withoutChecksum)) ? E_RESULT.OK : E_RESULT.FALSE_CHECKSUM;
        }

        /// <summary>
        /// Frame layout: a length byte, the two command bytes, the payload and then the checksum.
        /// The length byte counts everything after itself, checksum included.
        /// </summary>
        private byte[] CreateCommand(COMMAND_TYPE type, byte[] payload)
        {
            byte[] buffer = new byte[commands[type].Length + payload.Length + 2];
            Array.Copy(commands[type], 0, buffer, 1, commands[type].Length);
            Array.Copy(payload, 0, buffer, 1 + commands[type].Length, payload.Length);

            // Example: the a command with an empty payload becomes 0x03, 0x21, 0x61 and a checksum
            // of 0xFF - 0x85 = 0x7A.
            buffer[0] = (byte)(buffer.Length - 1);
            // The last slot is still zero when the checksum is taken, so summing the whole buffer
            // equals summing every byte before it, length byte included.
            buffer[buffer.Length - 1] = CreateChecksum(buffer);

            return buffer;
        }

        /// <summary>
        /// Collects single bytes until the first read that is not OK, so the reply length is set by
        /// when the incoming bytes stop, not by a length field. Returns the count, and 0 means
        /// nothing arrived.
        /// </summary>
        private int ReadResponse(out byte[] data)
        {
            List<byte> response = new List<byte>();

            E_RESULT readResult = E_RESULT.FALSE;
            byte[] byteRead = new byte[1];
                communicationObj.SuppressLogMessage = true;
            do
            {
                readResult = communicationObj.Read(byteRead);
                if (readResult == E_RESULT.OK)
                    response.Add(byteRead[0]);
            } while (readResult == E_RESULT.OK);
                communicationObj.SuppressLogMessage = false;

            data = response.ToArray();

            return response.Count;
        }

        /// <summary>
        /// Returns the one's complement of the low byte of the byte sum. Adding the result to that
        /// low byte always gives 0xFF.
        /// </summary>
        private byte CreateChecksum(byte[] data)
        {
            uint sum = 0x00000000;

            for (int i = 0; i < data.Length; i++)
                sum += data[i];

            return (byte)(0xFF - (sum % 0x100));
        }

        #endregion
        
        /// <summary>
        /// Closes the port and passes on the communication object's result; Init opens the port
        /// again if it is closed.
        /// </summary>
        public E_RESULT Cleanup()
        {
            return communicationObj.Close();
        }
    }
}
