namespace DataProtocol.Protocol.ProtocolInterface
{
    #region Flash command & access document's commands

    /// <summary>
    /// Command code sent by Boot Mode handler to device - Table 2.3
    /// </summary>
    public enum COMMAND_TYPE : byte
    {
        /// <summary>
        /// Each value is the ASCII code of the command letter, so 'c' (0x63) and 'C' (0x43) are
        /// distinct commands.
        /// </summary>
        U_COMMAND = (byte)'U',
        O_COMMAND = (byte)'O',
        E_COMMAND = (byte)'E',
        C_COMMAND = (byte)'C',
        W_COMMAND = (byte)'W',
        S_COMMAND = (byte)'S',
        R_COMMAND = (byte)'R',
        c_COMMAND = (byte)'c',
        a_COMMAND = (byte)'a',
    }
    #endregion

    #region Common General Enums

    /// <summary>
    /// Data object code used in renesas commands - Table 2.5
    /// </summary>
    public enum DATA_OBJECT_CODE : byte
    {
        /// <summary>
        /// The code shares a byte with TARGET: masking 0x19 with 0xF8 gives 0x18 (FIRMWARE), and
        /// masking it with 0x03 gives 1 (MAIN_REMOTE_CONTROLLER).
        /// </summary>
        APPLICATION_FIRMWARE = 0x08,
        EEPROM = 0x10,
        FIRMWARE = 0x18,
        APPLICATION = 0x20,

        // document: Table 2.5 Data Object Codes use to upper 5 (0-4) bits
        BITMASK = 0xF8,
    }

    /// <summary>
    /// Target codes used in renesas commands - Table 2.5
    /// </summary>
    public enum TARGET : byte
    {
        /// <summary>
        /// Values must stay below 4 to fit the 0x03 mask.
        /// </summary>
        HYDRO = 0x00,
        MAIN_REMOTE_CONTROLLER = 0x01,
        SUB_REMOTE_CONTROLLER = 0x02,

        // document: Table 2.5 Data Object Codes use lower bits
        BITMASK = 0x03,
    }
    #endregion


    #region General Command Enums

    /// <summary>
    /// [0x45] 'E' Command - Table 2.9 
    /// </summary>
    public enum E_COMMAND_RESULT
    {
        OK = 0x00,
        BUSY = 0x01,
        ERROR = 0x02
    }

    #endregion
}
