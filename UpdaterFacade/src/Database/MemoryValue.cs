/*
 * Holds a plain address and size pair, both unsigned 32-bit and set by the constructor.
 */
using System;

namespace UpdaterFacade.Database
{
    public class MemoryValue
    {
        public UInt32 address { get; set; }
        public UInt32 size { get; set; }

        public MemoryValue(UInt32 address, UInt32 size)
        {
            this.address = address;
            this.size = size;
        }

    }
}
