/*
 * Drives the tool end to end against a MySQL-compatible server and checks its exit codes, its
 * printed messages and the Version row it leaves in GlobalOption. Each test makes a fresh catalog
 * name and runs the tool through Tool.Run with the admin credentials and the connector path. It
 * then reads the result back with MySqlConnection as the new application user, whose name is the
 * catalog and whose password is Pw_ followed by the catalog. The server, admin name and admin
 * password come from environment variables, read once when the class is first used.
 */
using System;
using System.IO;
using MySql.Data.MySqlClient;
using Xunit;

namespace MSW_DbInitTool.Tests
{
    /// <summary>
    /// Runs against the MySQL or MariaDB server that .ci/run starts; MSW_MYSQL_HOST, MSW_MYSQL_ADMIN
    /// and MSW_MYSQL_ADMIN_PASSWORD point elsewhere.
    /// </summary>
    public class MySqlTests
    {
        private static readonly string Host = Setting("MSW_MYSQL_HOST", "localhost");
        private static readonly string Admin = Setting("MSW_MYSQL_ADMIN", "dbinit_admin");
        private static readonly string AdminPassword = Setting("MSW_MYSQL_ADMIN_PASSWORD", "dbinit_admin_pw");
        /// <summary>
        /// The connector DLL must sit next to the test assembly, because it is passed to the tool
        /// with -l and also checked directly by VerifyAssembly.
        /// </summary>
        private static readonly string Connector = Path.Combine(Tool.Folder, "MySql.Data.dll");

        [Fact]
        public void CreatesTheDatabaseThenReportsAnUpdate()
        {
            var catalog = NewName("shop");

            // The first run on a new catalog should exit 0 and report creation, and a second
            // identical run should exit 1 and report an update, so the exit code tells the two
            // paths apart.
            var created = Tool.Run("-d", "mysql", "-h", Host, "-c", catalog, "-u", catalog, "-p", "Pw_" + catalog,
                "-a", Admin, "-w", AdminPassword, "-l", Connector);
            Assert.True(created.ExitCode == 0, created.ToString());
            Assert.Contains("Database creation was successful.", created.Output);
            // The version is read as the application user, so this also shows that the login
            // exists and can reach the catalog.
            Assert.Equal("1", ReadVersion(catalog, catalog, "Pw_" + catalog));

            var updated = Tool.Run("-d", "mysql", "-h", Host, "-c", catalog, "-u", catalog, "-p", "Pw_" + catalog,
                "-a", Admin, "-w", AdminPassword, "-l", Connector);
            Assert.True(updated.ExitCode == 1, updated.ToString());
            Assert.Contains("Database update was successful.", updated.Output);
        }

        [Fact]
        public void CreatesTheDatabaseFromAConnectionString()
        {
            var catalog = NewName("web");
            // UserId and the Pw_ password repeat the catalog, matching what ReadVersion logs in
            // with afterwards.
            var connectionString = string.Format("Server={0};Database={1};UserId={1};Password=Pw_{1}", Host, catalog);

            var result = Tool.Run("-d", "mysql", "-s", connectionString, "-a", Admin, "-w", AdminPassword, "-l", Connector);

            Assert.True(result.ExitCode == 0, result.ToString());
            Assert.Equal("1", ReadVersion(catalog, catalog, "Pw_" + catalog));
        }

        [Fact]
        public void AWrongAdminPasswordFails()
        {
            var catalog = NewName("bad");

            // Appending one character makes the admin password wrong, and the tool is expected to
            // exit 255 and write the creation failure to standard error rather than standard
            // output.
            var result = Tool.Run("-d", "mysql", "-h", Host, "-c", catalog, "-u", catalog, "-p", "Pw_" + catalog,
                "-a", Admin, "-w", AdminPassword + "x", "-l", Connector);

            Assert.Equal(255, result.ExitCode);
            Assert.Contains("Database creation failed. Error : ", result.Error);
        }

        [Fact]
        public void VerifyAssemblyTellsTheConnectorFromOtherFiles()
        {
            // log4net.dll loads but lacks the connector type, giving TypeNotFound. A file that
            // does not exist gives FailedToCreateInstance, not a separate result.
            Assert.Equal(MysqlClassFactoryResult.Success, MysqlClassFactory.VerifyAssembly(Connector));
            Assert.Equal(MysqlClassFactoryResult.TypeNotFound,
                MysqlClassFactory.VerifyAssembly(Path.Combine(Tool.Folder, "log4net.dll")));
            Assert.Equal(MysqlClassFactoryResult.FailedToCreateInstance,
                MysqlClassFactory.VerifyAssembly(Path.Combine(Tool.Folder, "NoSuchConnector.dll")));
        }

        private static string ReadVersion(string catalog, string user, string password)
        {
            var builder = new MySqlConnectionStringBuilder { Server = Host, Database = catalog, UserID = user, Password = password };
            using (var connection = new MySqlConnection(builder.ConnectionString))
            using (var command = new MySqlCommand("SELECT OptionValue FROM GlobalOption WHERE OptionName = @name", connection))
            {
                command.Parameters.AddWithValue("@name", "Version");
                connection.Open();
                // ExecuteScalar gives null when no Version row matches, and the cast then passes
                // that null through.
                return (string)command.ExecuteScalar();
            }
        }

        private static string NewName(string prefix)
        {
            // Ten hex digits of a new Guid keep names apart across runs, so shop gives a name like
            // shop3f9a0c12de, which serves as both the catalog and the user name.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        private static string Setting(string name, string fallback)
        {
            // Only an unset variable falls back; a variable set to an empty string is used as it
            // is.
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }
    }
}
