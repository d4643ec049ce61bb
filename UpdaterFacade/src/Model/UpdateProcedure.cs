namespace UpdaterFacade.Model
{
    /// <summary>
    /// One update procedure: a row of the database's updateProcedures table, or the procedure the
    /// custom page builds from its choices.
    /// </summary>
    public class UpdateProcedure
    {
        public UpdateProcedure(string procedureName, int procedureIndex, int updateProcedurePcb, int updateProcedureType,
            string softwareID, string models, string serviceReferences, string unitProgrammingConnections,
            string eepromProgrammingConnections, string ledLocation, bool initEeprom, string cpuType, bool active,
            E_UpdateType updateType, EProtocolType swProtocol, EProtocolType eepromProtocol, EProtocolType flashProtocol,
            EProtocolType nvmProtocol, bool configuratorProtocolSW, bool configuratorPowerOffOn, string productID,
            bool isProtected)
        {
            ProcedureName = procedureName;
            ProcedureIndex = procedureIndex;
            UpdateProcedurePcb = updateProcedurePcb;
            UpdateProcedureType = updateProcedureType;
            SoftwareID = softwareID;
            Models = models;
            ServiceReferences = serviceReferences;
            UnitProgrammingConnections = unitProgrammingConnections;
            EepromProgrammingConnections = eepromProgrammingConnections;
            LedLocation = ledLocation;
            InitEeprom = initEeprom;
            CPUType = cpuType;
            Active = active;
            UpdateType = updateType;
            SWProtocol = swProtocol;
            EEPROMProtocol = eepromProtocol;
            FlashProtocol = flashProtocol;
            NVMProtocol = nvmProtocol;
            ConfiguratorProtocolSW = configuratorProtocolSW;
            ConfiguratorPowerOffOn = configuratorPowerOffOn;
            ProductID = productID;
            IsProtected = isProtected;
        }

        public string ProcedureName { get; set; }

        /// <summary>
        /// The procedure key of the database.
        /// </summary>
        public int ProcedureIndex { get; private set; }

        /// <summary>
        /// Number n of the "PCBn" text.
        /// </summary>
        public int UpdateProcedurePcb { get; private set; }

        /// <summary>
        /// Number n of the "GUI_Proceduren" text.
        /// </summary>
        public int UpdateProcedureType { get; private set; }

        /// <summary>
        /// The software ID the unit has after the update.
        /// </summary>
        public string SoftwareID { get; private set; }
        public string Models { get; private set; }
        public string ServiceReferences { get; private set; }
        public string UnitProgrammingConnections { get; private set; }
        public string EepromProgrammingConnections { get; private set; }

        /// <summary>
        /// Never null; empty leaves the LED sentence out of the user texts.
        /// </summary>
        public string LedLocation { get; private set; }
        public bool InitEeprom { get; private set; }
        public string CPUType { get; private set; }
        public bool Active { get; set; }
        public E_UpdateType UpdateType { get; private set; }
        public EProtocolType SWProtocol { get; private set; }
        public EProtocolType EEPROMProtocol { get; private set; }
        public EProtocolType FlashProtocol { get; private set; }
        public EProtocolType NVMProtocol { get; private set; }

        /// <summary>
        /// The software is written through the configurator (PGG) protocol.
        /// </summary>
        public bool ConfiguratorProtocolSW { get; private set; }

        /// <summary>
        /// The EEPROM is written through the configurator protocol, which its EEPROM protocol tells.
        /// </summary>
        public bool ConfiguratorProtocolEEPROM
        {
            get
            {
                return EEPROMProtocol == EProtocolType.PGG12B068_EEPROM || EEPROMProtocol == EProtocolType.PGG12B068_EEPROM_REBOOT;
            }
        }

        public bool ConfiguratorPowerOffOn { get; private set; }
        public string ProductID { get; private set; }

        /// <summary>
        /// The procedure updates a protected software ID.
        /// </summary>
        public bool IsProtected { get; private set; }

        /// <summary>
        /// The text the procedure list shows.
        /// </summary>
        public string GUI_displayMember { get; set; }
    }
}
