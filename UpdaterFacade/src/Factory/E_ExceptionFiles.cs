/*
 * Identifies the software file and, for eeprom, flash and NVM, a data file and a verify file.
 */
namespace UpdaterFacade.Factory
{
    public enum E_ExceptionFiles
    {
        SW_File,
        EEPROM_File,
        VERIFY_EEPROM_File,
        FLASH_File,
        VERIFY_FLASH_File,
        NVM_File,
        VERIFY_NVM_File
    }
}
