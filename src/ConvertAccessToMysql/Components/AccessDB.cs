/*
 * Wraps one OLE DB connection to an Access file and answers the converter's questions about it:
 * running plain SQL, copying result sets into DataTables, and looking up tables, columns, primary
 * keys and indexes. The constructor builds the connection but does not open it, so Open must run
 * before any query or schema method, and Close or Dispose ends it. The schema methods read OLE DB
 * schema rowsets, and GetSchemaColumns calls GetPrimaryKey, which goes through GetSchema, to flag
 * the key column. Lookups that find no schema rows return null, not an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace ConvertAccessToMysql.Components
{
    internal class AccessDB : IDisposable
    {
        private OleDbConnection conn;
        private readonly string accPath;

        public AccessDB(string path)
        {
            accPath = path;
            // The path is appended to the connection string as given, and the connection stays
            // closed until Open.
            conn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path);
        }

        public void Open()
        {
            conn.Open();
        }
        public void Close()
        {
            conn.Close();
        }

        /// <summary>
        /// Runs a statement that returns no rows on the shared connection and returns the row count
        /// the provider reports.
        /// </summary>
        public int Exec(string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Copies the whole result into memory. Columns.Add(name) creates string columns, so each
        /// value is stored in its string form, and DBNull stays DBNull. When the query yields no
        /// rows, no columns are added either, and the caller gets a table with zero columns.
        /// </summary>
        public DataTable Query(string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                var ret = new DataTable();
                using var res = cmd.ExecuteReader();
                if (res.HasRows)
                {
                    for (var i = 0; i < res.FieldCount; i++)
                    {
                        ret.Columns.Add(res.GetName(i));
                    }
                    ret.Rows.Clear();
                }
                while (res.Read())
                {
                    var row = ret.NewRow();
                    for (var i = 0; i < res.FieldCount; i++)
                    {
                        row[i] = res[i];
                    }
                    ret.Rows.Add(row);
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns a command on the shared connection, and the caller owns and disposes it.
        /// InsertTableData uses it to stream rows through a reader instead of taking Query's
        /// in-memory copy.
        /// </summary>
        public OleDbCommand Command()
        {
            return conn.CreateCommand();
        }

        /// <summary>
        /// The restrictions are catalog, schema and table name, so the rowset covers only this
        /// table's columns. Returns null when the table has no column rows.
        /// </summary>
        public List<AccessSchemaColumn> GetSchemaColumns(string tableName)
        {
            var t = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns,
                    new object[] { null, null, tableName });
            if (t.Rows.Count > 0)
            {
                // The key name is looked up once per table and compared to each column name by
                // exact string equality.
                var pkName = GetPrimaryKey(tableName);
                var ret = new List<AccessSchemaColumn>();
                for (var i = 0; i < t.Rows.Count; i++)
                {
                    // A DBNull length, as numbers and dates have, turns into an empty string here
                    // and becomes ColumnLength 0.
                    var lenStr = t.Rows[i]["CHARACTER_MAXIMUM_LENGTH"].ToString();

                    var ac = new AccessSchemaColumn
                    {
                        ColumnIndex = Convert.ToInt32(t.Rows[i]["ORDINAL_POSITION"]),
                        ColumnName = t.Rows[i]["COLUMN_NAME"].ToString(),
                        ColumnType = (OleDbType)Convert.ToInt32(t.Rows[i]["DATA_TYPE"]),
                        ColumnLength = lenStr == "" ? 0 : Convert.ToInt32(lenStr),
                        HasDefault = Convert.ToBoolean(t.Rows[i]["COLUMN_HASDEFAULT"]),
                        ColumnDefault = t.Rows[i]["COLUMN_DEFAULT"].ToString(),
                        ColumnDesc = t.Rows[i]["DESCRIPTION"].ToString(),
                        IsNullable = Convert.ToBoolean(t.Rows[i]["IS_NULLABLE"]),
                        IsPrimaryKey = t.Rows[i]["COLUMN_NAME"].ToString() == pkName,
                    };
                    ret.Add(ac);
                }
                // Sorting by ORDINAL_POSITION makes the generated DDL list columns in the table's
                // defined order, whatever order the rowset used.
                ret.Sort((AccessSchemaColumn a, AccessSchemaColumn b) => { return a.ColumnIndex.CompareTo(b.ColumnIndex); });
                return ret;
            }
            return null;
        }

        public string[] GetDatabases()
        {
            // The fourth restriction is TABLE_TYPE = "TABLE", so only ordinary tables are listed,
            // not views or system tables. Returns null when there are none.
            var t = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables,
                    new object[] { null, null, null, "TABLE" });
            if (t.Rows.Count > 0)
            {
                var ret = new string[t.Rows.Count];
                for (var i = 0; i < t.Rows.Count; i++)
                {
                    ret[i] = t.Rows[i]["TABLE_NAME"].ToString();
                }
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Flattens any schema rowset into one dictionary per row, keyed by rowset column name,
        /// with DBNull values kept. For example, a Primary_Keys lookup for a two-column key yields
        /// two dictionaries. Returns null for an empty rowset.
        /// </summary>
        public List<Dictionary<string, object>> GetSchema(Guid schema, object[] schemaParams)
        {
            var t = conn.GetOleDbSchemaTable(schema, schemaParams);
            if (t.Rows.Count > 0)
            {
                var ret = new List<Dictionary<string, object>>();
                for (var i = 0; i < t.Rows.Count; i++)
                {
                    var rowDict = new Dictionary<string, object>();
                    for (var j = 0; j < t.Rows[i].Table.Columns.Count; j++)
                    {
                        rowDict.Add(t.Rows[i].Table.Columns[j].ToString(), t.Rows[i][j]);
                    }
                    ret.Add(rowDict);
                }
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Returns the key's one column, or "" when there is no key or the key has two or more
        /// columns: one of those marked alone would refuse the rows that repeat its values.
        /// </summary>
        public string GetPrimaryKey(string tableName)
        {
            var val = GetSchema(OleDbSchemaGuid.Primary_Keys,
                        new object[] { null, null, tableName });
            if (val != null && val.Count == 1)
            {
                return val[0]["COLUMN_NAME"].ToString();
            }
            return "";
        }

        /// <summary>
        /// The restrictions are catalog, schema, index name, type and table name, so only the fifth
        /// is set. The rowset has one row per index column, and rows are grouped by INDEX_NAME: an
        /// index over a and b arrives as two rows and becomes one entry with ColumnList [a, b] in
        /// row order. PrimaryKey and Unique are taken from each index's first row.
        /// </summary>
        public Dictionary<string, AccessSchemaIndex> GetSchemaIndexes(string tableName)
        {
            var val = GetSchema(OleDbSchemaGuid.Indexes,
                                    new object[] { null, null, null, null, tableName });
            if (val != null)
            {
                var ret = new Dictionary<string, AccessSchemaIndex>();
                foreach (var row in val)
                {
                    var key = row["INDEX_NAME"].ToString();
                    AccessSchemaIndex item;
                    if (ret.ContainsKey(key))
                    {
                        item = ret[key];
                        item.ColumnList.Add(row["COLUMN_NAME"].ToString());
                    }
                    else
                    {
                        item = new AccessSchemaIndex
                        {
                            Name = row["INDEX_NAME"].ToString(),
                            ColumnList = new List<string>(new string[] { row["COLUMN_NAME"].ToString() }),
                            PrimaryKey = Convert.ToBoolean(row["PRIMARY_KEY"]),
                            Unique = Convert.ToBoolean(row["UNIQUE"]),
                        };
                        ret.Add(key, item);
                    }
                }
                return ret;
            }
            return null;
        }

        #region IDisposable

        /// <summary>
        /// Closes only a connection that is still open, so it may follow an explicit Close.
        /// </summary>
        public void Dispose()
        {
            if (conn.State != ConnectionState.Closed)
            {
                conn.Close();
            }
        }

        #endregion
    }

    /// <summary>
    /// Holds one column's schema as GetSchemaColumns reads it.
    /// </summary>
    internal class AccessSchemaColumn
    {
        public int ColumnIndex { get; set; }
        public string ColumnName { get; set; }
        public OleDbType ColumnType { get; set; }
        public int ColumnLength { get; set; }
        public string ColumnDesc { get; set; }
        public bool HasDefault { get; set; }
        public string ColumnDefault { get; set; }
        public bool IsNullable { get; set; }
        public bool IsPrimaryKey { get; set; }

        /// <summary>
        /// Builds debug text that leaves out IsNullable and IsPrimaryKey.
        /// </summary>
        public override string ToString()
        {
            return string.Format("index:{0},", ColumnIndex) +
                    "name:" + ColumnName + "," +
                    string.Format("type:{0},", ColumnType) +
                    string.Format("length:{0},", ColumnLength) +
                    string.Format("hasdef:{0},", HasDefault) +
                    "def:" + ColumnDefault + ",desc:" + ColumnDesc + ",";
        }
    }

    internal class AccessSchemaIndex
    {
        public string Name { get; set; }
        public List<string> ColumnList { get; set; }
        public bool PrimaryKey { get; set; }
        public bool Unique { get; set; }
    }
}
