/*
 * Parses the command-line options, checks them, and runs the converter for the chosen target:
 * MySQL, SQLite or SQL Server. The parsed options go into a static field that the three Convert
 * methods read, so parsing must finish before any of them runs. Main catches every exception from
 * validation or conversion.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using CommandLine;
using ConvertAccessToMysql.Components;
using ConvertAccessToMysql.Modules;

namespace ConvertAccessToMysql
{
    class Program
    {
        /// <summary>
        /// Option values for the parser: -f, -d and -t must be given, while -u and -P default to
        /// root and an empty password.
        /// </summary>
        public class Options
        {
            [Option('f', "file", Required = true, HelpText = "export access file path")]
            public String ConvertFile { get; set; }

            [Option('h', "host", HelpText = "mysql host")]
            public String Host { get; set; }

            // No default here: a port that is not given is 3306 for mysql and 1433 for mssql.
            [Option('p', "port", HelpText = "mysql host port (3306), mssql host port (1433)")]
            public String Port { get; set; }

            [Option('u', "user", Default = "root", HelpText = "mysql user")]
            public String User { get; set; }

            [Option('P', "passwd", Default = "", HelpText = "mysql user password")]
            public String Password { get; set; }

            [Option('d', "db", Required = true, HelpText = "mysql connect database name")]
            public String DbName { get; set; }

            /// <summary>
            /// The accepted values are "mysql", "sqlite" and "mssql", compared case-sensitively;
            /// any other value does nothing and the program exits normally.
            /// </summary>
            [Option('t', "type", Required = true, HelpText = "sqlite or mysql")]
            public String Type { get; set; }
        }

        /// <summary>
        /// Set only by the WithParsed callback, and only once the options pass validation.
        /// </summary>
        private static Options execArgs;
        static void Main(string[] args)
        {
            
            // 执行命令行解析
            try
            {
                // When parsing fails, the parser prints its errors and WithParsed is skipped.
                // execArgs then stays null, so the Type check throws into the catch below and the
                // exit code is set to 1.
                Parser.Default.ParseArguments<Options>(args)
                    .WithParsed(o =>
                    {
                        
                        
                        // -f is required, so only an empty string reaches its check; a host that
                        // was never given stays null and fails its check as an empty one does.
                        if(o.ConvertFile == "")
                        {
                            throw new Exception("need convert access file");
                        }
                        if(string.IsNullOrEmpty(o.Host))
                        {
                            // Only mysql and mssql need a host; SQLite uses the db name as a file
                            // path.
                            if(o.Type =="mysql" || o.Type == "mssql")
                            {
                                throw new Exception("need dist to mysql or mssql host");
                            }
                        }

                        execArgs = o;
                    });

                if (execArgs.Type == "mysql")
                {
                    ConvertMysql();
                }
                else if(execArgs.Type == "sqlite")
                {
                    ConvertSqlite();
                }
                else if(execArgs.Type == "mssql")
                {
                    ConvertMssql();
                }
            }
            catch(Exception e)
            {
                // All failures, including conversion errors, end up here as a one-line message
                // with no stack trace, and the exit code 1.
                Console.WriteLine(e.Message);
                Environment.ExitCode = 1;
                return;
            }
           
        }


        private static void ConvertMysql()
        {
            var myconf = new MysqlDBConfig()
            {
                Host = execArgs.Host,
                Port = execArgs.Port ?? "3306",
                User = execArgs.User,
                Password = execArgs.Password,
                DbName = execArgs.DbName
            };
            // The using block closes both connections before the done message is printed; that
            // message is not reached if Convert throws.
            using (var c = new Modules.ConvertMysql(execArgs.ConvertFile, myconf))
            {
                c.Convert();
            }
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("Convert access to mysql done");
        }

        private static void ConvertSqlite()
        {
            // -d names the SQLite file, so "-d data.db" gives "data source=data.db;version=3;".
            string connectString = "data source=" + execArgs.DbName + ";version=3;";
            using (var c = new Modules.ConvertSQLite(execArgs.ConvertFile, connectString))
            {
                c.Convert();
            }
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("Convert access to sqlite done: " + execArgs.DbName);
        }

        private static void ConvertMssql()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
            {
                UserID = execArgs.User,
                Password = execArgs.Password,
                DataSource = execArgs.Host + "," + (execArgs.Port ?? "1433"),
                InitialCatalog = execArgs.DbName,
            };
            using (var c = new Modules.ConvertMssql(execArgs.ConvertFile, builder))
            {
                c.Convert();
            }
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("Convert access to mssql done");
        }

    }
}
