/*
 * Turns rows of an OLE DB database and of Excel verify sheets into the updater's model types:
 * procedures, memory maps, flash banks, processors and protocol names. Every database read goes
 * through Query, which locks the shared connection, opens it, binds positional '?' values in
 * argument order, copies each row into an object array and closes the connection in a finally
 * block. The converters Text, Number, Unsigned and Enum turn DBNull into null, zero or a given
 * default, so the public methods hand out no DBNull. Verify sheets are read through their own
 * connection, and any failure there becomes a ParseFileException.
 */
using DataProtocol.Updater;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using UpdaterFacade.Exceptions;
using UpdaterFacade.Model;

namespace UpdaterFacade.Database
{
    /// <summary>
    /// The reads behind DatabaseReader: SQL with '?' parameters on the updater database (tables in
    /// Database/schema.sql), and the verify files, Excel sheets read through OLE DB as CExcell
    /// reads them. Each read opens and closes the connection.
    /// </summary>
    public class DatabaseEntryReader
    {
        /// <summary>
        /// The order of these columns fixes the row indexes GetFilteredProcedures reads:
        /// ProcedureKey is row[0], ProcedureName row[1], and so on up to IsProtected at row[20].
        /// Adding or moving a column means changing those indexes too.
        /// </summary>
        private const string ProcedureColumns = "ProcedureKey, ProcedureName, Pcb, ProcedureType, SoftwareID, Models, ServiceReferences, " +
            "UnitConnections, EepromConnections, LedLocation, InitEeprom, CPUType, UpdateType, SWProtocol, EEPROMProtocol, " +
            "FlashProtocol, NVMProtocol, ConfiguratorProtocol, ConfiguratorPowerOffOn, ProductID, IsProtected";

        private readonly OleDbConnection connection;

        /// <summary>
        /// The connection is only stored here; Query opens and closes it around each single read.
        /// </summary>
        public DatabaseEntryReader(OleDbConnection connection)
        {
            this.connection = connection;
        }

        #region Queries

        /// <summary>
        /// Runs the query with the values for its '?' in order and returns all rows.
        /// </summary>
        private List<object[]> Query(string sql, params object[] values)
        {
            // The lock serialises Open and Close on the shared connection, so a second call
            // through this reader waits instead of opening a connection that is already open,
            // which OleDbConnection rejects with InvalidOperationException.
            lock (connection)
            {
                connection.Open();
                try
                {
                    using (OleDbCommand command = new OleDbCommand(sql, connection))
                    {
                        foreach (object value in values)
                        {
                            // OLE DB binds parameters by position, not by name, so the values must
                            // come in the same order as the '?' marks in the SQL. A null is passed
                            // as DBNull.Value, the ADO.NET form of a database NULL.
                            command.Parameters.AddWithValue("?", value ?? DBNull.Value);
                        }
                        List<object[]> rows = new List<object[]>();
                        using (OleDbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Values are copied out while the reader is open, so the rows stay
                                // usable after the connection is closed in the finally block.
                                object[] row = new object[reader.FieldCount];
                                for (int i = 0; i < row.Length; i++)
                                {
                                    row[i] = reader.GetValue(i);
                                }
                                rows.Add(row);
                            }
                        }
                        return rows;
                    }
                }
                finally
                {
                    // Closing in finally leaves the connection closed for the next query, even
                    // when the command or the reader throws.
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// The first column of the first row, or null.
        /// </summary>
        private string QueryText(string sql, params object[] values)
        {
            List<object[]> rows = Query(sql, values);
            // No row gives null, and so does a first row whose first column is DBNull, so callers
            // cannot tell these two cases apart.
            return rows.Count > 0 ? Text(rows[0][0]) : null;
        }

        private string[] QueryTexts(string sql, params object[] values)
        {
            return Query(sql, values).Select(row => Text(row[0])).ToArray();
        }

        private static string Text(object value)
        {
            return value is DBNull ? null : Convert.ToString(value);
        }

        private static int Number(object value)
        {
            // DBNull counts as 0, so an empty yes/no or key column reads as false or zero.
            // Convert.ToInt32 also takes booleans and turns them into 1 or 0.
            return value is DBNull ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// An address or size of 32 bits, also where it stands as a negative number.
        /// </summary>
        private static uint Unsigned(object value)
        {
            // Going through Int64 and then casting keeps all 32 bits. A stored -1 gives
            // 0xFFFFFFFF, and -65536 comes back as 0xFFFF0000.
            return value is DBNull ? 0 : (uint)Convert.ToInt64(value);
        }

        private static T Enum<T>(object value, T empty) where T : struct
        {
            string text = Text(value);
            // Blank text gives the supplied default. Otherwise the trimmed text is parsed ignoring
            // case, so " sw_only " reads as E_UpdateType.SW_Only, and a name that is not a member
            // throws ArgumentException.
            return string.IsNullOrWhiteSpace(text) ? empty : (T)System.Enum.Parse(typeof(T), text.Trim(), true);
        }

        #endregion

        #region Misc

        public string GetVersion()
        {
            // Gives the first row of dbVersion, or null when the table is empty.
            return QueryText("SELECT VersionNumber FROM dbVersion");
        }

        /// <summary>
        /// The procedures of the unit's product when softwareID is given, else (also when the
        /// scanner found no device) those whose models contain modelNumber; those of protected
        /// software only when asked.
        /// </summary>
        public List<UpdateProcedure> GetFilteredProcedures(string softwareID, string modelNumber, bool showProtectedProcedures)
        {
            // The same protection filter is appended to both queries below, so both branches
            // honour the flag.
            string protection = showProtectedProcedures ? "" : " AND IsProtected = 0";
            List<object[]> rows;
            // The scanner's NoDevice value is handled like an empty ID and falls back to matching
            // on models.
            if (!string.IsNullOrEmpty(softwareID) && softwareID != SoftwareIDDeterminator.NoDevice)
            {
                rows = Query("SELECT " + ProcedureColumns + " FROM updateProcedures WHERE ProductID IN " +
                    "(SELECT ProductID FROM softwareIDs WHERE SoftwareID = ?)" + protection + " ORDER BY ProcedureKey", softwareID);
            }
            else
            {
                // Models is matched as a substring, so modelNumber "A12" also matches a Models
                // value "A120, B7". A null model gives "%%", which matches every procedure whose
                // Models is not NULL.
                rows = Query("SELECT " + ProcedureColumns + " FROM updateProcedures WHERE Models LIKE ?" + protection +
                    " ORDER BY ProcedureKey", "%" + (modelNumber ?? "") + "%");
            }
            // Each index follows ProcedureColumns. The texts at 7 to 9 default to "", while the
            // other texts may stay null. The constant false fills one argument that no column
            // supplies.
            return rows.Select(row => new UpdateProcedure(Text(row[1]) ?? "", Number(row[0]), Number(row[2]), Number(row[3]),
                Text(row[4]), Text(row[5]), Text(row[6]), Text(row[7]) ?? "", Text(row[8]) ?? "", Text(row[9]) ?? "",
                Number(row[10]) != 0, Text(row[11]), false, Enum(row[12], E_UpdateType.SW_Only),
                Enum(row[13], EProtocolType.None), Enum(row[14], EProtocolType.None), Enum(row[15], EProtocolType.None),
                Enum(row[16], EProtocolType.None), Number(row[17]) != 0, Number(row[18]) != 0, Text(row[19]), Number(row[20]) != 0)).ToList();
        }

        public List<int> ProcedureNumbers2Enable(string softwareID)
        {
            return Query("SELECT ProcedureKey FROM eeprom_UpdateProcEnable WHERE SoftwareID = ?", softwareID)
                .Select(row => Number(row[0])).ToList();
        }

        public List<string> getProductIDs(string input)
        {
            // This is a prefix match: input "AB" finds each distinct product ID starting with AB,
            // and null input lists all non-null IDs.
            return QueryTexts("SELECT DISTINCT ProductID FROM softwareIDs WHERE ProductID LIKE ?", (input ?? "") + "%").ToList();
        }

        public string GetInstallerInfoFilePath(int procedureKey)
        {
            string path = QueryText("SELECT InstallerInfo FROM updateProcedures WHERE ProcedureKey = ?", procedureKey);
            // A blank path counts as absent, so callers get either null or a non-blank path.
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }

        public string GetBetaIDFromDatabase(string softwareID)
        {
            return QueryText("SELECT BetaID FROM softwareIDs WHERE SoftwareID = ?", softwareID);
        }

        #endregion

        #region Files of a procedure

        public string getFirmwareFromProcedureKey(int procedureKey)
        {
            // Returns the FirmwareData column; the software-ID lookup below returns FirmwareName
            // instead.
            return QueryText("SELECT FirmwareData FROM firmware WHERE ProcedureKey = ?", procedureKey);
        }

        public string getFirmwareFromSoftwareID(string softwareID)
        {
            return QueryText("SELECT FirmwareName FROM firmware WHERE SoftwareID = ?", softwareID);
        }

        public string getEepromFromProcedureKey(int procedureKey, EParserType parserType)
        {
            return GetFile(procedureKey, EDataMode.Eeprom, parserType);
        }

        public string getFlashFromProcedureKey(int procedureKey, EParserType parserType)
        {
            return GetFile(procedureKey, EDataMode.Flash, parserType);
        }

        public string getNVMFromProcedureKey(int procedureKey, EParserType parserType)
        {
            return GetFile(procedureKey, EDataMode.NVM, parserType);
        }

        private string GetFile(int procedureKey, EDataMode dataMode, EParserType parserType)
        {
            // DataMode and ParserType are stored by their enum names, so renaming an EDataMode or
            // EParserType member stops its rows from matching.
            return QueryText("SELECT FileData FROM memoryFiles WHERE ProcedureKey = ? AND DataMode = ? AND ParserType = ?",
                procedureKey, dataMode.ToString(), parserType.ToString());
        }

        #endregion

        #region Memory maps

        public string getEEpromMapIDFromProcedureKey(int procedureKey)
        {
            return QueryText("SELECT EepromMapID FROM updateProcedures WHERE ProcedureKey = ?", procedureKey);
        }

        public string getFlashMapIDFromProcedureKey(int procedureKey)
        {
            return QueryText("SELECT FlashMapID FROM updateProcedures WHERE ProcedureKey = ?", procedureKey);
        }

        public string getNVMMapIDFromProcedureKey(int procedureKey)
        {
            return QueryText("SELECT NVMMapID FROM updateProcedures WHERE ProcedureKey = ?", procedureKey);
        }

        public string getEEpromMapIDFromSoftwareID(string softwareID)
        {
            return QueryText("SELECT EepromMapID FROM softwareIDs WHERE SoftwareID = ?", softwareID);
        }

        public string getFlashMapIDFromSoftwareID(string softwareID)
        {
            return QueryText("SELECT FlashMapID FROM softwareIDs WHERE SoftwareID = ?", softwareID);
        }

        public string getNVMMapIDFromSoftwareID(string softwareID)
        {
            return QueryText("SELECT NVMMapID FROM softwareIDs WHERE SoftwareID = ?", softwareID);
        }

        public List<string> getEEPROMMaps()
        {
            // Lists only maps that hold EEPROM constants; a map ID with no EEPROM rows is left
            // out.
            return QueryTexts("SELECT DISTINCT MapID FROM eeprom_MemoryMap WHERE DataMode = ?", EDataMode.Eeprom.ToString()).ToList();
        }

        /// <summary>
        /// The constants of both maps at the same address and size: null when a map ID is null.
        /// </summary>
        public List<MemoryMapValue> getMemoryMapListIntersect(string oldMapping, string newMapping, EDataMode dataMode)
        {
            return GetCommonConstants(oldMapping, newMapping, dataMode, "o.Address = n.Address AND o.ConstantSize = n.ConstantSize");
        }

        /// <summary>
        /// The constants of both maps that moved or changed size: null when a map ID is null.
        /// </summary>
        public List<MemoryMapValue> getMemoryMapListDifference(string oldMapping, string newMapping, EDataMode dataMode)
        {
            return GetCommonConstants(oldMapping, newMapping, dataMode, "(o.Address <> n.Address OR o.ConstantSize <> n.ConstantSize)");
        }

        private List<MemoryMapValue> GetCommonConstants(string oldMapping, string newMapping, EDataMode dataMode, string condition)
        {
            // A missing map ID returns null rather than an empty list, so callers must check for
            // null.
            if (oldMapping == null || newMapping == null)
            {
                return null;
            }
            // Constants are paired by name across the two maps, so a constant present in only one
            // map is in neither result. Bitmask comes from the new map. Example: X at 0x10 with
            // size 2 in the old map and at 0x14 with size 2 in the new map lands in the difference
            // as (0x10, 0x14, 2, 2, mask).
            return Query("SELECT o.Address, n.Address, o.ConstantSize, n.ConstantSize, n.Bitmask FROM eeprom_MemoryMap AS o " +
                "INNER JOIN eeprom_MemoryMap AS n ON o.ConstantName = n.ConstantName " +
                "WHERE o.MapID = ? AND n.MapID = ? AND o.DataMode = ? AND n.DataMode = ? AND " + condition,
                oldMapping, newMapping, dataMode.ToString(), dataMode.ToString())
                .Select(row => new MemoryMapValue(Unsigned(row[0]), Unsigned(row[1]), Number(row[2]), Number(row[3]), (byte)Number(row[4])))
                .ToList();
        }

        /// <summary>
        /// The constants of the map marked for the compatibility check, each compared at its own
        /// address.
        /// </summary>
        public List<MemoryMapValue> getCompatibilityList(string newID, EDataMode dataMode)
        {
            // Compatibility constants are compared at a single address, so the same address and
            // size fill both the old and the new slots of MemoryMapValue.
            return Query("SELECT Address, ConstantSize, Bitmask FROM eeprom_MemoryMap WHERE MapID = ? AND DataMode = ? AND Compatibility <> 0",
                newID, dataMode.ToString())
                .Select(row => new MemoryMapValue(Unsigned(row[0]), Unsigned(row[0]), Number(row[1]), Number(row[1]), (byte)Number(row[2])))
                .ToList();
        }

        public List<MemoryValue> getAddressesNotToVerify(string newMemoryMap, EDataMode dataMode)
        {
            // Only rows flagged NoVerify are returned, sorted by address through MemoryValues.
            return MemoryValues(Query("SELECT Address, ConstantSize FROM eeprom_MemoryMap WHERE MapID = ? AND DataMode = ? AND NoVerify <> 0",
                newMemoryMap, dataMode.ToString()));
        }

        public List<MemoryValue> getAllFlashAddressesByProcedureKey(int procedureKey)
        {
            // Goes through the procedure's FlashMapID; a procedure with no flash map, or an
            // unknown key, gives an empty list.
            return MemoryValues(Query("SELECT m.Address, m.ConstantSize FROM eeprom_MemoryMap AS m INNER JOIN updateProcedures AS p " +
                "ON m.MapID = p.FlashMapID WHERE p.ProcedureKey = ? AND m.DataMode = ?", procedureKey, EDataMode.Flash.ToString()));
        }

        public List<MemoryValue> getAllEepromAddressesFromSoftwareID(string softwareID)
        {
            return MemoryValues(SoftwareMap("Address, ConstantSize", "EepromMapID", EDataMode.Eeprom, softwareID));
        }

        public List<MemoryValue> getAllFlashAddressesFromSoftwareID(string softwareID)
        {
            return MemoryValues(SoftwareMap("Address, ConstantSize", "FlashMapID", EDataMode.Flash, softwareID));
        }

        public List<MemoryValue> getAllNVMAddressesFromSoftwareID(string softwareID)
        {
            return MemoryValues(SoftwareMap("Address, ConstantSize", "NVMMapID", EDataMode.NVM, softwareID));
        }

        public List<MapInfo> GetEEpromVerificationMapFromDatabase(string currentSWID)
        {
            return MapInfos(SoftwareMap("Address, ConstantName, ConstantSize, Bitmask", "EepromMapID", EDataMode.Eeprom, currentSWID));
        }

        public List<MapInfo> GetFlashVerificationMapFromDatabase(string currentSWID)
        {
            return MapInfos(SoftwareMap("Address, ConstantName, ConstantSize, Bitmask", "FlashMapID", EDataMode.Flash, currentSWID));
        }

        public List<MapInfo> GetNVMVerificationMapFromDatabase(string currentSWID)
        {
            return MapInfos(SoftwareMap("Address, ConstantName, ConstantSize, Bitmask", "NVMMapID", EDataMode.NVM, currentSWID));
        }

        public Dictionary<String, MapInfo> getEEpromInfoVarMapFromSoftwareID(string softwareID)
        {
            return InfoMap(GetEEpromVerificationMapFromDatabase(softwareID));
        }

        public InfoVariables getEEpromInfoVariablesFromSoftwareID(string softwareID)
        {
            return GetInfoVariables(softwareID, GetEEpromVerificationMapFromDatabase(softwareID));
        }

        public InfoVariables getNVMInfoVariablesFromSoftwareID(string softwareID)
        {
            return GetInfoVariables(softwareID, GetNVMVerificationMapFromDatabase(softwareID));
        }

        /// <summary>
        /// The info settings of the software with its map by constant name, or null for an unknown
        /// software ID.
        /// </summary>
        private InfoVariables GetInfoVariables(string softwareID, List<MapInfo> map)
        {
            List<object[]> rows = Query("SELECT IdFormatter, NoSkip, HiIndependent FROM softwareIDs WHERE SoftwareID = ?", softwareID);
            if (rows.Count == 0)
            {
                return null;
            }
            // Only the first matching row is used. A blank IdFormatter falls back to
            // ConstantIdFormatter.None.
            return new InfoVariables(Enum(rows[0][0], ConstantIdFormatter.None), Number(rows[0][1]) != 0, Number(rows[0][2]) != 0, InfoMap(map));
        }

        private static Dictionary<String, MapInfo> InfoMap(List<MapInfo> map)
        {
            Dictionary<String, MapInfo> infoMap = new Dictionary<String, MapInfo>();
            foreach (MapInfo info in map)
            {
                // Indexing instead of Add means a later constant of the same name replaces an
                // earlier one instead of throwing. Since the map comes sorted by address, the one
                // later in that order wins.
                infoMap[info.Name] = info;
            }
            return infoMap;
        }

        /// <summary>
        /// Columns of the constants in the map that the software's row names in mapColumn.
        /// </summary>
        private List<object[]> SoftwareMap(string columns, string mapColumn, EDataMode dataMode, string softwareID)
        {
            // Prefixes each column with the alias m, so "Address, ConstantSize" becomes
            // "m.Address, m.ConstantSize" and the names cannot clash with softwareIDs columns in
            // the join.
            string selection = string.Join(", ", columns.Split(',').Select(column => "m." + column.Trim()));
            return Query("SELECT " + selection + " FROM eeprom_MemoryMap AS m INNER JOIN softwareIDs AS s ON m.MapID = s." + mapColumn +
                " WHERE s.SoftwareID = ? AND m.DataMode = ?", softwareID, dataMode.ToString());
        }

        /// <summary>
        /// (address, size) rows in address order.
        /// </summary>
        private static List<MemoryValue> MemoryValues(List<object[]> rows)
        {
            // Both columns are read as unsigned: row[0] is the address and row[1] the size.
            return rows.Select(row => new MemoryValue(Unsigned(row[0]), Unsigned(row[1]))).OrderBy(value => value.address).ToList();
        }

        /// <summary>
        /// (address, name, size, bitmask) rows in address order.
        /// </summary>
        private static List<MapInfo> MapInfos(List<object[]> rows)
        {
            return rows.Select(row => new MapInfo(Unsigned(row[0]), Text(row[1]) ?? "", Unsigned(row[2]), (byte)Number(row[3])))
                .OrderBy(info => info.Address).ToList();
        }

        #endregion

        #region Processors, flash banks and protocols

        /// <summary>
        /// The processor's program memory in address order, without the regions whose use is the
        /// exclusion filter.
        /// </summary>
        public MemMapEntry[] getProcessorMemoryMap(string processorType, string exclusionFilter)
        {
            string sql = "SELECT StartAddress, EndAddress, EraseArea, MemoryType FROM ProductMemoryMap WHERE ProcessorType = ?";
            // Without a filter, all of the processor's regions are returned. With a filter,
            // regions whose MemoryUse is NULL are kept explicitly, because NULL <> value is not
            // true in SQL and those rows would otherwise drop out.
            List<object[]> rows = exclusionFilter == null
                ? Query(sql, processorType)
                : Query(sql + " AND (MemoryUse IS NULL OR MemoryUse <> ?)", processorType, exclusionFilter);
            // A blank MemoryType falls back to the enum's default member.
            return rows.Select(row => new MemMapEntry
            {
                Start = Unsigned(row[0]),
                End = Unsigned(row[1]),
                Erase = Number(row[2]) != 0,
                Type = Enum(row[3], default(MemoryType))
            }).OrderBy(entry => entry.Start).ToArray();
        }

        public string[] getAllProcessors()
        {
            return QueryTexts("SELECT CPUType FROM processors ORDER BY CPUType");
        }

        public string[] getAllFlashProcessors()
        {
            return QueryTexts("SELECT CPUType FROM processors WHERE FlashCPU <> 0 ORDER BY CPUType");
        }

        /// <summary>
        /// The banks any processor has, in bank order.
        /// </summary>
        public string[] getAllFlashBanks()
        {
            // Names are parsed to FlashBank, so the order follows the enum values, not the
            // alphabet. Blank names and None are dropped, and the second Distinct merges names
            // that differ only in case or surrounding spaces.
            return QueryTexts("SELECT DISTINCT FlashBank FROM flashBanks")
                .Select(bank => Enum(bank, FlashBank.None)).Where(bank => bank != FlashBank.None)
                .Distinct().OrderBy(bank => bank).Select(bank => bank.ToString()).ToArray();
        }

        public FlashBank getFlashBankFromProcedureKey(int procedureKey)
        {
            // A missing procedure or a blank FlashBank gives FlashBank.None.
            return Enum(QueryText("SELECT FlashBank FROM updateProcedures WHERE ProcedureKey = ?", procedureKey), FlashBank.None);
        }

        public FlashBank[] getFlashBanksFromCPU(string cpu)
        {
            // Unlike getAllFlashBanks, this keeps None entries and the table's row order.
            return QueryTexts("SELECT FlashBank FROM flashBanks WHERE CPUType = ?", cpu).Select(bank => Enum(bank, FlashBank.None)).ToArray();
        }

        /// <summary>
        /// The bank as one entry per 4-byte flash word, the blocks CUpdaterFlash backs up, merges
        /// with the new bytes and writes.
        /// </summary>
        public List<MemoryValue> getAllFlashAddressesByCPUAndBank(string cpuType, FlashBank flashbank)
        {
            // Several matching bank rows are flattened in address order. A size that is not a
            // multiple of 4 is rounded down by the integer division: a bank at 0x1000 with
            // BankSize 10 gives words at 0x1000 and 0x1004 only.
            const uint flashWordSize = 4;
            return MemoryValues(Query("SELECT StartAddress, BankSize FROM flashBanks WHERE CPUType = ? AND FlashBank = ?", cpuType, flashbank.ToString()))
                .SelectMany(bank => Enumerable.Range(0, (int)(bank.size / flashWordSize))
                    .Select(word => new MemoryValue(bank.address + (uint)word * flashWordSize, flashWordSize))).ToList();
        }

        public string[] getAllEepromProtocols()
        {
            // Kind separates the protocol families kept in one table: EEP here, NVM and SW below.
            // ProtocolID fixes the list order.
            return QueryTexts("SELECT ProtocolName FROM protocols WHERE Kind = ? ORDER BY ProtocolID", "EEP");
        }

        public string[] getAllNVMProtocols()
        {
            return QueryTexts("SELECT ProtocolName FROM protocols WHERE Kind = ? ORDER BY ProtocolID", "NVM");
        }

        /// <summary>
        /// The name of the processor's software protocol, or null where it has none.
        /// </summary>
        public string GetSWProtocolFromCPU(string cpu)
        {
            // The join also requires Kind SW, so a processor whose SWProtocolID points at another
            // kind of protocol gives null as well.
            return QueryText("SELECT p.ProtocolName FROM processors AS c INNER JOIN protocols AS p ON c.SWProtocolID = p.ProtocolID " +
                "WHERE c.CPUType = ? AND p.Kind = ?", cpu, "SW");
        }

        public int GetSWProtocolIDFromCPU(string cpu)
        {
            List<object[]> rows = Query("SELECT SWProtocolID FROM processors WHERE CPUType = ?", cpu);
            // An unknown CPU gives 0, the same as a NULL SWProtocolID.
            return rows.Count > 0 ? Number(rows[0][0]) : 0;
        }

        public EProtocolType GetEEpromProtocolFromDatabase(string softwareID)
        {
            return Enum(QueryText("SELECT EepromProtocol FROM softwareIDs WHERE SoftwareID = ?", softwareID), EProtocolType.None);
        }

        public EProtocolType GetNVMProtocolFromDatabase(string softwareID)
        {
            return Enum(QueryText("SELECT NVMProtocol FROM softwareIDs WHERE SoftwareID = ?", softwareID), EProtocolType.None);
        }

        #endregion

        #region Verify files

        public List<MemoryValue> getAddressesNotToVerifyFromExcel(string filename)
        {
            // Same sheet read as the method below; the name and bitmask are dropped, leaving
            // (address, size) in sheet order.
            return ReadVerifyFile(filename).Select(info => new MemoryValue(info.Address, info.Size)).ToList();
        }

        public List<MemoryValue> getAllAddressesFromVerifyExcelFile(string filename)
        {
            return ReadVerifyFile(filename).Select(info => new MemoryValue(info.Address, info.Size)).ToList();
        }

        public List<MapInfo> GetVerificationMapFromVerifyExcelFile(string verifyFilePath)
        {
            return ReadVerifyFile(verifyFilePath);
        }

        /// <summary>
        /// Reads the first sheet with an "address..." and a "size..." column (and optional
        /// "constant..." and "bitmask..." columns, as CExcell.WriteMap writes them); numbers are
        /// decimal, rows without an address are skipped. Any failure is a ParseFileException.
        /// </summary>
        private static List<MapInfo> ReadVerifyFile(string filename)
        {
            try
            {
                // Only .xls uses the Jet 4.0 provider; every other extension goes to ACE 12.0.
                // HDR=Yes takes the first row as column names, and IMEX=1 reads mixed-type columns
                // as text.
                string extension = Path.GetExtension(filename.Trim()).ToLower();
                string connectionString = extension == ".xls"
                    ? "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};Extended Properties=\"Excel 8.0;HDR=Yes;IMEX=1\";"
                    : "Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Extended Properties=\"Excel 12.0 Xml;HDR=YES;IMEX=1\";";
                List<string> names = new List<string>();
                List<object[]> rows = new List<object[]>();
                using (OleDbConnection excel = new OleDbConnection(string.Format(connectionString, filename)))
                {
                    excel.Open();
                    // Rows of the Columns schema carry the table name at index 2 and the column
                    // name at index 3. Only table names containing '$' are worksheets or sheet
                    // ranges.
                    var columns = excel.GetSchema("Columns").Rows.Cast<System.Data.DataRow>()
                        .Select(row => new { Sheet = row.ItemArray[2].ToString(), Column = row.ItemArray[3].ToString().ToLower() })
                        .Where(column => column.Sheet.Contains("$")).ToList();
                    // First throws InvalidOperationException when no sheet has both an address
                    // column and a size column; the catch below turns that into a
                    // ParseFileException.
                    string sheet = columns.Select(column => column.Sheet).Distinct().First(name =>
                        columns.Any(column => column.Sheet == name && column.Column.StartsWith("address")) &&
                        columns.Any(column => column.Sheet == name && column.Column.StartsWith("size")));
                    // Brackets are needed because sheet names end in '$' and may contain spaces.
                    using (OleDbCommand command = new OleDbCommand("SELECT * FROM [" + sheet + "]", excel))
                    using (OleDbDataReader reader = command.ExecuteReader())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Lower-casing makes the prefix matches below case-insensitive, so
                            // "ADDRESS" and "Address1" both match "address".
                            names.Add(reader.GetName(i).ToLower());
                        }
                        while (reader.Read())
                        {
                            // Each row is copied as an array of all its cells, in column order.
                            rows.Add(Enumerable.Range(0, names.Count).Select(reader.GetValue).ToArray());
                        }
                    }
                    excel.Close();
                }
                int address = names.FindIndex(name => name.StartsWith("address"));
                int size = names.FindIndex(name => name.StartsWith("size"));
                int constant = names.FindIndex(name => name.StartsWith("constant"));
                int bitmask = names.FindIndex(name => name.StartsWith("bitmask"));
                // A row counts only if its address cell has text. Convert.ToUInt32 takes a decimal
                // number or numeric text, so a cell such as "0x10" or a negative value throws and
                // fails the whole file. A missing constant column gives "", and a missing or empty
                // bitmask gives 0.
                return rows.Where(row => !string.IsNullOrWhiteSpace(Text(row[address])))
                    .Select(row => new MapInfo(Convert.ToUInt32(row[address]), constant < 0 ? "" : Text(row[constant]) ?? "",
                        Convert.ToUInt32(row[size]), bitmask < 0 || row[bitmask] is DBNull ? (byte)0 : Convert.ToByte(row[bitmask])))
                    .ToList();
            }
            catch (Exception e)
            {
                // The caught exception is passed on with the file name, so callers handle a single
                // exception type for every sheet failure.
                throw new ParseFileException(filename, e);
            }
        }

        #endregion
    }
}
