/*
 * Copies an Access file into a SQLite database. Each Access table is recreated, its rows copied
 * and its secondary indexes added, and afterwards views are built from SQL text stored in a query
 * table of the Access file. The constructor opens both connections and Dispose closes them, so
 * Convert runs between the two. Table and column definitions come from AccessDB's schema methods
 * and become SQLite DDL in the Generate methods, and each step is printed to the console, green
 * for progress and white for SQL. A failing view is logged and skipped, but a failure in table
 * creation, inserts or indexes propagates out of Convert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using ConvertAccessToMysql.Components;

namespace ConvertAccessToMysql.Modules
{
    internal class ConvertSQLite : IDisposable
    {
        private readonly AccessDB acdb;
        private readonly SqliteDB sqldb;

        /// <summary>
        /// Both connections are opened here, so a failure opening either file surfaces from the
        /// constructor and Dispose never runs for it; the Access file is closed again when the
        /// SQLite file fails to open.
        /// </summary>
        public ConvertSQLite(string srcAcFile, string distSQLite)
        {
            acdb = new AccessDB(srcAcFile);
            acdb.Open();
            sqldb = new SqliteDB(distSQLite);
            try
            {
                sqldb.Open();
            }
            catch
            {
                acdb.Close();
                throw;
            }
        }

        public void Dispose()
        {
            acdb.Close();
            sqldb.Close();
        }

        /// <summary>
        /// All tables and their data are created before any view.
        /// </summary>
        public void Convert()
        {
            ConvertDatabase();
            ConvertViewsForTable();
        }

        /// <summary>
        /// Handles tables in GetDatabases order. For each one it runs drop-and-create DDL, copies
        /// the rows, then creates the secondary indexes, so rows go in before the indexes exist.
        /// </summary>
        private void ConvertDatabase()
        {
            var tables = acdb.GetDatabases();
            foreach (var tableName in tables)
            {
                var cols = acdb.GetSchemaColumns(tableName);
                var ddl = GenerateTable(tableName, cols);
                Console.ForegroundColor = ConsoleColor.Green;
                PrintLine("Create table: " + tableName);
                Console.ForegroundColor = ConsoleColor.White;
                PrintLine(ddl);
                var exec = sqldb.Exec(ddl);
                Console.ForegroundColor = ConsoleColor.Green;
                PrintLine(string.Format("Create table done: {0}", exec));
                // insert data
                InsertTableData(tableName);
                // indexes
                var ddlIndex = GenerateIndexes(tableName);
                // GenerateIndexes returns "" when no index is left to create, and then the index
                // step is neither printed nor run.
                if (ddlIndex != "")
                {
                    PrintLine("Create table index: " + tableName);
                    Console.ForegroundColor = ConsoleColor.White;
                    PrintLine(ddlIndex);
                    exec = sqldb.Exec(ddlIndex);
                    Console.ForegroundColor = ConsoleColor.Green;
                    PrintLine(string.Format("Create table index done: {0}", exec));
                }
            }
        }

        /// <summary>
        /// Builds views from the provider's Views schema rowset and passes each VIEW_DEFINITION to
        /// SQLite unchanged.
        /// </summary>
        private void ConvertViews()
        {
            var schemas = acdb.GetSchema(OleDbSchemaGuid.Views, null);
            if (schemas == null)
            {
                return;
            }
            foreach (var schema in schemas)
            {
                Console.ForegroundColor = ConsoleColor.White;
                PrintLine(string.Format("Create view: {0}", schema["TABLE_NAME"]));
                // Dropping first lets a rerun replace a view of the same name, and both statements
                // go in one Exec call.
                var createView = string.Format("DROP VIEW IF EXISTS [{0}];\n CREATE VIEW [{1}] AS \n{2}", schema["TABLE_NAME"],
                schema["TABLE_NAME"],
                schema["VIEW_DEFINITION"]);
                // A definition SQLite cannot run only logs the error and the SQL, and the loop
                // moves on to the next view.
                try
                {
                    sqldb.Exec(createView);
                }
                catch (Exception ex)
                {
                    PrintLine("[ERROR] create view failed: " + ex.Message);
                    PrintLine("[SQL] " + createView);
                }
            }
        }

        /// <summary>
        /// Builds views from rows of t_zzw_w03_query, each pairing a view name (query_name) with
        /// its SQL text (access_sql_statement), which is used unchanged as the view body.
        /// </summary>
        private void ConvertViewsForTable()
        {
            // An Access file without the query table has no views to build.
            if (Array.IndexOf(acdb.GetDatabases(), "t_zzw_w03_query") < 0)
            {
                return;
            }
            // Query reads the whole table into memory, with values in their string form.
            var tbl = acdb.Query("select * from t_zzw_w03_query");
            if (tbl.Rows.Count <= 0)
            {
                return;
            }

            foreach (DataRow row in tbl.Rows)
            {
                Console.ForegroundColor = ConsoleColor.White;
                PrintLine(string.Format("Create view: {0}", row["query_name"]));
                var createView = string.Format("DROP VIEW IF EXISTS [{0}];\n CREATE VIEW [{1}] AS \n{2}",
                row["query_name"],
                row["query_name"],
                row["access_sql_statement"]
                );
                // As in ConvertViews, a failing view is logged and the remaining views are still
                // created.
                try
                {
                    sqldb.Exec(createView);
                }
                catch (Exception ex)
                {
                    PrintLine("[ERROR] create view failed: " + ex.Message);
                    PrintLine("[SQL] " + createView);
                }
            }
        }

        /// <summary>
        /// For example, table T with id as key and a nullable name gives "DROP TABLE IF EXISTS
        /// [T];\ncreate table [T] (\n  [id] INTEGER primary key not null,\n  [name] TEXT null);".
        /// </summary>
        private string GenerateTable(string table, List<AccessSchemaColumn> columns)
        {
            var s = "DROP TABLE IF EXISTS [" + table + "];\n";
            s += "create table [" + table + "] (\n";
            var arr = new List<string>();
            foreach (var col in columns)
            {
                arr.Add(GenerateColumn(col));
            }
            s += string.Join(",\n", arr.ToArray());
            s += ");";
            return s;
        }

        private string GenerateColumn(AccessSchemaColumn column)
        {
            // Builds one column line in this order: bracketed name and type, primary key, default,
            // then nullability.
            var s = "  [" + column.ColumnName + "] " + GenerateColumnType(column.ColumnType, column.ColumnLength);
            if (column.IsPrimaryKey) {
                s += " primary key";
            }
            if (column.HasDefault)
            {
                string def = column.ColumnDefault;
                // Every double quote is removed, so an Access default written as "abc" with its
                // quotes becomes abc.
                def = def.Replace("\"", "");
                // Boolean defaults written as words become the 0 or 1 the INTEGER column stores,
                // for example Yes gives 1, and any other text is kept as it is.
                if (column.ColumnType == OleDbType.Boolean)
                {
                    if (def == "No" || def == "False")
                    {
                        def = "0";
                    }
                    else if (def == "Yes" || def == "True")
                    {
                        def = "1";
                    }
                }
                // Single quotes are doubled so the default stays one SQL string literal, for
                // example it's becomes 'it''s'.
                s = s + " default '" + def.Replace("'", "''") + "'";
            }
            // A primary key column is always written not null, even if Access marks it nullable.
            if (column.IsNullable && !column.IsPrimaryKey)
            {
                s += " null";
            }
            else
            {
                s += " not null";
            }
            return s;
        }

        /// <summary>
        /// Maps an Access column type to a SQLite type name. Date and Currency become NUMERIC, and
        /// the integer kinds and Boolean become INTEGER. Any other type prints a notice and falls
        /// back to TEXT.
        /// </summary>
        private string GenerateColumnType(OleDbType t, int length)
        {
            var s = "";
            switch (t)
            {
                case OleDbType.Integer: { s = "INTEGER"; break; }
                case OleDbType.SmallInt: { s = "INTEGER"; break; }
                case OleDbType.BigInt: { s = "INTEGER"; break; }
                case OleDbType.WChar: { s = "TEXT"; break; }
                case OleDbType.Boolean: { s = "INTEGER"; break; }
                case OleDbType.Currency: { s = "NUMERIC"; break; }
                case OleDbType.Date: { s = "NUMERIC"; break; }
                case OleDbType.Single: { s = "REAL"; break; }
                case OleDbType.Double: { s = "REAL"; break; }
                case OleDbType.Binary: { s = "BLOB"; break; }
                default: { PrintLine(string.Format("can not convert type: {0}", t)); s = "TEXT"; break; }
            }
            return s;
        }


        /// <summary>
        /// Primary-key indexes are skipped because GenerateColumn already writes primary key on the
        /// single key column.
        /// </summary>
        private string GenerateIndexes(string table)
        {
            var indexes = acdb.GetSchemaIndexes(table);
            if (indexes == null)
            {
                return "";
            }
            var lst = new List<string>();

            // Matches any run of characters outside ASCII letters, digits and underscore, so an
            // index name with even one such character, such as a space, is skipped.
            var regexStr = @"[^a-zA-Z_0-9]+";

            foreach (KeyValuePair<string, AccessSchemaIndex> item in indexes)
            {
                if (item.Value.PrimaryKey == true)
                {
                    // # primary will alert at create-table
                    continue;
                }
                if (Regex.IsMatch(item.Value.Name, regexStr) == true)
                {
                    // # ^index name can not be a key
                    continue;
                }

                var cols = new List<string>();
                foreach (var key in item.Value.ColumnList)
                {
                    cols.Add("[" + key + "]");
                }
                // For example, table Orders with index CustId on CustId gives CREATE INDEX
                // 'Orders_CustId' ON [Orders]([CustId]). The table prefix keeps names apart, since
                // SQLite index names share one namespace per database.
                lst.Add("CREATE INDEX '" + table + "_" + item.Value.Name + "' ON [" + table + "](" + string.Join(",", cols.ToArray()) + ");");
            }
            return string.Join("\n", lst.ToArray());
        }

        /// <summary>
        /// Streams the Access rows through a reader and inserts them in multi-row INSERT statements
        /// of up to 10 rows, all inside one SQLite transaction per table.
        /// </summary>
        private void InsertTableData(string tableName)
        {
            var sql = "SELECT * FROM [" + tableName + "]";
            using (var cmd = acdb.Command())
            {
                cmd.CommandText = sql;
                using var data = cmd.ExecuteReader();
                // An empty table returns before any transaction starts, and the table created
                // earlier stays empty.
                if (!data.HasRows)
                {
                    // no data.
                    return;
                }
                var names = new List<string>();
                var param = new List<string>();
                for (var i = 0; i < data.FieldCount; i++)
                {
                    names.Add("[" + data.GetName(i) + "]");
                    // A character that a parameter name cannot hold, such as a space, becomes _.
                    param.Add("@" + Regex.Replace(data.GetName(i), "[^a-zA-Z_0-9]", "_"));
                }

                var i_cnt = 0;
                // The column list is fixed per table, and each batch appends its own value groups
                // after VALUES.
                var insertSQL = "INSERT INTO [" + tableName + "] (" + string.Join(",", names.ToArray()) + ") VALUES \n";
                var insertParams = new List<SQLiteParameter>();
                var insertValues = new List<string>();

                // Commit comes only after the last batch. If an insert throws, disposing the
                // uncommitted transaction rolls back this table's rows.
                using var tr = sqldb.Begin();
                while (data.Read())
                {
                    // The flush runs before a row is added, once 10, 20, ... rows are queued. With
                    // 25 rows, for example, rows 0-9 go out when i_cnt reaches 10, rows 10-19 at
                    // 20, and the last 5 after the loop.
                    if ((i_cnt != 0) && (i_cnt % 10 == 0))
                    {
                        var ret = sqldb.ExecParams(insertSQL + string.Join(",", insertValues.ToArray()), insertParams.ToArray());
                        PrintLine(string.Format("insert {0} data {1}:{2}", tableName, i_cnt, ret));
                        insertParams.Clear();
                        insertValues.Clear();
                    }
                    var pst = new List<string>();
                    for (var i = 0; i < data.FieldCount; i++)
                    {
                        // i_cnt is never reset, so names stay unique within each statement. For
                        // example, column Unit Price at row 12, field 3 gives @Unit_Price_12_3.
                        var n = string.Format("{0}_{1}_{2}", param[i], i_cnt, i);
                        insertParams.Add(new SQLiteParameter(n, data[i]));
                        pst.Add(n);
                    }
                    insertValues.Add("(" + string.Join(",", pst.ToArray()) + ")");
                    i_cnt++;
                }
                PrintLine(string.Format("insert last data count:{0}:{1}", i_cnt, insertParams.Count));
                // This always holds the last 1 to 10 rows, because a batch is flushed only when a
                // further row arrives. For example, 20 rows leave rows 10-19 for this call.
                if (insertParams.Count > 0)
                {
                    var ret = sqldb.ExecParams(insertSQL + string.Join(",", insertValues.ToArray()), insertParams.ToArray());
                    PrintLine(string.Format("insert data {0}:{1}", i_cnt, ret));
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// All progress output goes through here, in whatever Console.ForegroundColor the caller
        /// set.
        /// </summary>
        private void PrintLine(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
