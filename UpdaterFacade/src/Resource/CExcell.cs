/*
 * Reads and writes two-column address/value workbooks through OLE DB. On reading, GetData picks a
 * provider from the file extension and lets GetDataSheetName choose the worksheet from the
 * "Columns" schema. It then turns the rows into text whose layout depends on the parser type. On
 * writing, WriteData sets the shared sheetName field from the software ID, may append a default
 * extension to the filename field, deletes any old file and has WriteDataToFile create the sheet
 * and insert one row per byte. sheetName must be set before either data writer runs. WriteMap
 * writes its own fixed Eeprom_Map table, and every log line goes through the optional logger.
 */
using DataProtocol;
using DataProtocol.Resource;
using UpdaterFacade.Database;
using UpdaterFacade.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UpdaterFacade.Resource {
    /// <summary>
    /// CExcell parsing from excell sheets.
    /// !!! Excell can't have read lock on file while using this !!!
    /// 
    /// The format of the excell file follows:
    ///          Address | Value(Hex)
    ///          00      | ff
    /// 
    /// </summary>
    public class CExcell : IResource {
        #region Constants

        /// <summary>
        /// Appended by CheckFileForExtension when the filename has no extension; it is also one of
        /// the suffixes that selects the ACE provider.
        /// </summary>
        private const string DEFAULT_EXTENSION = ".xlsx";

        /// <summary>
        /// Compared against the lowercased extension, so ".XLS" and ".XLSX" are accepted too.
        /// </summary>
        private readonly string[] ACCEPTED_EXTENSION = { ".xls", ".xlsx" };

        #endregion

        /// <summary>
        /// Workbook path; WriteData may append ".xlsx" to it in place, and later reads then use the
        /// changed path.
        /// </summary>
        private string filename;
        /// <summary>
        /// May be null; Log then writes nothing.
        /// </summary>
        private Logger logger;
        /// <summary>
        /// Parser used by the one-argument GetData; it also chooses the address format in
        /// GetFormattedAddress.
        /// </summary>
        private EParserType parserType;
        /// <summary>
        /// Null until WriteData runs; WriteDataToFile and WriteFlashDataToFile use it in CREATE
        /// TABLE and INSERT.
        /// </summary>
        private string sheetName;

        /// <summary>
        /// With no logger and the DUI parser, GetData returns the framed "address,hex" line format.
        /// </summary>
        public CExcell(string filename)
            : this(filename, null, EParserType.DUI) {
        }

        /// <summary>
        /// Nothing is checked here; the file's existence is tested only when GetData runs.
        /// </summary>
        public CExcell(string filename, Logger logger, EParserType parserType) {
            this.filename = filename;
            this.logger = logger;
            this.parserType = parserType;
        }

        #region component IResource implementation

        public E_RESULT GetData(out string _FileContent) {
            return GetData(out _FileContent, parserType);
        }

        /// <summary>
        /// Reads the first two columns of the chosen sheet into one string. For DUI, a row (16,
        /// "f") becomes the line "0010,0f".
        /// </summary>
        public E_RESULT GetData(out string _FileContent, EParserType parserTypeToUse) {
                E_RESULT returnResult = E_RESULT.OK;
                _FileContent = "";

                // A missing file returns NO_SUCH_FILE with empty content. Any exception after this
                // point is written to the console and returns FALSE.
                if(!File.Exists(filename) )	{
                    returnResult = E_RESULT.NO_SUCH_FILE;
                }
                else {
                    try {
                        string connectionString = "";

                        // Trimmed and lowercased, so " Data.XLSX " selects the ACE branch.
                        string extension = Path.GetExtension(filename.Trim()).ToLower();

                        // ".xlsx", ".accdb" and ".mdb" use the ACE provider. HDR=YES treats the
                        // first row as headers so it never appears as data, and IMEX=1 reads
                        // mixed-type columns as text.
                        if (extension.EndsWith(DEFAULT_EXTENSION) || extension.EndsWith(".accdb") || extension.EndsWith(".mdb")){
                        connectionString = string.Format("Provider=Microsoft.ACE.OLEDB.12.0;" +
                            "Data Source={0};" + "Extended Properties=\"Excel 12.0 Xml;HDR=YES;IMEX=1\";", filename);
                        }

                        else if (extension.EndsWith(".xls")) {
                            connectionString = string.Format("Provider=Microsoft.Jet.OLEDB.4.0;" +
                                "Data Source={0};" + "Extended Properties=\"Excel 8.0;HDR=Yes;IMEX=1\";", filename);
                        }
                        else {
                            // Returns before any connection is opened; _FileContent stays empty.
                            return E_RESULT.FILETYPE_NOT_SUPPORTED;
                        }

                        using (var connection = new System.Data.OleDb.OleDbConnection(connectionString)){
                            connection.Open();

                            // dataSource is an empty string when no sheet qualifies in
                            // GetDataSheetName.
                            var dataSource = GetDataSheetName(connection.GetSchema("Columns"));

                            System.Data.OleDb.OleDbDataAdapter adapter = new System.Data.OleDb.OleDbDataAdapter();

                            // Each row whose first two cells both hold data becomes "col0 col1,",
                            // with no newline; the row ("0A", "ff") gives "0A ff,".
                            if (EParserType.EEPROM_OUTDOOR == parserTypeToUse){
                                System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand("SELECT * FROM [" + dataSource + "]", connection);

                                System.Data.OleDb.OleDbDataReader reader = command.ExecuteReader();

                                StringBuilder sb = new StringBuilder();
                                while (reader.Read()) {
                                    try {
                                        bool hasDataInLine = true;
                                        // A cell counts as present only if it is a non-empty
                                        // string, an Int32 or a double; any other type, such as
                                        // DBNull for a blank cell, marks the row empty.
                                        object val = reader.GetValue(0);
                                        if (val is string)
                                            hasDataInLine &= (val as string).Length > 0;
                                        else if (val is Int32)
                                            hasDataInLine &= ((Int32)val).ToString().Length > 0;
                                        else if (val is double)
                                            hasDataInLine &= ((double)val).ToString().Length > 0;
                                        else
                                            hasDataInLine = false;
                                        val = reader.GetValue(1);
                                        if (val is string)
                                            hasDataInLine &= (val as string).Length > 0;
                                        else if (val is Int32)
                                            hasDataInLine &= ((Int32)val).ToString().Length > 0;
                                        else if (val is double)
                                            hasDataInLine &= ((double)val).ToString().Length > 0;
                                        else
                                            hasDataInLine = false;
                                        // Empty rows and rows that throw are only reported on the
                                        // console; reading goes on with the next row.
                                        if (hasDataInLine == true)
                                        {
                                            sb.Append(reader.GetValue(0)?.ToString() + " " + reader.GetValue(1)?.ToString() + ",");
                                        }
                                        else
                                        {
                                            Console.WriteLine("empty line");
                                        }
                                    }
                                    catch (Exception ee) {
                                        Console.WriteLine(ee.Message);
                                    }
                                }
                                _FileContent = sb.ToString();
                            }
                            else if (EParserType.DAT == parserTypeToUse || EParserType.DUI == parserTypeToUse || EParserType.FLASH == parserTypeToUse){
                                System.Data.OleDb.OleDbCommand command =
                                    new System.Data.OleDb.OleDbCommand("SELECT * FROM [" + dataSource + "]", connection);

                                System.Data.OleDb.OleDbDataReader reader = command.ExecuteReader();

                                // Counts rows that threw. Reading stops after the eleventh failure
                                // and keeps the lines already built.
                                int failedRows = 0;
                                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                                // DAT and DUI output is framed by start and end marker lines;
                                // FLASH output is the bare lines.
                                if (EParserType.FLASH != parserTypeToUse) {
                                    sb.Append("----[start of data]--------------------------------\n");
                                }
                                while (reader.Read()) {
                                    try {
                                        // Text is parsed as a decimal integer, so "0A" throws and
                                        // counts as a failed row. Ints and doubles are converted,
                                        // with doubles rounded. Any other type leaves the address
                                        // at 0.
                                        object addressSource = reader.GetValue(0);
                                        int address = 0;
                                        if (addressSource is string) {
                                            address = Convert.ToInt32((string)addressSource);
                                        }
                                        if (addressSource is int || addressSource is double) {
                                            address = Convert.ToInt32(addressSource);
                                        }

                                        // GetString throws when the second cell is not a string,
                                        // for example a blank cell; that row counts as a failure.
                                        string hex = reader.GetString(1);
                                        // Rows whose value is not purely hex digits are skipped
                                        // quietly and do not count as failures.
                                        if (!OnlyHexInString(hex)) {
                                            continue;
                                        }
                                        // Pads a single digit to a byte ("f" becomes "0f"). The
                                        // next check drops longer values such as "1ff", so each
                                        // line holds exactly one byte.
                                        while (hex.Length < 2) {
                                            hex = "0" + hex;
                                        }
                                        if (hex.Length > 2) {
                                            continue;
                                        }
                                        // X4 is a minimum width: 16 gives "0010", but 65536 gives
                                        // "10000".
                                        sb.Append(address.ToString("X4") + "," + hex + "\n");
                                    }
                                    catch (Exception ee) {
                                        Console.WriteLine(ee.ToString());
                                        failedRows++;
                                        if (failedRows > 10) {
                                            break;
                                        }
                                    }
                                }
                                if (EParserType.FLASH != parserTypeToUse) {
                                    sb.Append("----[end of data]-----------------------------------");
                                }
                                _FileContent = sb.ToString();
                            }
                            connection.Close();
                        }
                    }
                    catch (Exception ee) {
                        Console.WriteLine(ee.ToString());
                        returnResult = E_RESULT.FALSE;
                    }
                }
                return returnResult;
            }

        /// <summary>
        /// Column 2 of each schema row is read as the sheet name and column 3 as the column name;
        /// only names containing "$" are kept. A sheet with more than one column qualifies. If
        /// exactly one qualifies it is used. If several qualify, the first whose first two columns
        /// start with "address" and "value" (any case) is used. Otherwise the result is "".
        /// </summary>
        private static string GetDataSheetName(System.Data.DataTable excelTable) {
            var dataSource = "";
            var columnsInfo = excelTable.Rows.Cast<System.Data.DataRow>()
                .Where(x => x.ItemArray[2].ToString().Contains("$"))
                .Select(x => new Tuple<string, string>(x.ItemArray[2].ToString(), x.ItemArray[3].ToString())).Distinct().ToList();
            // Sheets with only one distinct column drop out here.
            var multipleColumnsSheets = columnsInfo.Where(y => columnsInfo.Count(g => g.Item1 == y.Item1) > 1)
                .GroupBy(y => y.Item1)
                .Select(x => x.Key).ToList();

            if (multipleColumnsSheets.Count == 1) {
                dataSource = multipleColumnsSheets[0];
            }
            else if (multipleColumnsSheets.Count > 1) {
                foreach (var sheetName in multipleColumnsSheets) {
                    var headers = columnsInfo.Where(x => x.Item1 == sheetName).Select(x => x.Item2).ToList();
                    // Headers keep the order of the schema table; each sheet reaching this point
                    // has at least two, so indexes 0 and 1 exist.
                    if (headers[0].ToLower().StartsWith("address") &&
                        headers[1].ToLower().StartsWith("value")) {
                        dataSource = sheetName;
                        break;
                    }
                }
            }

            return dataSource;
        }

        /// <summary>
        /// True only when the whole string is one or more hex digits: "0f" passes, while "0x0f", ""
        /// and " f" fail. \Z also lets one trailing newline through.
        /// </summary>
        public bool OnlyHexInString(string test) {
            return Regex.IsMatch(test, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        /// <summary>
        /// Boxes each byte into an object list, keeping every block's start address and order, then
        /// uses the object overload.
        /// </summary>
        public E_RESULT WriteData(List<Tuple<uint, System.Collections.Generic.List<byte>>> data,
            string softwareID) {
            var convertedData = new List<Tuple<uint, List<object>>>();
            foreach (var t in data) {
                var datapart = new List<object>();
                foreach (var dataByte in t.Item2) {
                    datapart.Add(dataByte);
                }

                convertedData.Add(new Tuple<uint, List<object>>(t.Item1, datapart));
            }

            return WriteData(convertedData, softwareID);
        }

        /// <summary>
        /// Turns softwareID into the sheet name, e.g. "ID12]" becomes "SW_ID12". A null softwareID
        /// throws before the try block, so the caller sees the exception instead of FALSE. Every
        /// failure inside the try returns FALSE.
        /// </summary>
        public E_RESULT WriteData(List<Tuple<uint, List<object>>> data ,string softwareID) {
            E_RESULT returnResult = E_RESULT.OK;

            sheetName = softwareID;

            if (sheetName.StartsWith("ID")) {
                sheetName = "SW_" + sheetName;
            }
            // Removes "]", which would otherwise close the bracketed sheet name in the SQL text.
            sheetName = sheetName.Replace("]", "");

            try {
                // A name with no extension, such as "data", becomes "data.xlsx". Other extensions
                // stay unchanged, and WriteDataToFile decides whether it can write them.
                CheckFileForExtension(ref filename, ACCEPTED_EXTENSION, DEFAULT_EXTENSION);
                // Deleting first means the table is created in a new file instead of being added
                // to the old workbook.
                DeleteFileIfExists();
                WriteDataToFile(data);
            }
            catch {
                returnResult = E_RESULT.FALSE;
            }

            return returnResult;
        }

        /// <summary>
        /// A failed delete, for example when Excel holds the file open, is logged and rethrown, so
        /// WriteData returns FALSE.
        /// </summary>
        private void DeleteFileIfExists() {
            if (File.Exists(filename)) {
                Log(Strings.RES_Delete, filename);

                try {
                    File.Delete(filename);
                } catch (Exception) {
                    Log(Strings.RES_DeleteError, filename);
                    throw;
                }
            }
        }

        /// <summary>
        /// The ref parameter updates the filename field directly. The return value is true for no
        /// extension or an accepted one, and false otherwise with the name left unchanged.
        /// </summary>
        private bool CheckFileForExtension(ref string filename, string[] acceptedExtensions, string defaultExtension) {
            string extension = Path.GetExtension(filename);

            if (extension == string.Empty) {
                filename += (defaultExtension);
                return true;
            }

            if (acceptedExtensions.Contains(extension.ToLower())) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates a two-column text sheet and inserts one row per byte at the block start plus the
        /// byte's offset. For a non-EEPROM_OUTDOOR parser, (256, [0x0A, 0xFF]) gives the rows
        /// ("256", "0A") and ("257", "FF").
        /// </summary>
        private void WriteDataToFile(List<Tuple<uint, List<object>>> data) {
            try {
                Log(Strings.RES_Write, filename);
                string connectionString = "";

                string extension = Path.GetExtension(filename.Trim()).ToLower();

                // IMEX=0 is used here because the connection writes instead of importing.
                if (extension.EndsWith(DEFAULT_EXTENSION) || extension.EndsWith(".accdb") || extension.EndsWith(".mdb")) {
                    connectionString = string.Format("Provider=Microsoft.ACE.OLEDB.12.0;" +
                        "Data Source={0};" + "Extended Properties=\"Excel 12.0 Xml;HDR=YES;IMEX=0\";", filename);
                }
                else if (extension.EndsWith(".xls")) {
                    connectionString = string.Format("Provider=Microsoft.Jet.OLEDB.4.0;" +
                        "Data Source={0};" + "Extended Properties=\"Excel 8.0;HDR=Yes;IMEX=0\";", filename);
                }
                else {
                    Log(Strings.RES_WriteError, filename);
                    // Thrown after logging, then caught below, logged again and rethrown.
                    throw new ParseFileException(filename);
                }

                // The using declaration disposes the connection at the end of the method,
                // including when an exception is thrown.
                using var connection = new System.Data.OleDb.OleDbConnection(connectionString);
                connection.Open();
                System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand(connectionString);
                cmd.Connection = connection;

                string addressColumnName = "[Address]";
                string hexvalueColumnName = "[Value (Hex)]";

                // The table is created as sheetName, and the inserts address it as "sheetName$",
                // the worksheet form of the same sheet.
                cmd.CommandText = "CREATE TABLE [" + sheetName + "] (" + addressColumnName + " VARCHAR, " + hexvalueColumnName + " VARCHAR);";
                cmd.ExecuteNonQuery();
                foreach (var t in data)
                {
                    uint offset = 0;
                    // The offset restarts at 0 for each block; overlapping blocks are written as
                    // they come.
                    foreach (var val in t.Item2)
                    {
                        String address = GetFormattedAddress((t.Item1) + offset);
                        string value;
                        try
                        {
                            // The unboxing cast succeeds only for a boxed byte. Other types, such
                            // as a boxed int 5, land in the catch and are written as "<5>". A null
                            // element throws NullReferenceException, which the outer catch
                            // rethrows.
                            byte dataByte = (byte)val;
                            value = dataByte.ToString("X2");
                        }
                        catch (InvalidCastException)
                        {
                            value = "<" + val.ToString() + ">";
                        }
                        // OleDb binds "?" placeholders by the order parameters are added, not by
                        // name; clearing the list each time stops earlier values from piling up.
                        cmd.CommandText = "INSERT INTO [" + sheetName + "$] (" + addressColumnName + ", " + hexvalueColumnName + ") VALUES(?, ?);";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@address", address);
                        cmd.Parameters.AddWithValue("@value", value);
                        cmd.ExecuteNonQuery();

                        offset++;
                    }
                }
                connection.Close();
            } catch (Exception) {
                Log(Strings.RES_WriteError, filename);
                // Rethrowing lets WriteData return FALSE.
                throw;
            }
        }

        /// <summary>
        /// Like WriteDataToFile, except it always uses the ACE provider with Mode=ReadWrite and
        /// places each byte at start*4 + offset: start 2, offset 1 gives 9.
        /// </summary>
        private void WriteFlashDataToFile(List<Tuple<uint, List<object>>> data) {
            try {
                Log(Strings.RES_Write, filename);
                string connectionString = string.Format("Provider=Microsoft.ACE.OLEDB.12.0;" +
                    "Mode=ReadWrite;" + "Data Source={0};" + "Extended Properties=\"Excel 12.0 Xml;HDR=YES;IMEX=0\";", filename);

                using var connection = new System.Data.OleDb.OleDbConnection(connectionString);
                connection.Open();
                System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand(connectionString);
                cmd.Connection = connection;

                string addressColumnName = "[Address]";
                string hexvalueColumnName = "[Value (Hex)]";

                cmd.CommandText = "CREATE TABLE [" + sheetName + "] (" + addressColumnName + " VARCHAR, " + hexvalueColumnName + " VARCHAR);";
                cmd.ExecuteNonQuery();
                foreach (var t in data)
                {
                    uint offset = 0;
                    foreach (var val in t.Item2)
                    {
                        String address = GetFormattedAddress(t.Item1 * 4 + offset);
                        string value;
                        try
                        {
                            byte dataByte = (byte)val;
                            value = dataByte.ToString("X2");
                        }
                        catch (InvalidCastException)
                        {
                            value = "<" + val.ToString() + ">";
                        }
                        cmd.CommandText = "INSERT INTO [" + sheetName + "$] (" + addressColumnName + ", " + hexvalueColumnName + ") VALUES(?, ?);";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@address", address);
                        cmd.Parameters.AddWithValue("@value", value);
                        cmd.ExecuteNonQuery();

                        offset++;
                    }
                }
                connection.Close();
            }
            catch (Exception) {
                Log(Strings.RES_WriteError, filename);
                throw;
            }
        }

        /// <summary>
        /// Writes one Eeprom_Map row per MapInfo, with every value as text. It deletes nothing and
        /// does not use sheetName. Any failure is logged and returned as FALSE instead of being
        /// thrown.
        /// </summary>
        public E_RESULT WriteMap(List<MapInfo> list) {
            try {
                Log(Strings.RES_Write, filename);
                string connectionString = string.Format("Provider=Microsoft.ACE.OLEDB.12.0;" +
                    "Mode=ReadWrite;" + "Data Source={0};" + "Extended Properties=\"Excel 12.0 Xml;HDR=YES;IMEX=0\";", filename);

                using var connection = new System.Data.OleDb.OleDbConnection(connectionString);
                connection.Open();
                System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand(connectionString);
                cmd.Connection = connection;

                cmd.CommandText = "CREATE TABLE Eeprom_Map (address VARCHAR, constant VARCHAR, size_of_constant VARCHAR, bitmask VARCHAR);";
                cmd.ExecuteNonQuery();
                foreach (var map in list) {
                    cmd.CommandText = "INSERT INTO [Eeprom_Map$] (address, constant, size_of_constant,bitmask) VALUES(?, ?, ?, ?);";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@address", string.Format("{0}", map.Address));
                    // Double quotes in names become single quotes; a null Name throws, and the
                    // method returns FALSE.
                    cmd.Parameters.AddWithValue("@constant", map.Name.Replace("\"", "'"));
                    cmd.Parameters.AddWithValue("@size", string.Format("{0}", map.Size));
                    cmd.Parameters.AddWithValue("@bitmask", string.Format("{0}", map.Bitmask));
                    cmd.ExecuteNonQuery();
                }
                connection.Close();
                return E_RESULT.OK;
            } catch (Exception) {
                Log(Strings.RES_WriteError, filename);
                return E_RESULT.FALSE;
            }
        }

        /// <summary>
        /// For EEPROM_OUTDOOR, each byte becomes one char, most significant byte first, with
        /// leading zero bytes dropped: 0x0102 gives the chars U+0001 and U+0002, and 0 gives "".
        /// Other parser types give decimal text, so 258 gives "258".
        /// </summary>
        private string GetFormattedAddress(uint address) {
            if (parserType == EParserType.EEPROM_OUTDOOR) {
                StringBuilder sb = new StringBuilder();

                for (; address > 0; address = address >> 8) {
                    sb.Insert(0, (char)(address & 0xff));
                }

                return sb.ToString();
            }
            return address.ToString();
        }

        /// <summary>
        /// Logs at INFO level with the file path as the parameter.
        /// </summary>
        private void Log(string s, string p1) {
            if (null != logger) {
                logger.Log(this, s, p1, E_DEBUG_LEVEL.INFO);
            }
        }

        #endregion
    }
}
