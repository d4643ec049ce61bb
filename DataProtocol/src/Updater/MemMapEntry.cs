/*
 * One inclusive address range with its erase flag and memory type.
 */
using System;

namespace DataProtocol.Updater
{
    public class MemMapEntry
    {
        public uint Start { get; set; }
        public uint End { get; set; }
        public bool Erase { get; set; }
        public MemoryType Type { get; set; }
    }
}
