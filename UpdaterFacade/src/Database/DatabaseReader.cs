using DataProtocol;
using DataProtocol.Exceptions;
using DataProtocol.Updater;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using UpdaterFacade.Helper;
using UpdaterFacade.Model;
using DP = DataProtocol.Updater;

namespace UpdaterFacade.Database
{
    /// <summary>
    /// Thin facade over DatabaseEntryReader reads: every public and internal method forwards
    /// to the one DatabaseEntryReader built in the constructor, so a call is only valid after
    /// construction succeeded.
    /// </summary>
    public class DatabaseReader
    {
        /// <summary>
        /// Each DatabaseReader has its own connection, handed to its entry reader.
        /// </summary>
        private OleDbConnection _connection;

        /// <summary>
        /// Not read anywhere in this class; the file path always comes from the constructor
        /// argument.
        /// </summary>
        private const string _AccesDbFile = "updaterDB";
        private DatabaseEntryReader _entryReader;

        #region Constructor
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="databasePath">AccesDB filepath.</param>
        /// <param name="pw"></param>
        public DatabaseReader(String databasePath, String pw)
        {
            // Checked here and again in getOleDbConnection; the message shows the full path so a
            // relative path can be traced.
            if (!File.Exists(databasePath))
            {
                throw new DUAException("Can't find database file :\r\n" + Path.GetFullPath(databasePath));
            }

            // The connection string carries the password, so a wrong password only shows up when
            // Open is tried below.
            _connection = getOleDbConnection(databasePath, pw);
            lock (_connection)
            {
                try
                {
                    // Open then Close at once only probes that the provider is installed and the
                    // password works; later reads open the connection themselves.
                    _connection.Open();
                    _connection.Close();
                }
                catch (InvalidOperationException e)
                {
                    // The provider must match the process bitness, so the message names the 32 bit
                    // or 64 bit installer to run.
                    ApplicationInfo info = new ApplicationInfo();
                    if (info.Is32Bit())
                    {
                        throw new InvalidOperationException("Microsoft.ACE.OLEDB.12.0 not found!\r\nPlease install Microsoft Access Database Engine 2016 Redistributable or later 32 bit by executing accessdatabaseengine.exe\r\nfrom Microsoft download page",e);
                    }
                    else
                    {
                        throw new InvalidOperationException("Microsoft.ACE.OLEDB.12.0 not found!\r\nPlease install Microsoft Access Database Engine 2016 Redistributable or later 64 bit by executing accessdatabaseengine_X64.exe\r\nfrom Microsoft download page",e);
                    }
                }
                catch (OleDbException e)
                {
                    throw new DUAException("Database password is not correct!", e);
                }
            }
            // Only reached when the probe succeeded, so the entry reader never gets a connection
            // that failed to open.
            _entryReader = new DatabaseEntryReader(_connection);
        }
        #endregion

        /// <summary>
        /// Creates a connection (not yet opened) to the access database file.
        /// </summary>
        /// <param name="accesDbFile">AccesDB filepath.</param>
        /// <param name="pw">Accesdb password.</param>
        /// <returns>connection</returns>
        /// <exception cref="DUAException">accesDbFile not found.</exception>
        private OleDbConnection getOleDbConnection(string accesDbFile, string pw)
        {
            // Throws DUAException before the string is built, so a missing file never reaches the
            // provider.
            if (!File.Exists(accesDbFile))
                throw new DUAException("Can't find database file :\r\n" + Path.GetFullPath(accesDbFile));

            // The path and password are inserted as they are; a password holding a semicolon or
            // quote would change the connection string.
            return new OleDbConnection(String.Format("Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0}; Persist Security Info=False; Jet OLEDB:Database Password={1};", accesDbFile, pw));
        }

        #region Misc

        /// <summary>
        /// Get the version number of the database.
        /// This information is taken from the DB values because
        /// the Magick AssemblyInfo.cs version is not the real number.
        /// </summary>
        /// <returns>The current version of the database in the format major.minor.extra</returns>
        public string GetVersion()
        {
            return _entryReader.GetVersion();
        }

        /// <summary>
        /// builds a list of procedures in case the software did not achieve to detect the ASnumber by fetching the LED status (very unlikely).
        /// </summary>
        /// <param name="softwareID">Must be 19 digits or empty. Asnumbers are not accepted.</param>
        /// <param name="modelNumber">modelnumber given by the Device or manual input. Will be ignored if softwareID is set.</param>
        /// <param name="showProtectedProcedures">iff true, procedures that update protected software IDs will be shown</param>
        public List<UpdateProcedure> GetFilteredProcedures(string softwareID, string modelNumber, bool showProtectedProcedures)
        {
            // An empty softwareID falls back to modelNumber; a 19 digit softwareID makes
            // modelNumber ignored.
            return _entryReader.GetFilteredProcedures(softwareID, modelNumber, showProtectedProcedures);
        }

        /// <summary>
        /// builds a list of procedures from a modelnumber input by the user
        /// </summary>
        /// <param name="modelNumber">modelnumber given by the user</param>
        /// <param name="showProtectedProcedures">iff true, procedures that update protected software IDs will be shown</param>
        public List<UpdateProcedure> GetForcedProcedures(string modelNumber, bool showProtectedProcedures)
        {
            // Passes null as softwareID so the procedures are looked up by model number alone.
            return _entryReader.GetFilteredProcedures(null, modelNumber, showProtectedProcedures);
        }

        /// <summary>
        /// Get the Old and New Memory Map from eeprom_MemoryMap and the ProductMemoryMap tables to build single eeprom and flash Memory map.
        /// The method compute the intersection of the old and new eeprom memory maps.
        /// </summary>
        /// <param name="oldMapping">The old Memory mapping connected to its software id.</param>
        /// <param name="newMapping">The new Memory mapping connected to its software id.</param>
        /// <param name="dataMode">indicate the data mode eeprom or flash.</param>
        /// <returns>The intersection of the two map. Or null in case input are null.</returns>
        public List<MemoryMapValue> getMemoryMapListIntersect(string oldMapping, string newMapping, EDataMode dataMode)
        {
            // Returns null when either mapping id is null, not an empty list; callers must check.
            return _entryReader.getMemoryMapListIntersect(oldMapping, newMapping, dataMode);
        }


        /// <summary>
        /// Get the New Memory Map from eeprom_MemoryMap and the ProductMemoryMap tables to build single eeprom and flash Memory map.
        /// The method compute the difference of the old and new eeprom memory maps.
        /// </summary>
        /// <param name="oldMapping">The old Memory mapping connected to its software id.</param>
        /// <param name="newMapping">The new Memory mapping connected to its software id.</param>
        /// <param name="dataMode">indicate the data mode eeprom or flash.</param>
        /// <returns>The difference of the two map. Or null in case input are null.</returns>
        public List<MemoryMapValue> getMemoryMapListDifference(string oldMapping, string newMapping, EDataMode dataMode)
        {
            // Same null rule as the intersection: null input gives a null result.
            return _entryReader.getMemoryMapListDifference(oldMapping, newMapping, dataMode);
        }

        /// <summary>
        /// Get the firmware associated with the procedure provided as parameter.
        /// </summary>
        /// <param name="procedureKey">the procedurekey associated with the update we need.</param>
        /// <returns>The file name of the firmware to update.</returns>
        public string getFirmwareFromProcedureKey(int procedureKey)
        {
            return _entryReader.getFirmwareFromProcedureKey(procedureKey);
        }


        /// <summary>
        /// Get the Eeprom File to update associated with the given procedurekey.
        /// </summary>
        /// <param name="procedureKey">the procedurekey associated with the update procedure.</param>
        /// <returns>The briga file name to update in the eeprom.</returns>
        public string getEepromFromProcedureKey(int procedureKey, EParserType parserType) 
        {
            return _entryReader.getEepromFromProcedureKey(procedureKey,parserType);
        }

        /// <summary>
        /// Get the NVM File to update associated with the given procedurekey.
        /// </summary>
        /// <param name="procedureKey">the procedurekey associated with the update procedure.</param>
        /// <returns>The file name to update in the NVM.</returns>
        public string getNVMFromProcedureKey(int procedureKey, EParserType parserType)
        {
            return _entryReader.getNVMFromProcedureKey(procedureKey, parserType);
        }

        /// <summary>
        /// Get the Flash File to update associated with the given procedurekey.
        /// </summary>
        /// <param name="procedureKey">the procedurekey associated with the update procedure.</param>
        /// <returns>The file name to update in the flash.</returns>
        public string getFlashFromProcedureKey(int procedureKey, EParserType parserType)
        {
            return _entryReader.getFlashFromProcedureKey(procedureKey, parserType);
        }


        /// <summary>
        /// Get the compatibility list in eeprom memory mapping.
        /// The compatibility list grep all the eeprom_MemoryMap information associated with the given id.
        /// </summary>
        /// <param name="newID">The softwareid of the new update data.</param>
        /// <param name="dataMode">indicate the data mode eeprom or flash.</param>
        /// <returns>A list of the Address information of the memory mapping.</returns>
        public List<MemoryMapValue> getCompatibilityList(string newID, EDataMode dataMode)
        {
            return _entryReader.getCompatibilityList(newID, dataMode);
        }

        /// <summary>
        /// Get all the procedures that must be enabled after the firmware update.
        /// A reader on the eeprom_UpdateProcEnable table looks for the given id.
        /// </summary>
        /// <param name="softwareID">the id of the current software.</param>
        /// <returns></returns>
        public List<int> ProcedureNumbers2Enable(string softwareID) 
        {
            return _entryReader.ProcedureNumbers2Enable(softwareID);
        }

        /// <summary>
        /// Compute the intersection of the grep map from the database and the memory map
        /// of the new firmware file.
        /// </summary>
        /// <param name="newMemoryMap">the memory map of the new firmware file.</param>
        /// <param name="dataMode">indicate the data mode eeprom or flash.</param>
        /// <returns>A list of memory values containing address and size infos.</returns>
        public List<MemoryValue> getAddressesNotToVerify(string newMemoryMap, EDataMode dataMode)
        {
            return _entryReader.getAddressesNotToVerify(newMemoryMap, dataMode);
        }

        /// <summary>
        /// Get all the address from the ExcellFile and store it in the MemoryValue object
        /// handling address and memory size.
        /// </summary>
        /// <param name="filename">the filename of the master database.</param>
        /// <returns></returns>
        public List<MemoryValue> getAddressesNotToVerifyFromExcell(string filename) 
        {
            return _entryReader.getAddressesNotToVerifyFromExcel(filename);
        }

        /// <summary>
        /// Get all the addresses from the Flash file from the master database. the list
        /// is created by getting the data from the updateProcedures table.
        /// </summary>
        /// <param name="procedureKey">the procedureKey id to get the flash file.</param>
        /// <returns></returns>
        public List<MemoryValue> getAllFlashAddressesByProcedureKey(int procedureKey)
        {
            return _entryReader.getAllFlashAddressesByProcedureKey(procedureKey);
        }

        /// <summary>
        /// Get all the flash addresses from the master database for the given processor and flash bank.
        /// </summary>
        /// <param name="cpuType">the processor type.</param>
        /// <param name="flashbank">the flash bank.</param>
        /// <returns></returns>
        public List<MemoryValue> getAllFlashAddressesByCPUAndBank(string cpuType, FlashBank flashbank)
        {
            return _entryReader.getAllFlashAddressesByCPUAndBank(cpuType, flashbank);
        }

        /// <summary>
        /// Get all the addresses from the excell verification file.
        /// This excell contains the address and sizes of data to verify.
        /// </summary>
        /// <param name="filename">Filename of the excell file containing the verification data.</param>
        /// <returns></returns>
        public List<MemoryValue> getAllEEPROMAddressesFromVerifyExcelFile(string filename)
        {
            return _entryReader.getAllAddressesFromVerifyExcelFile(filename);
        }

        /// <summary>
        /// All three verify file readers share one entry reader call, so EEPROM, NVM and flash
        /// files are parsed the same way.
        /// </summary>
        public List<MemoryValue> getAllNVMAddressesFromVerifyExcelFile(string filename)
        {
            return _entryReader.getAllAddressesFromVerifyExcelFile(filename);
        }

        public List<MemoryValue> getAllFlashAddressesFromVerifyExcelFile(string filename)
        {
            return _entryReader.getAllAddressesFromVerifyExcelFile(filename);
        }

        /// <summary>
        /// This method get all the eeprom memory mapping from the master database, select only the address.
        /// and return a list that will be used to read the eeprom from the ECU memory over the bus.
        /// </summary>
        /// <param name="softwareID"></param>
        /// <returns></returns>
        public List<MemoryValue> getAllEepromAddressesFromSoftwareID(string softwareID)
        {
            return _entryReader.getAllEepromAddressesFromSoftwareID(softwareID);
        }

        /// <summary>
        /// This method get all the Flash memory mapping from the master database, select only the address.
        /// and return a list that will be used to read the flash from the ECU memory over the bus.
        /// </summary>
        /// <param name="softwareID"></param>
        /// <returns></returns>
        public List<MemoryValue> getAllFlashAddressesFromSoftwareID(string softwareID)
        {
            return _entryReader.getAllFlashAddressesFromSoftwareID(softwareID);
        }

        /// <summary>
        /// This method get all the NVM memory mapping from the master database, select only the address.
        /// and return a list that will be used to read the NVM from the ECU memory over the bus.
        /// </summary>
        /// <param name="softwareID"></param>
        /// <returns></returns>
        public List<MemoryValue> getAllNVMAddressesFromSoftwareID(string softwareID)
        {
            return _entryReader.getAllNVMAddressesFromSoftwareID(softwareID);
        }

        /// <summary>
        /// Begins with U... and ends with W.
        /// </summary>
        /// <returns></returns>
        public List<string> getProductIDs(string input)
        {
            return _entryReader.getProductIDs(input);
        }

        /// <summary>
        /// Get the firmware name from the master database. the firmware is used to update the ECU.
        /// </summary>
        /// <param name="softwareID"></param>
        /// <returns></returns>
        public string getFirmwareFromSoftwareID(string softwareID)
        {
            return _entryReader.getFirmwareFromSoftwareID(softwareID);
        }

        /// <summary>
        /// get the list of all the memory mapping that are set.
        /// </summary>
        /// <returns></returns>
        public List<string> getEEPROMMaps()
        {
            return _entryReader.getEEPROMMaps();
        }

        /// <summary>
        /// get the eeprom memory map from the master database.
        /// </summary>
        /// <param name="procedureKey"></param>
        /// <returns></returns>
        public string getEepromMapIDFromProcedureKey(int procedureKey)
        {
            return _entryReader.getEEpromMapIDFromProcedureKey(procedureKey);
        }

        /// <summary>
        /// Get the Flash Memory map from the master database.
        /// </summary>
        /// <param name="procedureKey"></param>
        /// <returns></returns>
        public string getFlashMapIDFromProcedureKey(int procedureKey)
        {
            return _entryReader.getFlashMapIDFromProcedureKey(procedureKey);
        }

        /// <summary>
        /// get the NVM address mapping from the procedurekey from the masterdatabase.
        /// </summary>
        /// <param name="procedureKey"></param>
        /// <returns></returns>
        public string getNVMMapIDFromProcedureKey(int procedureKey)
        {
            return _entryReader.getNVMMapIDFromProcedureKey(procedureKey);
        }


        /// <summary>
        /// Get the eeprom memory mapping from the softwareid.
        /// </summary>
        /// <param name="softwareID">the softwareid used wich is in the master database.</param>
        /// <returns></returns>
        public string getEepromMapIDFromSoftwareID(string softwareID)
        {
            return _entryReader.getEEpromMapIDFromSoftwareID(softwareID);
        }


        /// <summary>
        /// Get the NVM mapping from the master database.
        /// </summary>
        /// <param name="softwareID"></param>
        /// <returns></returns>
        public string getNVMMapIDFromSoftwareID(string softwareID)
        {
            return _entryReader.getNVMMapIDFromSoftwareID(softwareID);
        }


        /// <summary>
        /// Get the Flash Memory mapping from the Softwareid.
        /// </summary>
        /// <param name="softwareID">SoftwareID to use. must be in the database.</param>
        /// <returns></returns>
        public string getFlashMapIDFromSoftwareID(string softwareID)
        {
            return _entryReader.getFlashMapIDFromSoftwareID(softwareID);
        }

        #endregion

        #region flash
        /// <summary>
        /// Get the ProductMemoryMap entries according to flash address and size to output to a verify or backup file.
        /// the list grep the productMemoryMap table from database, it contains the productType and memoryuse that corresponds to the processorType
        /// </summary>
        /// <returns>An array of MemMapEntrys containing address and size.</returns>
        public DP.MemMapEntry[] getProcessorMemoryMap(string processorType, string exclusionFilter)
        {
            return _entryReader.getProcessorMemoryMap(processorType, exclusionFilter);
        }


        /// <summary>
        /// Get all the supported processors from the database.
        /// </summary>
        /// <returns></returns>
        public string[] getAllProcessors()
        {
            return _entryReader.getAllProcessors();
        }

        /// <summary>
        /// Get all the Flash Processors from the database.
        /// </summary>
        /// <returns></returns>
        public string[] getAllFlashProcessors()
        {
            return _entryReader.getAllFlashProcessors();
        }

        /// <summary>
        /// Get all the Flash Banks
        /// </summary>
        /// <returns></returns>
        public string[] getAllFlashBanks()
        {
            return _entryReader.getAllFlashBanks();
        }

        /// <summary>
        /// Get The FlashBank from ProcedureKey
        /// </summary>
        /// <returns></returns>
        public FlashBank getFlashBankFromProcedureKey(int procedureKey)
        {
            return _entryReader.getFlashBankFromProcedureKey(procedureKey);
        }

        /// <summary>
        /// Get all flash banks corresponding to the processor.
        /// </summary>
        /// <returns></returns>
        public FlashBank[] getFlashBanksFromCPU(string CPU)
        {
            return _entryReader.getFlashBanksFromCPU(CPU);
        }

        #endregion

        #region Eeprom

        /// <summary>
        /// Get all the eeprom protocol (cpu) from the master database.
        /// </summary>
        /// <returns></returns>
        public string[] getAllEepromProtocols()
        {
            return _entryReader.getAllEepromProtocols();
        }
        #endregion

        #region NVM
        /// <summary>
        /// Get all the NVM protocol (cpu) from the master database.
        /// </summary>
        /// <returns></returns>
        public string[] getAllNVMProtocols()
        {
            return _entryReader.getAllNVMProtocols();
        }
        #endregion


        /// <summary>
        /// Get the file path of the installer info to the given procedure key or null if not available.
        /// </summary>
        public string GetAdditionalInstallerInfo(int procedureKey)
        {
            return _entryReader.GetInstallerInfoFilePath(procedureKey);
        }


        /// <summary>
        /// returns the software protocol to the given cpu
        /// </summary>
        /// <param name="cpu">the processor.</param>
        /// <returns></returns>
        public string GetSWProtocolFromCPU(string cpu)
        {
            return _entryReader.GetSWProtocolFromCPU(cpu);
        }


        /// <summary>
        /// Get the software protocol ID from the database, by this use the CPU type
        /// to fetch the data.
        /// </summary>
        /// <param name="cpu">the processorType.</param>
        /// <returns></returns>
        public int GetSWProtocolIDFromCPU(string cpu)
        {
            return _entryReader.GetSWProtocolIDFromCPU(cpu);
        }

        /// <summary>
        /// Internal helpers used inside this assembly; each memory kind has its own database lookup
        /// but shares the verify file reader.
        /// </summary>
        internal List<MapInfo> GetEEpromVerificationMapFromDatabase(string currentSWID)
        {
            return _entryReader.GetEEpromVerificationMapFromDatabase(currentSWID);
        }

        internal List<MapInfo> GetFlashVerificationMapFromDatabase(string currentSWID)
        {
            return _entryReader.GetFlashVerificationMapFromDatabase(currentSWID);
        }

        internal List<MapInfo> GetNVMVerificationMapFromDatabase(string currentSWID)
        {
            return _entryReader.GetNVMVerificationMapFromDatabase(currentSWID);
        }

        /// <summary>
        /// Same shared reader for EEPROM, NVM and flash verify files, so the file layout must match
        /// for all three.
        /// </summary>
        internal List<MapInfo> GetEEpromVerificationMapFromVerifyExcelFile(string verifyFilePath)
        {
            return _entryReader.GetVerificationMapFromVerifyExcelFile(verifyFilePath);
        }

        internal List<MapInfo> GetNVMVerificationMapFromVerifyExcelFile(string verifyFilePath)
        {
            return _entryReader.GetVerificationMapFromVerifyExcelFile(verifyFilePath);
        }

        internal List<MapInfo> GetFlashVerificationMapFromVerifyExcelFile(string verifyFilePath)
        {
            return _entryReader.GetVerificationMapFromVerifyExcelFile(verifyFilePath);
        }

        internal Dictionary<String, MapInfo> getEEpromInfoVarMapFromSoftwareID(string softwareID)
        {
            return _entryReader.getEEpromInfoVarMapFromSoftwareID(softwareID);
        }

        internal InfoVariables getEEpromInfoVariablesFromSoftwareID(string softwareID)
        {
            return _entryReader.getEEpromInfoVariablesFromSoftwareID(softwareID);
        }

        internal InfoVariables getNVMInfoVariablesFromSoftwareID(string softwareID)
        {
            return _entryReader.getNVMInfoVariablesFromSoftwareID(softwareID);
        }

        /// <summary>
        /// Get the protocol type from the software id in the master database.
        /// </summary>
        /// <param name="softwareID"></param>
        /// <returns></returns>
        internal EProtocolType GetEEpromProtocolFromDatabase(string softwareID)
        {
            return _entryReader.GetEEpromProtocolFromDatabase(softwareID);
        }

        /// <summary>
        /// Get the NVM protocol type from the software id in the master database.
        /// </summary>
        /// <param name="softwareID"></param>
        /// <returns></returns>
        internal EProtocolType GetNVMProtocolFromDatabase(string softwareID)
        {
            return _entryReader.GetNVMProtocolFromDatabase(softwareID);
        }

        /// <summary>
        /// Get the beta ID from the software id in the master database.
        /// </summary>
        /// <param name="softwareID"></param>
        /// <returns></returns>
        internal string GetBetaIDFromDatabase(string softwareID)
        {
            return _entryReader.GetBetaIDFromDatabase(softwareID);
        }
    }
}
