/*
 * Parses command-line options, sets up a rolling log file beside the executable, and then creates
 * or upgrades a database on SQL Server or MySQL. Main sets up logging before parsing, and Run
 * prints the chosen settings and dispatches on the DBMS name to one of two creation methods. Each
 * creation method builds an initializer from either a full connection string or the separate host,
 * catalog and credential options, and runs it. It then stores a shared static exit code: 1 if the
 * database was upgraded, 0 if it was newly created. Main copies that code to the process only when
 * Run reports success, and otherwise sets -1.
 */
using System;
using System.IO;
using System.Reflection;

using CommandLine;
using CommandLine.Text;

using Evrania.Logging;

namespace MSW_DbInitTool
{
    /// <summary>
    /// Main class for the database initialization tool for Microsoft SQL Server and MySQL.
    /// </summary>
    internal class Program
    {
        #region Private Fields

        /// <summary>
        /// Assigned only in ConfigureLog, so ConfigureLog must run before Run or the creation
        /// methods try to log.
        /// </summary>
        private static ILog _log;

        private static string _logFileName = "msodbinit.log";
        /// <summary>
        /// Written by the creation methods and read by Main only after Run returns true, so its
        /// value reflects the last successful creation.
        /// </summary>
        private static int _exitCode = 0;

        #endregion

        private static void Main(String[] args)
        {
            Options options = new Options();
			// Help text and parse errors go to standard error, keeping standard output for the
			// progress messages.
			var parser = new Parser(settings => settings.HelpWriter = Console.Error);

			// Logging is configured before parsing, so the log file exists even when the arguments
			// are rejected.
			ConfigureLog(false);

            // If parsing fails, the callback ends the process with exit code -2, so Run is never
            // reached.
            if (parser.ParseArgumentsStrict(args, options, () => Environment.Exit(-2)))
            {
                if (Run(options))
                {
                    // The exit code is 0 when a new database was created and 1 when an existing
                    // one was upgraded.
                    Environment.ExitCode = Program._exitCode;
                }
                else
                {
                    // An unrecognised DBMS name and any exception both end here.
                    Environment.ExitCode = -1;
                }
            }
        }

        private static bool Run(Options options)
        {
            Console.WriteLine("\nEvrania Database Initialization Tool for MSO");
            Console.WriteLine("Copyright ©  2016");

            Console.WriteLine("\n\nCreating database with following settings ... \n");
            Console.WriteLine("DBMS : " + options.DBMS);
            Console.WriteLine("Host : " + options.HostAddress);
            Console.WriteLine("Catalog : " + options.InitialCatalog);
            Console.WriteLine("User Name : " + options.UserName);
            Console.WriteLine("Admin Username : " + options.AdminUser);
            Console.WriteLine("Connection String : " + options.ConnectionString);

            Console.WriteLine("\nPlease wait ... ");

            try
            {
                // DBMS has no Required flag, so a missing -d option leaves it null and this call
                // throws, which the catch below reports as a failed creation.
                switch (options.DBMS.ToLowerInvariant())
                {
                    // The name is lowercased first, so "MSSQL" or "MySql" select the same
                    // branches.
                    case "mssql":
                        Program.CreateMssqlDb(options);
                        break;
                    case "mysql":
                        Program.CreateMysqlDb(options);
                        break;
                    default:
                        // An unknown DBMS returns false without printing a reason, and Main then
                        // sets exit code -1.
                        return false;
                }

            }
            catch (Exception exc)
            {
                Console.WriteLine("\nDatabase creation failed. Error : {0}\n", exc.Message);
                Console.Error.WriteLine("Database creation failed. Error : {0}", exc.Message);
                // The log gets the full exception text, including the stack trace, while both
                // console streams show only the message.
                Program._log.Error("\nDatabase creation failed. Error : {0}\n", exc.ToString());
                return false;
            }

            return true;
        }

        private static void CreateMysqlDb(Options options)
        {
            MysqlDbInitializer dbInitializer = null;
            // A non-empty connection string takes precedence, and host, catalog, user name and
            // password are then ignored. The admin credentials are passed in both cases.
            if (!string.IsNullOrEmpty(options.ConnectionString))
            {
                dbInitializer = new MysqlDbInitializer(options.ConnectionString, options.AdminUser, options.AdminPassword);
            }
            else
            {
                dbInitializer = new MysqlDbInitializer(options.HostAddress, options.InitialCatalog, options.UserName, options.Password, options.AdminUser, options.AdminPassword);
            }

            // The connector location is optional, so this may pass null.
            dbInitializer.ConfigureDb(options.MysqlConnectorLocation);

            if (dbInitializer.DatabaseUpgraded)
            {
                Console.WriteLine("\nDatabase update was successful.\n");
                Program._log.Info("\nDatabase update was successful.\n");

                // Exit code 1 marks an upgrade of an existing database, not a failure.
                Program._exitCode = 1;
            }
            else
            {
                Console.WriteLine("\nDatabase creation was successful.\n");
                Program._log.Info("\nDatabase creation was successful.\n");

                Program._exitCode = 0;
            }
        }

        private static void CreateMssqlDb(Options options)
        {
            DbInitializer dbInitializer = null;
            // The same precedence applies as in the MySQL path: the connection string wins over
            // the separate settings.
            if (!string.IsNullOrEmpty(options.ConnectionString))
            {
                dbInitializer = new DbInitializer(options.ConnectionString, options.AdminUser, options.AdminPassword);
            }
            else
            {
                dbInitializer = new DbInitializer(options.HostAddress, options.InitialCatalog, options.UserName, options.Password, options.AdminUser, options.AdminPassword);
            }

            dbInitializer.ConfigureDb();

            if (dbInitializer.DatabaseUpgraded)
            {
                Console.WriteLine("\nDatabase update was successful.\n");
                Program._log.Info("\nDatabase update was successful.\n");

                Program._exitCode = 1;
            }
            else
            {
                Console.WriteLine("\nDatabase creation was successful.\n");
                Program._log.Info("\nDatabase creation was successful.\n");

                Program._exitCode = 0;
            }
        }

        private static void ConfigureLog(bool logToConsole)
        {
            // The log is placed next to the executing assembly rather than in the current working
            // directory.
            var loc = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var logName = Path.Combine(loc, Program._logFileName);

            LogExtensions.EnableRollingLog(logName, Log.Configuration, long.MaxValue, 30, ".yyyy-MM-dd");
            // Main passes false, so console logging is not enabled in this program.
            if (logToConsole)
            {
                Log.Configuration.Enable(LogType.Console);
            }
            Program._log = Log.Default.GetLogger(typeof(Program));
            Program._log.Info("-------------------------- Db Init Tool started ------------------------------");
        }


        #region Inner Class
        /// <summary>
        /// Options for the command line parser.
        /// </summary>
        sealed class Options
        {
            /// <summary>
            /// Run matches this value case-insensitively against "mssql" and "mysql".
            /// </summary>
            [Option('d', "dbms", MetaValue = "dbms", HelpText = "DBMS. 'mssql' for SQL Server. 'mysql' for MySQL.")]
            public string DBMS { get; set; }

            [Option('h', "host", MetaValue = "host", HelpText = "Host address of SQL Server.")]
            public string HostAddress { get; set; }

            [Option('c', "catalog", MetaValue = "db", HelpText = "Desired name of the database to create.")]
            public string InitialCatalog { get; set; }

            [Option('u', "username", MetaValue = "user", HelpText = "User name that MSO will use to access the database.")]
            public string UserName { get; set; }

            [Option('p', "pass", MetaValue = "pass", HelpText = "Password that MSO will use to access the database.")]
            public string Password { get; set; }

            [Option('a', "adminuser", MetaValue = "admin", HelpText = "Admin user that will be used while creating the database.")]
            public string AdminUser { get; set; }

            [Option('w', "adminpass", MetaValue = "pass", HelpText = "Password for admin user.")]
            public string AdminPassword { get; set; }

            /// <summary>
            /// When this is set, it overrides the host, catalog, user name and password options in
            /// both creation paths.
            /// </summary>
            [Option('s', "constr", MetaValue = "connection", HelpText = "SQL Server connection string.")]
            public string ConnectionString { get; set; }

            /// <summary>
            /// Read only by the MySQL path.
            /// </summary>
            [Option('l', "conloc", MetaValue = "location", HelpText = "Location of Connector/Net for MySQL.", Required = false)]
            public string MysqlConnectorLocation { get; set; }

            /// <summary>
            /// Filled by the parser with parse errors, which the help handler in GetUsage reports.
            /// </summary>
            [ParserState]
            public IParserState LastParserState { get; set; }

            [HelpOption]
            public string GetUsage()
            {
                // Builds the usage text and appends any parsing errors recorded for this options
                // instance.
                return HelpText.AutoBuild(this,
                    (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current));
            }
        }
        #endregion
    }

    public enum MysqlClassFactoryResult
    {
        TypeNotFound,
        FailedToCreateInstance,
        GeneralFailure,
        Success
    }
}
