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
        /// Reflected CRC-16 polynomials, used as the XOR constant in a right-shifting CRC.
        /// </summary>
        Standard = 0xA001,
        CcittKermit = 0x8408,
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
    /// Table-driven CRC-16 with initial value 0 and no final XOR. Standard and CcittKermit run
    /// reflected (CRC-16/ARC, CRC-16/KERMIT); STANDARD_XMODEM runs unreflected (CRC-16/XMODEM).
    /// Check values for "123456789": 0xBB3D, 0x2189 and 0x31C3.
    /// </summary>
    public class Crc16
    {
        private readonly ushort[] table = new ushort[256];
        private readonly bool reflected;

        public Crc16(Crc16Mode mode)
        {
            ushort polynomial = (ushort)mode;
            reflected = mode != Crc16Mode.STANDARD_XMODEM;
            for (int i = 0; i < table.Length; i++)
            {
                int value = reflected ? i : i << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    if (reflected)
                    {
                        value = (value & 1) != 0 ? (value >> 1) ^ polynomial : value >> 1;
                    }
                    else
                    {
                        value = (value & 0x8000) != 0 ? (value << 1) ^ polynomial : value << 1;
                    }
                }
                table[i] = (ushort)value;
            }
        }

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = 0;
            foreach (byte b in bytes)
            {
                if (reflected)
                {
                    crc = (ushort)((crc >> 8) ^ table[(byte)(crc ^ b)]);
                }
                else
                {
                    crc = (ushort)((crc << 8) ^ table[(byte)((crc >> 8) ^ b)]);
                }
            }
            return crc;
        }
    }
}
