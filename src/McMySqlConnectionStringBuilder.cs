/*
 * Reads and writes MySQL connection settings as typed properties over DbConnectionStringBuilder,
 * which parses and rebuilds the connection string. Each property maps to one fixed key; its getter
 * returns a default (empty string, false or 0) when the key is absent, and its setter adds or
 * replaces the key.
 */
using System;
using System.Data.Common;

namespace MSW_DbInitTool
{
    public class McMySqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public McMySqlConnectionStringBuilder()
        {
        }

        /// <summary>
        /// Keys are compared without regard to case but keep their spelling, so only the exact keys
        /// used below are seen. Example: "Server=h;UserID=u" gives UserID "u", but "User Id=u" is
        /// stored under a different key and UserID returns empty.
        /// </summary>
        public McMySqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string Server
        {
            get
            {
                object ret;
                if (TryGetValue("server", out ret))
                {
                    // Values parsed from a connection string are strings, so the cast holds for
                    // them.
                    return (string)ret;
                }
                return string.Empty;
            }
            set
            {
                Add("server", value);
            }
        }

        public string Database
        {
            get
            {
                object ret;
                if (TryGetValue("database", out ret))
                {
                    return (string)ret;
                }
                return string.Empty;
            }
            set
            {
                Add("database", value);
            }
        }

        public string UserID
        {
            get
            {
                object ret;
                if (TryGetValue("userid", out ret))
                {
                    return (string)ret;
                }
                return string.Empty;
            }
            set
            {
                Add("userid", value);
            }
        }

        public string Password
        {
            get
            {
                object ret;
                if (TryGetValue("password", out ret))
                {
                    return (string)ret;
                }
                return string.Empty;
            }
            set
            {
                Add("password", value);
            }
        }

        public bool PersistSecurityInfo
        {
            get
            {
                object ret;
                if (TryGetValue("persistsecurityinfo", out ret))
                {
                    // Accepts a stored bool or the text "true" or "false" in any case; other text
                    // makes Convert throw.
                    return Convert.ToBoolean(ret);
                }
                return false;
            }
            set
            {
                Add("persistsecurityinfo", value);
            }
        }
        public bool Pooling
        {
            get
            {
                object ret;
                if (TryGetValue("pooling", out ret))
                {
                    return Convert.ToBoolean(ret);
                }
                return false;
            }
            set
            {
                Add("pooling", value);
            }
        }

        public uint MaximumPoolSize
        {
            get
            {
                object ret;
                if (TryGetValue("maxpoolsize", out ret))
                {
                    // Convert throws for text that is not a number or lies outside the uint range,
                    // such as "-1".
                    return Convert.ToUInt32(ret);
                }
                return 0;
            }
            set
            {
                Add("maxpoolsize", value);
            }
        }

        public int ConnectionTimeout
        {
            get
            {
                object ret;
                if (TryGetValue("connectiontimeout", out ret))
                {
                    return Convert.ToInt32(ret);
                }
                return 0;
            }
            set
            {
                Add("connectiontimeout", value);
            }
        }
    }
}
