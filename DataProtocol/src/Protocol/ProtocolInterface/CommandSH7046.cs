namespace DataProtocol.Protocol.ProtocolInterface
{
    #region Command Enums

    /// <summary>
    /// [0x43] 'C' Command
    /// </summary>
    public enum C_COMMAND_RESULT
    {
        /// <summary>
        /// Has only OK and ERROR, so ERROR is 1 here.
        /// </summary>
        OK = 0x00,
        ERROR = 0x01
    }

    /// <summary>
    /// [0x52] 'R' Command
    /// </summary>
    public enum R_COMMAND_RESULT
    {
        OK = 0x00,
        BUSY = 0x01,
        ERROR = 0x02,
    }

    /// <summary>
    /// [0x57] 'W' Command - Table 2.14 
    /// </summary>
    public enum W_COMMAND_RESULT
    {
        OK = 0x00,
        BUSY = 0x01,
        ERROR = 0x02
    }

    /// <summary>
    /// [0x53] 'S' Command
    /// </summary>
    public enum S_COMMAND_RESULT
    {
        /// <summary>
        /// Numbered like c_COMMAND_RESULT; W and R have no MISMATCH, so their ERROR is 2 rather
        /// than 3.
        /// </summary>
        OK = 0x00,
        BUSY = 0x01,
        MISMATCH = 0x02,
        ERROR = 0x03
    }

    #endregion
}
