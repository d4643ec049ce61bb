-- The updater database that Database/DatabaseEntryReader reads: an Access file on Windows, an
-- SQLite file off Windows (sqlite3 updaterDB.db < schema.sql). Access takes one statement at a
-- time: split at the semicolons, which stand only at the ends of statements. Enum values are
-- stored by name (EProtocolType, E_UpdateType, EDataMode, EParserType, FlashBank, MemoryType,
-- ConstantIdFormatter), flags are INTEGER 0 or 1, addresses and sizes are INTEGER, where an
-- address above 0x7FFFFFFF may stand as its negative 32-bit value.

-- The database version, "major.minor.extra".
CREATE TABLE dbVersion (VersionNumber VARCHAR(50));

-- Kind 'SW', 'EEP' or 'NVM'. ProtocolID is the n of the "SW_n", "EEP_n", "NVM_n" keys of
-- GlobalObjects.protocolMapping, and the EEP and NVM lists are shown in ProtocolID order.
CREATE TABLE protocols (Kind VARCHAR(10), ProtocolID INTEGER, ProtocolName VARCHAR(255));

-- SWProtocolID: the software protocol (Kind 'SW') of the processor. FlashCPU: it has flash data.
CREATE TABLE processors (CPUType VARCHAR(255), SWProtocolID INTEGER, FlashCPU INTEGER);

CREATE TABLE flashBanks (CPUType VARCHAR(255), FlashBank VARCHAR(20), StartAddress INTEGER, BankSize INTEGER);

-- The program memory of a processor. A region whose MemoryUse is an updater's exclusion filter
-- is left out of that updater's map.
CREATE TABLE ProductMemoryMap (ProcessorType VARCHAR(255), StartAddress INTEGER, EndAddress INTEGER, EraseArea INTEGER, MemoryType VARCHAR(50), MemoryUse VARCHAR(255));

-- A unit's software: its maps, protocols and EEPROM info settings.
CREATE TABLE softwareIDs (SoftwareID VARCHAR(50), ProductID VARCHAR(50), EepromMapID VARCHAR(50), FlashMapID VARCHAR(50), NVMMapID VARCHAR(50), EepromProtocol VARCHAR(50), NVMProtocol VARCHAR(50), BetaID VARCHAR(50), IdFormatter VARCHAR(50), NoSkip INTEGER, HiIndependent INTEGER);

-- The constants of a memory map (DataMode Eeprom, Flash or NVM). A constant of the same name in
-- two maps at the same address and size is kept on the unit (intersection), at another address or
-- size it is backed up and restored at its new place (difference). Compatibility: compared before
-- the update. NoVerify: left out of the verify.
CREATE TABLE eeprom_MemoryMap (MapID VARCHAR(50), DataMode VARCHAR(20), ConstantName VARCHAR(255), Address INTEGER, ConstantSize INTEGER, Bitmask INTEGER, Compatibility INTEGER, NoVerify INTEGER);

-- Pcb and ProcedureType are the n of the "PCBn" and "GUI_Proceduren" texts. SoftwareID is the
-- software after the update. ProductID lists the procedure for the units of that product.
CREATE TABLE updateProcedures (ProcedureKey INTEGER, ProcedureName VARCHAR(255), Pcb INTEGER, ProcedureType INTEGER, SoftwareID VARCHAR(50), ProductID VARCHAR(50), Models VARCHAR(255), ServiceReferences VARCHAR(255), UnitConnections VARCHAR(255), EepromConnections VARCHAR(255), LedLocation VARCHAR(255), InitEeprom INTEGER, CPUType VARCHAR(255), UpdateType VARCHAR(20), SWProtocol VARCHAR(50), EEPROMProtocol VARCHAR(50), FlashProtocol VARCHAR(50), NVMProtocol VARCHAR(50), ConfiguratorProtocol INTEGER, ConfiguratorPowerOffOn INTEGER, IsProtected INTEGER, FlashBank VARCHAR(20), EepromMapID VARCHAR(50), FlashMapID VARCHAR(50), NVMMapID VARCHAR(50), InstallerInfo VARCHAR(255));

-- The procedures enabled for a unit with this software.
CREATE TABLE eeprom_UpdateProcEnable (SoftwareID VARCHAR(50), ProcedureKey INTEGER);

-- The firmware a procedure writes (S-record text), and the software ID it gives.
CREATE TABLE firmware (ProcedureKey INTEGER, SoftwareID VARCHAR(50), FirmwareName VARCHAR(255), FirmwareData LONGTEXT);

-- The EEPROM, flash and NVM data a procedure writes, as its parser (ParserType) reads it.
CREATE TABLE memoryFiles (ProcedureKey INTEGER, DataMode VARCHAR(20), ParserType VARCHAR(20), FileData LONGTEXT);
