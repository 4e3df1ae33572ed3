/*
 * Appends timestamped INFO and ERROR entries to a per-day log file under a Logs folder in the
 * application base directory. Both public methods swallow every exception, so logging never throws
 * into the caller.
 */
using System;
using System.IO;
using System.Text;

namespace PriveRel.ChatClient.Services
{
    public static class ClientFileLogger
    {
        private static readonly object SyncRoot = new object();

        public static void LogInfo(string message)
        {
            try
            {
                Write("INFO", message, null);
            }
            catch
            {
            }
        }

        public static void LogError(string message, Exception exception)
        {
            try
            {
                Write("ERROR", message, exception);
            }
            catch
            {
            }
        }

        private static void Write(string level, string message, Exception exception)
        {
            string logsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Directory.CreateDirectory(logsDirectory);

            // The file name and the entry timestamp both use local time, giving one file per local
            // calendar day.
            string fileName = "chatclient-" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            string filePath = Path.Combine(logsDirectory, fileName);

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] [" + level + "] " + message);
            if (exception != null)
            {
                builder.AppendLine(exception.ToString());
            }

            // The lock serializes appends from different threads of this process so entries do not
            // interleave. Each entry ends with an extra blank line that separates it from the
            // next.
            lock (SyncRoot)
            {
                File.AppendAllText(filePath, builder.ToString() + Environment.NewLine, Encoding.UTF8);
            }
        }
    }
}
