using DataProtocol.Updater;

namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// Interface to define renesas communication for M16CM65C protocol
    /// </summary>
    public interface IProtocolRenesasM16 : IProtocolRenesas
    {
        /// <summary>
        /// Verify whether all the conditions required for overwriting the entire user ROM, such as the target device, are
        /// satisfied
        /// </summary>
        void EnsureIDMatched();

        /// <summary>
        /// Ensures that the CPU is in the requested state. If either of the CPU commands leave the CPU in this state
        /// quickly. If this can't be done we throw an error and close the communication
        /// </summary>
        void EnsureCpuReady();

        /// <summary>
        /// Takes a start and end address, unlike the parameterless CheckBlank in the RX interface.
        /// </summary>
        bool CheckBlank(uint startAddress, uint endAddress);
        ushort GetChecksum(IMemoryMap memoryMap);
        /// <summary>
        /// Takes an address, whereas the RX interface erases by block ID.
        /// </summary>
        void BlockErase(uint address);
    }
}
