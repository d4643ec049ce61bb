/*
 * Declares the Toshiba controller operations, from opening the port and setting the baud rate
 * through erase, RAM program transfer, checksums and page writes, to closing.
 */
using DataProtocol.Parser;

namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// Interface to communicate with toshiba controller
    /// </summary>
    public interface IProtocolToshiba
    {
        void OpenCommunicationAndSetBaudrate();
        ushort GetRomChecksum();
        void ChipErase();
        void TransferRamProgram();
        ushort GetRamChecksum();
        bool CheckBlank();
        void EraseRamMemory(byte[] address, byte[] length);
        void WritePage(Page page);
        void CloseCommunication();
        bool CanEraseChip();
    }
}
