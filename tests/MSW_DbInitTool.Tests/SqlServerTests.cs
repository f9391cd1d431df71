/*
 * Runs the tool with -d mssql against a local server process and checks the creation, upgrade,
 * rebuild and failure paths. StandInServer picks a free loopback port, starts SqlServerStub.exe
 * under mono with a new temporary data folder and an admin login, and waits for its Listening
 * line; Dispose kills the process and deletes the folder. SqlServerTests receives that instance
 * through xUnit's class fixture, so all its tests share one server and keep apart by using fresh
 * catalog names. Helpers connect either as the application login, named after its catalog, or as
 * the admin, to read or change GlobalOption between runs of the tool.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MSW_DbInitTool.Tests
{
    /// <summary>Starts the stand-in SQL Server of stubs/SqlServer on a free port, with an empty data folder.</summary>
    public sealed class StandInServer : IDisposable
    {
        public const string Admin = "sa";
        public const string AdminPassword = "Adm1n_pw";
        public readonly string Host;
        /// <summary>
        /// The folder name is unique per instance, so a server never starts on data left by an
        /// earlier run, and Dispose deletes the folder.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "sqlstub-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        public StandInServer()
        {
            // Binding to port 0 lets the operating system choose a free port, which is released at
            // once so the server process can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Host = "127.0.0.1," + port;
            var exe = Path.Combine(Tool.Folder, "SqlServerStub.exe");
            // The arguments are the port, the data folder, the admin name and the admin password,
            // with the exe path and the folder quoted in case they contain spaces.
            _process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" {3} {4}", exe, port, _data, Admin, AdminPassword))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // This blocks until the process prints its first line, and the constructor throws
            // unless that line begins with Listening, so tests run only once the server reports it
            // is listening.
            Assert.StartsWith("Listening", _process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // Killing the process and waiting for it to exit means it is gone before its data
            // folder is deleted.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_data, true);
        }
    }

    public class SqlServerTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer _server;

        public SqlServerTests(StandInServer server)
        {
            _server = server;
        }

        [Fact]
        public void CreatesTheDatabaseWhenNamesHoldGo()
        {
            // The prefix cargo makes the catalog, the login and the password all contain go, and
            // creation on a fresh catalog is expected to leave version 10.
            var catalog = NewName("cargo");

            var result = Create(catalog);

            Assert.True(result.ExitCode == 0, result.ToString());
            Assert.Contains("Database creation was successful.", result.Output);
            Assert.Equal("10", ReadVersion(catalog));
        }

        [Fact]
        public void UpgradesAnOlderVersion()
        {
            var catalog = NewName("shop");
            Assert.Equal(0, Create(catalog).ExitCode);
            // Setting Version to 9 as admin makes the next run find an older database, which it
            // should update, exiting 1 and leaving version 10.
            SetVersion(catalog, "9");

            var result = Create(catalog);

            Assert.True(result.ExitCode == 1, result.ToString());
            Assert.Contains("Database update was successful.", result.Output);
            Assert.Equal("10", ReadVersion(catalog));
        }

        [Fact]
        public void RebuildsTheBaseVersion()
        {
            var catalog = NewName("shop");
            Assert.Equal(0, Create(catalog).ExitCode);
            // Version 2 plus an extra table makes the next run exit 0 as a creation, and the
            // Leftover table is gone, so the catalog was rebuilt rather than upgraded.
            SetVersion(catalog, "2");
            AsAdmin(catalog, "CREATE TABLE [dbo].[Leftover] ([Id] INT NULL)");

            var result = Create(catalog);

            Assert.True(result.ExitCode == 0, result.ToString());
            // Querying the dropped table must fail, and the SqlException is proof that it no
            // longer exists.
            Assert.Throws<SqlException>(() => AsAdmin(catalog, "SELECT [Id] FROM [dbo].[Leftover]"));
            Assert.Equal("10", ReadVersion(catalog));
        }

        [Fact]
        public void AnUnreadableVersionFailsAndKeepsTheDatabase()
        {
            var catalog = NewName("shop");
            Assert.Equal(0, Create(catalog).ExitCode);
            // Deleting the Version row leaves no version to read, so the tool should exit 255. The
            // catalog remains, because ReadVersion can still log in and gets null.
            AsAdmin(catalog, "DELETE FROM [dbo].[GlobalOption] WHERE [Name] = @name", new SqlParameter("@name", "Version"));

            var result = Create(catalog);

            Assert.True(result.ExitCode == 255, result.ToString());
            Assert.Null(ReadVersion(catalog));
        }

        [Fact]
        public void CreatesTheDatabaseFromAConnectionString()
        {
            var catalog = NewName("web");
            // The login and password follow the same catalog-based rule as Create, so ReadVersion
            // can log in afterwards.
            var connectionString = string.Format("Data Source={0};Initial Catalog={1};User ID={1};Password={2}", _server.Host, catalog, Password(catalog));

            var result = Tool.Run("-d", "mssql", "-s", connectionString, "-a", StandInServer.Admin, "-w", StandInServer.AdminPassword);

            Assert.True(result.ExitCode == 0, result.ToString());
            Assert.Equal("10", ReadVersion(catalog));
        }

        private Tool.Result Create(string catalog)
        {
            return Tool.Run("-d", "mssql", "-h", _server.Host, "-c", catalog, "-u", catalog, "-p", Password(catalog),
                "-a", StandInServer.Admin, "-w", StandInServer.AdminPassword);
        }

        /// <summary>The application login's password: it holds "go", as the catalog may.</summary>
        private static string Password(string catalog)
        {
            // For example, the catalog web0123456789 gives the password Dragon1web0123456789.
            return "Dragon1" + catalog;
        }

        /// <summary>Reads the version as the application login, named after its catalog.</summary>
        private string ReadVersion(string catalog)
        {
            using (var connection = Connect(catalog, catalog, Password(catalog)))
            using (var command = new SqlCommand("SELECT [Value] FROM [dbo].[GlobalOption] WHERE [Name] = @name", connection))
            {
                command.Parameters.AddWithValue("@name", "Version");
                // The result is null when the Version row is missing, which
                // AnUnreadableVersionFailsAndKeepsTheDatabase relies on.
                return (string)command.ExecuteScalar();
            }
        }

        private void SetVersion(string catalog, string version)
        {
            AsAdmin(catalog, "UPDATE [dbo].[GlobalOption] SET [Value] = @version WHERE [Name] = @name",
                new SqlParameter("@version", version), new SqlParameter("@name", "Version"));
        }

        private void AsAdmin(string catalog, string sql, params SqlParameter[] parameters)
        {
            using (var connection = Connect(catalog, StandInServer.Admin, StandInServer.AdminPassword))
            using (var command = new SqlCommand(sql, connection))
            {
                // Parameters are bound by name, so the order in which callers pass them does not
                // matter.
                command.Parameters.AddRange(parameters);
                command.ExecuteNonQuery();
            }
        }

        private SqlConnection Connect(string catalog, string user, string password)
        {
            // Pooling is off, so disposing a connection closes it on the server instead of keeping
            // it in a pool between steps.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = _server.Host, InitialCatalog = catalog, UserID = user, Password = password, Pooling = false
            };
            var connection = new SqlConnection(builder.ConnectionString);
            // The connection is returned already open, and callers own it and dispose it with
            // using.
            connection.Open();
            return connection;
        }

        private static string NewName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }
    }
}
