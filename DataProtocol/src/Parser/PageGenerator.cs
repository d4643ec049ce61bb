/*
 * Spreads address-tagged data blocks across the pages of an IMemoryMap. The constructor positions
 * an enumerator on the first block and checks that every byte address, shifted by remappingOffset,
 * lies inside some page. Each GetNext call takes the memory map's next page and writes as much
 * pending data as fits. It keeps the current block and the offset within it between calls, so
 * pages are filled in the order the map hands them out.
 */
using System;
using System.Collections.Generic;
using DataProtocol.Exceptions;
using DataProtocol.Updater;

namespace DataProtocol.Parser
{
    public class PageGenerator
    {
        public class PageNotAvailableException : System.Exception
        {
            public PageNotAvailableException(UInt32 address) : base(String.Format("No page available for data address {0}", address)) { }
        }

        private IMemoryMap memmap;
        private IEnumerator<Tuple<UInt32, List<byte>>> blockEnumerator;
        /// <summary>
        /// The offset within the current block of the next byte still to be written.
        /// </summary>
        private Int32 dataEnumerator;
        private int remappingOffset = 0;

        /// <summary>
        /// MoveNext positions the enumerator on the first block. If the list is empty, Current is
        /// null, so GetNext writes nothing and only passes pages through.
        /// </summary>
        public PageGenerator(List<Tuple<UInt32, List<byte>>> data, IMemoryMap memmap, int remappingOffset = 0)
        {
            this.memmap = memmap;
            blockEnumerator = data.GetEnumerator();
            blockEnumerator.MoveNext();
            dataEnumerator = 0;
            this.remappingOffset = remappingOffset;
            ValidateDataRange(data);
        }

        private void ValidateDataRange(List<Tuple<UInt32, List<byte>>> data)
        {
            if (memmap != null && data != null && data.Count > 0)
            {
                List<Page> pages = memmap.GetPages();
                foreach (Tuple<UInt32, List<byte>> p in data)
                {
                    UInt32 a = p.Item1; // block address
                    UInt32 lastAddress = a + ((UInt32)p.Item2.Count) - 1; // block end address
                    // The ai >= a condition stops the loop if ai++ wraps past 0xFFFFFFFF. For
                    // example, a 3-byte block at 0x1000 checks 0x1000, 0x1001 and 0x1002, each
                    // with the offset added.
                    for (UInt32 ai = a; ai >= a && ai <= lastAddress; ai++)
                    {
                        // Pages are sorted by startsaddress (GetPages)
                        if (!AddressInRange((UInt32)(ai + remappingOffset), pages))
                        {
                            throw new AddressNotInRangeException("Address not in the memory map range");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Narrows the page list by halves until at most one page is left, then checks the address
        /// against it; this relies on pages being sorted by start address. For example, with pages
        /// 0x000-0x0FF, 0x100-0x1FF and 0x200-0x2FF, address 0x350 leaves only the third page and
        /// gives false. An address below the first page leaves an empty list and also gives false.
        /// </summary>
        private bool AddressInRange(UInt32 address, List<Page> pages)
        {
            List<Page> pagesLeft = GetPagesLeft(pages, address);
            while (pagesLeft != null && pagesLeft.Count > 1)
            {
                pagesLeft = GetPagesLeft(pagesLeft, address);
            }
            if (pagesLeft.Count == 1)
            {
                if (address >= pagesLeft[0].Start && address <= pagesLeft[0].End)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns the middle page alone if it holds the address; otherwise it returns the half
        /// below or above that page, leaving out the middle page.
        /// </summary>
        private List<Page> GetPagesLeft(List<Page> pages, UInt32 address)
        {
            int index = pages.Count / 2;
            if (address >= pages[index].Start && address <= pages[index].End)
            {
                List<Page> pagesMiddleOnly = new List<Page>();
                pagesMiddleOnly.Add(pages[index]);
                return pagesMiddleOnly;
            }
            else if (address < pages[index].Start) return pages.GetRange(0, index);
            else if (address > pages[index].End) return pages.GetRange(index + 1, pages.Count - index - 1);

            return null;
        }

        /// <summary>
        /// Returns null once the memory map has no pages left. With skipEmptyPages set, pages that
        /// stay empty after writing are skipped and the next page is fetched.
        /// </summary>
        public Page GetNext(bool skipEmptyPages = false)
        {
            Page p;
            // Get pages until a suitable is found or no more pages are available
            do
            {
                p = memmap.GetNext();

                if (p != null && blockEnumerator.Current != null) // Page and data available
                {
                    // The address resumes inside the current block, so data cut off at the end of
                    // the previous page continues on this page.
                    UInt32 address = (UInt32)(blockEnumerator.Current.Item1 + dataEnumerator + remappingOffset);
                    List<byte> blockData = blockEnumerator.Current.Item2;

                    Int32 SpaceLeftOnPage = 0;
                    while (blockEnumerator.Current != null && (SpaceLeftOnPage = p.SizeRemaining(address)) != 0) // == -1 when page not suited, == 0 when page complete
                    { 
                        // For example, if 0x180 bytes of the block remain and the page has 0x100
                        // bytes free, 0x100 bytes are written; the page is then full, and the next
                        // call continues at that block offset.
                        int writeSize = Math.Min(blockData.Count - dataEnumerator, SpaceLeftOnPage);
                        p.Write(address, blockData.GetRange(dataEnumerator, writeSize));

                        address += (uint)writeSize;
                        dataEnumerator += writeSize;
                        if (dataEnumerator >= blockData.Count)
                        {
                            // When the last block is used up, Current becomes null, which ends
                            // this loop and leaves any later pages without data.
                            blockEnumerator.MoveNext();
                            if (blockEnumerator.Current != null)
                            {
                                dataEnumerator = 0;
                                address = (UInt32)(blockEnumerator.Current.Item1 + remappingOffset);
                                blockData = blockEnumerator.Current.Item2;
                            }

                        }
                    }
                }

            } while (skipEmptyPages && p != null && p.IsEmpty());

            return p;
        }
    }
}
