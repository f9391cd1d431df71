/*
 * Brings a MySQL database up to the version that the embedded scripts define, with the driver
 * loaded at run time through MysqlClassFactory. ConfigureDb stores the connector path and reads
 * the version from the GlobalOption table. When that read yields 0, it creates the database, login
 * and schema through the mysql system database with the admin login, then reads the version again.
 * Upgrade scripts numbered from the start version up to CurrentDbVersion then run as the
 * application user. As on SQL Server, one shared connection string builder has its database and
 * credentials rewritten before each connection.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Evrania.Logging;

namespace MSW_DbInitTool
{
    // note: this class initializes a database and (optionally) upgrades the schema
    internal class MysqlDbInitializer
    {
        private readonly ILog _log = Log.Default.GetLogger(typeof(MysqlDbInitializer));
        private readonly string _catalog;
        private readonly string _userName;
        private readonly string _userPassword;
        private readonly McMySqlConnectionStringBuilder _connectionStringBuilder;
        private readonly string _upgradeScriptPrefix;
        private int _upgradeStartFromVersion = 0;
        private bool _databaseUpgraded;

        #region Errors

        private const string SqlerrorUserAlreadyExists = "15025";

        #endregion

        #region Constructor

        /// <summary>
        /// With 1 as the highest version, GetSQLUpgradeScripts finds a number to check only when
        /// the start version is 1 or lower.
        /// </summary>
        private const int CurrentDbVersion = 1;

        /// <summary>
        /// Builds the settings from parts with the admin login; the application login is kept for
        /// the init script and the upgrade connection.
        /// </summary>
        public MysqlDbInitializer(string hostAddress, string catalog, string userName, string userPassword,
                             string adminUserName, string adminPassword)
        {
            _connectionStringBuilder = new McMySqlConnectionStringBuilder
            {
                Server = hostAddress,
                Database = catalog,
                UserID = adminUserName,
                Password = adminPassword
            };
            if (_log.IsDebugEnabled)
            {
                _log.Info(" Db Init running with Server: {0} - Database: {1} - UserID: {2} - Admin UserID: {3}",
                    hostAddress, catalog, userName, adminUserName);
            }
            _catalog = catalog;
            _userName = userName;
            _userPassword = userPassword;
            _upgradeScriptPrefix = String.Format("{0}.sql.mysql", typeof(MysqlDbInitializer).Namespace);
        }

        //The connection string not the admin credentials of the Application being setup with the ID
        public MysqlDbInitializer(string connectionString, string adminUserName, string adminPassword)
        {
            // Database and application login come from the given string. The admin login then
            // overwrites the user and password, so connections made before the upgrade step run as
            // admin.
            _connectionStringBuilder = new McMySqlConnectionStringBuilder(connectionString);
            _catalog = _connectionStringBuilder.Database;
            _userName = _connectionStringBuilder.UserID;
            _userPassword = _connectionStringBuilder.Password;
            if (_log.IsDebugEnabled)
            {
                _log.Info(" Db Init running with Server: {0} - Database: {1} - UserID: {2} - Admin UserID: {3}",
                    _connectionStringBuilder.Server, _connectionStringBuilder.Database,
                    _connectionStringBuilder.UserID, adminUserName);
            }
            _connectionStringBuilder.UserID = adminUserName;
            _connectionStringBuilder.Password = adminPassword;
            _upgradeScriptPrefix = string.Format("{0}.sql.mysql", typeof(MysqlDbInitializer).Namespace);
        }
        #endregion

        #region properties

        /// <summary>
        /// False after a fresh initialization; true when an existing database was found, whether or
        /// not any upgrade script then runs.
        /// </summary>
        public bool DatabaseUpgraded { get { return _databaseUpgraded; } private set { _databaseUpgraded = value; } }
        #endregion

        #region Public methods

        public void ConfigureDb(string connectorLocation)
        {
            // load the mysql connector into the application (note: mysql does not support GAC)
            MysqlClassFactory.ConnectorLocation = connectorLocation;
            // The path is stored first because every connection below comes from the factory,
            // which loads the connector from it; the factory keeps the first assembly it loads.
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Connector location: {0}", connectorLocation);
            }

            // Unlike on SQL Server, any failure to read the version yields 0 and triggers
            // initialization; no drop step runs here.
            var installedDbVersion = GetInstalledDbVersion();

            if (installedDbVersion == 0)
            {
                _log.Info("Initializing the database for first use - Installed DB Version {0} - Current DB Version {1}",
                    installedDbVersion, CurrentDbVersion);
                InitializeDatabase();
                // Read again so that ApplyUpgradesIfAny compares what the new schema reports, not
                // 0.
                installedDbVersion = GetInstalledDbVersion();
                // Example: a fresh install starts at 2, above CurrentDbVersion 1, so no script is
                // found; an existing version 1 gives a start of 2, and ApplyUpgradesIfAny skips
                // because 1 is not below 1.
                _upgradeStartFromVersion = 2;
                DatabaseUpgraded = false;
            }
            else
            {
                _log.Info("Database initialized already - Installed DB Version {0} - Current DB Version {1}",
                    installedDbVersion, CurrentDbVersion);
                _upgradeStartFromVersion = installedDbVersion + 1;
                DatabaseUpgraded = true;
            }

            ApplyUpgradesIfAny(installedDbVersion);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Skips when the installed version is at or above CurrentDbVersion or no script matches.
        /// Otherwise it connects once as the application user and runs each script in its own
        /// transaction, stopping at the first failure.
        /// </summary>
        private void ApplyUpgradesIfAny(int installedDbVersion)
        {
            if (installedDbVersion < CurrentDbVersion)
            {
                _log.Info("Applying upgrades ...");
                var upgradeScriptResources = GetSQLUpgradeScripts();
                if (upgradeScriptResources.Length > 0)
                {
                    // The builder keeps the application login after this, so later calls on this
                    // instance connect as that user.
                    _connectionStringBuilder.Database = _catalog;
                    _connectionStringBuilder.UserID = _userName;
                    _connectionStringBuilder.Password = _userPassword;
                    using (var connection = MysqlClassFactory.GetDbConnection(_connectionStringBuilder.ConnectionString))
                    {
                        foreach (var upgradeScriptResource in upgradeScriptResources)
                        {
                            string upgradeScript = GetScriptFromResource(upgradeScriptResource);
                            _log.Info("-------- Applying upgrade script : {0} ------- ", upgradeScriptResource);
                            ExecuteScriptInTransaction(upgradeScript, connection);
                            _log.Info("-------- Completed upgrade script : {0} ------- ", upgradeScriptResource);
                        }
                    }
                }
            }
        }
        #endregion

        #region helper methods

        /// <summary>
        /// Collects the names of all manifest resources that start with the sql.mysql prefix; the
        /// list is empty when none match.
        /// </summary>
        private System.Collections.Generic.List<string> GetAllSQLResources()
        {
            var resourceList = new System.Collections.Generic.List<string>();
            var resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            if (resourceNames.Length > 0)
            {
                foreach (var resource in resourceNames)
                {
                    if (resource.StartsWith(_upgradeScriptPrefix))
                    {
                        resourceList.Add(resource);
                    }
                }
            }

            return resourceList;
        }

        /// <summary>
        /// Returns short names such as mysql-1.sql for each number from _upgradeStartFromVersion to
        /// CurrentDbVersion whose resource exists, in ascending order; missing numbers are only
        /// logged.
        /// </summary>
        private string[] GetSQLUpgradeScripts()
        {
            var allResources = GetAllSQLResources();
            var resources = new System.Collections.Generic.List<string>();

            if (_log.IsDebugEnabled)
            {
                _log.Info("Upgrade start from version : {0}", _upgradeStartFromVersion);
            }
            for (var i = _upgradeStartFromVersion; i <= CurrentDbVersion; i++)
            {
                var resourceName = string.Format("mysql-{0}.sql", i);
                var fullResourceName = string.Format("{0}.{1}", _upgradeScriptPrefix, resourceName);
                if (allResources.Contains(fullResourceName))
                {
                    _log.Info("Found upgrade script : {0}", resourceName);
                    resources.Add(resourceName);
                }
                else
                {
                    _log.Info("Missing upgrade script : {0}", resourceName);
                }
            }
            return resources.ToArray();
        }

        ///<returns>0 if database does not exist, otherwise the version</returns>
        private int GetInstalledDbVersion()
        {
            try
            {
                _connectionStringBuilder.Database = _catalog;
                using (var connection = MysqlClassFactory.GetDbConnection(_connectionStringBuilder.ConnectionString))
                {
                    connection.Open();
                    // The database name is escaped for the backticks around it.
                    var sql = string.Format("SELECT OptionValue FROM `{0}`.`GlobalOption` WHERE OptionName='Version'", _catalog.Replace("`", "``"));
                    var command = connection.CreateCommand();
                    command.CommandText = sql;
                    var value = command.ExecuteScalar();
                    return Int32.Parse((string)value);
                }
            }
            catch
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Info("Database doesnt exist. GetInstalledDbVersion returning version 0");
                }
                return 0;
            }
        }

        /// <summary>
        /// Connects to the mysql system database with the admin login. String.Format fills {0} with
        /// the database, {1} with the application user and {2} with the password, as given, so
        /// literal braces in the script must be doubled. The schema is then built on the same
        /// connection.
        /// </summary>
        private void InitializeDatabase()
        {
            _log.Info("Creating new database - DB Name {0}", _catalog);
            _connectionStringBuilder.Database = "mysql";
            using (var connection = MysqlClassFactory.GetDbConnection(_connectionStringBuilder.ConnectionString))
            {
                var initDatabaseSql = GetScriptFromResource("mysql-base_init.sql");
                initDatabaseSql = string.Format(initDatabaseSql, _catalog, _userName, _userPassword);

                ExecuteScript(initDatabaseSql, connection);

                SetupSchema(connection);
            }
            _log.Info("Finished creating new database - DB Name {0}", _catalog);
        }

        /// <summary>
        /// Switches the open connection to the new database and runs the schema script in one
        /// transaction, with {0} as the database name.
        /// </summary>
        private void SetupSchema(IDbConnection connection)
        {
            _log.Info("Setting up the schema for newly created database - DB Name {0}", _catalog);
            connection.ChangeDatabase(_catalog);
            var schemaSql = GetScriptFromResource("mysql-base_schema.sql");
            schemaSql = string.Format(schemaSql, _catalog);
            ExecuteScriptInTransaction(schemaSql, connection);
            _log.Info("Finished setting up the schema for newly created database - DB Name {0}", _catalog);

        }

        /// <summary>
        /// Splits the script at every semicolon, including any inside string literals or routine
        /// bodies. It trims the pieces and runs the non-empty ones in order in one transaction,
        /// opening the connection first if needed. Example: "CREATE TABLE t (a INT); INSERT INTO t
        /// VALUES (1);" gives two commands, and the trailing empty piece is dropped; on any
        /// exception the transaction is rolled back and the exception is rethrown.
        /// </summary>
        private void ExecuteScriptInTransaction(string sqlscript, IDbConnection connection)
        {
            var sqlCommmands = sqlscript.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            var statements = sqlCommmands.Select(sql => sql.Trim());

            if (connection != null && connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }
            var transaction = connection.BeginTransaction();
            try
            {
                foreach (var s in statements)
                {
                    if (!string.IsNullOrEmpty(s))
                    {
                        using (var command = connection.CreateCommand())
                        {
                            if (_log.IsDebugEnabled)
                            {
                                _log.Info("[TRANS] Executing command - {0}", s);
                            }
                            command.CommandText = s;
                            command.Transaction = transaction;

                            command.ExecuteNonQuery();
                        }
                    }
                }

                transaction.Commit();
                if (_log.IsDebugEnabled)
                {
                    _log.Info("[TRANS] Committed.");
                }
            }
            catch (Exception ex)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Error("[TRANS] Error while executing command. Rolling back. Error : {0}", ex.ToString());
                }
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Statements run one by one; a database error stops the script.
        /// </summary>
        private void ExecuteScript(string sqlScript, IDbConnection connection)
        {
            // The script is split at semicolons as in the transactional version, but with no
            // transaction, so statements before a failure stay applied.
            var sqlCommmands = sqlScript.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            var statements = sqlCommmands.Select(sql => sql.Trim());

            if (connection != null && connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }

            foreach (var s in statements)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    using (var command = connection.CreateCommand())
                    {
                        try
                        {
                            if (_log.IsDebugEnabled)
                            {
                                // The password is masked unescaped, the form in which the init
                                // script receives it.
                                _log.Info("Executing command - {0}",
                                    string.IsNullOrEmpty(_userPassword) ? s : s.Replace(_userPassword, "********"));
                            }
                            command.CommandText = s;

                            // Only DbException is caught below; any other exception goes straight
                            // to the caller.
                            command.ExecuteNonQuery();
                        }
                        catch (System.Data.Common.DbException ex)
                        {
                            //We're swallowing this one since a create login statement
                            //can return an error if the object already exists.
                            if (ex.ToString() == SqlerrorUserAlreadyExists)
                            {
                                if (_log.IsDebugEnabled)
                                {
                                    _log.Info("User {0} already exists. Ignoring.", _userName);
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves a short name such as mysql-base_init.sql under the sql.mysql prefix, and
        /// disposes the stream once the whole text is read.
        /// </summary>
        private string GetScriptFromResource(string resourceName)
        {
            var fullResourceName = string.Format("{0}.{1}", _upgradeScriptPrefix, resourceName);

            using (var scriptStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(fullResourceName))
            {
                using (var reader = new StreamReader(scriptStream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        #endregion
    }
}
