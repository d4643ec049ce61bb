using System;
using System.Linq;
using System.Text;
using DataProtocol.Communication;
using DataProtocol.Exceptions;

namespace DataProtocol.Protocol
{
  /// <summary>
  /// Frame builders and blocking read/write helpers shared by the serial protocols; every method is
  /// static and keeps no state.
  /// </summary>
  public class CProtocolHelper
  {
    public static byte CalculateChecksum( byte[] data )
    {
      uint checksum = 0;

      foreach( byte b in data )
      {
        checksum += b;
      }

      // Two's complement of the byte sum, so all frame bytes plus this checksum add to zero mod
      // 256. Example: bytes 0x01, 0x02 give 0xFD.
      return (byte)(0-checksum);
    }

    public static byte[] BuildCommand( byte command, byte[] data )
    {
      // The length byte is data.Length truncated to 8 bits, so a payload of 256 bytes or more is
      // sent with a wrapped length.
      byte length = (byte)data.Length;
      byte[] content = new byte[] { command, length }.Concat( data ).ToArray();
      byte checksum = CalculateChecksum( content );

      return content.Concat( new byte[]{checksum} ).ToArray();
    }

    public static byte[] BuildCommandRX66T(byte command, byte[] data, bool isSoh = true, bool isEtx = true)
    {
      // The length counts the command byte as well as the data; for example, 5 data bytes give 6.
      byte[] dataLength = BitConverter.GetBytes( (Int16)( data.Length + 1 ) );

      // On a little-endian host this puts the 16-bit length high byte first.
      Array.Reverse( dataLength );

      byte[] content = dataLength.Concat( new byte[] { command } ).Concat( data ).ToArray();
      byte checksum = CalculateChecksum( content );

      // The frame is start byte, length, command, data, checksum, end byte. The checksum covers
      // only the length, command and data.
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

      // Makes the result big-endian whatever the host byte order. Example: 0x01020304 gives 01 02
      // 03 04.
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
      // Writes from offset for data.Length bytes; the length argument is not used.
      if( communicationObj.Write( data, offset, data.Length ) != E_RESULT.OK )
      {
        throw new DUASendCommandException( "Cannot write" );
      }
    }
  }
}
