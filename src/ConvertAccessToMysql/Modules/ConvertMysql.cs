/*
 * Copies an Access database into MySQL. The constructor opens the Access file and the MySQL
 * connection. Convert walks every Access table: it drops and recreates the table from the Access
 * column schema, with descriptions as column comments, adds its secondary indexes, and copies its
 * rows in parameterized inserts of up to 100 rows. Views come last, from saved Access SQL in a
 * query table, rewritten for MySQL by turning iif( into IF( and bracketed names into backquoted
 * ones. Dispose closes both connections once Convert is done.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Text;
using ConvertAccessToMysql.Components;
using System;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace ConvertAccessToMysql.Modules
{
    class ConvertMysql : IDisposable
    {
        private readonly AccessDB acdb;
        private readonly MysqlDB mydb;

        /// <summary>
        /// If an open fails, the Access connection is closed if it exists, and the error is
        /// rethrown with only its message.
        /// </summary>
        public ConvertMysql(string srcAcFile, MysqlDBConfig distConf)
        {
            try {
                acdb = new AccessDB(srcAcFile);
                acdb.Open();

                mydb = new MysqlDB(distConf);
                PrintLine("begin connect mysql...");
                mydb.Open();
            }catch(Exception e)
            {
                PrintLine(e.Message);
                acdb?.Close();
                throw new Exception(e.Message);
            }
        }

        public void Dispose()
        {
            acdb.Close();
            mydb.Close();
        }

        public void Convert()
        {
            // Views are created after all tables so their selects find the tables.
            ConvertDatabase();
            ConvertViewsForTable();
        }

        private void ConvertDatabase()
        {
            // Tables are handled one at a time through create, indexes and data. Nothing here
            // catches exceptions, so a failing statement ends the conversion at that table.
            var tableList = acdb.GetDatabases();

            foreach(var table in tableList)
            {
                var columns = acdb.GetSchemaColumns(table);

                var sql = GenerateTable(table, columns);
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Create table: " + table);
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine(sql);
                var affectRow = mydb.Exec(sql);

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(String.Format("Create table done: {0}", affectRow));

                sql = GenerateIndexes(table);
                // "" means there is no index to create, so only the rows are copied.
                if (sql == "")
                {
                    InsertTableData(table);
                    continue;
                }
                Console.WriteLine("Create table index: " + table);
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine(sql);
                affectRow = mydb.Exec(sql);

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(String.Format("Create table index done: {0}", affectRow));
                InsertTableData(table);
            }
        }

        /// <summary>
        /// Reads all rows of one table from Access and inserts them into the backquoted MySQL table
        /// in batches. Each batch is one insert statement with a value list per row and one
        /// MySqlParameter per cell. A table with no rows returns at once.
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
                    // Names are backquoted for MySQL, while the parameter stem replaces other
                    // characters, so "Unit Price" gives `Unit Price` and @Unit_Price.
                    cols.Add("`" + ret.GetName(i) + "`");
                    // A character that a parameter name cannot hold, such as a space, becomes _.
                    paramsCols.Add("@" + Regex.Replace(ret.GetName(i), "[^a-zA-Z_0-9]", "_"));
                }

                var rowNum = 0;
                var insertSql = "insert into `" + tableName + "` (" + string.Join(",", cols.ToArray()) +
                                ") values \n";
                var insertParams = new List<MySqlParameter>();
                var insertValues = new List<string>();
                // The transaction is begun, but the batch inserts below do not pass it; the Commit
                // at the end of the table, or the rollback when a batch throws, is the only use.
                using var trans = mydb.Begin();
                while (ret.Read())
                {
                    // Skipping row 0 avoids sending an empty batch, since 0 % 100 is 0.
                    if (rowNum != 0)
                    {
                        // Flushes every 100 rows, before the next row is added, whatever the
                        // column count; with 20 columns a full batch binds 2000 parameters.
                        if (rowNum % 100 == 0)
                        {
                            var affectedNum = mydb.ExecParams(insertSql + string.Join(",", insertValues.ToArray()), insertParams.ToArray());
                            Console.WriteLine($"insert {tableName} data {rowNum}:{affectedNum}");
                            insertParams.Clear();
                            insertValues.Clear();
                        }
                    }

                    var insertItemCols = new List<string>();
                    for (var i = 0; i < ret.FieldCount; i++)
                    {
                        // The row and column index make each name unique within a batch, e.g.
                        // @Unit_Price_3_2 for row 3, column 2.
                        var curName = string.Format("{0}_{1}_{2}", paramsCols[i], rowNum, i);
                        insertParams.Add(new MySqlParameter(curName, ret[i]));
                        insertItemCols.Add(curName);
                    }
                    
                    insertValues.Add("(" + string.Join(",", insertItemCols.ToArray()) + ")");

                    rowNum++;
                }

                // Sends what is left after the last full batch; 250 rows go out as 100, 100 and
                // 50.
                if (insertParams.Count > 0)
                {
                    var affectedNum = mydb.ExecParams(insertSql + string.Join(",", insertValues.ToArray()), insertParams.ToArray());
                    Console.WriteLine($"insert data {rowNum}:{affectedNum}");
                }

                trans.Commit();
            }
        }


        /// <summary>
        /// Table "Orders" yields "DROP TABLE IF EXISTS `Orders`;", then "create table `Orders` (",
        /// one definition per column joined by ",\n", and a closing ");". The drop discards any
        /// earlier table of that name together with its rows.
        /// </summary>
        private string GenerateTable(string table, List<AccessSchemaColumn> columns)
        {
            var sql = "DROP TABLE IF EXISTS `" + table + "`;\n";
            sql += "create table `" + table + "` (\n";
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
        /// Joins one create-index statement per kept index with newlines, and they run together in
        /// one Exec. Returns "" when the list is null or when every index is filtered out.
        /// </summary>
        private string GenerateIndexes(string table)
        {
            var indexList = acdb.GetSchemaIndexes(table);
            if (indexList == null)
            {
                return "";
            }
            var strList = new List<string>();

            var containsRegex = "[^a-zA-Z_0-9]+";
            foreach (var index in indexList)
            {

                // Primary key indexes are left out because the column already declares primary
                // key. Names with characters other than letters, digits and underscore, such as
                // "idx name", are left out too.
                if (index.Value.PrimaryKey || Regex.IsMatch(index.Value.Name, containsRegex))
                {
                    continue;
                }
                var cols = new List<string>();
                foreach (var col in index.Value.ColumnList)
                {
                    cols.Add("`" + col + "`");
                }
                strList.Add("create index `" + index.Value.Name + "` on `" + table + "`(" + string.Join(",", cols.ToArray()) + ");");
            }

            return string.Join("\n", strList.ToArray());
        }

        /// <summary>
        /// Produces the name, mapped type, primary key, default, nullability and comment in that
        /// order, e.g. "  `Qty` int default '0' not null comment 'Quantity'".
        /// </summary>
        private string GenerateColumn(AccessSchemaColumn column)
        {
            var sql = "  `" + column.ColumnName + "` " + GenerateColumnType(column.ColumnType, column.ColumnLength);
            if (column.IsPrimaryKey)
            {
                sql += " primary key";
            }
            if (column.HasDefault)
            {
                // Double quotes around Access text defaults are removed and single quotes are
                // doubled, so "It's" becomes default 'It''s'.
                var defStr = column.ColumnDefault.Replace("\"", "");

                // Boolean defaults spelled as words become 0 or 1 for the tinyint(1) column; other
                // spellings stay as they are.
                if(column.ColumnType == OleDbType.Boolean)
                {
                    if(defStr == "No" || defStr == "False")
                    {
                        defStr = "0";
                    }else if(defStr == "Yes" || defStr == "True")
                    {
                        defStr = "1";
                    }
                }
                sql += " default '" + defStr.Replace("'", "''") + "'";
            }
            // A primary key is always not null, whatever Access says about nullability.
            if (column.IsNullable && ! column.IsPrimaryKey)
            {
                sql += " null";
            }
            else
            {
                sql += " not null";
            }

            // The description uses backslash escaping instead, so it's becomes 'it\'s'.
            sql += " comment '" + column.ColumnDesc.Replace("'", "\\'") + "'";
            return sql;
        }


        private string GenerateColumnType(OleDbType t, int length)
        {
            var typeStr = "";
            // https://docs.microsoft.com/zh-cn/dotnet/api/system.data.oledb.oledbtype?view=dotnet-plat-ext-3.1
            // https://dev.mysql.com/doc/connector-net/en/connector-net-programming-prepared-parameterized-sql.html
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
                    // Length 0 marks unbounded text; length 255 gives varchar(255).
                    if(length == 0)
                    {
                        typeStr = "text";
                    }
                    else
                    {
                        typeStr = $"varchar({length})";
                    }
                    break;
                case OleDbType.Boolean:
                    // tinyint(1) is the usual MySQL form for a boolean.
                    typeStr = "tinyint(1)";
                    break;
                case OleDbType.Currency:
                    // Access Currency keeps 4 decimal places; a bare decimal would keep none.
                    typeStr = "decimal(19,4)";
                    break;
                case OleDbType.Date:
                    typeStr = "datetime";
                    break;
                case OleDbType.Single:
                    typeStr = "float";
                    break;
                case OleDbType.Double:
                    typeStr = "double";
                    break;
                case OleDbType.Binary:
                    typeStr = "BLOB";
                    break;
                // Unmapped types are reported on the console and become varchar(50), so the table
                // can still be created.
                default:
                    Console.WriteLine($"can not convert type: {t}");
                    typeStr = "varchar(50)";
                    break;

            }
            return typeStr;
        }

        private void ConvertViews()
        {
            var viewList = acdb.GetSchema(System.Data.OleDb.OleDbSchemaGuid.Views, null);
            if(viewList == null)
            {
                return;
            }
            var regex = new Regex("\\[([^\\[\\]]+)\\]");
            foreach (var view in viewList)
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine($"create view: {view["TABLE_NAME"]}");
                var sql = $"DROP VIEW IF EXISTS `{view["TABLE_NAME"]}`;\ncreate view `{view["TABLE_NAME"]}` as \n{regex.Replace(view["VIEW_DEFINITION"].ToString(), "`$1`")}";
                try
                {
                    mydb.Exec(sql);
                }catch(Exception ex)
                {
                    Console.WriteLine($"[ERROR] create view failed: {ex.Message}");
                    Console.WriteLine($"[SQL] {sql}");
                }
            }
        }

        /// <summary>
        /// Builds one view per row of the query table, named by query_name, from the Access SQL in
        /// access_sql_statement.
        /// </summary>
        private void ConvertViewsForTable()
        {

            // An Access file without the query table has no views to build.
            if (Array.IndexOf(acdb.GetDatabases(), "t_zzw_w03_query") < 0)
            {
                return;
            }
            var viewData = acdb.Query("select * from t_zzw_w03_query");
            if(viewData.Rows.Count <= 0)
            {
                return;
            }
            var regex = new Regex("\\[([^\\[\\]]+)\\]");
            // IIf( in any letter case becomes IF(, the three-argument conditional in MySQL. The
            // bracket regex then backquotes each name that has no nested brackets, so "SELECT
            // IIf([a]>0,[b],0) FROM [t]" becomes "SELECT IF(`a`>0,`b`,0) FROM `t`".
            var iifRegex = new Regex("iif\\(", RegexOptions.IgnoreCase);
            foreach (DataRow row in viewData.Rows)
            {
                var sql = row["access_sql_statement"].ToString();
                sql = iifRegex.Replace(sql, "IF(");
                Console.ForegroundColor = ConsoleColor.White;
                PrintLine($"Create view: {row["query_name"]}");
                // The drop and the create go in one Exec call as two statements. A failure prints
                // the message and the SQL, and the next row is still tried.
                var viewSql = $"DROP VIEW IF EXISTS `{row["query_name"]}`;\n CREATE VIEW `{row["query_name"]}` AS \n{regex.Replace(sql, "`$1`")}";
                try
                {
                    mydb.Exec(viewSql);
                }catch (Exception ex)
                {
                    PrintLine($"[ERROR] create view failed: {ex.Message}");
                    PrintLine($"[SQL] {viewSql}");
                }
            }
        }


        private void PrintLine(string msg)
        {
            // Sets UTF-8 on every call so that non-ASCII names print correctly.
            Console.OutputEncoding = Encoding.UTF8;
            Console.WriteLine(msg);
        }
    }
}
