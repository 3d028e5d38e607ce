/*
 * Wraps one SQLite connection with the same open, close, execute and DataTable query calls as the
 * other wrappers, plus parameterized execution and transactions. ConvertSQLite creates tables and
 * views through Exec and bulk-inserts rows through ExecParams inside a transaction from Begin.
 */
using System;
using System.Data.SQLite;

namespace ConvertAccessToMysql.Components
{
    internal class SqliteDB : IDisposable
    {
        private SQLiteConnection conn;

        /// <summary>
        /// dsn goes to SQLiteConnection unchanged, so it must be a full connection string, not a
        /// bare file path.
        /// </summary>
        public SqliteDB(string dsn)
        {
            conn = new SQLiteConnection(dsn);
        }

        public void Open()
        {
            conn.Open();
        }

        #region IDisposable

        public void Dispose()
        {
            if (conn.State != System.Data.ConnectionState.Closed)
            {
                conn.Close();
            }
        }

        #endregion

        public void Close()
        {
            conn.Close();
        }

        public int Exec(string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                return cmd.ExecuteNonQuery();
            }
        }

        public System.Data.DataTable Query(string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                var ret = new System.Data.DataTable();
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
        /// The command's Transaction is left unset. SQLite transactions belong to the connection,
        /// so a statement run while Begin's transaction is open still falls inside it.
        /// </summary>
        public int ExecParams(string sql, SQLiteParameter[] paramList)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddRange(paramList);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The caller commits the returned transaction, and disposing it uncommitted rolls it back.
        /// </summary>
        public SQLiteTransaction Begin()
        {
            return conn.BeginTransaction();
        }
    }
}
