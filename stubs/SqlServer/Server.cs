// Stand-in for SQL Server, which can't be had here: a small TDS server that speaks as much of the
// protocol as the SqlClient in Mono's System.Data needs for MSW_DbInitTool and its tests. Each
// database is a SQLite file in the data folder; master.db there keeps the logins, users and role
// members. Server-level statements are carried out here, every other one goes to SQLite.
// Usage: mono SqlServerStub.exe PORT DATA_FOLDER ADMIN_LOGIN ADMIN_PASSWORD
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    internal static class Server
    {
        public static readonly object Gate = new object();
        public static readonly List<Session> Sessions = new List<Session>();
        public static string DataFolder;
        public static string Admin;
        public static string AdminPassword;
        public static SqliteConnection Master;

        private static void Main(string[] args)
        {
            DataFolder = Path.GetFullPath(args[1]);
            Admin = args[2];
            AdminPassword = args[3];
            Directory.CreateDirectory(DataFolder);
            Master = Open("master");
            Query(Master, "CREATE TABLE IF NOT EXISTS logins (name TEXT PRIMARY KEY COLLATE NOCASE, password TEXT);" +
                          "CREATE TABLE IF NOT EXISTS users (db TEXT COLLATE NOCASE, name TEXT COLLATE NOCASE, login TEXT COLLATE NOCASE);" +
                          "CREATE TABLE IF NOT EXISTS members (db TEXT COLLATE NOCASE, role TEXT COLLATE NOCASE, member TEXT COLLATE NOCASE)");

            // Only the loopback address is listened on, unlike SQL Server, which listens on the
            // addresses it is configured for.
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                var session = new Session(listener.AcceptTcpClient());
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        public static string PathOf(string database)
        {
            return Path.Combine(DataFolder, Uri.EscapeDataString(database.ToLowerInvariant()) + ".db");
        }

        public static bool Exists(string database)
        {
            return File.Exists(PathOf(database));
        }

        public static SqliteConnection Open(string database)
        {
            var connection = new SqliteConnection("Data Source=" + PathOf(database));
            connection.Open();
            return connection;
        }

        /// <summary>Runs sql on connection with @p0, @p1 ... bound to values; returns the first value or null.</summary>
        public static object Query(SqliteConnection connection, string sql, params object[] values)
        {
            using (var command = new SqliteCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        /// <summary>Whether login may use database: the admin and master always, others through a user.</summary>
        public static bool CanUse(string login, string database)
        {
            return string.Equals(login, Admin, StringComparison.OrdinalIgnoreCase)
                || string.Equals(database, "master", StringComparison.OrdinalIgnoreCase)
                || Query(Master, "SELECT 1 FROM users WHERE db = @p0 AND login = @p1", database, login) != null;
        }
    }

    /// <summary>An error that goes back to the client as an ERROR token.</summary>
    internal class ServerError : Exception
    {
        public readonly int Number;

        public ServerError(int number, string format, params object[] args) : base(string.Format(format, args))
        {
            Number = number;
        }
    }

    internal class Session
    {
        /// <summary>
        /// Names are matched only in [bracketed] form or as word characters. Unlike SQL Server,
        /// double-quoted identifiers are not recognised, so a statement that uses them falls
        /// through to SQLite.
        /// </summary>
        private const string Name = @"(\[(?:[^\]]|\]\])+\]|\w+)";
        /// <summary>
        /// Each server-level statement is recognised only when it makes up the whole batch, in just
        /// the form written here. SQL Server accepts these statements among others and with more
        /// clauses, while here any other shape is handed to SQLite.
        /// </summary>
        private static readonly Regex CreateDatabase = Statement(@"CREATE\s+DATABASE\s+NAME");
        private static readonly Regex DropDatabase = Statement(@"DROP\s+DATABASE\s+NAME");
        private static readonly Regex SingleUser = Statement(@"ALTER\s+DATABASE\s+NAME\s+SET\s+SINGLE_USER\s+WITH\s+ROLLBACK\s+IMMEDIATE");
        private static readonly Regex CreateLogin = Statement(@"CREATE\s+LOGIN\s+NAME\s+WITH\s+PASSWORD\s*=\s*N?'((?:[^']|'')*)'");
        private static readonly Regex Use = Statement(@"USE\s+NAME");
        private static readonly Regex CreateUser = Statement(@"CREATE\s+USER\s+NAME\s+FOR\s+LOGIN\s+NAME");
        private static readonly Regex AddMember = Statement(@"ALTER\s+ROLE\s+NAME\s+ADD\s+MEMBER\s+NAME");
        private static readonly Regex IfDatabaseExists = Statement(@"IF\s+DB_ID\(N?'((?:[^']|'')*)'\)\s+IS\s+NOT\s+NULL\s+(.+)");
        private static readonly Regex DboPrefix = new Regex(@"(\[(?:[^\]]|\]\])+\]\.)?\[dbo\]\.", RegexOptions.IgnoreCase);
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static long _lastTransaction;

        private readonly TcpClient _client;
        private readonly Stream _stream;
        private string _login;
        private string _loginDatabase;
        private string _database;
        private SqliteConnection _db;
        private long _transaction;

        public Session(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                bool reset;
                if (Read(out type, out reset) == null)
                {
                    return;
                }
                // Pre-login answer: version 12.0, encryption not supported, instance ok, no MARS.
                Send(new MemoryStream(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                                                   12, 0, 0, 0, 0, 0, 2, 0, 0 }));
                var login = Read(out type, out reset);
                if (login == null || !Login(login))
                {
                    return;
                }
                byte[] message;
                while ((message = Read(out type, out reset)) != null)
                {
                    var response = new MemoryStream();
                    var writer = new BinaryWriter(response, Encoding.Unicode);
                    lock (Server.Gate)
                    {
                        if (reset)
                        {
                            Reset();
                        }
                        Handle(writer, type, message);
                    }
                    Send(response);
                }
            }
            catch (Exception)
            {
                // The client went away, or its session was ended.
            }
            finally
            {
                lock (Server.Gate)
                {
                    Server.Sessions.Remove(this);
                }
                Close();
            }
        }

        private bool Login(byte[] message)
        {
            _login = Field(message, 40);
            var offset = BitConverter.ToUInt16(message, 44);
            var password = new byte[BitConverter.ToUInt16(message, 46) * 2];
            for (var i = 0; i < password.Length; i++)
            {
                var b = message[offset + i] ^ 0xA5;
                password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            var database = Field(message, 68);
            // An empty database in the login goes to master here, where SQL Server would use the
            // login's default database.
            _loginDatabase = database.Length == 0 ? "master" : database;

            var response = new MemoryStream();
            var writer = new BinaryWriter(response, Encoding.Unicode);
            var ok = false;
            lock (Server.Gate)
            {
                var known = string.Equals(_login, Server.Admin, StringComparison.OrdinalIgnoreCase)
                    ? Server.AdminPassword
                    : Server.Query(Server.Master, "SELECT password FROM logins WHERE name = @p0", _login) as string;
                var passwordOk = known != null && known == Encoding.Unicode.GetString(password);
                var databaseOk = passwordOk && Server.Exists(_loginDatabase) && Server.CanUse(_login, _loginDatabase);
                if (!databaseOk)
                {
                    if (passwordOk)
                    {
                        Error(writer, new ServerError(4060, "Cannot open database \"{0}\" requested by the login. The login failed.", _loginDatabase));
                    }
                    Error(writer, new ServerError(18456, "Login failed for user '{0}'.", _login));
                    Done(writer, 0xFD, 2, 0);
                }
                else
                {
                    ok = true;
                    Server.Sessions.Add(this);
                    Token(writer, 0xAD, w =>
                    {
                        w.Write((byte)1);
                        w.Write(new byte[] { 0x74, 0, 0, 4 });
                        BVarChar(w, "SqlServerStub");
                        w.Write(new byte[] { 12, 0, 0, 0 });
                    });
                    Token(writer, 0xE3, w =>
                    {
                        w.Write((byte)7);
                        w.Write((byte)Collation.Length);
                        w.Write(Collation);
                        w.Write((byte)0);
                    });
                    SwitchTo(writer, _loginDatabase);
                    Done(writer, 0xFD, 0, 0);
                }
            }
            Send(response);
            return ok;
        }

        private void Handle(BinaryWriter writer, byte type, byte[] message)
        {
            var headers = BitConverter.ToInt32(message, 0);
            try
            {
                switch (type)
                {
                    case 1:
                        Batch(writer, Encoding.Unicode.GetString(message, headers, message.Length - headers).Trim(), null, 0xFD);
                        break;
                    case 3:
                        Rpc(writer, message, headers);
                        break;
                    case 14:
                        Transaction(writer, BitConverter.ToUInt16(message, headers));
                        break;
                    default:
                        throw new ServerError(50000, "Request type {0} is not supported.", type);
                }
            }
            catch (Exception ex)
            {
                writer.Seek(0, SeekOrigin.Begin);
                writer.BaseStream.SetLength(0);
                Error(writer, ex as ServerError ?? new ServerError(50000, "{0}", ex.Message));
                Done(writer, 0xFD, 2, 0);
            }
        }

        /// <summary>sp_executesql with NVARCHAR parameters: the statement, its declarations, the values.</summary>
        private void Rpc(BinaryWriter writer, byte[] message, int at)
        {
            if (BitConverter.ToUInt16(message, at) != 0xFFFF || BitConverter.ToUInt16(message, at + 2) != 10)
            {
                throw new ServerError(2812, "Only sp_executesql is supported.");
            }
            at += 6;
            var values = new List<SqliteParameter>();
            while (at < message.Length)
            {
                var name = Encoding.Unicode.GetString(message, at + 1, message[at] * 2);
                at += 1 + message[at] * 2 + 1;
                if (message[at] != 0xE7)
                {
                    throw new ServerError(50000, "Parameter type 0x{0:X2} is not supported.", message[at]);
                }
                var length = BitConverter.ToUInt16(message, at + 8);
                at += 10;
                values.Add(new SqliteParameter(name, length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(message, at, length)));
                at += length == 0xFFFF ? 0 : length;
            }
            Batch(writer, ((string)values[0].Value).Trim(), values.Skip(2), 0xFE);
        }

        private void Batch(BinaryWriter writer, string sql, IEnumerable<SqliteParameter> values, byte done)
        {
            sql = sql.TrimEnd(';', ' ', '\r', '\n', '\t');
            Match m;
            if ((m = IfDatabaseExists.Match(sql)).Success)
            {
                if (Server.Exists(m.Groups[1].Value.Replace("''", "'")))
                {
                    Batch(writer, m.Groups[2].Value, values, done);
                    return;
                }
            }
            else if ((m = CreateDatabase.Match(sql)).Success)
            {
                var name = Unquote(m, 1);
                if (Server.Exists(name))
                {
                    throw new ServerError(1801, "Database '{0}' already exists. Choose a different database name.", name);
                }
                Server.Open(name).Dispose();
            }
            else if ((m = DropDatabase.Match(sql)).Success)
            {
                var name = Unquote(m, 1);
                if (!Server.Exists(name) || name.Equals("master", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ServerError(3701, "Cannot drop the database '{0}', because it does not exist or you do not have permission.", name);
                }
                if (Server.Sessions.Any(s => s.Uses(name)))
                {
                    throw new ServerError(3702, "Cannot drop database \"{0}\" because it is currently in use.", name);
                }
                File.Delete(Server.PathOf(name));
                Server.Query(Server.Master, "DELETE FROM users WHERE db = @p0; DELETE FROM members WHERE db = @p0", name);
            }
            else if ((m = SingleUser.Match(sql)).Success)
            {
                var name = Unquote(m, 1);
                if (!Server.Exists(name))
                {
                    throw new ServerError(5011, "The database '{0}' does not exist.", name);
                }
                // The other sessions on the database are closed, yet no single-user mode is kept,
                // so later logins may use the database at once. SQL Server would then admit only
                // one connection.
                foreach (var other in Server.Sessions.Where(s => s != this && s.Uses(name)).ToList())
                {
                    Server.Sessions.Remove(other);
                    other.Close();
                }
            }
            else if ((m = CreateLogin.Match(sql)).Success)
            {
                var name = Unquote(m, 1);
                if (name.Equals(Server.Admin, StringComparison.OrdinalIgnoreCase)
                    || Server.Query(Server.Master, "SELECT 1 FROM logins WHERE name = @p0", name) != null)
                {
                    throw new ServerError(15025, "The server principal '{0}' already exists.", name);
                }
                Server.Query(Server.Master, "INSERT INTO logins (name, password) VALUES (@p0, @p1)", name, m.Groups[2].Value.Replace("''", "'"));
            }
            else if ((m = Use.Match(sql)).Success)
            {
                var name = Unquote(m, 1);
                if (!Server.Exists(name))
                {
                    throw new ServerError(911, "Database '{0}' does not exist. Make sure that the name is entered correctly.", name);
                }
                if (!Server.CanUse(_login, name))
                {
                    throw new ServerError(916, "The server principal \"{0}\" is not able to access the database \"{1}\" under the current security context.", _login, name);
                }
                SwitchTo(writer, name);
            }
            else if ((m = CreateUser.Match(sql)).Success)
            {
                var user = Unquote(m, 1);
                var login = Unquote(m, 2);
                if (!login.Equals(Server.Admin, StringComparison.OrdinalIgnoreCase)
                    && Server.Query(Server.Master, "SELECT 1 FROM logins WHERE name = @p0", login) == null)
                {
                    throw new ServerError(15007, "'{0}' is not a valid login or you do not have permission.", login);
                }
                // Only the user name is checked. SQL Server also refuses a login that already has
                // a user in the database, while this stub lets that login map to a second user.
                if (Server.Query(Server.Master, "SELECT 1 FROM users WHERE db = @p0 AND name = @p1", _database, user) != null)
                {
                    throw new ServerError(15023, "User, group, or role '{0}' already exists in the current database.", user);
                }
                Server.Query(Server.Master, "INSERT INTO users (db, name, login) VALUES (@p0, @p1, @p2)", _database, user, login);
            }
            else if ((m = AddMember.Match(sql)).Success)
            {
                var member = Unquote(m, 2);
                // Whether the role exists is not checked here, unlike SQL Server, which rejects an
                // unknown role.
                if (Server.Query(Server.Master, "SELECT 1 FROM users WHERE db = @p0 AND name = @p1", _database, member) == null)
                {
                    throw new ServerError(15151, "Cannot add the principal '{0}', because it does not exist or you do not have permission.", member);
                }
                Server.Query(Server.Master, "INSERT INTO members (db, role, member) VALUES (@p0, @p1, @p2)", _database, Unquote(m, 1), member);
            }
            else
            {
                // Everything else runs in SQLite's own dialect with only [dbo]. prefixes removed.
                // T-SQL-only syntax therefore fails there and comes back as error 50000 carrying
                // SQLite's message.
                Execute(writer, DboPrefix.Replace(sql, ""), values, done);
                return;
            }
            Done(writer, done, 0, 0);
        }

        /// <summary>Runs sql in SQLite: each result set as column metadata and rows, then the done count.</summary>
        private void Execute(BinaryWriter writer, string sql, IEnumerable<SqliteParameter> values, byte done)
        {
            using (var command = new SqliteCommand(sql, _db))
            {
                foreach (var value in values ?? Enumerable.Empty<SqliteParameter>())
                {
                    command.Parameters.Add(value);
                }
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            var rows = new List<object[]>();
                            while (reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                            Rows(writer, reader, rows);
                            Done(writer, 0xFD, 0x11, rows.Count);
                        }
                    }
                    while (reader.NextResult());
                    if (done == 0xFE)
                    {
                        writer.Write((byte)0x79);
                        writer.Write(0);
                    }
                    Done(writer, done, reader.RecordsAffected < 0 ? 0 : 0x10, Math.Max(reader.RecordsAffected, 0));
                }
            }
        }

        /// <summary>Whole numbers go as 8-byte integers, everything else as NVARCHAR text.</summary>
        private static void Rows(BinaryWriter writer, SqliteDataReader reader, List<object[]> rows)
        {
            var count = reader.FieldCount;
            var whole = Enumerable.Range(0, count)
                .Select(i => rows.All(r => r[i] is DBNull || r[i] is long || r[i] is int)).ToArray();
            writer.Write((byte)0x81);
            writer.Write((ushort)count);
            for (var i = 0; i < count; i++)
            {
                writer.Write(0);
                writer.Write((ushort)1);
                if (whole[i])
                {
                    writer.Write(new byte[] { 0x26, 8 });
                }
                else
                {
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)8000);
                    writer.Write(Collation);
                }
                BVarChar(writer, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < count; i++)
                {
                    if (whole[i])
                    {
                        writer.Write((byte)(row[i] is DBNull ? 0 : 8));
                        if (!(row[i] is DBNull))
                        {
                            writer.Write(Convert.ToInt64(row[i]));
                        }
                    }
                    else if (row[i] is DBNull)
                    {
                        writer.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        // Reals and other non-integer values reach the client as NVARCHAR text,
                        // where SQL Server would send them in their declared column types.
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                        writer.Write((ushort)text.Length);
                        writer.Write(text);
                    }
                }
            }
        }

        /// <summary>Transaction manager requests: 5 begin, 7 commit, 8 rollback.</summary>
        private void Transaction(BinaryWriter writer, ushort request)
        {
            var id = BitConverter.GetBytes(_transaction);
            // Only begin, commit and rollback are handled; any other request, such as a save
            // point, gets error 50000. A begin inside an open transaction fails in SQLite rather
            // than nesting as it would in SQL Server.
            switch (request)
            {
                case 5:
                    Server.Query(_db, "BEGIN");
                    _transaction = ++_lastTransaction;
                    Token(writer, 0xE3, w => { w.Write((byte)8); w.Write((byte)8); w.Write(_transaction); w.Write((byte)0); });
                    break;
                case 7:
                case 8:
                    Server.Query(_db, request == 7 ? "COMMIT" : "ROLLBACK");
                    _transaction = 0;
                    Token(writer, 0xE3, w => { w.Write((byte)(request == 7 ? 9 : 10)); w.Write((byte)0); w.Write((byte)8); w.Write(id); });
                    break;
                default:
                    throw new ServerError(50000, "Transaction request {0} is not supported.", request);
            }
            Done(writer, 0xFD, 0, 0);
        }

        /// <summary>A pooled connection taken again: its transaction ends and its database is the login's.</summary>
        private void Reset()
        {
            // Only the transaction and the current database are reset here. SQL Server's
            // connection reset also drops temporary tables and restores session options.
            if (_transaction != 0)
            {
                Server.Query(_db, "ROLLBACK");
                _transaction = 0;
            }
            if (!Uses(_loginDatabase))
            {
                Enter(_loginDatabase);
            }
        }

        private void SwitchTo(BinaryWriter writer, string database)
        {
            var old = _database ?? string.Empty;
            Enter(database);
            Token(writer, 0xE3, w => { w.Write((byte)1); BVarChar(w, database); BVarChar(w, old); });
        }

        private void Enter(string database)
        {
            if (_db != null)
            {
                _db.Dispose();
            }
            _db = Server.Open(database);
            _database = database;
        }

        private bool Uses(string database)
        {
            return string.Equals(_database, database, StringComparison.OrdinalIgnoreCase);
        }

        private void Close()
        {
            _client.Close();
            if (_db != null)
            {
                _db.Dispose();
            }
        }

        private byte[] Read(out byte type, out bool reset)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            reset = false;
            do
            {
                if (!Fill(header))
                {
                    return null;
                }
                type = header[0];
                reset |= message.Length == 0 && (header[1] & 0x18) != 0;
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private bool Fill(byte[] buffer)
        {
            for (int done = 0, read; done < buffer.Length; done += read)
            {
                if ((read = _stream.Read(buffer, done, buffer.Length - done)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Sends a tabular response in packets of at most 4096 bytes.</summary>
        private void Send(MemoryStream response)
        {
            var data = response.ToArray();
            byte id = 1;
            var at = 0;
            do
            {
                // Packets are always cut at 4096 bytes, and no packet-size change is announced at
                // login. SQL Server instead uses the size negotiated in the login.
                var size = Math.Min(4088, data.Length - at);
                var last = at + size == data.Length;
                var total = size + 8;
                var packet = new byte[total];
                new byte[] { 4, (byte)(last ? 1 : 0), (byte)(total >> 8), (byte)total, 0, 0, id++, 0 }.CopyTo(packet, 0);
                Array.Copy(data, at, packet, 8, size);
                _stream.Write(packet, 0, total);
                at += size;
            }
            while (at < data.Length);
        }

        private static void Error(BinaryWriter writer, ServerError error)
        {
            Token(writer, 0xAA, w =>
            {
                w.Write(error.Number);
                w.Write((byte)1);
                w.Write((byte)(error.Number == 18456 || error.Number == 4060 ? 14 : 16));
                w.Write((ushort)error.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(error.Message));
                BVarChar(w, "SqlServerStub");
                BVarChar(w, string.Empty);
                w.Write(1);
            });
        }

        private static void Done(BinaryWriter writer, byte token, int status, long count)
        {
            writer.Write(token);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(count);
        }

        private static void Token(BinaryWriter writer, byte token, Action<BinaryWriter> body)
        {
            var data = new MemoryStream();
            body(new BinaryWriter(data, Encoding.Unicode));
            writer.Write(token);
            writer.Write((ushort)data.Length);
            writer.Write(data.ToArray());
        }

        private static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static string Field(byte[] message, int at)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, at), BitConverter.ToUInt16(message, at + 2) * 2);
        }

        private static string Unquote(Match match, int group)
        {
            var name = match.Groups[group].Value;
            return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
        }

        private static Regex Statement(string pattern)
        {
            return new Regex("^" + pattern.Replace("NAME", Name) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
