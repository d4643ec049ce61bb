/*
 * Holds a memory image as a list of blocks, each a start address with consecutive bytes, and
 * edits, checks or compares it one address at a time. Every operation finds the block covering an
 * address by scanning Data with SingleOrDefault, so two blocks covering the same address make that
 * lookup throw. RestoreBackup merges backed-up settings into the image through their bitmasks,
 * then cuts the ignored ranges out, splitting blocks where needed. For verification,
 * GetDataToVerify returns a copy without the not-to-verify ranges, and GetDifferences compares
 * this image against a reference byte by byte.
 */
using DataProtocol;
using UpdaterFacade.Database;
using DataProtocol.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UpdaterFacade
{
    public class CParsedData
    {
        /// <summary>
        /// Converted data, stored as a list of tuples each containing an address and a list of bytes to be written from this address
        /// </summary>
        public List<Tuple<uint, List<byte>>> Data { get; private set; }

        /// <summary>
        /// RestoreBackup iterates this list and MemoryMapIgnore without a null check, so both need
        /// to be set before calling it.
        /// </summary>
        public List<SettingNode> MemoryBackup { get; set; }
        public List<MemoryMapValue> MemoryMap { get; set; }
        public List<MemoryMapValue> MemoryMapIgnore { get; set; }
        public List<MemoryMapValue> CompatibilityValues { get; set; }
        /// <summary>
        /// Ranges that GetDataToVerify cuts from its copy; null means nothing is removed.
        /// </summary>
        public List<MemoryValue> MemoryValuesNotToVerify { get; set; }
        public List<MemoryValue> AddressesToBeDownloaded { get; set; }
        public List<MapInfo> VerificationMaps { get; set; }

        public CParsedData(List<Tuple<uint, List<byte>>> parsedData)
        {
            // The list is stored by reference, so later splits and inserts also change the
            // caller's list.
            Data = parsedData;
        }

        public void RestoreBackup()
        {
            foreach (SettingNode node in MemoryBackup)
            {
                //the value gets overwritten only if the address exists in the parse data
                overWriteDefaultSetting(node);

            }
            foreach(MemoryMapValue mIgnore in MemoryMapIgnore)
            {
                ignoreAddress(mIgnore.NewAddress, (uint)mIgnore.NewSize);
            }
        }

        public void overWriteDefaultSetting(SettingNode node) {
            
                // Yields null when no block covers the address, and the setting is then skipped.
                Tuple<uint, List<byte>> blockToProcess = Data.Where(x => node.Address >= x.Item1
                    && node.Address < (x.Item1 + x.Item2.Count)).SingleOrDefault();
                if(blockToProcess != null)
                {
                    int indexInBlock = (int)(node.Address - blockToProcess.Item1);
                    // The backed-up SettingValue is passed as backedUp and the current image byte
                    // as newbyte. Bits set in the mask therefore keep the backup and the other
                    // bits take the new data.
                    blockToProcess.Item2[indexInBlock] = applyBitmask(node.Bitmask, node.SettingValue, blockToProcess.Item2[indexInBlock]);
                }
            
        }


        /// <summary>
        /// Removes size bytes starting at address, one address per pass. For a block at 0x100
        /// holding 6 bytes and address 0x102, the tail 0x103–0x105 becomes a new block and the
        /// original keeps 0x100–0x101. On the next pass, address 0x103 falls at index 0 of that new
        /// block. Addresses covered by no block are passed over.
        /// </summary>
        public void ignoreAddress(uint address, uint size)
        {
            for (uint i =0; i < size; i++) {
                uint currentAddress = address + i;
                Tuple<uint, List<byte>> blockToProcess = Data.Where(x => currentAddress >= x.Item1
                    && currentAddress < (x.Item1 + x.Item2.Count)).SingleOrDefault();
                if (blockToProcess != null)
                {
                    uint indexInBlock = currentAddress - blockToProcess.Item1;
                    //trim list if needed
                    if(blockToProcess.Item2.Count != (indexInBlock+1))
                    {
                        // The tail is inserted right after the block it came from, so the block
                        // order in Data stays as it was.
                        Data.Insert(
                                Data.IndexOf(blockToProcess) + 1,
                                new Tuple<uint, List<byte>>(
                                         blockToProcess.Item1 + indexInBlock + 1,
                                         blockToProcess.Item2.Skip((int)indexInBlock + 1).ToList()
                                                  )
                                   );
                    }
                    // This drops the byte at the index and everything after it; any tail was
                    // copied out just above.
                    blockToProcess.Item2.RemoveRange((int)indexInBlock, blockToProcess.Item2.Count - (int)indexInBlock);
                    if(blockToProcess.Item2.Count == 0)
                    {
                        // A block whose first byte was cut ends up empty and is dropped, so Data
                        // never keeps zero-length blocks from this path.
                        Data.Remove(blockToProcess);
                    }
                }
            }
            
        }

        /// <summary>
        /// Compares whole bytes without any bitmask and returns on the first mismatch. Addresses
        /// absent from the image don't count as a failure, and an empty list gives OK.
        /// </summary>
        public E_RESULT checkCompatibility(List<SettingNode> compSettings)
        {
            foreach(SettingNode node in compSettings)
            {

                Tuple<uint, List<byte>> blockToProcess = Data.Where(x => node.Address >= x.Item1
                    && node.Address < (x.Item1 + x.Item2.Count)).SingleOrDefault();

                if (blockToProcess != null)
                {
                    int indexInBlock = (int)(node.Address - blockToProcess.Item1);
                    if (blockToProcess.Item2[indexInBlock] != node.SettingValue)
                    {
                        return E_RESULT.COMPAT_FAILED;
                    }
                    
                }
               
            }
            return E_RESULT.OK;
        }

        /// <summary>
        /// Example: mask 0xF0, backedUp 0xAB and newbyte 0x12 give 0xA0 | 0x02 = 0xA2. A mask of
        /// 0x00 returns newbyte, and 0xFF keeps backedUp.
        /// </summary>
        public static byte applyBitmask(byte bitmask, byte backedUp, byte newbyte)
        {
            byte result = backedUp;
            Console.WriteLine("mask = " + bitmask + " - backedUp = " + backedUp + " new byte = " + newbyte);
            if (bitmask != 0xFF) {
                result = (byte)((backedUp & bitmask) | (newbyte & ~bitmask));
            }
            return result;
        }

        public void removeAddresses(List<MemoryValue> list){
            foreach (MemoryValue mValue in list)
            {
                ignoreAddress(mValue.address, mValue.size);
            }
        }

        /// <summary>
        /// Only addresses present in the reference are checked, and image bytes outside it are not
        /// compared. Each differing address is added once.
        /// </summary>
        public List<uint> GetDifferences(CParsedData reference)
        {
            List<uint> differences = new List<uint>();
            foreach (Tuple<uint, List<byte>> referenceBlock in reference.Data)
            {
                uint referenceAddress = referenceBlock.Item1;

                foreach (byte referenceByte in referenceBlock.Item2)
                {
                    Tuple<uint, List<byte>> block_in_data = Data.Where(x => referenceAddress >= x.Item1 && referenceAddress < (x.Item1 + x.Item2.Count)).SingleOrDefault();
                    if (block_in_data != null)
                    {
                        int blockIndex = (int)(referenceAddress - block_in_data.Item1);
                        if(block_in_data.Item2[blockIndex] != referenceByte)
                        {
                            differences.Add(referenceAddress);
                        }
                    }
                    else
                    {
                        throw new DUAException("Reference address 0x" + referenceAddress.ToString("X6") + " could not be found in the data to be verified.");
                    }
                    // Bytes within a reference block are consecutive, so a running counter gives
                    // each one's address.
                    referenceAddress++;
                }
            }
            return differences;
        }


        /// <summary>
        /// Throws DUAException instead of returning a default when no block covers the address.
        /// </summary>
        public byte GetByte(uint address){
            Tuple<uint, List<byte>> blockToProcess = Data.Where(x => address >= x.Item1
                    && address < (x.Item1 + x.Item2.Count)).SingleOrDefault();
            if (blockToProcess != null)
            {
                int indexInBlock = (int)(address - blockToProcess.Item1);
                return blockToProcess.Item2[indexInBlock];
            }
            else
            {
                throw new DUAException("No value for this address can be found in the parsed data");
            }
        }

        public void AddByte(uint address, byte value)
        {
            Tuple<uint, List<byte>> blockToProcess = Data.Where(x => address >= x.Item1
                    && address < (x.Item1 + x.Item2.Count)).SingleOrDefault();
            if (blockToProcess != null)
            {
                int indexInBlock = (int)(address - blockToProcess.Item1);
                // This inserts rather than overwrites, so the byte at this address and all later
                // bytes in the block move up one address.
                blockToProcess.Item2.Insert(indexInBlock, value);
            }
            else
            {
                blockToProcess = Data.Where(x => address == (x.Item1 + x.Item2.Count)).SingleOrDefault();
                if (blockToProcess != null)
                {
                    // An address exactly one past a block's end extends that block.
                    blockToProcess.Item2.Add(value);
                }
                else
                {
                    blockToProcess = Data.Where(x => address == (x.Item1 - 1)).SingleOrDefault();
                    if (blockToProcess != null)
                    {
                        // A byte just before a block's start becomes that block's new first byte.
                        // The block is re-created with the new start address and added at the end
                        // of Data, not at its old position.
                        Data.Remove(blockToProcess);
                        blockToProcess.Item2.Insert(0, value);
                        Data.Add(new Tuple<uint, List<byte>>(address, blockToProcess.Item2));
                    }
                    else
                    {
                        // With no block to join, the byte becomes a one-byte block. Adjacent
                        // blocks are never merged here.
                        Data.Add(new Tuple<uint, List<byte>>(address, new byte[] { value }.ToList()));
                    }
                }
            }
        }

        /// <summary>
        /// Prints one line per block, with the start address as six hex digits followed by each
        /// byte in hex.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Tuple<uint, List<byte>> t in Data)
            {
                sb.Append("block at address " + t.Item1.ToString("X6") + ":");
                foreach (byte b in t.Item2)
                {
                    sb.Append(" 0x" + b.ToString("X2"));
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public List<Tuple<uint, List<byte>>> GetDataToVerify()
        {
            // The new instance gets a copy of each block, so the removals leave this object's Data
            // as it is.
            CParsedData dataToVerify = new CParsedData(Data.Select(x => new Tuple<uint, List<byte>>(x.Item1, x.Item2.ToList())).ToList());
            // With no exclusions set, the copy is returned unchanged.
            if (MemoryValuesNotToVerify != null)
            {
                dataToVerify.removeAddresses(MemoryValuesNotToVerify);
            }
            // Only the copied block list is returned; this object's other lists are not carried
            // over to it.
            return dataToVerify.Data;
        }


    }
    
}
