/*
 * Pairs a memory entry's old and new location, with both addresses, both sizes and a bitmask;
 * addresses are unsigned 32-bit, while sizes are signed ints.
 */
using System;

namespace UpdaterFacade.Database
{
    public class MemoryMapValue
    {
        public MemoryMapValue(UInt32 oldAddress, UInt32 newAddress, int oldSize, int newSize, Byte bitmask)
        {
            OldAddress = oldAddress;
            NewAddress = newAddress;
            OldSize = oldSize;
            NewSize = newSize;
            Bitmask = bitmask;
        }
        public UInt32 OldAddress { get; set; }
        public UInt32 NewAddress { get; set; }
        public Int32 OldSize { get; set; }
        public Int32 NewSize { get; set; }
        public Byte Bitmask { get; set; }
    }
}
