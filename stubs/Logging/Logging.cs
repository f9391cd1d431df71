// Stand-in for the logging library that Program.cs and the initializers import. It holds only the
// members they call and hands the real work to log4net.
using System;
using System.Reflection;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Evrania.Logging
{
    public interface ILog
    {
        bool IsDebugEnabled { get; }
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    public enum LogType
    {
        Console
    }

    public class Log
    {
        public static readonly Log Default = new Log();
        public static readonly LogConfiguration Configuration = new LogConfiguration();

        public ILog GetLogger(Type type)
        {
            return new Logger(log4net.LogManager.GetLogger(type));
        }

        private class Logger : ILog
        {
            private readonly log4net.ILog _log;

            public Logger(log4net.ILog log)
            {
                _log = log;
            }

            public bool IsDebugEnabled { get { return _log.IsDebugEnabled; } }
            public void Debug(string format, params object[] args) { _log.Debug(Fill(format, args)); }
            public void Info(string format, params object[] args) { _log.Info(Fill(format, args)); }
            public void Error(string format, params object[] args) { _log.Error(Fill(format, args)); }

            private static string Fill(string format, object[] args)
            {
                return args == null || args.Length == 0 ? format : string.Format(format, args);
            }
        }
    }

    /// <summary>The appenders of this program's log4net repository.</summary>
    public class LogConfiguration
    {
        private const string Pattern = "%date [%thread] %-5level %logger - %message%newline";

        public void Enable(LogType type)
        {
            Add(new ConsoleAppender());
        }

        internal void Add(AppenderSkeleton appender)
        {
            appender.Layout = new PatternLayout(Pattern);
            appender.ActivateOptions();
            BasicConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetExecutingAssembly()), appender);
        }
    }

    public static class LogExtensions
    {
        /// <summary>
        /// Logs to fileName, rolled by size and by datePattern, keeping maxBackups old files. The
        /// file is opened for each write only, so several processes can share it.
        /// </summary>
        public static void EnableRollingLog(string fileName, LogConfiguration configuration, long maxFileSize,
            int maxBackups, string datePattern)
        {
            configuration.Add(new RollingFileAppender
            {
                File = fileName,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Composite,
                MaxFileSize = maxFileSize,
                MaxSizeRollBackups = maxBackups,
                DatePattern = datePattern,
                StaticLogFileName = true,
                LockingModel = new FileAppender.MinimalLock()
            });
        }
    }
}
