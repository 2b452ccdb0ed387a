/*
 * Static logger: Info, Error and Monitor tag a message with their kind and pass it to Write. Write
 * adds a millisecond timestamp, prints the line and appends it to that kind's file for the current
 * day. The lock keeps lines from threads in this process from interleaving in the console and the
 * files.
 */
using System;
using System.IO;

namespace WebApiCommon
{
    /// <summary>
    /// Writes each line to the console and to log/{kind}-yyyyMMdd.log under the program's folder.
    /// </summary>
    public static class LoggerHelper
    {
        private static readonly object Sync = new object();

        public static void Info(string message)
        {
            Write("info", message);
        }

        public static void Error(string message, Exception exception)
        {
            // The exception is added on a new line using its ToString text, which includes the
            // stack trace; a null exception logs the message alone.
            Write("error", exception == null ? message : message + Environment.NewLine + exception);
        }

        public static void Monitor(string message)
        {
            Write("monitor", message);
        }

        private static void Write(string kind, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{kind}] {message}";
            lock (Sync)
            {
                Console.WriteLine(line);
                var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                Directory.CreateDirectory(folder);
                // The file name takes the current date, so each day starts a new file per kind,
                // e.g. info-yyyyMMdd.log.
                File.AppendAllText(Path.Combine(folder, $"{kind}-{DateTime.Today:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
    }
}
