/*
 * Splits a list of (start address, bytes) segments into blocks of at most a requested size, one
 * segment at a time. The constructor sets an enumerator on the first segment and sets both flags
 * only when a segment exists. Each GetNext call cuts the next slice and advances the offset. When
 * a segment is used up, GetNext moves to the next segment and resets the offset and the serial
 * number, so serial numbers count the slices within one segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataProtocol.Parser
{
    public class BlockGenerator
    {
        public bool HasMoreData { get; internal set; }
        public bool HasMoreContiguousData { get; internal set; }

        IEnumerator<Tuple<uint, List<byte>>> blockEnumerator;
        int dataEnumerator;
        int serialNumber;


        public BlockGenerator(List<Tuple<uint, List<byte>>> data)
        {
            blockEnumerator = data.GetEnumerator();
            bool valid = blockEnumerator.MoveNext();

            dataEnumerator = 0;

            if ((data.Count != 0) & (valid))
            {
                HasMoreData = true;
                HasMoreContiguousData = true;
            }
        }

        /// <summary>
        /// Callers check HasMoreData first, because the slice is read from the enumerator's current
        /// segment.
        /// </summary>
        public Block GetNext(int maxNum)
        {
            List<byte> data = blockEnumerator.Current.Item2;

            List<byte> block = new List<byte>();

            // Example: a 10-byte segment at 0x1000 with maxNum 4 gives slices of 4, 4 and 2 bytes
            // at 0x1000, 0x1004 and 0x1008, with serials 0, 1 and 2.
            int numToTake = Math.Min(data.Count - dataEnumerator, maxNum);

            block.AddRange(data.Skip(dataEnumerator).Take(numToTake));

            Block nextBlock = new Block(blockEnumerator.Current.Item1 + (uint)dataEnumerator, serialNumber, block.ToArray());

            dataEnumerator += numToTake;
            if (dataEnumerator >= data.Count)
            {
                dataEnumerator = 0;
                HasMoreData = blockEnumerator.MoveNext();

                serialNumber = 0;
                HasMoreContiguousData = false;

                return nextBlock;
            }

            serialNumber++;
            HasMoreContiguousData = true;
            return nextBlock;

        }

        /// <summary>
        /// Returns the address that the next GetNext slice will start at, without advancing
        /// anything.
        /// </summary>
        public UInt32 PeekNextAddress()
        {
            return blockEnumerator.Current.Item1 + (uint)dataEnumerator;
        }
    }

}
