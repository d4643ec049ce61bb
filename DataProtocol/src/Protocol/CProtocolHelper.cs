/*
 * Static helpers for a serial command protocol: they build command frames that end in a
 * two's-complement sum checksum, check such checksums and convert between integers and big-endian
 * bytes. They also wrap ICommunication reads and writes, turning any non-OK result into a typed
 * exception. OpenAndSyncBootProgram runs its handshake through WriteBytes and ReadNumberOfBytes,
 * and each read is wrapped so SuppressLogMessage is set only for that read.
 */
using System;
using System.Linq;
using System.Text;
using DataProtocol.Communication;
using DataProtocol.Exceptions;

namespace DataProtocol.Protocol
{
  public class CProtocolHelper
  {
    public static byte CalculateChecksum( byte[] data )
    {
      uint checksum = 0;

      foreach( byte b in data )
      {
        checksum += b;
      }

      // Negating the sum makes the data bytes plus the checksum add up to 0 mod 256. For example,
      // {0x10, 0x20} sums to 0x30 and gives 0xD0, since 0x30 + 0xD0 = 0x100. Empty data gives 0.
      return (byte)(0-checksum);
    }

    /// <summary>
    /// The Renesas RX boot programs' start: opens the port at 9600 bps 8N1 and sends 0x00 until the
    /// boot program answers 0x00 (at most 30 times), then confirms with 0x55, which the device
    /// acknowledges with the given byte.
    /// </summary>
    public static void OpenAndSyncBootProgram( ICommunication communicationObj, CLogger logger, object who, byte syncConfirmed )
    {
      if( !communicationObj.IsOpen() && communicationObj.Open() != E_RESULT.OK )
      {
        throw new DUAException( "Opening communication failed" );
      }

      communicationObj.Settings = new CSerialPortSettings( 9600, 8, System.IO.Ports.StopBits.One, System.IO.Ports.Parity.None, System.IO.Ports.Handshake.None );
      logger.Log( who, "UPR_EnablingReadWrite", E_DEBUG_LEVEL.DEBUG );

      byte[] rxBytes = new byte[1];
      bool synced = false;
      // Stops at the first 0x00 echo. A failed read or any other byte just sends another 0x00.
      for( int i = 0; i < 30 && !synced; i++ )
      {
        WriteBytes( communicationObj, new byte[] { 0x00 }, 0 );
        communicationObj.SuppressLogMessage = true;
        synced = communicationObj.Read( rxBytes ) == E_RESULT.OK && rxBytes[0] == 0x00;
        communicationObj.SuppressLogMessage = false;
      }

      if( !synced )
      {
        throw new DUAGetResponseException( "Cannot sync the baudrate" );
      }

      WriteBytes( communicationObj, new byte[] { 0x55 }, 0 );
      if( ReadNumberOfBytes( communicationObj, 1 )[0] != syncConfirmed )
      {
        throw new DUAGetResponseException( "Bit rate adjustment not confirmed" );
      }
    }

    /// <summary>
    /// Closes an open port, throwing when it stays open.
    /// </summary>
    public static void CloseCommunication( ICommunication communicationObj )
    {
      if( communicationObj.IsOpen() && communicationObj.Close() != E_RESULT.OK )
      {
        throw new DUAException( "Failed to tear down the communication" );
      }
    }

    /// <summary>
    /// The big-endian 32-bit value at offset.
    /// </summary>
    public static UInt32 ToUInt32( byte[] data, int offset )
    {
      // The reverse of IntTo4Bytes, so {0x12,0x34,0x56,0x78} at offset 0 gives 0x12345678. Bytes
      // offset through offset+3 must exist.
      return (UInt32)( ( data[offset] << 24 ) | ( data[offset + 1] << 16 ) | ( data[offset + 2] << 8 ) | data[offset + 3] );
    }

    public static byte[] BuildCommand( byte command, byte[] data )
    {
      byte length = (byte)data.Length;
      // The frame is command, length, data, checksum, and the checksum also covers the command and
      // length. For command 0x10 with data {0x01}, the content sums to 0x12, so the checksum is
      // 0xEE.
      byte[] content = new byte[] { command, length }.Concat( data ).ToArray();
      byte checksum = CalculateChecksum( content );

      return content.Concat( new byte[]{checksum} ).ToArray();
    }

    public static byte[] BuildCommandRX66T(byte command, byte[] data, bool isSoh = true, bool isEtx = true)
    {
      // The two-byte length counts the command byte plus the data, so 3 data bytes give a length
      // of 4. The reverse turns it into {0x00, 0x04}.
      byte[] dataLength = BitConverter.GetBytes( (Int16)( data.Length + 1 ) );

      Array.Reverse( dataLength );

      byte[] content = dataLength.Concat( new byte[] { command } ).Concat( data ).ToArray();
      byte checksum = CalculateChecksum( content );

      // 0x01 or 0x81 leads the frame, and the checksum plus 0x03 or 0x17 close it. The checksum
      // covers only the length, command and data.
      return new byte[] { (byte)( isSoh ? 0x01 : 0x81 ) }.Concat( content ).Concat( new byte[] { checksum, (byte)( isEtx ? 0x03 : 0x17 ) } ).ToArray();
    }

    public static bool VerifyChecksum( byte[] data, byte checksum )
    {
      bool result = false;

      if( CProtocolHelper.CalculateChecksum(data) == checksum )
      {
        result = true;
      }

      return result;
    }

    public static byte[] GetDataSizeInBytes( byte[] data )
    {
      return CProtocolHelper.IntTo4Bytes( (uint)data.Length );
    }

    public static byte[] IntTo4Bytes( uint i )
    {
      byte[] bytes = new byte[4];

      // The output is big-endian on any host, so 0x12345678 becomes {0x12,0x34,0x56,0x78}.
      if(BitConverter.IsLittleEndian == true)
      {
        bytes = BitConverter.GetBytes( i ).Reverse().ToArray();
      }
      else
      {
        bytes = BitConverter.GetBytes( i );
      }

      return bytes;
    }

    public static byte[] ReadNumberOfBytes( ICommunication communicationObj, int numberOfByteToRead, int retryTimeout = 0 )
    {
      byte[] response = new byte[numberOfByteToRead];
      E_RESULT opResult = E_RESULT.FALSE;

      int retryLoop = 0;

      // There is always at least one read, and only TIMEOUT leads to a retry. A retryTimeout of 0
      // allows one attempt, and 2 allows up to three. Any other failure ends the loop at once and
      // throws.
      do
      {
        communicationObj.SuppressLogMessage = true;
        opResult = communicationObj.Read( response );
        communicationObj.SuppressLogMessage = false;

        retryLoop++;
      } while( ( opResult == E_RESULT.TIMEOUT ) && ( retryLoop <= retryTimeout ) );

      if( opResult != E_RESULT.OK )
      {
        throw new DUACanNotReadResponseException( "Cannot read " + numberOfByteToRead + " bytes");
      }

      return response;
    }

    public static void WriteBytes( ICommunication communicationObj, byte[] data, int offset, int length = 0 )
    {
      // Writes length bytes from offset; a length of 0 writes the rest of data.
      if( communicationObj.Write( data, offset, length == 0 ? data.Length - offset : length ) != E_RESULT.OK )
      {
        throw new DUASendCommandException( "Cannot write" );
      }
    }
  }
}
