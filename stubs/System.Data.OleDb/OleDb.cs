// Stand-in for Microsoft's Jet 4.0 OLE DB provider (System.Data.OleDb), which runs on Windows only.
// It reads an Access file, and writes nothing, through the programs of Debian's mdbtools (mdb-tables,
// mdb-schema, mdb-prop, mdb-json, mdb-queries), and holds only the members that the project calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    /// <summary>The provider's type numbers for the Access types.</summary>
    public enum OleDbType
    {
        SmallInt = 2, Integer = 3, Single = 4, Double = 5, Currency = 6, Date = 7, Boolean = 11,
        UnsignedTinyInt = 17, BigInt = 20, Guid = 72, Binary = 128, WChar = 130, Numeric = 131,
    }

    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("00000001-0000-0000-0000-0000000000db");
        public static readonly Guid Columns = new Guid("00000002-0000-0000-0000-0000000000db");
        public static readonly Guid Primary_Keys = new Guid("00000003-0000-0000-0000-0000000000db");
        public static readonly Guid Indexes = new Guid("00000004-0000-0000-0000-0000000000db");
        public static readonly Guid Views = new Guid("00000005-0000-0000-0000-0000000000db");
    }

    public class OleDbException : DbException
    {
        public OleDbException(string message) : base(message) { }
    }

    /// <summary>One Access column as mdb-schema's access backend prints it.</summary>
    internal class MdbColumn
    {
        public string Name;
        public OleDbType Type;
        public object Length = DBNull.Value;
        public bool NotNull;
    }

    public class OleDbConnection : IDisposable
    {
        public OleDbConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // Only Data Source is read; the provider and every other key are ignored, so no Jet
            // password or open mode takes effect.
            FileName = builder["Data Source"].ToString();
        }

        internal string FileName { get; }

        public ConnectionState State { get; private set; } = ConnectionState.Closed;

        public void Open()
        {
            // Opening a connection that is already open passes here, where OleDbConnection throws
            // InvalidOperationException.
            if (!File.Exists(FileName))
            {
                throw new OleDbException("Could not find file '" + FileName + "'.");
            }
            try
            {
                Run("mdb-tables", "-1", FileName).ToList();
            }
            catch (OleDbException)
            {
                throw new OleDbException("Unrecognized database format '" + FileName + "'.");
            }
            State = ConnectionState.Open;
        }

        public void Close()
        {
            State = ConnectionState.Closed;
        }

        public void Dispose()
        {
            Close();
        }

        public OleDbCommand CreateCommand()
        {
            // No command checks State, so this stub also reads through a closed connection; the
            // provider's ExecuteReader throws InvalidOperationException on one.
            return new OleDbCommand(this);
        }

        /// <summary>
        /// Rows are kept where each restriction that is not null equals the column that the
        /// provider restricts at that position.
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            string[] restricted;
            // These schema tables hold only the columns named below, all typed object, where the
            // provider's also carry TABLE_CATALOG, TABLE_SCHEMA and others with typed values.
            var t = new DataTable();
            if (schema == OleDbSchemaGuid.Tables)
            {
                restricted = new[] { null, null, "TABLE_NAME", "TABLE_TYPE" };
                AddColumns(t, "TABLE_NAME", "TABLE_TYPE");
                foreach (var table in UserTables())
                {
                    // Only user tables are listed, each as TABLE; Jet also lists system tables,
                    // ACCESS TABLE rows and stored queries as VIEW.
                    t.Rows.Add(table, "TABLE");
                }
            }
            else if (schema == OleDbSchemaGuid.Columns)
            {
                restricted = new[] { null, null, "TABLE_NAME", "COLUMN_NAME" };
                AddColumns(t, "TABLE_NAME", "COLUMN_NAME", "ORDINAL_POSITION", "DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH",
                    "COLUMN_HASDEFAULT", "COLUMN_DEFAULT", "IS_NULLABLE", "DESCRIPTION");
                foreach (var table in TablesOf(restrictions))
                {
                    var props = Properties(table);
                    var position = 1;
                    foreach (var col in Columns(table))
                    {
                        props.TryGetValue(col.Name, out var p);
                        object def = DBNull.Value, desc = DBNull.Value;
                        if (p != null && p.ContainsKey("DefaultValue")) def = p["DefaultValue"];
                        if (p != null && p.ContainsKey("Description")) desc = p["Description"];
                        t.Rows.Add(table, col.Name, position++, (int)col.Type, col.Length, def != DBNull.Value, def, !col.NotNull, desc);
                    }
                }
            }
            else if (schema == OleDbSchemaGuid.Primary_Keys || schema == OleDbSchemaGuid.Indexes)
            {
                var keys = schema == OleDbSchemaGuid.Primary_Keys;
                restricted = keys ? new[] { null, null, "TABLE_NAME" } : new[] { null, null, "INDEX_NAME", null, "TABLE_NAME" };
                AddColumns(t, "TABLE_NAME", "INDEX_NAME", "COLUMN_NAME", "ORDINAL_POSITION", "PRIMARY_KEY", "UNIQUE");
                var tableAt = keys ? 2 : 4;
                var only = restrictions != null && restrictions.Length > tableAt ? restrictions[tableAt] : null;
                // mdb-schema's mysql backend names each index and its columns in key order.
                var index = new Regex(@"^ALTER TABLE `(.+?)` ADD (PRIMARY KEY|UNIQUE INDEX `(.+?)`|INDEX `(.+?)`) \((.+)\);$");
                var args = only == null ? new[] { "--indexes", FileName, "mysql" } : new[] { "--indexes", "-T", only.ToString(), FileName, "mysql" };
                foreach (var line in Run("mdb-schema", args).ToList())
                {
                    var m = index.Match(line);
                    if (!m.Success || (keys && m.Groups[2].Value != "PRIMARY KEY"))
                    {
                        continue;
                    }
                    var primary = m.Groups[2].Value == "PRIMARY KEY";
                    // Each primary key is named PrimaryKey here, whatever the file calls it; Jet
                    // reports the index's own name.
                    var name = primary ? "PrimaryKey" : m.Groups[3].Value + m.Groups[4].Value;
                    var position = 1;
                    foreach (var col in m.Groups[5].Value.Split(", "))
                    {
                        t.Rows.Add(m.Groups[1].Value, name, col.Trim('`'), position++, primary, primary || m.Groups[3].Success);
                    }
                }
            }
            else if (schema == OleDbSchemaGuid.Views)
            {
                restricted = new[] { null, null, "TABLE_NAME" };
                AddColumns(t, "TABLE_NAME", "VIEW_DEFINITION");
                foreach (var query in Run("mdb-queries", "-L", "-1", FileName).Where(q => q != "").ToList())
                {
                    var sql = string.Join("\n", Run("mdb-queries", FileName, query)).Trim();
                    if (sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                    {
                        t.Rows.Add(query, sql);
                    }
                }
            }
            else
            {
                throw new NotSupportedException("schema " + schema);
            }
            for (var i = 0; restrictions != null && i < restrictions.Length && i < restricted.Length; i++)
            {
                if (restrictions[i] != null && restricted[i] != null)
                {
                    foreach (var row in t.Select().Where(r => r[restricted[i]].ToString() != restrictions[i].ToString()))
                    {
                        t.Rows.Remove(row);
                    }
                }
            }
            return t;
        }

        private static void AddColumns(DataTable t, params string[] names)
        {
            foreach (var name in names)
            {
                t.Columns.Add(name, typeof(object));
            }
        }

        private IEnumerable<string> TablesOf(object[] restrictions)
        {
            if (restrictions != null && restrictions.Length > 2 && restrictions[2] != null)
            {
                return new[] { restrictions[2].ToString() };
            }
            return UserTables();
        }

        private List<string> UserTables()
        {
            return Run("mdb-tables", "-1", FileName).Where(n => n != "").ToList();
        }

        /// <summary>The columns of one table, in their order, system tables included.</summary>
        internal List<MdbColumn> Columns(string table)
        {
            var ret = new List<MdbColumn>();
            var column = new Regex(@"^\s+\[(.+)\]\s+(.+?)( NOT NULL)?,?\s*$");
            foreach (var line in Run("mdb-schema", "-T", table, "--no-indexes", "--no-relations", FileName, "access").ToList())
            {
                var m = column.Match(line);
                if (!m.Success)
                {
                    continue;
                }
                var type = m.Groups[2].Value;
                var col = new MdbColumn { Name = m.Groups[1].Value, NotNull = m.Groups[3].Success };
                switch (Regex.Replace(type, @" \(.*", ""))
                {
                    case "Boolean": col.Type = OleDbType.Boolean; col.NotNull = true; break;
                    case "Byte": col.Type = OleDbType.UnsignedTinyInt; break;
                    case "Integer": col.Type = OleDbType.SmallInt; break;
                    case "Long Integer": col.Type = OleDbType.Integer; break;
                    case "Currency": col.Type = OleDbType.Currency; break;
                    case "Single": col.Type = OleDbType.Single; break;
                    case "Double": col.Type = OleDbType.Double; break;
                    case "DateTime": col.Type = OleDbType.Date; break;
                    case "Replication ID": col.Type = OleDbType.Guid; break;
                    case "Numeric": col.Type = OleDbType.Numeric; break;
                    case "Text": col.Type = OleDbType.WChar; col.Length = int.Parse(Regex.Match(type, @"\d+").Value); break;
                    case "Memo/Hyperlink": col.Type = OleDbType.WChar; col.Length = 0; break;
                    default: col.Type = OleDbType.Binary; break;
                }
                ret.Add(col);
            }
            if (ret.Count == 0)
            {
                throw new OleDbException("The Microsoft Jet database engine cannot find the input table or query '" + table + "'.");
            }
            return ret;
        }

        /// <summary>The properties of each column as mdb-prop prints them, values as stored.</summary>
        private Dictionary<string, Dictionary<string, string>> Properties(string table)
        {
            var ret = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> current = null;
            foreach (var line in Run("mdb-prop", FileName, table).ToList())
            {
                if (line.StartsWith("name: "))
                {
                    ret[line.Substring(6)] = current = new Dictionary<string, string>();
                }
                else if (current != null && line.StartsWith("\t") && line.Contains(": "))
                {
                    var at = line.IndexOf(": ");
                    current[line.Substring(1, at - 1)] = line.Substring(at + 2);
                }
            }
            return ret;
        }

        /// <summary>Starts an mdbtools program and hands on its output a line at a time.</summary>
        internal IEnumerable<string> Run(string program, params string[] args)
        {
            var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using (var p = Process.Start(info))
            {
                var error = p.StandardError.ReadToEndAsync();
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null)
                {
                    yield return line;
                }
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    // The message is the mdbtools program's own error text, not a Jet message, and
                    // it carries no provider error code.
                    throw new OleDbException(program + ": " + error.Result.Trim());
                }
            }
        }
    }

    public class OleDbCommand : IDisposable
    {
        private readonly OleDbConnection conn;

        internal OleDbCommand(OleDbConnection connection)
        {
            conn = connection;
        }

        public string CommandText { get; set; }

        /// <summary>
        /// Takes "select * from table" with an optional "where column='text'", as the project sends
        /// them.
        /// </summary>
        public OleDbDataReader ExecuteReader()
        {
            var m = Regex.Match(CommandText ?? "",
                @"^\s*select\s+\*\s+from\s+(?:\[([^\]]+)\]|(\w+))(?:\s+where\s+\[?(\w+)\]?\s*=\s*'((?:[^']|'')*)')?\s*;?\s*$",
                RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new NotSupportedException("not supported by the mdbtools stand-in: " + CommandText);
            }
            var table = m.Groups[1].Value + m.Groups[2].Value;
            var columns = conn.Columns(table);
            var rows = conn.Run("mdb-json", "-D", "%Y-%m-%d", "-T", "%Y-%m-%d %H:%M:%S", conn.FileName, table)
                .Select(line => Row(columns, line));
            if (m.Groups[3].Success)
            {
                var at = columns.FindIndex(c => string.Equals(c.Name, m.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
                var text = m.Groups[4].Value.Replace("''", "'");
                // Values are matched by exact, case-sensitive text; Jet compares text
                // case-insensitively, so 'abc' finds 'ABC' there and not here.
                rows = rows.Where(r => at >= 0 && Convert.ToString(r[at], CultureInfo.InvariantCulture) == text);
            }
            return new OleDbDataReader(columns, rows.GetEnumerator());
        }

        /// <summary>mdbtools cannot write to an Access file.</summary>
        public int ExecuteNonQuery()
        {
            throw new NotSupportedException("not supported by the mdbtools stand-in: " + CommandText);
        }

        public void Dispose()
        {
        }

        /// <summary>Values typed as the provider types them; mdb-json leaves out the nulls.</summary>
        private static object[] Row(List<MdbColumn> columns, string json)
        {
            var row = new object[columns.Count];
            using (var doc = JsonDocument.Parse(json))
            {
                for (var i = 0; i < columns.Count; i++)
                {
                    row[i] = doc.RootElement.TryGetProperty(columns[i].Name, out var v) && v.ValueKind != JsonValueKind.Null
                        ? Value(columns[i].Type, v) : DBNull.Value;
                }
            }
            return row;
        }

        private static object Value(OleDbType type, JsonElement v)
        {
            switch (type)
            {
                case OleDbType.Integer: return v.GetInt32();
                case OleDbType.SmallInt: return v.GetInt16();
                case OleDbType.UnsignedTinyInt: return v.GetByte();
                case OleDbType.Single: return v.GetSingle();
                case OleDbType.Double: return v.GetDouble();
                case OleDbType.Currency:
                case OleDbType.Numeric: return v.GetDecimal();
                case OleDbType.Boolean: return v.GetInt32() != 0;
                case OleDbType.Date: return DateTime.Parse(v.GetString(), CultureInfo.InvariantCulture);
                case OleDbType.Guid: return Guid.Parse(v.GetString());
                case OleDbType.Binary: return Convert.FromBase64String(v.GetProperty("$binary").GetString());
                default: return v.GetString();
            }
        }
    }

    public class OleDbDataReader : IDisposable
    {
        private readonly List<MdbColumn> columns;
        private readonly IEnumerator<object[]> rows;
        private object[] current;
        private bool ahead;

        internal OleDbDataReader(List<MdbColumn> columns, IEnumerator<object[]> rows)
        {
            this.columns = columns;
            this.rows = rows;
            // The first row is read ahead so that HasRows can answer.
            ahead = rows.MoveNext();
            HasRows = ahead;
        }

        public bool HasRows { get; }

        /// <summary>Ends the rows, and with them the mdbtools program that reads them.</summary>
        public void Dispose()
        {
            rows.Dispose();
        }

        public int FieldCount => columns.Count;

        public string GetName(int i)
        {
            return columns[i].Name;
        }

        public bool Read()
        {
            var has = ahead || rows.MoveNext();
            ahead = false;
            current = has ? rows.Current : null;
            return has;
        }

        /// <summary>
        /// Before the first Read or after the last, this throws NullReferenceException;
        /// OleDbDataReader throws InvalidOperationException there.
        /// </summary>
        public object this[int i] => current[i];
    }
}
