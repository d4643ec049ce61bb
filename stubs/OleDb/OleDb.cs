// Stand-in for System.Data.OleDb with Microsoft's ACE/Jet OLE DB providers, which exist only on
// Windows (Mono's OleDb is not implemented). It is compiled into the facade off Windows only and
// has only the members the facade calls. A connection whose Extended Properties name Excel opens
// the .xlsx/.xls file as a workbook through ClosedXML and understands the statements the facade
// sends to sheets: SELECT * FROM [sheet$], CREATE TABLE [sheet] (...), INSERT INTO [sheet$] (...)
// VALUES(?, ...); a first row of column names (HDR=YES), cell values as double, string or DBNull
// (a column of numbers and texts reads as texts). A file named .xls is read and written in the
// .xlsx format, which is all ClosedXML knows. Any other data source is the updater database:
// an SQLite file (made from UpdaterFacade/Database/schema.sql) that gets the SQL and its ?
// parameters through Mono.Data.Sqlite; the database password is not checked.
using ClosedXML.Excel;
using Mono.Data.Sqlite;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    public class OleDbException : DbException
    {
        /// <summary>
        /// This constructor is public here, while the real OleDbException is sealed and has no
        /// public constructor, so only the provider creates it.
        /// </summary>
        public OleDbException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Created by CExcell and never used.
    /// </summary>
    public class OleDbDataAdapter
    {
    }

    public class OleDbConnection : IDisposable
    {
        private SqliteConnection database;
        private XLWorkbook workbook;
        private bool workbookChanged;
        private readonly Dictionary<string, int> insertRows = new Dictionary<string, int>();

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        internal bool IsOpen
        {
            get { return database != null || workbook != null; }
        }

        private string DataSource
        {
            get { return GetProperty("Data Source"); }
        }

        private bool IsExcel
        {
            get { return GetProperty("Extended Properties").IndexOf("Excel", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        /// <summary>
        /// IMEX=1: a column of numbers and texts reads as texts.
        /// </summary>
        internal bool MixedAsText
        {
            get { return Regex.IsMatch(GetProperty("Extended Properties"), @"IMEX\s*=\s*1"); }
        }

        private string GetProperty(string key)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = ConnectionString;
            object value;
            return builder.TryGetValue(key, out value) ? value.ToString() : "";
        }

        public void Open()
        {
            if (IsOpen)
            {
                throw new InvalidOperationException("The connection is already open.");
            }
            try
            {
                if (IsExcel)
                {
                    // A missing workbook is made new; it is written when the connection closes.
                    workbook = File.Exists(DataSource) ? new XLWorkbook(new MemoryStream(File.ReadAllBytes(DataSource))) : new XLWorkbook();
                    workbookChanged = false;
                    insertRows.Clear();
                }
                else
                {
                    database = new SqliteConnection("Data Source=" + DataSource + ";Version=3;");
                    database.Open();
                }
            }
            catch (Exception e)
            {
                database = null;
                workbook = null;
                throw new OleDbException("Cannot open " + DataSource + ": " + e.Message, e);
            }
        }

        public void Close()
        {
            if (database != null)
            {
                database.Close();
                database = null;
            }
            if (workbook != null)
            {
                if (workbookChanged)
                {
                    MemoryStream stream = new MemoryStream();
                    workbook.SaveAs(stream);
                    File.WriteAllBytes(DataSource, stream.ToArray());
                }
                workbook.Dispose();
                workbook = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// "Columns" of a workbook: a row per sheet column, TABLE_NAME "sheet$" at index 2 and
        /// COLUMN_NAME at index 3, sheets in name order.
        /// </summary>
        public DataTable GetSchema(string collectionName)
        {
            if (workbook == null || collectionName != "Columns")
            {
                throw new NotSupportedException("GetSchema(\"" + collectionName + "\") on " + DataSource);
            }
            DataTable table = new DataTable("Columns");
            // Only five columns are built here, while the real provider's Columns schema has many
            // more, such as DATA_TYPE and ORDINAL details. Only TABLE_NAME at index 2 and
            // COLUMN_NAME at index 3 match its layout.
            foreach (string column in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "ORDINAL_POSITION" })
            {
                table.Columns.Add(column, column == "ORDINAL_POSITION" ? typeof(long) : typeof(string));
            }
            foreach (IXLWorksheet sheet in workbook.Worksheets.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                List<string> headers = Headers(sheet);
                for (int i = 0; i < headers.Count; i++)
                {
                    table.Rows.Add(DBNull.Value, DBNull.Value, sheet.Name + "$", headers[i], (long)(i + 1));
                }
            }
            return table;
        }

        /// <summary>
        /// The first row's texts up to its last used column; an empty sheet has the one column F1.
        /// </summary>
        internal static List<string> Headers(IXLWorksheet sheet)
        {
            // The first row is always read as column names, and HDR in Extended Properties is not
            // read. With the real provider, HDR=NO makes the first row data and names the columns
            // F1, F2 and so on.
            IXLCell last = sheet.Row(1).LastCellUsed();
            int columns = last == null ? 1 : last.Address.ColumnNumber;
            List<string> headers = new List<string>();
            for (int i = 1; i <= columns; i++)
            {
                string name = sheet.Cell(1, i).GetString();
                headers.Add(name.Length > 0 ? name : "F" + i);
            }
            return headers;
        }

        internal SqliteConnection Database
        {
            get { return database; }
        }

        internal IXLWorksheet Sheet(string name)
        {
            IXLWorksheet sheet;
            if (!workbook.Worksheets.TryGetWorksheet(name.TrimEnd('$'), out sheet))
            {
                throw new OleDbException("The sheet '" + name + "' does not exist in " + DataSource + ".", null);
            }
            return sheet;
        }

        internal IXLWorksheet AddSheet(string name)
        {
            if (workbook.Worksheets.Contains(name))
            {
                throw new OleDbException("Table '" + name + "' already exists.", null);
            }
            workbookChanged = true;
            return workbook.Worksheets.Add(name);
        }

        /// <summary>
        /// The row an INSERT fills, counted here so that a long run of inserts does not scan the
        /// sheet each time.
        /// </summary>
        internal int TakeInsertRow(IXLWorksheet sheet)
        {
            int row;
            if (!insertRows.TryGetValue(sheet.Name, out row))
            {
                IXLCell last = sheet.LastCellUsed();
                row = last == null ? 2 : Math.Max(2, last.Address.RowNumber + 1);
            }
            insertRows[sheet.Name] = row + 1;
            workbookChanged = true;
            return row;
        }

        internal bool IsWorkbook
        {
            get { return workbook != null; }
        }
    }

    public class OleDbParameter
    {
        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// OLE DB parameters are positional: the n-th one stands for the n-th '?'.
    /// </summary>
    public class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            OleDbParameter parameter = new OleDbParameter(parameterName, value);
            Add(parameter);
            return parameter;
        }
    }

    public class OleDbCommand : IDisposable
    {
        public OleDbCommand(string cmdText)
            : this(cmdText, null)
        {
        }

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
            Parameters = new OleDbParameterCollection();
        }

        public string CommandText { get; set; }
        public OleDbConnection Connection { get; set; }
        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            CheckConnection();
            if (Connection.IsWorkbook)
            {
                return new SheetStatement(Connection, CommandText, Parameters).ExecuteNonQuery();
            }
            try
            {
                using (SqliteCommand command = SqlCommand())
                {
                    return command.ExecuteNonQuery();
                }
            }
            catch (SqliteException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }

        public OleDbDataReader ExecuteReader()
        {
            CheckConnection();
            if (Connection.IsWorkbook)
            {
                return new SheetStatement(Connection, CommandText, Parameters).ExecuteReader();
            }
            try
            {
                using (SqliteCommand command = SqlCommand())
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    List<string> names = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        names.Add(reader.GetName(i));
                    }
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    return new OleDbDataReader(names, rows);
                }
            }
            catch (SqliteException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }

        /// <summary>
        /// Nothing is released here, unlike the real command, which frees its native provider
        /// command on Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        private void CheckConnection()
        {
            if (Connection == null || !Connection.IsOpen)
            {
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
            }
        }

        private SqliteCommand SqlCommand()
        {
            // The command text goes to SQLite unchanged, so only SQL that SQLite also accepts will
            // run. The real provider runs the Access database engine's own dialect.
            SqliteCommand command = new SqliteCommand(CommandText, Connection.Database);
            foreach (OleDbParameter parameter in Parameters)
            {
                // Unnamed, so SQLite binds them to the '?' in order.
                command.Parameters.Add(new SqliteParameter { Value = parameter.Value ?? DBNull.Value });
            }
            return command;
        }
    }

    /// <summary>
    /// Rows read in full when the command ran.
    /// </summary>
    public class OleDbDataReader : IDisposable
    {
        private readonly List<string> names;
        private readonly List<object[]> rows;
        private int current = -1;

        internal OleDbDataReader(List<string> names, List<object[]> rows)
        {
            this.names = names;
            this.rows = rows;
        }

        public int FieldCount
        {
            get { return names.Count; }
        }

        public bool Read()
        {
            current++;
            return current < rows.Count;
        }

        public string GetName(int ordinal)
        {
            return names[ordinal];
        }

        public object GetValue(int ordinal)
        {
            if (current < 0 || current >= rows.Count)
            {
                throw new InvalidOperationException("No data exists for the row/column.");
            }
            return rows[current][ordinal];
        }

        public string GetString(int ordinal)
        {
            return (string)GetValue(ordinal);
        }

        public bool IsDBNull(int ordinal)
        {
            return GetValue(ordinal) is DBNull;
        }

        /// <summary>
        /// Close does nothing in this stub, so Read and GetValue keep working after it. The real
        /// reader is closed by this call, and a later Read throws InvalidOperationException.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One statement on a sheet of a workbook.
    /// </summary>
    internal class SheetStatement
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(?<table>\[[^\]]*\]|\S+)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Create = new Regex(@"^\s*CREATE\s+TABLE\s+(?<table>\[[^\]]*\]|[^\s(]+)\s*(?<rest>\(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Insert = new Regex(@"^\s*INSERT\s+INTO\s+(?<table>\[[^\]]*\]|[^\s(]+)\s*(?<rest>\(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly OleDbConnection connection;
        private readonly string text;
        private readonly OleDbParameterCollection parameters;

        internal SheetStatement(OleDbConnection connection, string text, OleDbParameterCollection parameters)
        {
            this.connection = connection;
            this.text = text;
            this.parameters = parameters;
        }

        internal OleDbDataReader ExecuteReader()
        {
            Match match = Select.Match(text);
            if (!match.Success)
            {
                // Only the bare SELECT * FROM sheet form is understood. A column list, WHERE or
                // ORDER BY ends in a syntax error here, though the real provider runs such queries
                // on sheets.
                throw Unsupported();
            }
            IXLWorksheet sheet = connection.Sheet(Name(match.Groups["table"].Value));
            List<string> headers = OleDbConnection.Headers(sheet);
            IXLCell last = sheet.LastCellUsed();
            int lastRow = last == null ? 1 : last.Address.RowNumber;
            List<object[]> rows = new List<object[]>();
            for (int r = 2; r <= lastRow; r++)
            {
                object[] row = new object[headers.Count];
                for (int c = 0; c < headers.Count; c++)
                {
                    row[c] = CellValue(sheet.Cell(r, c + 1));
                }
                rows.Add(row);
            }
            // Here the whole column decides whether its numbers become text. The real provider
            // guesses a column's type from only its first rows, and without IMEX=1 it returns
            // DBNull for cells that do not match the guessed type, while this stub keeps each
            // cell's own type.
            if (connection.MixedAsText)
            {
                for (int c = 0; c < headers.Count; c++)
                {
                    if (rows.Any(row => row[c] is string) && rows.Any(row => row[c] is double))
                    {
                        foreach (object[] row in rows.Where(row => row[c] is double))
                        {
                            row[c] = ((double)row[c]).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            return new OleDbDataReader(headers, rows);
        }

        internal int ExecuteNonQuery()
        {
            Match match = Create.Match(text);
            if (match.Success)
            {
                int position = 0;
                List<string> columns = List(match.Groups["rest"].Value, ref position);
                IXLWorksheet sheet = connection.AddSheet(Name(match.Groups["table"].Value));
                for (int i = 0; i < columns.Count; i++)
                {
                    // "[Address] VARCHAR": the name without its type.
                    Match column = Regex.Match(columns[i], @"^(\[(?<name>[^\]]*)\]|(?<name>\S+))");
                    sheet.Cell(1, i + 1).Value = column.Groups["name"].Value;
                }
                return 0;
            }
            match = Insert.Match(text);
            if (match.Success)
            {
                IXLWorksheet sheet = connection.Sheet(Name(match.Groups["table"].Value));
                string rest = match.Groups["rest"].Value;
                int position = 0;
                List<string> columns = List(rest, ref position).Select(Name).ToList();
                Match values = Regex.Match(rest.Substring(position), @"^\s*VALUES\s*(?<values>\(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!values.Success)
                {
                    throw Unsupported();
                }
                position = 0;
                List<string> items = List(values.Groups["values"].Value, ref position);
                if (items.Count != columns.Count)
                {
                    throw new OleDbException("Number of query values and destination fields are not the same.", null);
                }
                List<string> headers = OleDbConnection.Headers(sheet);
                int row = connection.TakeInsertRow(sheet);
                int parameter = 0;
                for (int i = 0; i < columns.Count; i++)
                {
                    int column = headers.FindIndex(h => string.Equals(h, columns[i], StringComparison.OrdinalIgnoreCase));
                    if (column < 0)
                    {
                        throw new OleDbException("The INSERT INTO statement contains the unknown field name '" + columns[i] + "'.", null);
                    }
                    object value;
                    if (items[i] == "?")
                    {
                        if (parameter >= parameters.Count)
                        {
                            throw new OleDbException("No value given for one or more required parameters.", null);
                        }
                        value = parameters[parameter++].Value;
                    }
                    else
                    {
                        // A literal is stored as its text with the quotes trimmed, so an unquoted
                        // 5 becomes the text "5". The real provider would store it as a number.
                        value = items[i].Trim('\'');
                    }
                    sheet.Cell(row, column + 1).Value = XLCellValue.FromObject(value is DBNull ? null : value);
                }
                return 1;
            }
            // Any statement other than CREATE TABLE or INSERT INTO with a VALUES list fails here,
            // for example UPDATE. The real provider accepts more Jet SQL on a workbook.
            throw Unsupported();
        }

        private static object CellValue(IXLCell cell)
        {
            XLCellValue value = cell.Value;
            if (value.IsBlank)
            {
                return DBNull.Value;
            }
            if (value.IsNumber)
            {
                return value.GetNumber();
            }
            if (value.IsBoolean)
            {
                return value.GetBoolean();
            }
            if (value.IsDateTime)
            {
                return value.GetDateTime();
            }
            return cell.GetString();
        }

        private static string Name(string table)
        {
            table = table.Trim();
            if (table.StartsWith("[") && table.EndsWith("]"))
            {
                table = table.Substring(1, table.Length - 2);
            }
            return table.Trim('\'', '`');
        }

        /// <summary>
        /// Reads "(a, [b (c)], ?)" from position on and returns its items; commas inside brackets
        /// or quotes do not split. Position ends after the closing parenthesis.
        /// </summary>
        private List<string> List(string s, ref int position)
        {
            List<string> items = new List<string>();
            while (position < s.Length && char.IsWhiteSpace(s[position]))
            {
                position++;
            }
            if (position >= s.Length || s[position] != '(')
            {
                throw Unsupported();
            }
            int depth = 0;
            bool bracket = false, quote = false;
            int start = position + 1;
            for (; position < s.Length; position++)
            {
                char c = s[position];
                if (bracket)
                {
                    bracket = c != ']';
                }
                else if (quote)
                {
                    quote = c != '\'';
                }
                else if (c == '[')
                {
                    bracket = true;
                }
                else if (c == '\'')
                {
                    quote = true;
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ',' && depth == 1)
                {
                    items.Add(s.Substring(start, position - start).Trim());
                    start = position + 1;
                }
                else if (c == ')' && --depth == 0)
                {
                    items.Add(s.Substring(start, position - start).Trim());
                    position++;
                    return items;
                }
            }
            throw Unsupported();
        }

        private OleDbException Unsupported()
        {
            return new OleDbException("Syntax error in statement on a workbook: " + text, null);
        }
    }
}
