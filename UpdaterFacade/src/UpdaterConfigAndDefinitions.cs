using DataProtocol;
using System;
using UpdaterFacade.Database;

namespace UpdaterFacade
{
    /// <summary>
    /// Enumeration of supported protocol types.
    /// </summary>
    public enum EProtocolType
    {
        None,
        Toshiba,
        ToshibaTX03,
        Renesas,
        EEpromIndoor_UCMD,// Indoor Eeprom protocol (UCMD based)
        EEpromIndoorType2, // Indoor Eeprom protocol (ACMD based)
        EEpromMiniVRV,    // MiniVRV Eeprom protocol (ACMD based)
        EEpromUIType1,
        EEpromOutdoor,    // Outdoor Eeprom protocol
        EEpromIndoor_ACMD,// Indoor Eeprom protocol (ACMD based)
        PGG12B068_APP,    // Protocol for Renesas PGG12B068  - Application mode
        PGG12B068_EEPROM, // Protocol for Renesas PGG12B068  - Eeprom mode
        PGG12B068_EEPROM_REBOOT,// Protocol for Renesas PGG12B068  - Reboot after Eeprom dataload

        Renesas_SH7046,   // Protocol for Renesas Flash
        Renesas_RX_634,   // Protocol for Renesas Flash
        Renesas_RX_66T,   // Protocol for Renesas Flash
        Renesas_RX_3200_1_1,   // Protocol for Renesas Flash
        Renesas_RX_1250_8_4,   // Protocol for Renesas Flash
        Flash,
        NVM,
        /// <summary>
        /// Marks the number of protocol values; new protocols go before it.
        /// </summary>
        END_OF_LIST /* not to be used */
    }

    /// <summary>
    /// Enumeration of supported parser types
    /// </summary>
    public enum EParserType
    {
        Motorola,
        DAT,
        DUI,
        EEPROM_OUTDOOR,
        /// <summary>
        /// Sits before FLASH, so it does not give the count of parser types.
        /// </summary>
        END_OF_LIST, /* not to be used */
        FLASH
    }

    /// <summary>
    /// Enumeration of data modes, i.e. 
    /// eeprom and flash data or eeprom data only
    /// or flash data only
    /// </summary>
    public enum EDataMode
    {
        /// <summary>
        /// Value 0, so a default EDataMode means both EEPROM and flash.
        /// </summary>
        EepromFlash, /* eeprom and flash data */
        NVM,
        Eeprom,      /* eeprom data only */
        Flash        /* flash data only */
    };

    /// <summary>
    /// Provides the version number of the updater
    /// </summary>
    public static class Version
    {
        public const string versionString = "1.12.3";
    }

}
