/*
 * Values add up as bits with SW 1, EEPROM 2, FLASH 4 and NVM 8, so SW_EEPROM_FLASH is 7.
 */
namespace UpdaterFacade.Model
{
    public enum E_UpdateType
    {
        SW_Only = 1,
        EEPROM_Only = 2,
        SW_EEPROM = 3,
        FLASH_Only = 4,
        SW_FLASH = 5,
        EEPROM_FLASH = 6,
        SW_EEPROM_FLASH = 7,
        NVM_ONLY = 8,
        SW_NVM = 9
    }
}
