using System;
using System.Collections.Generic;
using DataProtocol;
using UpdaterFacade.Database;

namespace UpdaterFacade
{
    /// <summary>
    /// State shared by the whole program: the database, the COM port selection, and the modes
    /// chosen for the coming update.
    /// </summary>
    public static class GlobalObjects
    {
        public static DatabaseReader dbReader;
        public static ACComObjectSelector comObjectSelector;

        public static bool BackupMode;
        public static bool forcedMode;
        public static bool eepromInitialization;
        public static bool nvmInitialization;
        public static bool powerOffOn;
        public static bool nvmPowerOffOn;
        public static EDataMode dataMode;

        public static readonly Dictionary<FlashBank, FLASH_BANK> FlashBankToProtocol = new Dictionary<FlashBank, FLASH_BANK>
        {
            { FlashBank.BankA, FLASH_BANK.BANKA },
            { FlashBank.BankB, FLASH_BANK.BANKB },
            { FlashBank.ROM2, FLASH_BANK.ROM2 }
        };

        public static readonly Dictionary<FlashBank, string> FlashBankToText = new Dictionary<FlashBank, string>
        {
            { FlashBank.BankA, "Bank A" },
            { FlashBank.BankB, "Bank B" },
            { FlashBank.ROM2, "ROM2" }
        };

        /// <summary>
        /// The protocol numbers the engineering page and the database use: "SW_n", "EEP_n" and
        /// "NVM_n", each kind numbered from 1 in the order of EProtocolType. Flash has no number,
        /// as a flash file always goes with the Flash protocol.
        /// </summary>
        public static readonly Dictionary<string, EProtocolType> protocolMapping = CreateProtocolMapping();

        /// <summary>
        /// The EEPROM protocol number ("EEP_n") of each procedure index, as the procedures are
        /// loaded; an unknown index throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<int, int> procedureEEPProtocol = new Dictionary<int, int>();

        public static int Get_EEP_Protocol_ID(int procedureIndex)
        {
            return procedureEEPProtocol[procedureIndex];
        }

        private static Dictionary<string, EProtocolType> CreateProtocolMapping()
        {
            Dictionary<string, EProtocolType> mapping = new Dictionary<string, EProtocolType>();
            Dictionary<string, int> count = new Dictionary<string, int> { { "SW_", 0 }, { "EEP_", 0 }, { "NVM_", 0 } };
            foreach (EProtocolType type in Enum.GetValues(typeof(EProtocolType)))
            {
                if (type == EProtocolType.None || type == EProtocolType.Flash || type == EProtocolType.END_OF_LIST)
                {
                    continue;
                }
                string name = type.ToString();
                string kind = type == EProtocolType.NVM ? "NVM_"
                    : (name.StartsWith("EEprom") || name.StartsWith("PGG12B068_EEPROM")) ? "EEP_" : "SW_";
                mapping.Add(kind + (++count[kind]), type);
            }
            return mapping;
        }
    }

    /// <summary>
    /// Set while an update runs from the engineering page, and whether that run skips the
    /// compatibility check.
    /// </summary>
    public static class CustomModeVars
    {
        public static bool active;
        public static bool noComp;
    }
}
