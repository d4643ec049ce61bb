/*
 * Carries a chunk of bytes with the address of its first byte and a serial number, all set only
 * through the constructor.
 */
namespace DataProtocol.Parser
{
    public class Block
    {
        public byte[] Data { get; private set; }
        public uint StartAddress { get; private set; }
        public int SerialNumber {get; private set;}

        public Block(uint startAddress, int serialNumber, byte[] data)
        {
            StartAddress = startAddress;
            SerialNumber = serialNumber;

            Data = data;
        }
    }
}
