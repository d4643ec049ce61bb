using System;
using System.Linq;
using DataProtocol.Exceptions;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Communication;
using DataProtocol.Parser;
using System.IO.Ports;
using System.Text;
using System.Data;
using DataProtocol.Resource;

namespace DataProtocol.Protocol
{
    /// <summary>
    /// Public class CProtocolRamMonitorShiga.
    /// Implements the IProtocolRamMonitorShiga interface.
    /// </summary>
	public class CProtocolRamMonitorShiga : IProtocolRamMonitorShiga
	{
		private ICommunication CommunicationObj;
        private CLogger Logger;
        private const int initTimeout = 30;

        /// <summary>
        /// Protocol constructor.
        /// </summary>
        /// <param name="_Communication">Communication object.</param>
        /// <param name="_Logger">Logger object.</param>
        public CProtocolRamMonitorShiga(ICommunication _Communication, CLogger _Logger) 
		{
			CommunicationObj = _Communication;
            this.Logger = _Logger;
        }

        /// <summary>
        /// Protocol init. Cheicks, if interface is open. If not open interface. Checks and set correct interface parameters for P series.
        /// </summary>
        /// <returns>E_RESULT.OK if init successful, E_RESULT.FALSE if init was not successful.</returns>
        public E_RESULT ProtocolInit()
        {            
            E_RESULT _result = E_RESULT.OK;
            
            if (!CommunicationObj.IsOpen())
            {
                _result = CommunicationObj.Open();
            }

            // The port is set to 2400 baud, 8 data bits, even parity and two stop bits, after
            // opening. The settings are applied even when Open failed, and that failure is still
            // returned.
            CommunicationObj.Settings = new CSerialPortSettings(2400, 8, StopBits.Two, Parity.Even, Handshake.None);

            return _result;
        }

        /// <summary>
        /// Protocol function for deletion processing OFF of program execution side.
        /// </summary>
        /// <returns>E_RESULT.OK if writing successful, E_RESULT.FALSE if writing was not successful.</returns>
        public E_RESULT ProtocolEEPROMWriteInitCommand()
        {
            return SendCommandData(commands.write, (uint)AddressConstant.Deletion_Addr, 0x00);
        }

        /// <summary>
        /// Protocol function for deletion processing confirmation of program execution side. 
        /// </summary>
        /// <returns>True if confimation was succesful, false if confirmation was not successful.</returns>
        public bool ProtocolInitCompleteCommand()
        {
            // One polling round: returns false while the device answers "BY", so callers can
            // repeat the call until it returns true. Any other answer throws.
            if (ProtocolEEPROMWriteInitCommandPolling() == E_RESULT.OK)
            {
                E_RESULT pollingResult = ProtocolEEPROMReadInitCommandPollingResult();
                if (pollingResult == E_RESULT.OK)
                {
                    return true;
                }
                else if (pollingResult == E_RESULT.BUSY)
                {
                    return false;
                }
                else
                {
                    throw new DUAException("Failed to get the correct response for delete processing confirmation command.");
                }
            }
            else
            {
                throw new DUAException("Failed to execute delete processing confirmation command.");
            }
        }

        /// <summary>
        /// Protocol EEPROM write.
        /// </summary>
        /// <param name="addr">Address where data shall be written</param>
        /// <param name="data">Unsigned 8-bit unteger.</param>
        /// <returns>E_RESULT.OK if writing successful, E_RESULT.FALSE if writing was not successful.</returns>
        public virtual E_RESULT ProtocolEEpromWrite(uint addr, byte data)
        {
            return SendCommandData(commands.write, addr, data);
        }

        /// <summary>
        /// Protocol EEPROM read.
        /// </summary>
        /// <param name="addr">EEPROM address</param>
        /// <returns>Unsigned 8-bit unteger from EEPROM.</returns>
        public byte[] ProtocolEEPROMRead(uint addr)
        {
            byte[] Data = null;
            
            E_RESULT _result = SendCommandData(commands.read, addr, 0x00);
            // The EEPROM_content response is read only after an ACK. A failed ACK throws, and a
            // bad response frame throws from the check itself.
            if (E_RESULT.OK == _result)
            {
                Data = ReadAndCheckResponse(commands.EEPROM_content, addr);
            }

            if (E_RESULT.OK != _result)
            {
                Logger.Log(this, "UPERM_ReadFailed", addr.ToString("X6"), E_DEBUG_LEVEL.INFO);
                throw new DUAGetResponseException("Could not read EEPROM value at address " + addr.ToString());
            }

            return Data;
        }

        /// <summary>
        /// Protocol SW version read.
        /// </summary>
        /// <param name="readInfoData">Output parameter with read version number.</param>
        /// <returns>E_RESULT.OK if version out successful, E_RESULT.FALSE if version out was not successful.</returns>
        public E_RESULT ReadInfo(ref ushort readInfoData)
        {
            // Logging is muted for the version read. If ReadAndCheckResponse throws, it stays
            // muted, because the reset is not in a finally block.
            CommunicationObj.SuppressLogMessage = true;
            byte[] response = null;

            E_RESULT _result = SendCommandData(commands.softwareID, (uint) AddressConstant.V_Addr, 0x00);
            if (E_RESULT.OK == _result)
            {
                response = ReadAndCheckResponse(commands.softwareID, (uint)AddressConstant.V_Addr);
                // The two returned bytes are little-endian, so {0x12, 0x0C} gives 0x0C12.
                readInfoData = (ushort)(response[0] + (response[1]<<8));
            }

            CommunicationObj.SuppressLogMessage = false;
            return _result;
        }

        /// <summary>
        /// Read the information of the firmware from target extended.
        /// </summary>
        /// <param name="readInfoData">Firmware Version Number</param>
        /// <returns>E_RESULT.OK if successful, otherwise error</returns>
        public E_RESULT ReadInfoExt(ref uint readInfoData)
        {
            CommunicationObj.SuppressLogMessage = true;
            byte[] response = null;
            E_RESULT _result = E_RESULT.OK;
            UInt32 V = 0;
            ushort Vx = 0;

            // The version is read in two halves: VS_1 supplies the upper 16 bits and VS_2 the
            // lower 16 bits. 0x0001 and 0x0203 make 0x00010203.
            _result = SendCommandData(commands.softwareID, (uint)AddressConstant.VS_1_Addr, "0M");
            if (E_RESULT.OK == _result)
            {
                response = ReadAndCheckResponse(commands.softwareID, (uint)AddressConstant.VS_1_Addr);
                Vx = (ushort)(response[0] + (response[1] << 8));
                V = ((uint)Vx) << 16;
            }

            // The second half is asked for only if the first send was acknowledged. On failure,
            // readInfoData keeps whatever halves were gathered before.
            if (E_RESULT.OK == _result)
            {
                _result = SendCommandData(commands.softwareID, (uint)AddressConstant.VS_2_Addr, "0M");
                if (E_RESULT.OK == _result)
                {
                    response = ReadAndCheckResponse(commands.softwareID, (uint)AddressConstant.VS_2_Addr);
                    Vx = (ushort)(response[0] + (response[1] << 8));
                    V |= Vx;
                }
            }

            // Logging is turned back on only on the paths that return. An exception from
            // ReadAndCheckResponse leaves it muted.
            readInfoData = V;
            CommunicationObj.SuppressLogMessage = false;
            return _result;
        }

        /// <summary>
        /// Protocol RAM read.
        /// </summary>
        /// <param name="startCode">0x01: RAM0 writing, 0x07: RAM1 writing</param>
        /// <param name="addr">Starting address</param>
        /// <param name="length">Length of data</param>
        /// <returns>Unsigned 8-bit unteger from RAM.</returns>
        public byte[] ReadFromRam(byte startCode, byte addr, uint length)
        {
            if ((0x01 != startCode) && (0x07 != startCode))
            {
                throw new ArgumentException(string.Format("Invalid startcode given ({0}). Allowed startcode are 0x01 and 0x07.", startCode));
            }
            // The start code selects the RAM area. Each following byte sent is an address, and the
            // single byte that comes back is the data stored there.
            byte[] readFromStartCode = { startCode };
            CProtocolHelper.WriteBytes(CommunicationObj, readFromStartCode, 0, 0);
            byte termCode = CProtocolHelper.ReadNumberOfBytes(CommunicationObj, 1, 0)[0];

            byte[] returnData = new byte[length];
            for (int i = 0; i < length; i++)
            {
                // The address wraps within one byte, so reading from 0xFE with length 4 covers
                // 0xFE, 0xFF, 0x00, 0x01.
                byte[] ramAddress = { (byte)(addr + i) };
                CProtocolHelper.WriteBytes(CommunicationObj, ramAddress, 0, 0);
                termCode = CProtocolHelper.ReadNumberOfBytes(CommunicationObj, 1, 0)[0];

                returnData[i] = termCode;
            }
            return returnData;
        }

        /// <summary>
        /// Protocol SW version read. Not supported by this protocol.
        /// </summary>
        /// <param name="Data">Output parameter with read version number.</param>
        /// <returns>Never returns; always throws NotSupportedException.</returns>
        public E_RESULT ReadSWVersion(out byte[] Data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Protocol clean up. Checkes if interface is closed. If interface is opened, interface is closed. If interface closing fails, E_RESULT is E_RESULT.FALSE.
        /// </summary>
        /// <returns>E_RESULT.OK if function successful, E_RESULT.FALSE if function was not successful.</returns>
        public E_RESULT CleanUp()
        {
            if (CommunicationObj.IsOpen() && CommunicationObj.Close() == E_RESULT.FALSE)
            {
                    return E_RESULT.FALSE;
            }
            return E_RESULT.OK;
        }

        /// <summary>
        /// Creates checksum
        /// </summary>
        /// <param name="data">Data to create checksum for.</param>
        /// <returns>Created Checksum.</returns>
        protected byte CreateChecksum(byte[] data)
        {
            // The sum is of bytes modulo 256, for example 0x59 + 0x30 + 0x30 = 0xB9.
            uint sum = 0;

            foreach (byte b in data)
            {
                sum += b;
            }
            sum %= 0x100;

            return (byte)sum;
        }

        /// <summary>
        /// Check for either an ACK or a NAK after a write.
        /// </summary>
        /// <returns>E_RESULT.OK if ACK is received, E_RESULT.FALSE if NAK is received.</returns>
        private E_RESULT CheckAck()
		{
			byte[] checkACKResponse = new byte[1];

            if (E_RESULT.OK != CommunicationObj.Read(checkACKResponse))
            {
                return E_RESULT.FALSE;
            }
            // Any byte other than ACK counts as failure, not only NAK.
            if ((byte)commands.ACK != checkACKResponse[0])
			{
				return E_RESULT.FALSE;
			}

			return E_RESULT.OK;
		}

        /// <summary>
        /// EEPROM read command polling.
        /// </summary>
        /// <returns>E_RESULT.OK if ACK is received, E_RESULT.FALSE if NAK is received.</returns>
        private E_RESULT ProtocolEEPROMWriteInitCommandPolling()
        {
            Logger.Log(this, ".", false);
            return SendCommandData(commands.read, (uint)AddressConstant.DelConfirm_Addr, 0x00);
        }

        /// <summary>
        /// EEPROM read command polling result.
        /// </summary>
        /// <returns>E_RESULT.OK if EEPROM read is ok. E_RESULT.BUSY if EEPROM is busy or E_RESULT.FALSE if EEPROM read has failed.</returns>
        private E_RESULT ProtocolEEPROMReadInitCommandPollingResult()
        {
            E_RESULT responseResult = E_RESULT.OK;


            byte[] responseData = ReadAndCheckResponse(commands.EEPROM_content, (uint)AddressConstant.DelConfirm_Addr);

            if (responseData[0] == 'O' && responseData[1] == 'K')
            {
                responseResult = E_RESULT.OK;
            }
            else if (responseData[0] == 'B' && responseData[1] == 'Y')
            {
                responseResult = E_RESULT.BUSY;
            }
            else
            {
                responseResult = E_RESULT.FALSE;
            }

            return responseResult;
        }

        /// <summary>
        /// Data send command to device.
        /// </summary>
        /// <param name="inputCommand">Command to device.</param>
        /// <param name="addr">Address the data should be written to or read from</param>
        /// <param name="data">Can be 1 or 2 letters. Can be E,W,L for WRITE or can be 00-FF of Data to be written.</param>
        /// <returns>E_RESULT.OK if operation successful, E_RESULT.FALSE if operation was not successful.</returns>
        private E_RESULT SendCommandData(commands inputCommand, uint addr, byte data)
		{
            E_RESULT responseResult;
            byte[] Request = new byte[9];
            
            responseResult = CreateByteFrame(inputCommand, addr, data, ref Request);
            if (E_RESULT.OK != responseResult)
            {
                return responseResult;
            }

            CProtocolHelper.WriteBytes(CommunicationObj, Request, 0, Request.Length);
			responseResult = CheckAck();
            
            return responseResult;
        }

        /// <summary>
        /// Creates bytearray of data that can be sent to the device.
        /// </summary>
        private E_RESULT CreateByteFrame(commands command, uint addr, byte data, ref byte[] DataStream)
        {
            E_RESULT responseResult = E_RESULT.OK;
            // An address above 24 bits gives FALSE, but the frame is still built from the low
            // three bytes; the caller sees FALSE and sends nothing.
            if (addr > 0xFFFFFF) 
            {
                responseResult = E_RESULT.FALSE;
            }
            char addrMSB = (char)((addr >> 16) & 0xFF);
            char addrMIDDLE = (char)(addr >> 8 & 0xFF);
            char addrLSB = (char)(addr & 0xFF);
            string dataString = string.Format("{0:X2}", data);
            char cDataMSB = dataString[0];
            char cDataLSB = dataString[1];

            // The frame is 9 bytes: STX, command, three raw address bytes high to low, the two hex
            // digits of data with the low digit first, checksum, ETX. For data 0x3A the digit
            // bytes are '3' and 'A', sent as 'A' then '3'.
            DataStream = new byte[9] {0x00, (byte)command,  
                                      (byte)addrMSB, (byte)addrMIDDLE, (byte)addrLSB, 
                                      (byte)cDataLSB, 
                                      (byte)cDataMSB,
                                      0x00, 0x00};


            // The checksum is taken while bytes 0, 7 and 8 are still zero, so it covers only
            // command, address and data. STX and ETX are set afterwards and must stay out of the
            // sum.
            DataStream[7] = CreateChecksum(DataStream);
            DataStream[0] = (byte)commands.STX;
            DataStream[8] = (byte)commands.ETX;

            return responseResult;
        }

        /// <summary>
        /// Data send command to device.
        /// </summary>
        /// <param name="inputCommand">Command to device.</param>
        /// <param name="addr">Address the data should be written to or read from</param>
        /// <param name="data">Can be 1 or 2 letters. Can be E,W,L for WRITE or can be 00-FF of Data to be written.</param>
        /// <returns>E_RESULT.OK if operation successful, E_RESULT.FALSE if operation was not successful.</returns>
        private E_RESULT SendCommandData(commands inputCommand, uint addr, string data)
        {
            E_RESULT responseResult;
            byte[] Request = new byte[9];

            responseResult = CreateByteFrame(inputCommand, addr, data, ref Request);
            if (E_RESULT.OK != responseResult)
            {
                return responseResult;
            }

            CProtocolHelper.WriteBytes(CommunicationObj, Request, 0, Request.Length);
            responseResult = CheckAck();

            return responseResult;
        }

        /// <summary>
        /// Data send command to device.
        /// </summary>
        /// <param name="command">Command to device.</param>
        /// <param name="addr">Address the data should be written to or read from</param>
        /// <param name="data">Can be lower case letter.</param>
        /// <returns>E_RESULT.OK if operation successful, E_RESULT.FALSE if operation was not successful.</returns>
        private E_RESULT CreateByteFrame(commands command, uint addr, string data, ref byte[] DataStream)
        {
            E_RESULT responseResult = E_RESULT.OK;
            if (addr > 0xFFFFFF)
            {
                responseResult = E_RESULT.FALSE;
            }
            char addrMSB = (char)((addr >> 16) & 0xFF);
            char addrMIDDLE = (char)(addr >> 8 & 0xFF);
            char addrLSB = (char)(addr & 0xFF);

            // The string must hold at least two characters; data[0] goes to byte 5 and data[1] to
            // byte 6, with no reversal as in the byte overload.
            DataStream = new byte[9] {0x00, (byte)command,  
                                      (byte)addrMSB, (byte)addrMIDDLE, (byte)addrLSB, 
                                      (byte)data[0], 
                                      (byte)data[1],
                                      0x00, 0x00};


            DataStream[7] = CreateChecksum(DataStream);
            DataStream[0] = (byte)commands.STX;
            DataStream[8] = (byte)commands.ETX;

            return responseResult;
        }

        /// <summary>
        /// Checks response data. If checks passes, then function returns response results. If checks has errors, function throws exceptions.
        /// </summary>
        /// <param name="outputCommand">Command to device.</param>
        /// <param name="addr">Address the data should be written to or read from</param>
        /// <returns>Unsigned 8-bit unteger.</returns>
        private byte[] ReadAndCheckResponse(commands outputCommand, uint addr)
        {
            byte[] RxBuffer = CProtocolHelper.ReadNumberOfBytes(CommunicationObj, 9, 0);

            CheckByteFrame(outputCommand, ref RxBuffer);

            return ExtractData(outputCommand, addr, RxBuffer);
        }

        /// <summary>
        /// Checks byte frame. If checks passes, then function extracts the beginning and trailing bytes. If checks doesn't pass, throws exception.
        /// </summary>
        /// <param name="byteFrame">Collected data from received byteframe.</param>
        private void CheckByteFrame(commands expectedCommand, ref byte[] byteFrame)
        {
            if (((byte)commands.STX != byteFrame[(int)FrameBitPosition.pos_STX]) || ((byte)commands.ETX != byteFrame[(int)FrameBitPosition.pos_ETX]))
            {
                throw new DUAGetResponseException("STX/ETX byte not detected");
            }
            // STX and ETX are zeroed, and later the received checksum byte too, so that the sum is
            // recomputed over the same bytes the sender summed. This changes the caller's buffer.
            byteFrame[(int)FrameBitPosition.pos_STX] = 0x00;
            byteFrame[(int)FrameBitPosition.pos_ETX] = 0x00;

            if (byteFrame[(int)FrameBitPosition.pos_command] != (byte)expectedCommand)
            {
                throw new DUAGetResponseException("Command byte not correct");
            }

            byte crcRxed = byteFrame[(int)FrameBitPosition.pos_CRC];
            byteFrame[(int)FrameBitPosition.pos_CRC] = 0;
            byte crcCalc = CreateChecksum(byteFrame);

            if (crcRxed != crcCalc)
            {
                throw new DUAGetResponseException("CRC byte not correct");
            }
        }

        /// <summary>
        /// Extracts data from received byte frame.
        /// </summary>
        /// <param name="outputCommand">Command to device.</param>
        /// <param name="address">Address the data should found from received response.</param>
        /// <param name="byteFrame">Collected data from received byteframe.</param>
        /// <returns>Unsigned 8-bit unteger.</returns>
        private byte[] ExtractData(commands outputCommand, uint address, byte[] byteFrame)
        {
            byte[] returnData = new byte[0];
            if (outputCommand == commands.softwareID)
            {
                byte[] rawBytes = new byte[4];

                // Bytes 2 to 5 carry four hex characters sent low digit first. They are reversed
                // into reading order, then parsed as a 16-bit hex number. Characters "21C0"
                // reverse to "0C12", giving 0x0C12, returned little-endian as {0x12, 0x0C}.
                Buffer.BlockCopy(byteFrame, (int)FrameBitPosition.pos_addr, rawBytes, 0, 4);
                Array.Reverse(rawBytes);
                // Convert.ToInt16 throws FormatException on non-hex characters. Values from 8000
                // to FFFF parse as negative, but only the two low bytes are kept, so the bit
                // pattern survives.
                byte[] finalBytes = BitConverter.GetBytes((int)Convert.ToInt16(System.Text.Encoding.UTF8.GetString(rawBytes, 0, 4), 16));
                returnData = new byte[2];
                Buffer.BlockCopy(finalBytes, 0, returnData, 0, 2);
            }
            else if (outputCommand == commands.EEPROM_content)
            {
                // For the deletion-confirmation address the two data characters are returned
                // as-is, after the reversal, so the caller can compare them with "OK" or "BY".
                if (address == (uint)AddressConstant.DelConfirm_Addr)
                {
                    byte[] rawBytes = new byte[2];

                    Buffer.BlockCopy(byteFrame, (int)FrameBitPosition.pos_data, rawBytes, 0, 2);
                    Array.Reverse(rawBytes);

                    returnData = new byte[2];
                    Buffer.BlockCopy(rawBytes, 0, returnData, 0, 2);
                }
                else
                {
                    byte[] rawBytes = new byte[2];

                    Buffer.BlockCopy(byteFrame, (int)FrameBitPosition.pos_data, rawBytes, 0, 2);
                    Array.Reverse(rawBytes);

                    // "CL" and "NG" come back as special values in place of hex digits and are
                    // raised as DUASpecialValueException before hex parsing is tried.
                    string checkString = System.Text.Encoding.UTF8.GetString(rawBytes, 0, 2);
                    if (checkString == "CL")
                    {
                        throw new DUASpecialValueException("CL");
                    }
                    if (checkString == "NG")
                    {
                        throw new DUASpecialValueException("NG");
                    }

                    try
                    {
                        returnData = new byte[1] { Convert.ToByte(checkString, 16) };
                    }
                    catch
                    {
                        Logger.Log(this, Strings.DataConversionError);
                        throw;
                    }
                }
            }
            return returnData;
        }

        /// <summary>
        /// Enumeration for command byte in command frame.
        /// </summary>
        public enum commands
        {
            read        = 0x58,
            write       = 0x59,
            softwareID  = 0x56,
            STX         = 0x02,
            ETX         = 0x03,
            ACK         = 0x06,
            EEPROM_content = 0x5A,
            /// <summary>
            /// init shares the value 0x59 with write.
            /// </summary>
            init = 0x59
        };

        /// <summary>
        /// Enumeration for data bytepositions in byteframe.
        /// </summary>
        public enum FrameBitPosition
        {
            /// <summary>
            /// The ACK and STX positions are both index 0: an ACK is a single byte, and a frame
            /// begins with STX.
            /// </summary>
            pos_ACK     = 0x00,
            pos_STX     = 0x00,
            pos_command = 0x01,
            pos_addr    = 0x02,
            pos_data    = 0x05,
            pos_CRC     = 0x07,
            pos_ETX     = 0x08
        };

        /// <summary>
        /// Enumeration for address bytes.
        /// </summary>
        public enum AddressConstant
        {
            /// <summary>
            /// These values are three ASCII characters packed high to low and sent as the raw
            /// address bytes.
            /// </summary>
            V_Addr                  = 0x303030,         //byte[2]
            DelConfirm_Addr         = 0x437230,         //byte[2]
            Deletion_Addr           = 0x5A6530,         //byte[1]
            VS_1_Addr               = 0x533130,         //byte[2]
            VS_2_Addr               = 0x533230          //byte[2]

        }
    }
}
