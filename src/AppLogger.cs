/*
 * Appends timestamped, level-tagged lines to a UTF-8 log file in a Logs folder beside the
 * application, with one file per local calendar day. Info, Warn and Error only choose a level and
 * hand off to one shared writer, which swallows every failure so that logging never throws to its
 * caller.
 */
using System;
using System.IO;
using System.Text;

namespace QFile
{
    internal static class AppLogger
    {
        /// <summary>
        /// Serializes appends from different threads of this process so that entries don't
        /// interleave.
        /// </summary>
        private static readonly object LogLock = new object();

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", message, ex);
        }

        /// <summary>
        /// Builds the whole entry first and appends it in one call. When ex is given, its string
        /// form (message and stack trace) follows on the next line.
        /// </summary>
        private static void Write(string level, string message, Exception ex = null)
        {
            try
            {
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(logDir);

                string logFile = Path.Combine(logDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log");

                string line =
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " +
                    "[" + level + "] " +
                    message +
                    (ex == null ? "" : Environment.NewLine + ex) +
                    Environment.NewLine;

                lock (LogLock)
                {
                    File.AppendAllText(logFile, line, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
