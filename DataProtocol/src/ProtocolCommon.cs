namespace DataProtocol
{
    #region [DataProtocol] Enums
    /// <summary>
    /// CRC Status Codes
    /// </summary>
    public enum CRC_STATUS
    {
        /// <summary>
        /// FALSE comes last here, so a default CRC_STATUS is NORMAL.
        /// </summary>
        NORMAL,
        ABNORMAL_END,
        BUSY,
        FALSE,
        OK = NORMAL
    }

    /// <summary>
    /// Debug levels of log messages
    /// </summary>
    public enum E_DEBUG_LEVEL
    {
        INFO,
        DEBUG
    }

    /// <summary>
    /// List of used status codes
    /// </summary>
    public enum E_RESULT
    {
        /// <summary>
        /// FALSE is 0, so a default-initialised E_RESULT means failure, not OK.
        /// </summary>
        FALSE = 0,                               // Error
        NO_MOTOROLA_FORMAT,                  // SRecord input file is not in the Motorola format
        SREC_PARSE_ERROR,               // Error while parsing program file
        NO_SUCH_FILE,                        // Could not open Program file
        TIMEOUT,                                   // Timeout expired
        /// <summary>
        /// OK is the only success value CSerialPort returns; TIMEOUT and BUSY are separate codes
        /// that callers must check for themselves.
        /// </summary>
        OK,                                               // Everything ok
        BUSY,                                          // Device is busy
        COMPAT_FAILED,                     // Flash area not ready for the program
        NO_DATA_WRITTEN,                // No data was written (empty output file)
        END_OF_LIST,                          // Page/Block list ends
        FLASH_FAILED,                      // No Data was written to the flash
        FLASH_PARSE_ERROR,            // Program memory data error
        INCORRECT_CHECKSUM,     // Program file checksum error
        FALSE_CHECKSUM,         // Checksum of a received frame is wrong
        FILETYPE_NOT_SUPPORTED, // Data file has an extension no reader supports
    }

    /// <summary>
    /// Flash bank names
    /// </summary>
    public enum FLASH_BANK
    {
        BANKA,
        BANKB,
        ROM2
    }

    /// <summary>
    /// Types of Flash access
    /// </summary>
    public enum FLASH_CTRL
    {
        ERASE,      // Erase FLASH
        PROGRAM,    // Write FLASH
        READ,       // Read  FLASH
        CRCREAD     // CRC read
    }

    /// <summary>
    /// Identifies initialization mode
    /// </summary>
    public enum INIT_STATUS
    {
        /// <summary>
        /// NORMAL is 0, so the default value is NORMAL; FALSE stands for no answer.
        /// </summary>
        NORMAL,         // NVM2RAM block transfer successful
        BUSY,           // NVM access proceeding
        COMPLETE,       // Copy of data from NVM to RAM Buffer is completed
        ABNORMAL_END,   // NVM2RAM block transfer failure
        FALSE,
        NOT_ENOUGH_SPACE = 5,   // EEPROM initialization has no room to run
        EEPROM_UNINIT = 6       // EEPROM region not initialized (NVM init response)
    }

    /// <summary>
    /// Specifies data transfer mode
    /// </summary>
    public enum Mode
    {
        /// <summary>
        /// Passed to IProtocolPGG12B068.WriteOCommand to choose the direction of the transfer.
        /// </summary>
        Read,       // Read data
        Write,      // Write data
        CHECKER     // Checker mode of the O command
    }
    #endregion

    #region Constants
    /// <summary>
    /// Blank value of one byte in program memory data
    /// </summary>
    public static class Constants
    {
        public const byte BLANK = 0xFF;
    }

    /// <summary>
    /// Version of the library
    /// </summary>
    public static class Version
    {
        public const string versionString = "1.2";
    }
    #endregion

    public delegate void cbLogMsg(string msg);
}
