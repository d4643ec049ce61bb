/*
 * Extends IProtocolRenesas with the RX66T steps: device type query, endian and clock setup, baud
 * rate, ID authentication, flash configuration, blank check, erase, checksum and lock status. It
 * adds a range-based ReadBlock overload alongside the inherited single-address one.
 */
using DataProtocol.Parser;

namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// Interface to define renesas communication for RX66T protocol
    /// </summary>
    public interface IProtocolRenesasRX66T : IProtocolRenesas
    {
        byte[] GetDeviceType();
        void SetEndianNotation();
        void SetClockFrequencies(float clockFrequency,
                                                     float systemClockMultiplier,
                                                     float peripheralClockMultiplier);
        void SetBaudRate(int baudRate);
        bool IsIDAuthenticationModeEnabled();
        bool SetSerialProgrammingID();
        byte[] GetFlashMemoryConfiguration();
        byte[] GetTMAreas();
        bool IsBlank(uint startAddress, uint endAddress);
        byte[] ReadBlock(uint startAddress, uint endAddress);
        void EraseData();
        uint GetChecksum();
        bool CheckLockStatus();
        void WriteOptionSettings(Page p);
    }
}
