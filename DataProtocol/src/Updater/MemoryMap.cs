/*
 * Splits an address space into Page objects, either one per MemMapEntry or by cutting a range into
 * fixed-size pages, and hands them out one at a time through GetNext. GetMemoryMapGroups works the
 * other way, merging adjacent pages back into entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataProtocol.Parser;

namespace DataProtocol.Updater
{
    public class MemoryMap: IMemoryMap
    {
        List<Page> pages;
        /// <summary>
        /// Created once by each constructor and never reset, so GetNext walks the pages a single
        /// time.
        /// </summary>
        IEnumerator<Page> pageEnumerator;
        
        public MemoryMap(MemMapEntry[] maps)
        {
            pages = new List<Page>();
            int i = 0;
            foreach (MemMapEntry e in maps)
            {
                // A page's serial number is its entry's index in the array.
                pages.Add(new Page(e.Start, e.End, i, e.Erase, e.Type));
                i++;
            }
            this.pageEnumerator = pages.GetEnumerator();
        }
        public MemoryMap(uint startAddress, uint endAddress, int pageSize, bool erase, MemoryType type)
        {
            pages = new List<Page>();
            // End is inclusive: start 0, end 1023 and pageSize 256 give 1023/256 = 3 full pages
            // (0-255, 256-511, 512-767), and the check below adds 768-1023 as page 3.
            int entries = (int)(endAddress - startAddress)/pageSize;
            for(int i = 0; i < entries; i++) {
                uint start = (uint)(startAddress + (pageSize * i));   
                this.pages.Add(new Page(start, start + (uint)pageSize -1, i, erase, type));
            }

            // A page size larger than the range yields no full pages, so one page covers the whole
            // range.
            if (pages.Count == 0) {
                pages.Add(new Page(startAddress, endAddress, 0, erase, type));
            } else {
                if (this.pages.Last().End != endAddress) {
                    this.pages.Add(new Page(this.pages.Last().End +1 , endAddress, this.pages.Last().SerialNumber + 1, erase, type));
                }
            }

            this.pageEnumerator = pages.GetEnumerator();
        }

        /// <summary>
        /// The live list is returned; changing it makes the next MoveNext in GetNext throw.
        /// </summary>
        public List<Page> GetPages()
        {
            return pages;
        }

        /// <summary>
        /// Needs at least one page. Pages whose Start follows the previous End by one are merged,
        /// e.g. 0-255, 256-511, 1024-1279 give 0-511 and 1024-1279; each group takes Erase and Type
        /// from its last page.
        /// </summary>
        public List<MemMapEntry> GetMemoryMapGroups(List<Page> mem) {
            List<MemMapEntry> result = new List<MemMapEntry>();
            uint current_start = mem[0].Start;
            uint current_end = mem[0].End;
            for(int i=1; i< mem.Count; i++) {
                if (mem[i].Start != current_end + 1) {
                    result.Add(new MemMapEntry() { Start = current_start, End = current_end, Erase = mem[i - 1].Erase, Type = mem[i-1].Type });
                    current_start = mem[i].Start;
                }
                current_end = mem[i].End;
            }
            result.Add(new MemMapEntry() { Start = current_start, End = current_end, Erase = mem[mem.Count - 1].Erase, Type = mem[mem.Count - 1].Type });
            return result;
        }
        public Page GetNext()
        {
            if (this.pageEnumerator.MoveNext()) {
               return new Page(this.pageEnumerator.Current);
            } else { 
                return null;
            }
        }
    }
}
