/*
 * Wraps one MySQL connection whose connection string comes from MysqlDBConfig. It exposes open and
 * close, plain and parameterized execution, copying results into a DataTable, a ping and
 * transactions. Nothing is sent until Open succeeds, and Dispose closes the connection only if it
 * is still open.
 */
using System;
using MySql.Data.MySqlClient;

namespace ConvertAccessToMysql.Components
{
    internal class MysqlDB : IDisposable
    {
        MySqlConnection conn;
        MysqlDBConfig _cfg;

        public MysqlDB(MysqlDBConfig cfg)
        {
            conn = new MySqlConnection(cfg.GetDsn());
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

        #region IDisposable

        public void Dispose()
        {
            if (conn.State != System.Data.ConnectionState.Closed)
            {
                conn.Close();
            }
        }

        #endregion

        public int Exec(string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Values land in string-typed columns, and a result with no rows gives a table with no
        /// columns.
        /// </summary>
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
        /// Parameters are bound by name, so each name used in sql needs a matching entry in
        /// paramList. Returns the affected row count.
        /// </summary>
        public int ExecParams(string sql, MySqlParameter[] paramList)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddRange(paramList);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Passes back the connector's yes-or-no answer on whether the server still responds on
        /// this connection.
        /// </summary>
        public bool Ping()
        {
            return conn.Ping();
        }

        /// <summary>
        /// The caller commits or rolls back the returned transaction.
        /// </summary>
        public MySqlTransaction Begin()
        {
            return conn.BeginTransaction();
        }
    }

    /// <summary>
    /// Holds the five connection settings, all as strings, Port included.
    /// </summary>
    internal class MysqlDBConfig
    {
        public string Host { get; set; }
        public string Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string DbName { get; set; }

        /// <summary>
        /// Joins the settings by plain concatenation, for example Host db and Port 3306 give
        /// "Server=db;Port=3306;UserId=...".
        /// </summary>
        public string GetDsn()
        {
            return "Server=" + Host + ";Port=" + Port + ";UserId=" + User + ";Password=" + Password + ";Database=" + DbName;
        }
    }
}
