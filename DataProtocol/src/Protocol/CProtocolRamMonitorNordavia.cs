/*
 * Drives a device over a serial ICommunication link with a request/reply protocol. Most operations
 * come in pairs: a send method builds a frame through SendCommand and writes it, and a matching
 * _Result or Check...Ack method reads the reply through ReadCommandData. ReadCommandData checks
 * the echoed command, the optional subcommand and the checksum, then copies out a fixed number of
 * data bytes. Nothing here links a send to its reply, so callers must read each reply before
 * issuing the next command. Reads are retried only on TIMEOUT, and most failures come back as
 * E_RESULT.FALSE, while the clock methods throw. Log output on the link is suppressed around every
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using System.Threading;

namespace DataProtocol.Protocol
{
  /// <summary>
  /// Command/response protocol in which every frame is a length byte, a command, an optional
  /// subcommand, data and a checksum, with the checksum computed by this class's own rule.
  /// </summary>
  public class CProtocolRamMonitorNordavia : IProtocolRamMonitorNordavia
  {
    /// <summary>
    /// Holds the U command frame built by ProtocolEEPROMWriteUCommand; no other method here touches
    /// it.
    /// </summary>
    protected byte[] DataStream;
    /// <summary>
    /// The link every frame is written to and read from; ProtocolInit opens it and CleanUp closes
    /// it.
    /// </summary>
    protected ICommunication CommunicationObj;
    protected CLogger Logger;

    /// <summary>
    /// Command bytes, sent as the second frame byte and expected back as the first reply byte.
    /// flashContr carries both the older operation-code frames and the NVM subcommand frames.
    /// </summary>
    public enum commands
    {
      initEeprom = 0x43,
      writeEeprom = 0x45,
      writeRam = 0x46,
      initEepromCompletion = 0x47,
      read1Byte = 0x49,
      flashContr = 0x4B,   
      softwareExtID = 0x4C,
      readFromRam = 0x52,
      softwareID = 0x56,
      checkerMode = 0x61,
      read16Bytes = 0x65,
      softwareVersion = 0x7A,
      realTimeClock = 0x72,
      readRam32bit = 0x3C,
      writeRam32bit = 0x3E
    }

    /// <summary>
    /// First data byte of a realTimeClock frame, selecting whether the clock is read or written.
    /// </summary>
    private enum realClockAction : byte
    {
      read = 0x00,
      write = 0x01
    }

    /// <summary>
    /// Subcommand bytes sent after flashContr by the NVM methods. In replies they are matched
    /// against the second byte.
    /// </summary>
    public enum subCommands
    {
      initRequest = 0x04,
      initResponse = 0x05,
      write = 0x06,
      read = 0x07,
      crcRequest = 0x08,
      crcResponse = 0x09
    }

    /// <summary>
    /// Only stores the link and logger; nothing is opened until ProtocolInit.
    /// </summary>
    public CProtocolRamMonitorNordavia( ICommunication _Communication, CLogger _Logger )
    {
      this.CommunicationObj = _Communication;
      this.Logger = _Logger;
    }

    /// <summary>
    /// Opens the link only when it is closed, then selects 9600 baud, 8 data bits, even parity and
    /// one stop bit.
    /// </summary>
    public E_RESULT ProtocolInit()
    {
      E_RESULT result = E_RESULT.OK;

      if( CommunicationObj.IsOpen() == false )
      {
        result = CommunicationObj.Open();
      }

      // The settings are assigned after Open, and even when Open failed; the returned result
      // reflects only Open.
      CommunicationObj.Settings = new CSerialPortSettings(
                  9600, // Flash Software Version : 9600, EEPROM Software Version : 56000
                  8,
                  System.IO.Ports.StopBits.One,
                  System.IO.Ports.Parity.Even,
                  System.IO.Ports.Handshake.None
                 );

      return result;
    }

    /// <summary>
    /// Example: addr 0x1234 and data 0xAA give the frame 05 45 34 12 AA C5, where 0xC5 is 255 minus
    /// (314 mod 256). The ack is read separately with CheckWriteEepromAck.
    /// </summary>
    public virtual E_RESULT ProtocolEEpromWrite( UInt32 addr, byte data )
    {
      // Only the low 16 bits of addr are sent, low byte first.
      byte[] content = new byte[3] { (byte)addr, (byte)( addr >> 8 ), data };

      return SendCommand( (byte)commands.writeEeprom, content );
    }

    /// <summary>
    /// The expected ack is two bytes: the writeEeprom byte and its checksum, with no data.
    /// </summary>
    public E_RESULT CheckWriteEepromAck( int retryTimeout = 1 )
    {
      return CommandAckChecking( (byte)commands.writeEeprom, retryTimeout );
    }

    /// <summary>
    /// Sends softwareID and reads a 2-byte reply with a single read attempt. readInfoData is left
    /// unchanged when either step fails.
    /// </summary>
    public E_RESULT ReadInfo( ref UInt16 readInfoData )
    {
      CommunicationObj.SuppressLogMessage = true;

      E_RESULT result = E_RESULT.OK;

      result = ReadSoftwareID_Send();

      if( result == E_RESULT.OK )
      {
        byte[] receivedData;

        result = ReadSoftwareID_Result( out receivedData );

        if( result == E_RESULT.OK )
        {
          // The two reply bytes are read as a little-endian value.
          readInfoData = (UInt16)( receivedData[0] + ( receivedData[1] << 8 ) );
        }
      }

      CommunicationObj.SuppressLogMessage = false;
      return result;
    }
    /// <summary>
    /// Same exchange as ReadInfo but with softwareExtID and a 4-byte reply. Example: reply bytes 78
    /// 56 34 12 give 0x12345678.
    /// </summary>
    public E_RESULT ReadInfoExt( ref UInt32 readInfoData )
    {
      CommunicationObj.SuppressLogMessage = true;

      E_RESULT result = E_RESULT.OK;

      result = ReadSoftwareExtID_Send();

      if( result == E_RESULT.OK )
      {
        byte[] receivedData;

        result = ReadSoftwareExtID_Result( out receivedData );

        if( result == E_RESULT.OK )
        {
          // The four reply bytes are read as a little-endian value.
          readInfoData = (UInt32)( receivedData[0] + ( receivedData[1] << 8 ) + ( receivedData[2] << 16 ) + ( receivedData[3] << 24 ) );
        }
      }

      CommunicationObj.SuppressLogMessage = false;
      return result;
    }
    /// <summary>
    /// Sends only the low 16 bits of addr, low byte first; the reply is read with
    /// Read1bCommand_Result.
    /// </summary>
    public E_RESULT Read1bCommand_Send( UInt32 addr )
    {
      byte[] content = new byte[2] { (byte)addr, (byte)( addr >> 8 ) };
      return SendCommand( (byte)commands.read1Byte, content );
    }
    /// <summary>
    /// Expects the read1Byte byte, one data byte and a checksum.
    /// </summary>
    public E_RESULT Read1bCommand_Result( out byte[] Data, int retryTimeout = 1 )
    {
      return ReadCommandData( (byte)commands.read1Byte, out Data, 1, retryTimeout );
    }

    /// <summary>
    /// Sends initEeprom with no data, as the frame 02 43 BA, then waits for its ack. A failed write
    /// returns at once; a failed ack costs one second inside CheckInitCommandAck.
    /// </summary>
    public E_RESULT ProtocolEEPROMWriteInitCommand( int retryTimeout = 1 )
    {
      
      // With retryLoop fixed at 1 the init command is sent once; retryTimeout affects only the ack
      // read.
      int retryLoop = 1;
      E_RESULT result = E_RESULT.FALSE;

      int trialNo = 0;
      do
      {

        this.Logger.Log( this, ".", false );

        result = SendCommand( (byte)commands.initEeprom, new byte[0] );

        if( result != E_RESULT.OK )
        {
          return result;
        }

        result = CheckInitCommandAck( retryTimeout );

        trialNo++;
      }
      while( result != E_RESULT.OK && trialNo < retryLoop );

      return result;
    }
    /// <summary>
    /// Returns the status byte the board reports. It returns INIT_STATUS.FALSE when the send fails
    /// or when the reply is not read correctly. A BUSY reply counts as a successful read, so BUSY
    /// itself is returned to the caller.
    /// </summary>
    public INIT_STATUS ProtocolEEPROMInitCompletionCommand( int retryTimeout = 1 )
    {
      E_RESULT result = E_RESULT.FALSE;

      INIT_STATUS initStatus = INIT_STATUS.FALSE;

      result = SendCommand( (byte)commands.initEepromCompletion, new byte[0]);

      // The completion command is sent only once. Retries re-read the reply, and each read that
      // fails sleeps for one second.
      int trialNo = 0;

      do
      {
        if( result != E_RESULT.OK )
        {
          return INIT_STATUS.FALSE;
        }

        result = this.CheckInitCompletionCommandAck( out initStatus, 1 );

        trialNo++;
      } while( result != E_RESULT.OK && trialNo < retryTimeout );

      return initStatus;
    }

    /// <summary>
    /// The frame length byte is data.Length plus 4; for example, 3 data bytes give a length of 7.
    /// </summary>
    public E_RESULT ProtocolRamWrite( int addr, byte[] data )
    {
      // The address is truncated to 16 bits and serialized in host byte order, which is low byte
      // first on x86.
      byte[] content = BitConverter.GetBytes( (Int16)addr );
      content = content.Concat( data ).ToArray();

      return SendCommand( (byte)commands.writeRam, content );
    }

    /// <summary>
    /// Expects a bare ack: the writeRam byte and a checksum.
    /// </summary>
    public E_RESULT CheckRamWriteAck( int retryTimeout = 1 )
    {
      return CommandAckChecking( (byte)commands.writeRam, retryTimeout );
    }

    /// <summary>
    /// Sends only the address, encoded as in ProtocolRamWrite; no byte count is sent.
    /// </summary>
    public E_RESULT ReadRAMCommand_Send( int addr )
    {
      byte[] content = BitConverter.GetBytes( (Int16)addr );

      return SendCommand( (byte)commands.readFromRam, content );
    }

    public E_RESULT ReadRAMCommand_Result( out byte[] Data, int retryTimeout = 1 )
    {
      // The RAM read always expects 16 data bytes, whatever the request.
      return ReadCommandData( (byte)commands.readFromRam, out Data, 16, retryTimeout );
    }

    /// <summary>
    /// With the 4-byte address, the frame length byte is data.Length plus 6.
    /// </summary>
    public E_RESULT ProtocolRamWrite32bit( int addr, byte[] data )
    {
      // The full 32-bit address is sent in host byte order.
      byte[] content = BitConverter.GetBytes( addr );
      content = content.Concat( data ).ToArray();

      return SendCommand( (byte)commands.writeRam32bit, content );
    }

    public E_RESULT CheckRamWriteAck32bit( int retryTimeout = 1 )
    {
      return CommandAckChecking( (byte)commands.writeRam32bit, retryTimeout );
    }

    /// <summary>
    /// Sends 4 address bytes in host order and no data, so the length byte is 6.
    /// </summary>
    public E_RESULT ReadRAMCommand_Send32bit( int addr )
    {
      byte[] content = BitConverter.GetBytes( addr );

      return SendCommand( (byte)commands.readRam32bit, content );
    }

    /// <summary>
    /// Expects the readRam32bit byte, 16 data bytes and a checksum.
    /// </summary>
    public E_RESULT ReadRAMCommand_Result32bit( out byte[] Data, int retryTimeout = 1 )
    {
      return ReadCommandData( (byte)commands.readRam32bit, out Data, 16, retryTimeout );
    }

    /// <summary>
    /// A link that is already closed counts as success; FALSE means an open link failed to close.
    /// </summary>
    public E_RESULT CleanUp()
    {
      if (CommunicationObj.IsOpen() == true)
      {
			if (CommunicationObj.Close() != E_RESULT.OK)
			{
				return E_RESULT.FALSE;
			}
       }
      return E_RESULT.OK;
    }

    #region READ_INFO
    /// <summary>
    /// An empty payload gives a 3-byte frame: length 2, command, checksum.
    /// </summary>
    protected E_RESULT ReadSoftwareID_Send()
    {
      return SendCommand( (byte)commands.softwareID, new byte[0] );
    }
    protected E_RESULT ReadSoftwareExtID_Send()
    {
      return SendCommand( (byte)commands.softwareExtID, new byte[0] );
    }
    /// <summary>
    /// Expects a 4-byte reply: command, two data bytes, checksum.
    /// </summary>
    protected E_RESULT ReadSoftwareID_Result( out byte[] Data, int retryTimeout = 1 )
    {
      return ReadCommandData( (byte)commands.softwareID, out Data, 2, retryTimeout );
    }
    protected E_RESULT ReadSoftwareExtID_Result( out byte[] Data, int retryTimeout = 1 )
    {
      return ReadCommandData( (byte)commands.softwareExtID, out Data, 4, retryTimeout );
    }
    #endregion

    #region PRIVATE_METHODS
    /// <summary>
    /// Any ack failure, whether a timeout, a bad checksum or a wrong command byte, becomes FALSE.
    /// </summary>
    private E_RESULT CheckInitCommandAck( int retryTimeout = 1 )
    {
      E_RESULT result = E_RESULT.OK;

      if( CommandAckChecking( (byte)commands.initEeprom, retryTimeout ) == E_RESULT.OK )
      {
        result = E_RESULT.OK;
      }
      else
      {
        result = E_RESULT.FALSE;
        // A one-second pause before the caller retries after a failed ack.
        Thread.Sleep( 1000);
      }

      return result;
    }
    /// <summary>
    /// initStatus is assigned on every path. The status byte is cast to INIT_STATUS without
    /// checking it against the enum's defined values.
    /// </summary>
    private E_RESULT CheckInitCompletionCommandAck( out INIT_STATUS initStatus, int retryTimeout = 1 )
    {
      E_RESULT result = E_RESULT.FALSE;

      byte[] resultData;

      if( ReadCommandData( (byte)commands.initEepromCompletion, out resultData, 1, retryTimeout ) == E_RESULT.OK )
      {
        initStatus = (INIT_STATUS)resultData[0];

        // The status is returned as OK while the board reports BUSY; the caller decides whether to
        // poll again.
        if( initStatus == INIT_STATUS.BUSY )
        {
          Thread.Sleep( 1000);
        }

        result = E_RESULT.OK;
      }
      else
      {
        initStatus = INIT_STATUS.FALSE;
        result = E_RESULT.FALSE;

        Thread.Sleep(1000);
      }

      return result;
    }
    #endregion

    /// <summary>
    /// Sends the same 16-bit, low-byte-first address as Read1bCommand_Send; the 16-byte reply is
    /// read with Read16bCommand_Result.
    /// </summary>
    public E_RESULT Read16bCommand_Send( UInt32 addr )
    {
      byte[] content = new byte[2] { (byte)addr, (byte)( addr >> 8 ) };
      return SendCommand( (byte)commands.read16Bytes, content );
    }

    public E_RESULT Read16bCommand_Result( out byte[] Data, int retryTimeout = 1 )
    {
      return ReadCommandData( (byte)commands.read16Bytes, out Data, 16, retryTimeout );
    }

    /// <summary>
    /// Writes a fixed 8-byte frame directly, bypassing SendCommand. Its first byte 7 counts the
    /// bytes before the checksum, the same rule SendCommand uses. The computed checksum is 255
    /// minus (290 mod 256), which is 0xDD. Each attempt resends the frame, and the loop ends on the
    /// first good ack or after timeout attempts; a timeout of 0 still makes one attempt.
    /// </summary>
    public E_RESULT ProtocolEEPROMWriteUCommand( int timeout)
    {
      E_RESULT result = E_RESULT.OK;
      int retry = 0;

      DataStream = new byte[] { 0x07,  //_MDBF_SIZE=0x07
                                     0x21,  //Sub='!'
		                                 0x55,  //Module='U'
		                                 0x80,  //Key
		                                 0x25,	//Adr='%'
		                                 0x00,  //Dat
		                                 0x00,  //Dat
		                                 0x00   //Check_Sum	
                                   };

      // The checksum slot is still 0 when the sum is computed, so it does not change the result.
      DataStream[7] = CalculateChecksum(DataStream);

      do
      {
        this.Logger.Log( this, ".", false );

        result = CommunicationObj.Write( DataStream, 0, DataStream.Length );
        if( result != E_RESULT.OK )
        {
          return result;
        }

        // Expects the reply 21 55 89, where 0x89 is 255 minus (0x21 + 0x55).
        result = CheckUCommandAck();
        
        retry++;
      }
      while( result != E_RESULT.OK && retry < timeout );

      return result;
    }

    /// <summary>
    /// Sends checkerMode with the single data byte 0x02, as the frame 03 61 02 99.
    /// </summary>
    public E_RESULT ProtocolEEPROMWriteLongACommand( int retryTimeout = 1 )
    {
      byte[] activatioByte = { 0x02 };
      return WriteACommand( activatioByte, retryTimeout );
    }

    /// <summary>
    /// Sends checkerMode with no data, as the frame 02 61 9C.
    /// </summary>
    public E_RESULT ProtocolEEPROMWriteShortACommand( int retryTimeout = 1 )
    {
      return WriteACommand( new byte[0], retryTimeout );
    }

    /// <summary>
    /// Expects 10 data bytes, read in a single attempt. Data is empty when the send fails and a
    /// zeroed 10-byte array when the read fails, because ReadCommandData allocates it before
    /// reading.
    /// </summary>
    public E_RESULT ReadSWVersion( out byte[] Data )
    {
      CommunicationObj.SuppressLogMessage = true;

      E_RESULT result = E_RESULT.OK;

      result = SendCommand( (byte)commands.softwareVersion, new byte[0] );

      if( result == E_RESULT.OK )
      {
        result = ReadCommandData( (byte)commands.softwareVersion, out Data, 10, retryTimeout : 1 );
      }
      else
      {
        Data = new byte[0];
      }

      CommunicationObj.SuppressLogMessage = false;

      return result;
    }

    /// <summary>
    /// Sends the read action plus six zero bytes, so the length byte is 9, and passes the 8 reply
    /// data bytes whole to RCClock. Either failure throws, so the method never returns null.
    /// </summary>
    public RCClock ReadRealTimeClock()
    {
      RCClock clock = null;

      byte[] ReceivedValue;

      byte[] ClockData = new byte[7] { (byte)realClockAction.read, 0, 0, 0, 0, 0, 0 };

      if( SendCommand( (byte)commands.realTimeClock, ClockData ) == E_RESULT.OK )
      {
        if( ReadCommandData( (byte)commands.realTimeClock, out ReceivedValue, 8, 1 ) == E_RESULT.OK )
        {
          clock = new RCClock( ReceivedValue );
        }
        else
        {
          throw new DUAGetResponseException( "Error during command reading process." );
        }
      }
      else
      {
        throw new DUASendCommandException( "Error during command sending process." );
      }

      return clock;
    }

    /// <summary>
    /// The payload order is year, month, day, weekday, hour, minute. The 8-byte reply is only
    /// validated, then discarded.
    /// </summary>
    public void WriteRealTimeClock( RCClock clockValue )
    {
      byte[] ClockInput = new byte[7] { (byte)realClockAction.write, clockValue.Year, clockValue.Month, clockValue.Day, clockValue.WeekDay, clockValue.Hour, clockValue.Minute };

      byte[] ReceivedValue;

      if( SendCommand( (byte)commands.realTimeClock, ClockInput ) == E_RESULT.OK )
      {
        if( ReadCommandData( (byte)commands.realTimeClock, out ReceivedValue, 8, 1 ) != E_RESULT.OK )
        {
          throw new DUAGetResponseException("Error during command reading process.");
        }
      }
      else
      {
        throw new DUASendCommandException("Error during command sending process.");
      }
    }

    #region PRIVATE_METHODS
    /// <summary>
    /// Makes a single read with no retry. Every failure except TIMEOUT sleeps one second before
    /// returning FALSE.
    /// </summary>
    private E_RESULT CheckUCommandAck()
    {
      byte[] Response = new byte[3];

      CommunicationObj.SuppressLogMessage = true;

      E_RESULT result = CommunicationObj.Read( Response );

      CommunicationObj.SuppressLogMessage = false;

      switch( result )
      {
        case E_RESULT.TIMEOUT: // This means that we could not read the serial port
          {
            return E_RESULT.FALSE;
          }
        
         case E_RESULT.OK:
          {
            // The third slot stays 0, so the checksum covers only the first two reply bytes.
            byte[] rxChecksumArray = new byte[3];
            rxChecksumArray[0] = Response[0];
            rxChecksumArray[1] = Response[1];

            if( Response[0] == 0x21 && Response[1] == 0x55 && Response[2] == CalculateChecksum( rxChecksumArray ) )
            {
              result = E_RESULT.OK;
            }
            else
            {
              result = E_RESULT.FALSE;
              Thread.Sleep(1000);
            }

            return result;
          }

         case E_RESULT.FALSE:
         default:
            {
              Thread.Sleep(1000);
              return E_RESULT.FALSE;
            }       
      }

    }
    /// <summary>
    /// The ack is read only when the write succeeded; otherwise the write result is returned.
    /// </summary>
    private E_RESULT WriteACommand( byte[] activationByte, int retryTimeout = 1 )
    {
      Logger.Log( this, "UPE_CheckerMode", E_DEBUG_LEVEL.INFO );
      
      E_RESULT result = WriteACommand_Send(activationByte);

      if( result == E_RESULT.OK )
      {
        result = WriteACommand_Result( retryTimeout );
      }

      return result;
    }
    private E_RESULT WriteACommand_Send( byte[] innerByte )
    {
      return SendCommand( (byte)commands.checkerMode, innerByte );      
    }
    private E_RESULT WriteACommand_Result( int retryTimeout = 1 )
    {
      return CommandAckChecking( (byte)commands.checkerMode, retryTimeout ); 
    }

    /// <summary>
    /// Overload resolution picks this 4-byte form for UInt32 arguments, so NVMReadCRCCommand sends
    /// 4 bytes per address.
    /// </summary>
    private byte[] addressToBytes( UInt32 addr )
    {
      return BitConverter.GetBytes( addr );     
    }

    /// <summary>
    /// NVMWrite and NVMRead_Request cast to UInt16 to select this 2-byte, host-order form.
    /// </summary>
    private byte[] addressToBytes( UInt16 addr )
    {
      return BitConverter.GetBytes( addr );
    }
    #endregion

    #region protected_methods
    /// <summary>
    /// Used both to build outgoing frames and to verify replies, so both directions use the same
    /// rule.
    /// </summary>
    protected byte CalculateChecksum(byte[] data)
    {
      uint checksum = 0;

      foreach (byte b in data)
      {
        checksum += b;
      }

      // Unlike CProtocolHelper, this is the one's complement of the sum: 255 - (sum mod 256).
      // Example: bytes 0x01, 0x02 give 0xFC.
      checksum =  (255 - (checksum % 256));

      return (byte)(checksum);
    }

    /// <summary>
    /// Builds a frame without a subcommand.
    /// </summary>
    protected E_RESULT SendCommand( byte command, byte[] data )
    {
      return SendCommand( command, null, data );
    }

    /// <summary>
    /// The length arithmetic is unchecked, so the byte wraps; for example, 254 data bytes give 256,
    /// which is sent as 0. Returns the Write result only, and no reply is read here.
    /// </summary>
    protected E_RESULT SendCommand( byte command, byte? subCommand, byte[] data )
    {
      byte[] header;

      if( subCommand == null )
      {
        // The length byte counts itself, the command and the data, but not the checksum. Example:
        // 2 data bytes give 4.
        header = new byte[] { (byte)( data.Length + 2 ), command };
      } else
      {
        // With a subcommand the length counts one extra byte.
        header = new byte[] { (byte)( data.Length + 3 ), command, (byte)subCommand };
      }

      byte[] content = header.Concat(data).ToArray();
      content = content.Concat( new byte[] { CalculateChecksum(content) } ).ToArray();

      return CommunicationObj.Write(content, 0, content.Length);
    }

    /// <summary>
    /// Always uses the subcommand form. After a successful write it waits for a bare ack made of
    /// the command, the subcommand and a checksum.
    /// </summary>
    protected E_RESULT SendCommandWithAck(byte command, byte subCommand, byte[] data , int retryTimeout = 1)
    {
      byte[] header = new byte[3] { (byte)( data.Length + 3 ), command, subCommand };
      byte[] content = header.Concat( data ).ToArray();
      content = content.Concat( new byte[] { CalculateChecksum( content ) } ).ToArray();

      E_RESULT result = CommunicationObj.Write( content, 0, content.Length );

      if( result != E_RESULT.OK )
      {
        return result;
      }

      byte[] data2;

      return ReadCommandData( command, subCommand, out data2, 0, retryTimeout );
    }

    /// <summary>
    /// An ack is a reply with zero data bytes; the empty data array is discarded.
    /// </summary>
    protected E_RESULT CommandAckChecking( byte command, int retryTimeout = 1 )
    {
      return CommandAckChecking( command, null, retryTimeout );
    }

    /// <summary>
    /// Passes a length of 0, so the reply must be exactly the command, the optional subcommand and
    /// a checksum.
    /// </summary>
    protected E_RESULT CommandAckChecking (byte command, byte? subCommand, int retryTimeout = 1 )
    {
      byte[] Data;
      return ReadCommandData (command, subCommand, out Data, 0, retryTimeout);
    }

    protected E_RESULT ReadCommandData( byte command, out byte[] data, int length, int retryTimeout = 1 )
    {
      return ReadCommandData( command, null, out data, length, retryTimeout );
    }

    /// <summary>
    /// Each attempt reads the whole expected reply with one Read call. The loop retries only on
    /// TIMEOUT and makes at most retryTimeout attempts, with at least one. Example: a length of 16
    /// without a subcommand gives an 18-byte buffer, and data is copied from index 1.
    /// </summary>
    protected E_RESULT ReadCommandData( byte command, byte? subcommand, out byte[] data, int length , int retryTimeout = 1 )
    {
      // The expected reply is command, optional subcommand, data and checksum. No length byte is
      // expected in replies.
      byte[] receivedData = new byte[length + ( subcommand != null ? 3 : 2 )];
      data = new byte[length];

      E_RESULT result;
      int retryLoop = 0;

      do
      {
        // A progress dot is logged before each retry, but not before the first attempt.
        if( retryLoop > 0 )
        {
          this.Logger.Log( this, ".", false );
        }

        CommunicationObj.SuppressLogMessage = true;
        result = CommunicationObj.Read(receivedData);
        CommunicationObj.SuppressLogMessage = false;

        retryLoop++;

      } while( ( result == E_RESULT.TIMEOUT ) && ( retryLoop < retryTimeout ) );

      // A final TIMEOUT also becomes FALSE, so callers cannot tell a timeout from a bad read.
      if( result != E_RESULT.OK)
      {
        return E_RESULT.FALSE;
      }

      byte rxChecksum = receivedData.Last();
      // The checksum slot is zeroed so the local sum covers only the other bytes, because adding 0
      // leaves the sum unchanged.
      receivedData[receivedData.Length - 1] = 0;
      // Example: the ack to writeEeprom is 45 BA, because 0xBA is 255 minus 0x45.
      if ( rxChecksum == CalculateChecksum( receivedData )
        && command == receivedData[0]
        && ( ( subcommand == null ) || ( subcommand == receivedData[1] ) ) )
      {
        // CheckSum is good            
      }
      else
      {
        return E_RESULT.FALSE;
      }

      // Data starts after the command byte, or after the subcommand when there is one.
      Buffer.BlockCopy( receivedData, ( ( subcommand != null ) ? (2) : (1) ), data, 0, length );

      return E_RESULT.OK;
    }

    #endregion

    /// <summary>
    /// Sends the erase operation code and the bank under flashContr; the reply is read with
    /// ProtocolFlashErase_Result.
    /// </summary>
    public E_RESULT ProtocolFlashErase_Send( FLASH_BANK flashBank )
    {
      byte[] content = new byte[] { (byte)FLASH_CTRL.ERASE, (byte)flashBank };
      
      return SendCommand( (byte)commands.flashContr, content );      
    }

    /// <summary>
    /// A status byte of 0 means success and any other value gives FALSE. A failed read passes its
    /// result through.
    /// </summary>
    public E_RESULT ProtocolFlashErase_Result( int retryTimeout = 1)
    {
      E_RESULT result = E_RESULT.OK;
      byte[] readData;

      result = ReadCommandData( (byte)commands.flashContr, out readData, 1, retryTimeout );

      if( result == E_RESULT.OK )
      {
        if( readData[0] == 0 )
        {
          return E_RESULT.OK;
        }
        else
        {
          return E_RESULT.FALSE;
        }    
      }
      else
      {
        return result;
      }
    }

    public E_RESULT ProtocolFlashRead_Send( UInt32 addr, FLASH_BANK flashBank, UInt32 blockSize = 4 )
    {
      // Operation code 2 is the read. The block size and a 16-bit little-endian address are
      // truncated to bytes.
      byte[] content = new byte[] { (byte)FLASH_CTRL.READ, (byte)flashBank, (byte)blockSize, (byte)addr, (byte)( addr >> 8 ) };
      
      return SendCommand( (byte)commands.flashContr, content );      
    }

    /// <summary>
    /// blockSize must match the value given to ProtocolFlashRead_Send, because it fixes the
    /// expected reply length.
    /// </summary>
    public E_RESULT ProtocolFlashRead_Result( out byte[] Data, UInt32 blockSize = 4, int retryTimeout = 1 )
    {
      return ReadCommandData( (byte)commands.flashContr, out Data, (int)blockSize, retryTimeout );    
    }

    /// <summary>
    /// A valid call gives a frame length byte of 10: operation, bank, two address bytes, four data
    /// bytes, plus the length and command bytes.
    /// </summary>
    public E_RESULT ProtocolFlashWrite_Send( UInt32 addr, byte[] data, FLASH_BANK flashBank )
    {
      // Flash writes carry exactly 4 data bytes; any other length fails before anything is sent.
      if (data.Length != 4 )
      {
        return E_RESULT.FALSE;
      }

      byte[] header = new byte[4] { (byte)FLASH_CTRL.PROGRAM, (byte)flashBank, (byte)addr, (byte)( addr >> 8 ) };
      byte[] content = header.Concat( data ).ToArray();

      return SendCommand( (byte)commands.flashContr, content );
    }

    public E_RESULT ProtocolFlashWrite_Result( int retryTimeout = 1 )
    {
      byte[] data;

      // The reply read is tried once, whatever retryTimeout is passed.
      return ReadCommandData( (byte)commands.flashContr, out data, 0, 1 );
    }

    public E_RESULT ProtocolFlashCRCRead_Send( FLASH_BANK flashBank )
    {
      byte[] content = new byte[] { (byte)FLASH_CTRL.CRCREAD, (byte)flashBank };

      return SendCommand( (byte)commands.flashContr, content );
    }

    /// <summary>
    /// ReadCommandData reallocates CRC as 4 bytes, so the array has 4 bytes even when the read
    /// fails, zeroed in that case.
    /// </summary>
    public E_RESULT ProtocolFlashCRCRead_Result( out byte[] CRC, int retryTimeout = 1 )
    {
      CRC = new byte[0];

      return ReadCommandData( (byte)commands.flashContr, out CRC, 4, retryTimeout );
    }


    #region NVM

    /// <summary>
    /// Sends the region byte with initRequest and waits for the flashContr/initRequest ack.
    /// </summary>
    public virtual E_RESULT NVMInitCommand_Request( ENVMRegion region, int retryTimeout = 1 )
    {
      byte[] content = new byte[1] { (byte)region };

      return SendCommandWithAck( (byte)commands.flashContr, (byte)subCommands.initRequest, content, retryTimeout );
    }

    /// <summary>
    /// The two status bytes are taken as EEPROM, then FLASH. Any failure returns an empty
    /// dictionary, so callers should check Count.
    /// </summary>
    public virtual Dictionary<ENVMRegion, INIT_STATUS> NVMInitCommand_Response( int retryTimeout = 1 )
    {
      Dictionary<ENVMRegion, INIT_STATUS> initStatus = new Dictionary<ENVMRegion, INIT_STATUS>();

      if( SendCommand( (byte)commands.flashContr, (byte)subCommands.initResponse, new byte[0] ) != E_RESULT.OK )
      {
        return initStatus;
      }

      byte[] receivedData = null;

      if( ReadCommandData( (byte)commands.flashContr, (byte)subCommands.initResponse, out receivedData, 2, retryTimeout ) != E_RESULT.OK )
      {
        return initStatus;
      }

      initStatus.Add( ENVMRegion.EEPROM, (INIT_STATUS)receivedData[0] );
      initStatus.Add( ENVMRegion.FLASH, (INIT_STATUS)receivedData[1] );

      return initStatus;
    }

    /// <summary>
    /// Sends crcRequest with no data and waits for its bare ack.
    /// </summary>
    public virtual E_RESULT NVMWriteCRCCommand( int retryTimeout = 1 )
    {
      return SendCommandWithAck( (byte)commands.flashContr, (byte)subCommands.crcRequest, new byte[0], retryTimeout );
    }

    /// <summary>
    /// The request frame has a length byte of 11: 8 address bytes plus the length, command and
    /// subcommand. When the status is OK, the returned CRC has 3 bytes.
    /// </summary>
    public virtual CRC_STATUS NVMReadCRCCommand( UInt32 startAddress, UInt32 endAddress, out byte[] CRC, int retryTimeout = 1 )
    {
      CRC = new byte[0];

      // Both addresses go out as 4 bytes in host byte order.
      byte[] startAddressByteArray = this.addressToBytes( startAddress );
      byte[] endAddressByteArray = this.addressToBytes( endAddress );

      if( SendCommand( (byte)commands.flashContr, (byte)subCommands.crcResponse, startAddressByteArray.Concat( endAddressByteArray ).ToArray() ) != E_RESULT.OK )
      {
        return CRC_STATUS.FALSE;
      }

      byte[] receivedData = null;

      // The reply is matched against crcRequest, not crcResponse, and carries a status byte plus 3
      // CRC bytes. It is read once.
      if( ReadCommandData( (byte)commands.flashContr, (byte)subCommands.crcRequest, out receivedData, 4, retryTimeout: 1 ) != E_RESULT.OK )
      {
        return CRC_STATUS.FALSE;
      }

      // The status byte is cast to CRC_STATUS without a range check.
      CRC_STATUS crcStatus = (CRC_STATUS)receivedData[0];

      if( crcStatus != CRC_STATUS.OK )
      {
        return crcStatus;
      }

      // CRC is filled only when the status is OK; otherwise it stays empty.
      CRC = receivedData.Skip( 1 ).ToArray();

      return crcStatus; 
    }

    /// <summary>
    /// The largest frame has a length byte of 69: a 2-byte host-order address, 64 data bytes, plus
    /// the length, command and subcommand. The ack is read with CheckNVMWriteAck.
    /// </summary>
    public virtual E_RESULT NVMWrite( UInt32 addr, byte[] data )
    {
      // Payloads over 64 bytes are refused. The address is cut to 16 bits.
      if( data.Length > 64)
      {
        return E_RESULT.FALSE;
      }

      byte[] addrByteArray = this.addressToBytes( (UInt16)addr );

      return SendCommand( (byte)commands.flashContr, (byte)CProtocolRamMonitorNordavia.subCommands.write, addrByteArray.Concat( data ).ToArray() );
    }

    public virtual E_RESULT CheckNVMWriteAck( int retryTimeout = 1 )
    {
      return this.CommandAckChecking( (byte)commands.flashContr, (byte)subCommands.write, retryTimeout );
    }

    /// <summary>
    /// Unlike NVMWrite, the size byte comes before the 2-byte address.
    /// </summary>
    public virtual E_RESULT NVMRead_Request( UInt32 addr, byte datasize )
    {
      if( datasize > 64 )
      {
        return E_RESULT.FALSE;
      }

      byte[] addrByteArray = this.addressToBytes( (UInt16)addr );

      return SendCommand( (byte)commands.flashContr, (byte)subCommands.read, new byte[1] { datasize }.Concat( addrByteArray ).ToArray() );
    }

    /// <summary>
    /// data stays empty when datasize is over 64. Otherwise the expected reply is datasize plus 3
    /// bytes.
    /// </summary>
    public virtual E_RESULT NVMRead_Response( byte datasize, out byte[] data, int retryTimeout = 1 )
    {
      data = new byte[0];

      if( datasize > 64 )
      {
        return E_RESULT.FALSE;
      }

      // retryTimeout is not passed on, so the default of a single read applies.
      return ReadCommandData( (byte)commands.flashContr, (byte)subCommands.read, out data, datasize );
    }
    #endregion
  }
}
