/*
 * Runs the converters and the Access reader against real files and servers, whose locations come
 * from NUnit test parameters such as AccessFile, MysqlHost and SqliteFile. The conversion tests
 * pass when Convert finishes without an exception. The schema and regex tests only print what they
 * find, for inspection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ConvertAccessToMysql.Components;
using ConvertAccessToMysql.Modules;
using NUnit.Framework;

namespace ConvertAccessToMysql
{
    [TestFixture]
    public class TestClass1
    {
        [Test]
        public void TestMethod()
        {
            // TestContext.Parameters returns null for a name that is not set.
            var AccessFile = TestContext.Parameters["AccessFile"];

            // The target database name is fixed as urs and the port as 3306; only the host and
            // credentials come from parameters.
            var mysqlConf = new MysqlDBConfig
            {
                Host = TestContext.Parameters["MysqlHost"],
                Port = "3306",
                User = TestContext.Parameters["MysqlUser"],
                Password = TestContext.Parameters["MysqlPassword"],
                DbName = "urs"
            };
            // Runs a full conversion, so tables in urs that share names with Access tables are
            // dropped and recreated.
            using (var c = new Modules.ConvertMysql(AccessFile, mysqlConf))
            {
                c.Convert();
            }

            // Assert.Pass ends the test as passed; the real check is that Convert did not throw.
            Assert.Pass("Your first passing test");
        }


        [Test]
        public void TestMssql()
        {
            var AccessFile = TestContext.Parameters["AccessFile"];

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
            {
                UserID = TestContext.Parameters["MssqlUser"],
                Password = TestContext.Parameters["MssqlPassword"],
                DataSource = TestContext.Parameters["MssqlHost"] + "," + TestContext.Parameters["MssqlPort"],
                InitialCatalog = "test",
            };

            using (var c = new ConvertMssql(AccessFile, builder))
            {
                c.Convert();
            }

            Assert.Pass("Your first passing test");
        }

        [Test]
        public void TestConvertSqlite()
        {
            var AccessFile = TestContext.Parameters["AccessFile"];
            // SqliteFile is the path of the database file, placed in the same connection string
            // form that Program builds.
            string connectString = "data source=" + TestContext.Parameters["SqliteFile"] + ";version=3;";
            using (var c = new ConvertSQLite(AccessFile, connectString))
            {
                c.Convert();
            }

            Assert.Pass("Your first passing test");
        }

        [Test]
        public void TestAccessColumns()
        {
            var AccessFile = TestContext.Parameters["AccessFile"];
            using (var c = new AccessDB(AccessFile))
            {
                c.Open();
                // OLE DB column restrictions are catalog, schema, table and column, so this lists
                // only the columns of t_urs, each printed as key:value pairs.
                var ret = c.GetSchema(System.Data.OleDb.OleDbSchemaGuid.Columns, new object[] { null, null, "t_urs" });
                foreach (var cols in ret)
                {
                    foreach (var col in cols)
                    {
                        Console.WriteLine($"{col.Key}:{col.Value}");
                    }
                    Console.WriteLine("------------------");
                }
            }
        }

        [Test]
        public void TestAccessViews()
        {
            var AccessFile = TestContext.Parameters["AccessFile"];
            using (var c = new AccessDB(AccessFile))
            {
                c.Open();
                // A null restriction lists every view in the file.
                var ret = c.GetSchema(System.Data.OleDb.OleDbSchemaGuid.Views, null);
                foreach (var view in ret)
                {
                    foreach(var kv in view)
                    {
                        Console.WriteLine($"{kv.Key}:{kv.Value}");
                    }
                    Console.WriteLine("------------------");
                }
            }
        }

        [Test]
        public void TestAccessViewsForDB()
        {
            var AccessFile = TestContext.Parameters["AccessFile"];
            using (var c = new AccessDB(AccessFile))
            {
                c.Open();
                // Prints the runtime .NET type of label_style_sw for each field of one form, which
                // shows how Access values arrive in .NET.
                var ret = c.Query("select * from t_zzw_w06_form_field where form_name='f_efc_release_review'");
                foreach(DataRow row in ret.Rows)
                {
                    Console.WriteLine(string.Format("{0}-{1}", row["control_name"], row["label_style_sw"].GetType().FullName));
                }
            }
        }

        [Test]
        public void TestAccessSchema()
        {
            var AccessFile = TestContext.Parameters["AccessFile"];
            using (var c = new AccessDB(AccessFile))
            {
                c.Open();
                // MSysObjects is the Access system catalog. A header of column names separated by
                // | is printed first, then each row with its values run together.
                var ret = c.Query("select * from MSysObjects");
                foreach (var head in ret.Columns)
                {
                    Console.Write(((DataColumn)head).ColumnName+"|");
                }
                Console.WriteLine("");
                foreach (DataRow row in ret.Rows)
                {
                    for (int i = 0; i < row.Table.Columns.Count; i++)
                    {
                        Console.Write(row[i]);
                    }
                    Console.WriteLine("");
                }
            }
        }


        [Test]
        public void TestRegexReplace()
        {
            // The sample text is C# source with brackets in its indexers, used only as input for
            // the bracket regex.
            var code = "foreach (var view in viewList)\r\n                {\r\n                    Console.ForegroundColor = ConsoleColor.White;\r\n                    Console.WriteLine($\"create view: { view[\"TABLE_NAME\"]}\r\n                \");\r\n                    var sql = $\"DROP VIEW IF EXISTS `{view[\"TABLE_NAME\"]}`;\\ncreate view `{view[\"TABLE_NAME\"]}` as \\n{view[\"VIEW_DEFINITION\"]}\";\r\n                try\r\n                {\r\n                    mydb.Exec(sql);\r\n                }\r\n                catch (Exception ex)\r\n                {\r\n                    Console.WriteLine($\"[ERROR] create view failed: {ex.Message}\");\r\n                    Console.WriteLine($\"[SQL] {sql}\");\r\n                }\r\n            }";

            // The regex matches a [ ... ] pair with no brackets inside, so view["TABLE_NAME"]
            // becomes view`"TABLE_NAME"`.
            var r = new Regex("\\[([^\\[\\]]+)\\]");
            Console.WriteLine(r.Replace(code, "`$1`"));
            foreach(Match m in r.Matches(code))
            {
                Console.WriteLine(m.Value);
                // Group 0 is the whole bracketed match and group 1 is the name inside, which the
                // `$1` replacement uses.
                foreach (var g in m.Groups)
                {
                    Console.WriteLine(((Group)g).Value);
                }
            }
        }

        
    }
}
