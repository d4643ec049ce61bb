using DataProtocol;
using UpdaterFacade.Database;

namespace UpdaterFacade
{
    /// <summary>
    /// Enumerates the available modes in eeprom
    /// </summary>
    public enum EepromMode
    {
        /// <summary>
        /// Modes start at 1, so 0 is not a valid mode.
        /// </summary>
        Update = 1,
        VerifyOnly = 2,
        Download = 3
    }

    /// <summary>
    /// Enumerates the available flash banks on CPU
    /// </summary>
    public enum FlashBank
    {
        /// <summary>
        /// None is 0, the default value when no bank has been chosen.
        /// </summary>
        None = 0,
        BankA = 1,
        BankB = 2,
        ROM2 = 3
    }

    /// <summary>
    /// Enumerates the available modes in flash
    /// </summary>
    public enum FlashMode
    {
        Update = 1,
        VerifyOnly = 2,
        Download = 3
    }

    /// <summary>
    /// Enumerates the available modes in NVM
    /// </summary>
    public enum NVMMode
    {
        Update = 1,
        VerifyOnly = 2,
        Download = 3
    }

    /// <summary>
    /// This enumeration can be used to prefix identifiers according to the naming convention
    /// that can be chosen to comment the software source code. 
    /// </summary>
    public enum ConstantIdFormatter
    {
        None = 0,
        ASNumberIdentifier = 1,
        PNumberIdentifier = 2,
        ConstantTableNumberIdentifier = 3,
        END_OF_LIST
    }
}
