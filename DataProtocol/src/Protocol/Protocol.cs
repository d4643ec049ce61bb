/*
 * Defines the CRC mode and memory-region enums and a CRC-16 class whose constructor builds a
 * 256-entry lookup table from the mode's polynomial, which ComputeChecksum then applies once per
 * input byte.
 */
using DataProtocol.Updater;
using DataProtocol.Exceptions;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Parser;

namespace DataProtocol.Protocol
{
    #region Enums
    public enum Crc16Mode
    {
        /// <summary>
        /// CRC-16/XMODEM: the polynomial 0x1021 unreflected, used in a left-shifting CRC.
        /// </summary>
        STANDARD_XMODEM = 0x1021
    }
    
    public enum ENVMRegion
    {
        ALL,
        EEPROM,
        FLASH
    }
    #endregion

    /// <summary>
    /// Table-driven CRC-16/XMODEM: initial value 0, no final XOR; check value for "123456789"
    /// 0x31C3.
    /// </summary>
    public class Crc16
    {
        private readonly ushort[] table = new ushort[256];

        public Crc16(Crc16Mode mode)
        {
            ushort polynomial = (ushort)mode;
            for (int i = 0; i < table.Length; i++)
            {
                // The index goes in the high byte so that eight left shifts run it through the
                // polynomial, one bit at a time.
                int value = i << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 0x8000) != 0 ? (value << 1) ^ polynomial : value << 1;
                }
                // The cast to ushort drops the bits that were shifted above bit 15.
                table[i] = (ushort)value;
            }
        }

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = 0;
            foreach (byte b in bytes)
            {
                // The table is indexed by the CRC's high byte XORed with the input byte; an empty
                // array returns 0.
                crc = (ushort)((crc << 8) ^ table[(byte)((crc >> 8) ^ b)]);
            }
            return crc;
        }
    }
}
