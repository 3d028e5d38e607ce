/*
 * Copies an Access database into SQL Server. The constructor opens the Access file and the server
 * connection. Convert walks each Access table: it drops and recreates the table from the Access
 * column schema, adds its secondary indexes, and copies its rows in parameterized multi-row
 * inserts inside one transaction per table. Views are built last, from saved SQL rows in a query
 * table of the Access file. Program wraps the object in using, so Dispose closes both connections
 * after Convert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using ConvertAccessToMysql.Components;

namespace ConvertAccessToMysql.Modules
{
    class ConvertMssql : IDisposable
    {
        private readonly AccessDB acdb;
        private readonly MssqlDB db;

        /// <summary>
        /// If either open fails, the Access connection is closed if it was created, and the error
        /// is rethrown as a plain Exception carrying only the original message.
        /// </summary>
        public ConvertMssql(string srcAcFile, SqlConnectionStringBuilder distConf)
        {
            try
            {
                acdb = new AccessDB(srcAcFile);
                acdb.Open();

                db = new MssqlDB(distConf);
                PrintLine("begin connect mssql...");
                db.Open();
            }
            catch (Exception e)
            {
                PrintLine(e.Message);
                acdb?.Close();
                throw new Exception(e.Message);
            }
        }

        public void Convert()
        {
            // Tables are created first so the views can select from tables that already exist.
            ConvertDatabase();
            ConvertViewsForTable();
        }

        public void Dispose()
        {
            acdb.Close();
            db.Close();
        }

        private void PrintLine(string msg)
        {
            // Set on every call so that table and view names with non-ASCII characters print
            // correctly.
            Console.OutputEncoding = Encoding.UTF8;
            Console.WriteLine(msg);
        }

        private void ConvertDatabase()
        {
            // Each table goes through three steps in order: create, indexes, data. Nothing here
            // catches exceptions, so a failing step ends the whole conversion at that table.
            var tableList = acdb.GetDatabases();

            foreach (var table in tableList)
            {
                var columns = acdb.GetSchemaColumns(table);

                var sql = GenerateTable(table, columns);
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine($"Create table: {table}");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine(sql);
                var affectRow = db.Exec(sql);

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(String.Format("Create table done: {0}", affectRow));

                // An empty string means no index survived the filter in GenerateIndexes. The index
                // step is then skipped and the rows are copied straight away.
                sql = GenerateIndexes(table);
                if(sql == ""){
                    InsertTableData(table);
                    continue;
                }
                Console.WriteLine($"Create table index: {table}");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine(sql);
                affectRow = db.Exec(sql);

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(String.Format("Create table index done: {0}", affectRow));
                InsertTableData(table);
            }
            
        }

        /// <summary>
        /// Table "Orders" with an integer key ID and a nullable 50-character Name yields these
        /// lines: "DROP TABLE IF EXISTS [Orders];", "create table [Orders] (", "  [ID] int primary
        /// key not null,", "  [Name] varchar(50) null);". The drop discards any earlier copy of the
        /// table together with its data.
        /// </summary>
        private string GenerateTable(string table, List<AccessSchemaColumn> columns)
        {
            var sql = "DROP TABLE IF EXISTS [" + table + "];\n";
            sql += "create table [" + table + "] (\n";
            var cols = new List<string>();
            foreach (var column in columns)
            {
                cols.Add(GenerateColumn(column));
            }
            
            sql += string.Join(",\n", cols.ToArray());
            sql += ");";
            return sql;
        }

        /// <summary>
        /// Builds one column definition from the name, mapped type, primary key, default and
        /// nullability, in that order.
        /// </summary>
        private string GenerateColumn(AccessSchemaColumn column)
        {
            var sql = "  [" + column.ColumnName + "] " + GenerateColumnType(column.ColumnType, column.ColumnLength);
            if (column.IsPrimaryKey)
            {
                sql += " primary key";
            }
            if (column.HasDefault)
            {
                // Access stores text defaults in double quotes. These are stripped and single
                // quotes are doubled for the SQL literal, so "It's" becomes default 'It''s'.
                var defStr = column.ColumnDefault.Replace("\"", "");

                // Boolean defaults spelled as words become 0 or 1 to fit the bit type; any other
                // spelling is kept as it is.
                if (column.ColumnType == OleDbType.Boolean)
                {
                    if (defStr == "No" || defStr == "False")
                    {
                        defStr = "0";
                    }
                    else if (defStr == "Yes" || defStr == "True")
                    {
                        defStr = "1";
                    }
                }
                sql += " default '" + defStr.Replace("'", "''") + "'";
            }
            // A primary key column is always not null, even if Access marks it nullable.
            if (column.IsNullable && !column.IsPrimaryKey)
            {
                sql += " null";
            }
            else
            {
                sql += " not null";
            }
            
            return sql;
        }


        private string GenerateColumnType(OleDbType t, int length)
        {
            var typeStr = "";
            // https://docs.microsoft.com/zh-cn/dotnet/api/system.data.oledb.oledbtype?view=dotnet-plat-ext-3.1
            // https://learn.microsoft.com/en-us/sql/connect/ado-net/mapping-sql-server-data-oledb-providers-data-types?view=sql-server-ver16
            switch (t)
            {
                case OleDbType.Integer:
                    typeStr = "int";
                    break;
                case OleDbType.SmallInt:
                    typeStr = "smallint";
                    break;
                case OleDbType.BigInt:
                    typeStr = "bigint";
                    break;
                case OleDbType.WChar:
                    // A WChar of length 0 is treated as unbounded text; length 255 gives
                    // varchar(255).
                    if (length == 0)
                    {
                        typeStr = "text";
                    }
                    else
                    {
                        typeStr = $"varchar({length})";
                    }
                    break;
                case OleDbType.Boolean:
                    typeStr = "bit";
                    break;
                case OleDbType.Currency:
                    // Access Currency keeps 4 decimal places; a bare decimal would keep none.
                    typeStr = "decimal(19,4)";
                    break;
                case OleDbType.Date:
                    typeStr = "datetime";
                    break;
                // Single and Double both map to float, which SQL Server stores at double precision
                // by default.
                case OleDbType.Single:
                    typeStr = "float";
                    break;
                case OleDbType.Double:
                    typeStr = "float";
                    break;
                case OleDbType.Binary:
                    // A bare binary holds one byte; image holds an OLE object of any size, as text
                    // does a memo.
                    typeStr = "image";
                    break;
                // Any other OLE DB type is reported on the console and created as varchar(50), so
                // the table can still be built.
                default:
                    Console.WriteLine($"can not convert type: {t}");
                    typeStr = "varchar(50)";
                    break;

            }
            return typeStr;
        }

        /// <summary>
        /// Returns one create-index statement per kept index, joined by newlines and run as one
        /// batch. Returns "" when there is no index list or when every index was skipped.
        /// </summary>
        private string GenerateIndexes(string table)
        {
            var indexList = acdb.GetSchemaIndexes(table);
            if(indexList == null)
            {
                return "";
            }
            var strList = new List<string>();

            var containsRegex = "[^a-zA-Z_0-9]+";
            foreach(var index in indexList)
            {

                // Primary key indexes are skipped because the key is already declared on the
                // column. Names with any character other than letters, digits and underscore, such
                // as "idx name" or "idx-name", are skipped too.
                if (index.Value.PrimaryKey || Regex.IsMatch(index.Value.Name,containsRegex))
                {
                    continue;
                }
                var cols = new List<string>();
                foreach(var col in index.Value.ColumnList)
                {
                    // Columns keep the order of ColumnList, which sets the key order of the index.
                    cols.Add("[" + col + "]");
                }
                strList.Add("create index [" + index.Value.Name + "] on [" + table + "]("+string.Join(",", cols.ToArray())+");");
            }
            
            return string.Join("\n", strList.ToArray());
        }

        /// <summary>
        /// Copies every row of one table. Rows are read from Access with a data reader and sent in
        /// batches. Each batch is a single insert with one parenthesized value list per row and one
        /// SqlParameter per cell. An empty table returns before any transaction is begun.
        /// </summary>
        private void InsertTableData(string tableName)
        {
            var sql = "select * from [" + tableName + "]";
            using (var oleCmd = acdb.Command())
            {
                oleCmd.CommandText = sql;
                using var ret = oleCmd.ExecuteReader();
                if (!ret.HasRows)
                {
                    return;
                }
                var cols = new List<string>();
                var paramsCols = new List<string>();
                for (var i = 0; i < ret.FieldCount; i++)
                {
                    cols.Add("[" + ret.GetName(i) + "]");
                    // A character that a parameter name cannot hold, such as a space, becomes _.
                    paramsCols.Add("@" + Regex.Replace(ret.GetName(i), "[^a-zA-Z_0-9]", "_"));
                }

                
                var rowNum = 0;
                // A column "Unit Price" appears here as [Unit Price] and as the parameter stem
                // @Unit_Price.
                var insertSql = "insert into [" + tableName + "] (" + string.Join(",", cols.ToArray()) +
                                ") values \n";
                var insertParams = new List<SqlParameter>();
                var insertValues = new List<string>();
                // Every batch of this table runs in this transaction. It is committed after the
                // last batch; leaving the block early on an exception disposes it uncommitted.
                using var trans = db.Begin();
                while (ret.Read())
                {
                    // The rowNum check stops row 0 from flushing an empty batch, since 0 % 100 is
                    // 0.
                    if (rowNum != 0)
                    {
                        // Before the next row is added, the batch is sent once it holds more than
                        // 2000 parameters or the row number is a multiple of 100. With 30 columns,
                        // row 67 finds 2010 parameters and flushes 67 rows. The next flush comes
                        // at row 100 with 33 rows, because the row test uses the overall row
                        // number.
                        if (insertParams.Count > 2000 || rowNum % 100 == 0)
                        {
                            var affectedNum = db.ExecParams(insertSql + string.Join(",", insertValues.ToArray()), insertParams.ToArray(), trans);
                            Console.WriteLine($"insert {tableName} data {rowNum}:{affectedNum}");
                            insertParams.Clear();
                            insertValues.Clear();
                        }
                    }

                    var insertItemCols = new List<string>();
                    for (var i = 0; i < ret.FieldCount; i++)
                    {
                        // The row and column suffix keeps names unique within a batch: column Unit
                        // Price in row 3 at index 2 becomes @Unit_Price_3_2. Two columns that map
                        // to the same stem still differ by their index.
                        var curName = string.Format("{0}_{1}_{2}", paramsCols[i], rowNum, i);
                        insertParams.Add(new SqlParameter(curName, ret[i]));
                        insertItemCols.Add(curName);
                    }

                    insertValues.Add("(" + string.Join(",", insertItemCols.ToArray()) + ")");

                    rowNum++;
                }

                // Sends the rows left over after the last flush; 250 rows go out as 100, 100 and
                // 50.
                if (insertParams.Count > 0)
                {
                    var affectedNum = db.ExecParams(insertSql + string.Join(",", insertValues.ToArray()), insertParams.ToArray(), trans);
                    Console.WriteLine($"insert data {rowNum}:{affectedNum}");
                }

                trans.Commit();
            }
        }

        /// <summary>
        /// Builds one view per row of the query table. query_name gives the view name, and
        /// access_sql_statement is used as the view body without changes.
        /// </summary>
        private void ConvertViewsForTable()
        {

            // Views come from the saved SQL stored in the t_zzw_w03_query table; a file without
            // that table gets no views.
            if (Array.IndexOf(acdb.GetDatabases(), "t_zzw_w03_query") < 0)
            {
                return;
            }
            var viewData = acdb.Query("select * from t_zzw_w03_query");
            if (viewData.Rows.Count <= 0)
            {
                return;
            }
            foreach(DataRow row in viewData.Rows)
            {
                var sql = row["access_sql_statement"].ToString();
                
                Console.ForegroundColor = ConsoleColor.White;
                PrintLine($"Create view: {row["query_name"]}");
                var viewSql = $"CREATE VIEW [{row["query_name"]}] AS \n{sql}";
                try
                {
                    // The drop and the create are separate calls because CREATE VIEW must start
                    // its own batch in SQL Server. A failing view is printed along with its SQL,
                    // and the next row is still tried.
                    db.Exec($"DROP VIEW IF EXISTS [{row["query_name"]}];");
                    db.Exec(viewSql);
                }
                catch (Exception ex)
                {
                    PrintLine($"[ERROR] create view failed: {ex.Message}");
                    PrintLine($"[SQL] {viewSql}");
                }
            }
        }
    }
}
