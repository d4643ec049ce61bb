using DataProtocol.Communication;

namespace DataProtocol.Protocol
{
    /// <summary>
    /// The ROM and RAM-loader protocol for the Toshiba TX03 family. The boot ROM and the loader
    /// take the same frames as CProtocolToshiba; the flash is reached at its single-boot address
    /// (the updater remaps the image by 0x3F800000 and writes 0x200-byte pages), and its blocks are
    /// not erased one by one: the loader erases the whole flash in one command.
    /// </summary>
    public class CProtocolToshibaTX03 : CProtocolToshiba
    {
        public CProtocolToshibaTX03(ICommunication communicationObj, CLogger logger)
            : base(communicationObj, logger)
        {
        }

        /// <summary>
        /// False, so the updater asks for one erase with no address and length instead of one
        /// erase per block.
        /// </summary>
        public override bool CanEraseChip() { return false; }

        /// <summary>
        /// Without address and length the whole flash is erased, with the all-0xFF address block
        /// that the checksum and blank-check commands use; a given block is erased as by
        /// CProtocolToshiba.
        /// </summary>
        public override void EraseRamMemory(byte[] address, byte[] length)
        {
            if (address == null && length == null)
            {
                SendOperationCommand((byte)E_RAM_COMMANDS.ERASE_MEMORY);
                SendDataCommand(fullAddress, (byte)E_RAM_COMMANDS.ERASE_MEMORY);
                GetCommandResponse((byte)E_RAM_COMMANDS.ERASE_MEMORY);
            }
            else
            {
                base.EraseRamMemory(address, length);
            }
        }
    }
}
