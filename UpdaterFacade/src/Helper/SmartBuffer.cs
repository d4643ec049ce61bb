using System;
using DataProtocol;

namespace UpdaterFacade.Helper
{
    /// <summary>
    /// Read-through byte cache over a device read. getValue answers from the bytes of the last
    /// read while the address lies in them, and otherwise reads again from that address. Exceptions
    /// of the read, such as DUASpecialValueException, pass through to the caller.
    /// </summary>
    public class SmartBuffer
    {
        /// <summary>
        /// Reads the device's bytes from address on; data holds as many as one read gives.
        /// </summary>
        public delegate E_RESULT refreshBuffer(uint address, out byte[] data);

        private readonly refreshBuffer refresh;
        private uint bufferAddress;
        private byte[] buffer;

        public SmartBuffer(refreshBuffer refresh)
        {
            this.refresh = refresh;
        }

        /// <summary>
        /// Gives the byte at address. A failed or empty read gives its result (FALSE when empty)
        /// and value 0, and leaves the cache empty.
        /// </summary>
        public E_RESULT getValue(uint address, out byte value)
        {
            value = 0;
            if (buffer == null || address < bufferAddress || address - bufferAddress >= (uint)buffer.Length)
            {
                byte[] data;
                buffer = null;
                E_RESULT result = refresh(address, out data);
                if (result != E_RESULT.OK)
                {
                    return result;
                }
                if (data == null || data.Length == 0)
                {
                    return E_RESULT.FALSE;
                }
                buffer = data;
                bufferAddress = address;
            }
            value = buffer[address - bufferAddress];
            return E_RESULT.OK;
        }
    }
}
