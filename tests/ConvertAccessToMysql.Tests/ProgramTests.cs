/*
 * Runs the built ConvertAccessToMysql.dll through dotnet with command-line arguments, then opens
 * the target database and reads back what the job wrote. The Access file and the server hosts and
 * credentials come from NUnit test parameters. The sqlite, mysql and mssql jobs convert the same
 * Access file, and each is checked for row counts, a Unicode value, an empty table and two views.
 * The sqlite and mysql jobs are also checked for column defaults, nullability and index names, and
 * mysql for column comments. ProgramChecks covers argument errors by checking both the message
 * printed and that the run stops before connecting or finishing.
 */
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ConvertAccessToMysql.Components;
using NUnit.Framework;

namespace ConvertAccessToMysql
{
    /// <summary>
    /// Each job run as a user runs it: the built program with its arguments, the target read back.
    /// </summary>
    [TestFixture]
    public class ProgramTests
    {
        /// <summary>
        /// The value is read from the NUnit run parameters, so it has to be supplied through
        /// runsettings or --testparam.
        /// </summary>
        private static string AccessFile => TestContext.Parameters["AccessFile"];

        private static string Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(TestContext.CurrentContext.TestDirectory, "ConvertAccessToMysql.dll"));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using (var p = Process.Start(info))
            {
                // Stderr is drained asynchronously while stdout is read, so neither pipe can fill
                // and stall the child process. The returned text is all of stdout followed by all
                // of stderr, not interleaved, which is why the tests only check Contain.
                var error = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output + error.Result;
            }
        }

        private static string[] Column(DataTable t)
        {
            // Only the first column is taken, as a string, so a count comes back as "250" and a
            // DBNull value as an empty string.
            return t.Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToArray();
        }

        [Test]
        public void SqliteJob()
        {
            var file = Path.Combine(TestContext.CurrentContext.WorkDirectory, "urs-job.sqlite");
            // The file from an earlier run is removed so the job creates a fresh database;
            // File.Delete does not throw when the file is absent.
            File.Delete(file);
            Assert.That(Run("-t", "sqlite", "-f", AccessFile, "-d", file), Does.Contain("Convert access to sqlite done"));

            using (var db = new SqliteDB("data source=" + file + ";version=3;"))
            {
                db.Open();
                Assert.That(Column(db.Query("select name from sqlite_master where type='table' order by name")),
                    Is.EqualTo(new[] { "t_empty", "t_urs", "t_zzw_w03_query", "t_zzw_w06_form_field" }));
                Assert.That(Column(db.Query("select count(*) from t_urs")), Is.EqualTo(new[] { "250" }));
                Assert.That(Column(db.Query("select urs_name from t_urs where urs_id = 3")), Is.EqualTo(new[] { "测试名称" }));
                var name = db.Query("select dflt_value, [notnull] from pragma_table_info('t_urs') where name = 'urs_name'").Rows[0];
                Assert.That(new[] { name[0], name[1] }, Is.EqualTo(new[] { "'new'", "1" }));
                // Each SQLite index name carries its table name as a prefix, while MySQL lists the
                // same indexes as idx_qty_score and idx_urs_name within the table.
                Assert.That(Column(db.Query("select name from sqlite_master where type='index' order by name")),
                    Is.EqualTo(new[] { "t_urs_idx_qty_score", "t_urs_idx_urs_name" }));
                Assert.That(Column(db.Query("select count(*) from v_urs_active")), Is.EqualTo(new[] { "167" }));
                // Rows 1 and 20 are expected to give different values from the view, so both
                // results of the computed amount column are checked.
                Assert.That(Column(db.Query("select amount from v_urs_amount where urs_id in (1, 20) order by urs_id")),
                    Is.EqualTo(new[] { "few", "many" }));
                Assert.That(Column(db.Query("select count(*) from t_empty")), Is.EqualTo(new[] { "0" }));
            }
        }

        [Test]
        public void MysqlJob()
        {
            var output = Run("-t", "mysql", "-f", AccessFile, "-h", TestContext.Parameters["MysqlHost"],
                "-u", TestContext.Parameters["MysqlUser"], "-P", TestContext.Parameters["MysqlPassword"], "-d", "urs");
            Assert.That(output, Does.Contain("Convert access to mysql done"));
            // The MySQL job has to report done even though it logs a failed view creation, so both
            // lines are checked in the same output.
            Assert.That(output, Does.Contain("[ERROR] create view failed"));

            // The check connects on 3306, the MySQL default, because the program run above was
            // given no port.
            var conf = new MysqlDBConfig
            {
                Host = TestContext.Parameters["MysqlHost"],
                Port = "3306",
                User = TestContext.Parameters["MysqlUser"],
                Password = TestContext.Parameters["MysqlPassword"],
                DbName = "urs"
            };
            using (var db = new MysqlDB(conf))
            {
                db.Open();
                Assert.That(Column(db.Query("select count(*) from t_urs")), Is.EqualTo(new[] { "250" }));
                Assert.That(Column(db.Query("select urs_name from t_urs where urs_id = 3")), Is.EqualTo(new[] { "测试名称" }));
                Assert.That(Column(db.Query("select count(*) from t_empty")), Is.EqualTo(new[] { "0" }));
                var columns = "select column_comment, column_default, is_nullable from information_schema.columns " +
                    "where table_schema = 'urs' and table_name = 't_urs' and column_name = ";
                var name = db.Query(columns + "'urs_name'").Rows[0];
                // information_schema keeps the default as a quoted literal, and the comment must
                // keep its apostrophe intact.
                Assert.That(new[] { name[0], name[1], name[2] }, Is.EqualTo(new[] { "name of the urs, it's shown on forms", "'new'", "NO" }));
                Assert.That(db.Query(columns + "'active'").Rows[0][1], Is.EqualTo("1"));
                // Both prices come back with four decimal places, so the column has a fixed
                // decimal scale.
                Assert.That(Column(db.Query("select price from t_urs where urs_id in (1, 2) order by urs_id")),
                    Is.EqualTo(new[] { "1.2500", "2.5000" }));
                Assert.That(Column(db.Query("select index_name from information_schema.statistics " +
                    "where table_schema = 'urs' and table_name = 't_urs' group by index_name order by index_name")),
                    Is.EqualTo(new[] { "idx_qty_score", "idx_urs_name", "PRIMARY" }));
                Assert.That(Column(db.Query("select count(*) from v_urs_active")), Is.EqualTo(new[] { "167" }));
                Assert.That(Column(db.Query("select amount from v_urs_amount where urs_id in (1, 20) order by urs_id")),
                    Is.EqualTo(new[] { "few", "many" }));
                Assert.That(Column(db.Query("select table_name from information_schema.views where table_schema = 'urs' order by table_name")),
                    Is.EqualTo(new[] { "v_urs_active", "v_urs_amount" }));
            }
        }

        [Test]
        public void MssqlJob()
        {
            var host = TestContext.Parameters["MssqlHost"];
            var port = TestContext.Parameters["MssqlPort"];
            var user = TestContext.Parameters["MssqlUser"];
            var password = TestContext.Parameters["MssqlPassword"];
            // No -p: the stand-in listens on SQL Server's own port, which -t mssql takes by default.
            Assert.That(Run("-t", "mssql", "-f", AccessFile, "-h", host, "-u", user, "-P", password, "-d", "urs"),
                Does.Contain("Convert access to mssql done"));

            var builder = new SqlConnectionStringBuilder
            {
                UserID = user,
                Password = password,
                DataSource = host + "," + port,
                InitialCatalog = "urs",
            };
            using (var db = new MssqlDB(builder))
            {
                db.Open();
                Assert.That(Column(db.Query("select count(*) from t_urs")), Is.EqualTo(new[] { "250" }));
                Assert.That(Column(db.Query("select urs_name from t_urs where urs_id = 3")), Is.EqualTo(new[] { "测试名称" }));
                Assert.That(Column(db.Query("select count(*) from t_empty")), Is.EqualTo(new[] { "0" }));
                Assert.That(Column(db.Query("select count(*) from v_urs_active")), Is.EqualTo(new[] { "167" }));
                Assert.That(Column(db.Query("select amount from v_urs_amount where urs_id in (1, 20) order by urs_id")),
                    Is.EqualTo(new[] { "few", "many" }));
            }
        }

        [Test]
        public void ProgramChecks()
        {
            // An empty -f value has to be rejected with the missing-file message.
            Assert.That(Run("-t", "sqlite", "-f", "", "-d", "x.sqlite"), Does.Contain("need convert access file"));
            var noHost = Run("-t", "mysql", "-f", AccessFile, "-d", "urs");
            Assert.That(noHost, Does.Contain("need dist to mysql or mssql host"));
            // The missing host must be reported before any connection is attempted, so "begin
            // connect" must not appear.
            Assert.That(noHost, Does.Not.Contain("begin connect"));
            var noType = Run("-f", AccessFile, "-d", "x.sqlite");
            // With -t left out, the argument parser's required-option error has to stop the run
            // before any conversion reports done.
            Assert.That(noType, Does.Contain("Required option 't, type' is missing"));
            Assert.That(noType, Does.Not.Contain("done"));
        }
    }
}
