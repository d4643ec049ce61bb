namespace DataProtocol.Protocol.ProtocolInterface
{
    #region Command Enums

    /// <summary>
    /// [0x61] 'a' Command
    /// </summary>
    public enum a_COMMAND_RESULT
    {
        OK = 0x00,
        ERROR = 0x01
    }

    /// <summary>
    /// [0x63] 'c' Command
    /// </summary>
    public enum c_COMMAND_RESULT
    {
        /// <summary>
        /// Unlike the 'a' result, this one also has BUSY and MISMATCH, so ERROR moves to 3.
        /// </summary>
        OK = 0x00,
        BUSY = 0x01,
        MISMATCH = 0x02,
        ERROR = 0x03
    }

    #endregion
}
