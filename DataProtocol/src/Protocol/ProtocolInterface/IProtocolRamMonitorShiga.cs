/*
 * Extends IProtocol with EEPROM write, EEPROM read and RAM read operations; the read methods
 * return raw byte arrays instead of an E_RESULT.
 */
namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// Interface to define Shiga RamMonitor communication
    /// </summary>
    public interface IProtocolRamMonitorShiga : IProtocol
    {
        E_RESULT ProtocolEEpromWrite(uint addr, byte data);
        E_RESULT ProtocolEEPROMWriteInitCommand();
        bool ProtocolInitCompleteCommand();
        byte[] ProtocolEEPROMRead(uint addr);
        byte[] ReadFromRam(byte startCode, byte addr, uint length);
    }
}
