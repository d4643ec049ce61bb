using DataProtocol.Parser;

namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// Interface to define renesas communication protocol
    /// </summary>
    public interface IProtocolRenesas
    {
        /// <summary>
        /// Opens the serial port, starts the boot mode, syncs bauderate
        /// </summary>
        void OpenCommunicationAndSyncBaudrate();

        /// <summary>
        /// Checks the lock status of a block, if the block is not empty
        /// </summary>
        /// <param name="address">Example value: 0x00011100</param>
        bool CheckBlockLockStatus(uint address);

        /// <summary>
        /// Takes a single Page, such as one produced by PageGenerator.GetNext. Being void, it can
        /// report failure only by throwing.
        /// </summary>
        void WritePage(Page page);
        
        /// <summary>
        /// Reads a 256 byte block of flash memory
        /// </summary>
        /// <param name="address">Example value: 0x00011100</param>
        byte[] ReadBlock(uint address);

        /// <summary>
        /// Closes the serial port
        /// </summary>
        void CloseCommunication();
    }
}
