/*
 * Creates MySQL connections from a connector assembly loaded at run time from a file path.
 * GetDbConnection loads the assembly from the static ConnectorLocation once, caches it, and
 * creates the connection type by reflection, passing the connection string. VerifyAssembly checks
 * a candidate file separately and leaves that cache untouched.
 */
using System;
using System.Data;
using System.Reflection;

namespace MSW_DbInitTool
{
    public class MysqlClassFactory
    {
        public static string ConnectorLocation;
        private static Assembly _assembly = null;

        /// <summary>
        /// Returns null when no location is set. Throws TypeLoadException when the assembly lacks
        /// the connection type or the type does not implement IDbConnection. The first loaded
        /// assembly is reused, so changing ConnectorLocation later has no effect.
        /// </summary>
        public static IDbConnection GetDbConnection(string connectionString)
        {
            if (string.IsNullOrEmpty(MysqlClassFactory.ConnectorLocation))
            {
                return null;
            }

            if (_assembly == null)
            {
                _assembly = Assembly.LoadFile(ConnectorLocation);
            }

            if (_assembly == null)
            {
                return null;
            }

            var connectionType = _assembly.GetType("MySql.Data.MySqlClient.MySqlConnection");
            var conn = connectionType == null ? null : Activator.CreateInstance(connectionType, connectionString) as IDbConnection;

            if (conn == null )
                throw new TypeLoadException("Cannot find MySqlConnection class");

            return conn;
        }

        /// <summary>
        /// Loads the file and creates the connection type with no arguments to report whether it is
        /// usable. A missing file maps to FailedToCreateInstance; any other exception, such as a
        /// relative path that Assembly.LoadFile rejects, maps to GeneralFailure.
        /// </summary>
        public static MysqlClassFactoryResult VerifyAssembly(string filepath)
        {
            MysqlClassFactoryResult result;

            try
            {
                var assembly = Assembly.LoadFile(filepath);
                var connectionType = assembly.GetType("MySql.Data.MySqlClient.MySqlConnection");
                if (connectionType == null)
                {
                    result = MysqlClassFactoryResult.TypeNotFound;
                }
                else
                {
                    var conn = Activator.CreateInstance(connectionType) as IDbConnection;
                    if (conn == null)
                    {
                        result = MysqlClassFactoryResult.FailedToCreateInstance;
                    }
                    else
                    {
                        result = MysqlClassFactoryResult.Success;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is System.IO.FileNotFoundException)
                {
                    result = MysqlClassFactoryResult.FailedToCreateInstance;
                }
                else
                {
                    result = MysqlClassFactoryResult.GeneralFailure;
                }
            }

            return result;
        }
    }
}
