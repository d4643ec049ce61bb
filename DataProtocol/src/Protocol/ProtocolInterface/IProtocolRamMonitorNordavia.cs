using System;
using System.Collections.Generic;

namespace DataProtocol.Protocol.ProtocolInterface
{
  /// <summary>
  /// Interface to define kanoka ram moinitoring communication
  /// </summary>
  /// <summary>
  /// Memory access is split into _Send and _Result or Check...Ack calls. Each send must be followed
  /// by its matching read before the next command, because replies are matched only by command
  /// byte.
  /// </summary>
  public interface IProtocolRamMonitorNordavia : IProtocol
  {
    E_RESULT ProtocolEEpromWrite( UInt32 addr, byte data );

    /// <summary>
    /// Across this interface, retryTimeout defaults to 1 wherever it appears.
    /// </summary>
    E_RESULT ProtocolEEPROMWriteInitCommand( int retryTimeout = 1);

    INIT_STATUS ProtocolEEPROMInitCompletionCommand( int retryTimeout = 1);
    E_RESULT ProtocolEEPROMWriteUCommand(int timeout);
    E_RESULT ProtocolEEPROMWriteLongACommand(int retryTimeout = 1);
    E_RESULT ProtocolEEPROMWriteShortACommand(int retryTimeout = 1);
    E_RESULT CheckWriteEepromAck(int retryTimeout = 1);
   
    E_RESULT ProtocolRamWrite( int addr, byte[] data );

    E_RESULT CheckRamWriteAck( int retryTimeout = 1);
    
    E_RESULT ReadRAMCommand_Send( int addr );
    E_RESULT ReadRAMCommand_Result( out byte[] Data, int retryTimeout = 1 );

    E_RESULT ProtocolRamWrite32bit( int addr, byte[] data );

    E_RESULT CheckRamWriteAck32bit( int retryTimeout = 1 );

    E_RESULT ReadRAMCommand_Send32bit( int addr );
    E_RESULT ReadRAMCommand_Result32bit( out byte[] Data, int retryTimeout = 1 );

    /// <summary>
    /// Reads are split into a _Send call that issues the request and a _Result call that
    /// collects the reply and its data.
    /// </summary>
    E_RESULT Read16bCommand_Send(uint addr);
    E_RESULT Read16bCommand_Result(out byte[] Data, int retryTimeout = 1);
    E_RESULT Read1bCommand_Send( UInt32 addr );
    E_RESULT Read1bCommand_Result( out byte[] Data, int retryTimeout = 1 );

    RCClock ReadRealTimeClock();

    void WriteRealTimeClock(RCClock clockValue);

    E_RESULT ProtocolFlashErase_Send( FLASH_BANK flashBank );
    E_RESULT ProtocolFlashErase_Result( int retryTimeout = 1);

    /// <summary>
    /// blockSize defaults to 4 in both the request and the result call.
    /// blockSize must be the same for the send and the result calls, since the result reads exactly
    /// that many bytes.
    /// </summary>
    E_RESULT ProtocolFlashRead_Send( UInt32 addr, FLASH_BANK flashBank, UInt32 blockSize = 4 );
    E_RESULT ProtocolFlashRead_Result( out byte[] Data, UInt32 blockSize = 4, int retryTimeout = 1 );

    E_RESULT ProtocolFlashWrite_Send( UInt32 addr, byte[] data, FLASH_BANK flashBank );
    E_RESULT ProtocolFlashWrite_Result( int retryTimeout = 1 );

    E_RESULT ProtocolFlashCRCRead_Send( FLASH_BANK flashBank );
    E_RESULT ProtocolFlashCRCRead_Result( out byte[] CRC, int retryTimeout = 1 );

    // NVM
    /*
     * NVM Command format
     * <data_size> 0x4B <sub_command> <parameter0> <parameter1> <parameter2> <parameter3> ... <checksum>
     */

    E_RESULT NVMInitCommand_Request( ENVMRegion region, int retryTimeout = 1 );

    /// <summary>
    /// Reports a status for each ENVMRegion instead of a single value.
    /// </summary>
    Dictionary<ENVMRegion, INIT_STATUS> NVMInitCommand_Response( int retryTimeout = 1 );

    E_RESULT NVMWriteCRCCommand( int retryTimeout = 1 );

    /// <summary>
    /// Reports through CRC_STATUS instead of E_RESULT, and returns the CRC bytes as output.
    /// The CRC array is non-empty only when the returned status is OK.
    /// </summary>
    CRC_STATUS NVMReadCRCCommand( UInt32 startAddress, UInt32 endAddress, out byte[] CRC, int retryTimeout = 1 );

    /// <summary>
    /// Data is limited to 64 bytes, and only the low 16 bits of the address are used.
    /// </summary>
    E_RESULT NVMWrite( UInt32 addr, byte[] data );

    E_RESULT CheckNVMWriteAck( int retryTimeout = 1 );

    E_RESULT NVMRead_Request( UInt32 addr, byte datasize );

    /// <summary>
    /// datasize must equal the value passed to NVMRead_Request, and may be at most 64.
    /// </summary>
    E_RESULT NVMRead_Response( byte datasize, out byte[] data, int retryTimeout = 1 );
  }
}
