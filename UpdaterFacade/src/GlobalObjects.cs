using System;
using System.Collections.Generic;
using DataProtocol;
using UpdaterFacade.Database;
using UpdaterFacade.Model;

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
        /// The EEPROM protocol number (the n of "EEP_n") of the database procedure with this index;
        /// an unknown procedure throws KeyNotFoundException.
        /// </summary>
        public static int Get_EEP_Protocol_ID(int procedure)
        {
            foreach (UpdateProcedure updateProcedure in dbReader.GetForcedProcedures("", true))
            {
                if (updateProcedure.ProcedureIndex == procedure)
                {
                    foreach (KeyValuePair<string, EProtocolType> protocol in protocolMapping)
                    {
                        if (protocol.Key.StartsWith("EEP_") && protocol.Value == updateProcedure.EEPROMProtocol)
                        {
                            return int.Parse(protocol.Key.Substring(4));
                        }
                    }
                    return 0;
                }
            }
            throw new KeyNotFoundException("No procedure " + procedure);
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
