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
        CcittKermit = 0x8408
    }
    
    public enum ENVMRegion
    {
        ALL,
        EEPROM,
        FLASH
    }
    #endregion
}
