/*
 * Brings a SQL Server catalog up to the version that the embedded scripts define. ConfigureDb
 * reads the installed version from the GlobalOption table. When the catalog cannot be opened
 * (version 0), or it reports version 2, it drops and recreates the catalog through master with the
 * admin login, builds the base schema and sets upgrades to start at 3; otherwise they start at the
 * installed version plus one. ApplyUpgradesIfAny then runs each numbered upgrade script found
 * among the assembly's resources, in ascending order, as the application user. Every connection
 * comes from one shared SqlConnectionStringBuilder whose catalog and credentials are rewritten
 * before each use, so the order of these steps matters.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Evrania.Logging;

namespace MSW_DbInitTool
{
    // note: this class initializes a database and (optionally) upgrades the schema
    internal class DbInitializer
    {
        private readonly ILog _log = Log.Default.GetLogger(typeof (DbInitializer));
        private readonly string _catalog;
        private readonly string _userName;
        private readonly string _userPassword;
        /// <summary>
        /// Shared by every connection. It holds the admin login until ApplyUpgradesIfAny swaps in
        /// the application login, and its catalog is switched between master and _catalog before
        /// each connect.
        /// </summary>
        private readonly SqlConnectionStringBuilder _connectionStringBuilder;
        /// <summary>
        /// The namespace plus ".sql.mssql"; only resources whose names start with it count as
        /// upgrade scripts.
        /// </summary>
        private readonly string _upgradeScriptPrefix;
        /// <summary>
        /// Lowest upgrade script number to look for; ConfigureDb sets it before
        /// GetSQLUpgradeScripts reads it.
        /// </summary>
        private int _upgradeStartFromVersion = 0;
        private bool _databaseUpgraded;

        #region Errors

        /// <summary>
        /// Matched against SqlException.Number: 15025 is ignored by ExecuteScript, and 4060 makes
        /// GetInstalledDbVersion report 0.
        /// </summary>
        private const int SQLERROR_USER_ALREADY_EXISTS = 15025;
        private const int SQLERROR_CANNOT_OPEN_DATABASE = 4060;

        /// <summary>Scripts are split into batches on lines that hold only GO, in any case.</summary>
        private static readonly Regex BatchSeparator = new Regex(@"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

        #endregion

        #region Constructor

        /// <summary>
        /// Highest upgrade script number. GetSQLUpgradeScripts looks for scripts up to and
        /// including it, and no upgrade runs once the installed version has reached it.
        /// </summary>
        private const int CurrentDbVersion = 10;

        /// <summary>
        /// Builds the connection from parts with the admin login; the application login is kept
        /// aside for the init script, the schema and the upgrade connection.
        /// </summary>
        public DbInitializer(string hostAddress, string catalog, string userName, string userPassword,
                             string adminUserName, string adminPassword)
        {
            _connectionStringBuilder = new SqlConnectionStringBuilder
                                           {
                                               DataSource = hostAddress,
                                               InitialCatalog = catalog,
                                               UserID = adminUserName,
                                               Password = adminPassword
                                           };
            // The settings are written at Info level, but only when debug logging is on; no
            // password is logged.
            if (_log.IsDebugEnabled)
            {
                _log.Info(" Db Init running with Data Source: {0} - Initial Catalog: {1} - UserID: {2} - Admin UserID: {3}",
                    hostAddress, catalog, userName, adminUserName);
            }
            _catalog = catalog;
            _userName = userName;
            _userPassword = userPassword;
            _upgradeScriptPrefix = String.Format("{0}.sql.mssql", typeof (DbInitializer).Namespace);
        }

        //The connection string not the admin credentials of the Application being setup with the ID
        public DbInitializer(string connectionString, string adminUserName, string adminPassword)
        {
            // Catalog and application login come from the given connection string. The admin login
            // then overwrites the user and password in the builder, so connections made before the
            // upgrade step run as admin.
            _connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            _catalog = _connectionStringBuilder.InitialCatalog;
            _userName = _connectionStringBuilder.UserID;
            _userPassword = _connectionStringBuilder.Password;
            if (_log.IsDebugEnabled)
            {
                _log.Info(" Db Init running with Data Source: {0} - Initial Catalog: {1} - UserID: {2} - Admin UserID: {3}",
                    _connectionStringBuilder.DataSource, _connectionStringBuilder.InitialCatalog,
                    _connectionStringBuilder.UserID, adminUserName);
            }
            _connectionStringBuilder.UserID = adminUserName;
            _connectionStringBuilder.Password = adminPassword;
            _upgradeScriptPrefix = string.Format("{0}.sql.mssql", typeof(DbInitializer).Namespace);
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

        /// <summary>
        /// Example: installed version 7 gives a start of 8, so mssql-8.sql to mssql-10.sql are
        /// applied where present; version 0 or 2 drops and recreates the catalog, losing its
        /// contents, and starts at 3.
        /// </summary>
        public void ConfigureDb()
        {
            int installedDbVersion = GetInstalledDbVersion();

	        // Version 0 means the catalog could not be opened; any other failure to read the
	        // version is thrown, so an existing database is not dropped.
	        if ((installedDbVersion == 0) || (installedDbVersion == 2))
	        {
                _log.Info("Initializing the database for first use - Installed DB Version {0} - Current DB Version {1}",
                    installedDbVersion, CurrentDbVersion);
                InitializeDatabase();
				// ApplyUpgradesIfAny still receives the version read before initialization, so
				// with 0 or 2 it is below CurrentDbVersion and scripts 3 to 10 are looked for.
				_upgradeStartFromVersion = 3;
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
		/// Does nothing when the installed version is at or above CurrentDbVersion, or when no
		/// matching script resource exists.
		/// </summary>
		private void ApplyUpgradesIfAny(int installedDbVersion)
		{
			if (installedDbVersion < CurrentDbVersion)
			{
				_log.Info("Applying upgrades ...");
				var upgradeScriptResources = GetSQLUpgradeScripts();
				if (upgradeScriptResources.Length > 0)
				{
					// Switches the shared builder to the application login on the target catalog.
					// It stays that way afterwards, so later calls on this instance connect as
					// that user.
					_connectionStringBuilder.InitialCatalog = _catalog;
					_connectionStringBuilder.UserID = _userName;
					_connectionStringBuilder.Password = _userPassword;
					// One connection serves every script and is opened by the first
					// ExecuteScriptInTransaction call. Each script commits or rolls back on its
					// own, so a failure leaves earlier scripts applied and stops the rest.
					using (var connection = new SqlConnection(_connectionStringBuilder.ConnectionString))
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
        /// Collects the names of all manifest resources in this assembly that start with the
        /// upgrade prefix; the list is empty when none match.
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
	    /// Returns short names such as mssql-8.sql for each number from _upgradeStartFromVersion to
	    /// CurrentDbVersion whose full resource exists, in ascending order. A missing number is
	    /// only logged, so a gap does not stop later scripts, and a start above CurrentDbVersion
	    /// gives an empty array.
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
                var resourceName = string.Format("mssql-{0}.sql", i);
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
				// Connects to the target catalog with whatever login the builder holds, which is
				// admin on the first call; the catalog name is escaped for the brackets in the
				// query.
				_connectionStringBuilder.InitialCatalog = _catalog;
				using (var connection = new SqlConnection( _connectionStringBuilder.ConnectionString))
				{
					connection.Open();
					var sql = string.Format("SELECT [Value] FROM [{0}].[dbo].[GlobalOption] WHERE [Name]='Version'", _catalog.Replace("]", "]]"));
					var command = connection.CreateCommand();
					command.CommandText = sql;
					var value = command.ExecuteScalar();
					// The Value column is cast to string; a null, non-text or non-numeric value
					// throws, and the error is passed on.
					return Int32.Parse((string)value);
				}
			}
			catch (SqlException ex)
			{
				// Only error 4060 is read as a missing catalog and turned into 0; any other SQL
				// error reaches the caller, so ConfigureDb stops before anything is dropped.
				if (ex.Number != SQLERROR_CANNOT_OPEN_DATABASE)
				{
					throw;
				}
				if (_log.IsDebugEnabled)
				{
                    _log.Info("Database doesnt exist. GetInstalledDbVersion returning version 0");
				}
				return 0;
			}
        }

        /// <summary>
        /// Drops the catalog before creating it again, so any data left in it is lost.
        /// </summary>
        private void InitializeDatabase()
        {

            DropDatabase();

            SetupDatabase();
        }

        /// <summary>
        /// Runs the drop script against master with the admin login. String.Format fills {0} with
        /// the catalog name, so any literal braces in the script must be doubled.
        /// </summary>
        internal void DropDatabase()
        {
            _log.Info("Dropping the database if exists already - DB Name {0}", _catalog);
            _connectionStringBuilder.InitialCatalog = "master";
            using (var connection = new SqlConnection(_connectionStringBuilder.ConnectionString))
            {
                var dropDatabaseSQL = GetScriptFromResource("mssql-base_drop.sql");
                dropDatabaseSQL = String.Format(dropDatabaseSQL, _catalog);

                ExecuteScript(dropDatabaseSQL, connection);
            }
            _log.Info("Finished dropping the database if exists already - DB Name {0}", _catalog);
        }

        /// <summary>
        /// Creates the catalog and login from the init script on master, then builds the schema
        /// over the same connection; the script's literal braces must be doubled for String.Format.
        /// </summary>
        private void SetupDatabase()
        {
            _log.Info("Creating new database - DB Name {0}", _catalog);
            _connectionStringBuilder.InitialCatalog = "master";
            using (var connection = new SqlConnection(_connectionStringBuilder.ConnectionString))
            {
                var initDatabaseSQL = GetScriptFromResource("mssql-base_init.sql");
                // Placeholders are {0} catalog, {1} login name and {2} password; the login name
                // goes between brackets and the password between quotes, each escaped for them.
                initDatabaseSQL = string.Format(initDatabaseSQL, _catalog, (_userName ?? string.Empty).Replace("]", "]]"),
                    (_userPassword ?? string.Empty).Replace("'", "''"));

                ExecuteScript(initDatabaseSQL, connection);

                SetupSchema(connection);
            }
            _log.Info("Finished creating new database - DB Name {0}", _catalog);
        }

		/// <summary>
		/// Moves the open connection from master to the new catalog. It then runs the schema script
		/// in one transaction, with {0} as the bracket-escaped application user name.
		/// </summary>
		private void SetupSchema(SqlConnection connection)
		{
            _log.Info("Setting up the schema for newly created database - DB Name {0}", _catalog);
			connection.ChangeDatabase(_catalog);
			var schemaSQL = GetScriptFromResource("mssql-base_schema.sql");
			schemaSQL = string.Format(schemaSQL, _userName.Replace("]", "]]"));
			ExecuteScriptInTransaction(schemaSQL, connection);
            _log.Info("Finished setting up the schema for newly created database - DB Name {0}", _catalog);
			
		}

	    /// <summary>
	    /// Splits the script into batches at GO lines, trims them and runs the non-empty ones in
	    /// order in one transaction, opening the connection first if needed. Example: a CREATE
	    /// TABLE line, a GO line and an INSERT line run as two commands; if the insert fails, the
	    /// table creation is rolled back and the exception is rethrown.
	    /// </summary>
	    private void ExecuteScriptInTransaction(string sqlscript, SqlConnection connection)
	    {
		    var sqlCommmands = BatchSeparator.Split(sqlscript);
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
					    using (var command = new SqlCommand(s, connection, transaction))
					    {


						    if (_log.IsDebugEnabled)
						    {
						        _log.Info("[TRANS] Executing command - {0}", s);
						    }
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
				// The error is logged only when debug logging is on; rollback and rethrow happen
				// in either case.
				if (_log.IsDebugEnabled)
				{
                    _log.Error("[TRANS] Error while executing command. Rolling back. Error : {0}", ex.ToString());
				}
				transaction.Rollback();
			    throw;
		    }
	    }

	    /// <summary>
	    /// Runs statements without a transaction; a login that already exists is ignored, and any
	    /// other SQL error stops the script.
	    /// </summary>
	    private void ExecuteScript(string sqlScript, SqlConnection connection)
        {
            // Batches are split at GO lines as in the transactional version, but each runs as its
            // own command, so batches before a failure stay applied.
            var sqlCommmands = BatchSeparator.Split(sqlScript);
            var statements = sqlCommmands.Select(sql => sql.Trim());

            if (connection != null && connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }

            foreach (var s in statements)
            {
                if(!String.IsNullOrEmpty(s))
                {
                    using (var command = new SqlCommand(s, connection))
                    {
                        try
                        {
                            if (_log.IsDebugEnabled)
                            {
                                // The password is masked in its quote-escaped form, the form in
                                // which it appears in the formatted init script.
                                _log.Info("Executing command - {0}",
                                    string.IsNullOrEmpty(_userPassword) ? s : s.Replace(_userPassword.Replace("'", "''"), "********"));
                            }

                            command.ExecuteNonQuery();
                        }
                        catch (SqlException ex)
                        {
                            //We're swallowing this one since a create login statement
                            //can return an error if the object already exists.
                            if (ex.Number == SQLERROR_USER_ALREADY_EXISTS)
                            {
                                // After an ignored error the loop goes on with the next batch.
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
        /// Reads the whole text of an embedded script given by its short name under the
        /// MSW_DbInitTool.sql.mssql prefix, which is the same as _upgradeScriptPrefix in this
        /// namespace.
        /// </summary>
        private string GetScriptFromResource(string resourceName)
        {
            var scriptStream = Assembly.GetExecutingAssembly()
                                    .GetManifestResourceStream("MSW_DbInitTool.sql.mssql." + resourceName);

            using (var reader = new StreamReader(scriptStream))
            {
                return reader.ReadToEnd();
            }
        }
	    #endregion
    }
}
