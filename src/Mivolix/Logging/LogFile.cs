/*
 * Writes log lines through a log4net FileAppender configured in code and forwards them to
 * callbacks added with AddLogDelegate. The logger is created by the static initializer of s_Log,
 * so type initialization fixes the file path from the current directory and opens the appender.
 * WriteToLogFile maps the type text to a level, strips the '@' detail marker before writing, and
 * calls the delegates under a lock; ReadLogFile reads the same file back.
 */
using System;
using System.Collections.Generic;
using System.IO;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;

namespace Mivolix.Logging
{
    /// <summary>
    /// The agent's log: every line goes to BriviBex.log in the current folder, and to the added
    /// delegates. A line starting with '@' is a detail line: it reaches the delegates only when
    /// LogVerbose is set.
    /// </summary>
    public static class LogFile
    {
        public delegate void LogDelegate(string message);

        public static bool LogVerbose = false;
        /// <summary>
        /// Resolved once, against the current directory at type initialization; a later change of
        /// directory does not move the log.
        /// </summary>
        public static readonly string LogFilePath = Path.GetFullPath("BriviBex.log");

        private static readonly List<LogDelegate> s_Delegates = new List<LogDelegate>();
        /// <summary>
        /// Must stay declared after LogFilePath: static initializers run in text order, and
        /// CreateLog reads LogFilePath.
        /// </summary>
        private static readonly ILog s_Log = CreateLog();

        private static ILog CreateLog()
        {
            ILoggerRepository repository = LogManager.GetRepository(typeof(LogFile).Assembly);
            // Each line holds the date, the level padded to seven characters so messages line up,
            // then the message.
            PatternLayout layout = new PatternLayout("%date %-7level %message%newline");
            layout.ActivateOptions();
            FileAppender appender = new FileAppender();
            appender.File = LogFilePath;
            appender.AppendToFile = true;
            appender.Layout = layout;
            appender.ActivateOptions();
            // Attaches the appender to the root logger of this assembly's repository; with
            // AppendToFile, lines from earlier runs are kept.
            BasicConfigurator.Configure(repository, appender);
            return LogManager.GetLogger(typeof(LogFile));
        }

        public static void AddLogDelegate(LogDelegate logDelegate)
        {
            lock (s_Delegates)
            {
                s_Delegates.Add(logDelegate);
            }
        }

        public static void WriteToLogFile(string message, string type)
        {
            // The '@' is removed before writing, so the file never shows it, and every line
            // reaches the file whatever LogVerbose says.
            bool detail = message.StartsWith("@");
            if (detail)
            {
                message = message.Substring(1);
            }

            // Matched without case; a null type, "Info" or any other text gives the Info level.
            switch ((type ?? "").ToLower())
            {
                case "error":
                    s_Log.Error(message);
                    break;
                case "warning":
                    s_Log.Warn(message);
                    break;
                default:
                    s_Log.Info(message);
                    break;
            }

            if (!detail || LogVerbose)
            {
                // Delegates run while the lock is held, so AddLogDelegate on another thread waits
                // until all of them return.
                lock (s_Delegates)
                {
                    foreach (LogDelegate logDelegate in s_Delegates)
                    {
                        logDelegate(message);
                    }
                }
            }
        }

        /// <summary>
        /// The log file's text, read while the appender keeps the file open.
        /// </summary>
        public static string ReadLogFile()
        {
            // FileShare.ReadWrite is needed because the appender still holds the file open for
            // writing; a narrower share mode makes this open fail. A missing file throws
            // FileNotFoundException.
            using (FileStream stream = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
