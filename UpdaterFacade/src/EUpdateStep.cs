/*
 * Names the kinds of step an update run can hold, grouped as software, eeprom, flash, combined
 * eeprom and flash, NVM, then sequence entries.
 */
namespace UpdaterFacade
{
    /// <summary>
    /// Values are implicit and count from 0 in order, so inserting a member renumbers every later
    /// one.
    /// </summary>
    public enum EUpdateStep
    {
        SW_UPDATE,
        SW_VERIFY,
        SW_UPDATEVERIFY,
        EEPROM_INITVERIFY,
        EEPROM_VERIFY,
        EEPROM_COMPAT,
        EEPROM_BACKUP,
        EEPROM_RESTORE,
        EEPROM_UPDATE,
        EEPROM_DOWNLOAD,
        EEPROM_DETECTPOWER,

        FLASH_DETECTPOWER,
        FLASH_UPDATE,
        FLASH_INITVERIFY,
        FLASH_VERIFY,
        FLASH_ERASE,
        FLASH_CRC,
        FLASH_DOWNLOAD,

        EEPROM_FLASH_UPDATE,
        EEPROM_FLASH_VERIFY,

        NVM_UPDATE,
        NVM_DOWNLOAD,
        NVM_INITVERIFY,
        NVM_VERIFY,
        NVM_COMPAT,
        NVM_DETECTPOWER,

        /// <summary>
        /// These last five entries are not tied to any memory type.
        /// </summary>
        USER_INFO,
        USER_INTERV,
        NEXT,
        RESTART,
        ABORT,
    }
}
