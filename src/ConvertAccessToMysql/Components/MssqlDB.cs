/*
 * Wraps one SQL Server connection built from a connection-string builder. It has the same open,
 * close, execute and query calls as the other wrappers, plus parameterized execution and
 * transactions. Commands must run after Open, and Dispose closes the connection only if it is
 * still open. A command runs inside a transaction only through the ExecParams overload that takes
 * one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ConvertAccessToMysql.Components
{
    internal class MssqlDB : IDisposable
    {
        private SqlConnection conn;
        private SqlConnectionStringBuilder _cfg;
        public MssqlDB(SqlConnectionStringBuilder cfg)
        {
            conn = new SqlConnection(cfg.ConnectionString);
            _cfg = cfg;
        }

        public void Open()
        {
            conn.Open();
        }

        public void Close()
        {
            conn.Close();
        }

        public void Dispose()
        {
            if (conn.State != ConnectionState.Closed)
            {
                conn.Close();
            }
        }

        public int Exec(string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns at once with an empty table that has no columns when the result has no rows.
        /// Otherwise columns are string-typed and values are stored in their string form.
        /// </summary>
        public DataTable Query(string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                var ret = new DataTable();
                using var res = cmd.ExecuteReader();
                if (!res.HasRows)
                {
                    return ret;
                }
                for (var i = 0; i < res.FieldCount; i++)
                {
                    ret.Columns.Add(res.GetName(i));
                }
                ret.Rows.Clear();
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
        /// Binds the caller's parameters to one command and returns the affected row count.
        /// </summary>
        public int ExecParams(string sql, SqlParameter[] paramList)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddRange(paramList);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// SqlClient rejects a command on a connection with a pending local transaction unless the
        /// command carries that transaction, so Transaction is set before execution.
        /// </summary>
        public int ExecParams(string sql, SqlParameter[] paramList, SqlTransaction tr)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tr;
            cmd.CommandText = sql;
            cmd.Parameters.AddRange(paramList);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The caller must commit or roll back the returned transaction and pass it to the
        /// three-argument ExecParams for each command meant to run inside it.
        /// </summary>
        public SqlTransaction Begin()
        {
            return conn.BeginTransaction();
        }
    }
}
