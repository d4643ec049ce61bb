/*
 * Models one memory page from Start to End inclusive, kept as a byte buffer that starts filled
 * with Constants.BLANK. Byte runs are written into it at absolute addresses. Write checks that the
 * address lies in the page and that the run fits before copying. Failures are reported through the
 * two nested ArgumentException subtypes. Pages compare equal by range, serial number and contents.
 * Erase and Type take no part in equality or hashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataProtocol.Updater;

namespace DataProtocol.Parser
{
    public class Page
    {
        public UInt32 Start { get; set; }
        public UInt32 End { get; set; }
        public Int32 SerialNumber { get; set; }
        public Boolean Erase { get; set; }
        public MemoryType Type { get; set; }
        private byte[] data;

        public Page(UInt32 startAddress, UInt32 endAddress, Int32 serialNumber,
            Boolean erase, MemoryType type)
        {
            Start = startAddress;
            End = endAddress;
            SerialNumber = serialNumber;
            this.Erase = erase;

            Type = type;

            // End is inclusive, so a page from 0x100 to 0x1FF gets a buffer of 0x1FF - 0x100 + 1 =
            // 256 blank bytes.
            data = Enumerable.Repeat(Constants.BLANK, (int)(End - Start) + 1).ToArray();
        }

        /// <summary>
        /// Clones the buffer so that writes to the copy do not reach the source page.
        /// </summary>
        public Page(Page otherpage)
        {
            Start = otherpage.Start;
            End = otherpage.End;
            SerialNumber = otherpage.SerialNumber;
            Erase = otherpage.Erase;
            Type = otherpage.Type;
            data = (byte[])otherpage.data.Clone();
        }

        public List<Byte> Data
        {
            // ToList builds a new list on each read, so changing the returned list leaves the page
            // unchanged; only Write modifies the buffer.
            get { return data.ToList(); }
        }

        public class AddressOutOfPageException : ArgumentException
        {
            public AddressOutOfPageException() { }
            public AddressOutOfPageException(string msg) : base(msg) { }
            public AddressOutOfPageException(string msg, Exception innerException) : base(msg, innerException) { }
        }

        public class DataOutOfPageException : ArgumentException
        {
            public DataOutOfPageException() { }
            public DataOutOfPageException(string msg) : base(msg) { }
            public DataOutOfPageException(string msg, Exception innerException) : base(msg, innerException) { }
        }

        /// <summary>
        /// Returns how many bytes fit from address through End, or 0 for an address outside the
        /// page.
        /// </summary>
        public int SizeRemaining(UInt32 address)
        {
            if ((address >= Start) && (address <= End))
            {
                // Example: Start 0x100, End 0x1FF and address 0x1F0 give 0x1FF - 0x1F0 + 1 = 16.
                return (int)((End - address) + 1);
            }
            else
            {
                return 0;
            }
        }

        public void Write(UInt32 address, List<Byte> data)
        {
            Byte[] d = data.ToArray();
            if ((address >= Start) && (address <= End))
            {
                // A run that would pass End is rejected whole and nothing is copied; an in-page
                // address with an empty list copies nothing and succeeds.
                if (SizeRemaining(address) < d.Length)
                    throw new DataOutOfPageException();
                // address - Start turns the absolute address into an index into the page buffer.
                Array.Copy(d, 0, this.data, address - Start, d.Length);
            }
            else
                throw new AddressOutOfPageException();
        }

        public Boolean IsEmpty()
        {
            // True when every byte equals Constants.BLANK, including bytes that Write set to the
            // blank value.
            return Enumerable.Repeat(Constants.BLANK, data.Length).SequenceEqual(data);
        }

        public static Boolean operator ==(Page p1, Page p2)
        {
            // object.Equals is used for the null checks so that the overloaded == operator is not
            // called on itself.
            if (object.Equals(p1, null) && object.Equals(p2, null))  
            {
                return true;
            }

            if (object.Equals(p1, null) || object.Equals(p2, null))
            {
                return false;
            }

            // Erase and Type are not compared, so two pages that differ only in those properties
            // are equal.
            if ((p1.Start != p2.Start) ||
                (p1.End != p2.End) ||
                (p1.SerialNumber != p2.SerialNumber) ||
                (!p1.Data.SequenceEqual(p2.Data)))
                return false;

            return true;
        }

        /// <summary>
        /// Mirrors operator == case by case and returns the opposite result.
        /// </summary>
        public static Boolean operator !=(Page p1, Page p2)
        {
            if (object.Equals(p1, null) && object.Equals(p2, null))
            {
                return false;
            }

            if (object.Equals(p1, null) || object.Equals(p2, null))
            {
                return true;
            }

            if ((p1.Start != p2.Start) ||
                (p1.End != p2.End) ||
                (p1.SerialNumber != p2.SerialNumber) ||
                (!p1.Data.SequenceEqual(p2.Data)))
                return true;

            return false;
        }

		/// <summary>
		/// A null argument is handled through the operator's null cases.
		/// </summary>
		public override Boolean Equals(object p1)
		{
			return this == (Page)p1;
		}

 		public override int GetHashCode()
        {
			// Combines the same fields that operator == compares using the 17/31 multiply-and-add
			// scheme, so equal pages give equal hashes.
			int hash = 17;
			hash = hash * 31 + this.Start.GetHashCode();
			hash = hash * 31 + this.End.GetHashCode();
			hash = hash * 31 + this.SerialNumber.GetHashCode();
			foreach (byte b in this.data)
				hash = hash * 31 + b;
			
			return hash;
        }
    }
}
