/*
 * Declares one device protocol as one method per single-letter command. Each method returns either
 * the generic E_RESULT or the command's own result enum.
 */
namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// Interface to define PGG12B068 communication
    /// </summary>
    public interface IProtocolPGG12B068{
        E_RESULT Init();
        E_RESULT WriteBreakCommand();
        /// <summary>
        /// Returns the maximum read/write size through the out parameter.
        /// </summary>
        E_RESULT WriteOCommand(uint startAddress, out ushort maxRWSize, Mode mode);
        E_RESULT WriteUCommand(int timeout);
        E_COMMAND_RESULT WriteECommand(uint startAddress, uint endAddress);
        W_COMMAND_RESULT WriteWCommand(ushort serialNumber, byte[] data);
        C_COMMAND_RESULT WriteCCommand();
        S_COMMAND_RESULT WriteSCommand(uint startAddress, uint endAddress, uint checksum);
        c_COMMAND_RESULT WritecCommand(uint startAddress, uint endAddress, uint checksum);
        R_COMMAND_RESULT WriteRCommand(ushort serialNumber, out byte[] data);
        E_RESULT WriteaCommand();
        E_RESULT Cleanup();
    }
}
