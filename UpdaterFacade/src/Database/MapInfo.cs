/*
 * Describes one named memory entry by its start address, size and byte bitmask, all set by the
 * constructor and left writable.
 */
namespace UpdaterFacade.Database
{
    public class MapInfo
    {
        public MapInfo(uint address, string name, uint size, byte bitmask)
        {
            this.Address = address;
            this.Name = name;
            this.Size = size;
            this.Bitmask = bitmask;
        }

        public uint Address { get; set; }
        public string Name { get; set; }
        public uint Size { get; set; }
        public byte Bitmask { get; set; }
    }
}
