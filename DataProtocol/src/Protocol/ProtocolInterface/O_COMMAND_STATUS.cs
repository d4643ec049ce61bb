/*
 * Byte-sized status values for the O command; BUSY sits at 0xFF, while the others count up from
 * zero.
 */
namespace DataProtocol.Protocol.ProtocolInterface
{
    #region Command Enums

    /// <summary>
    /// [0x4F] 'O' Command - Table 2.8 
    /// </summary>
    public enum O_COMMAND_STATUS : byte
    {
        STARTED = 0x00,
        PASSWORD_ERROR = 0x01,
        MULTIPLE_START_REQ_ERROR = 0x02,
        BUSY = 0xFF
    }
    #endregion
}
