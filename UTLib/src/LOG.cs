using System;
using System.IO;

namespace UTLib
{
    public static class LOG
    {
        /// <summary>
        /// The log file beside the program.
        /// </summary>
        public static string LogFile = Path.Combine(AppContext.BaseDirectory, "log.txt");
        private static readonly object LogObject = new object();

        public static void AppendLog(string text)
        {
            // Callers run on timer and worker threads, so writes are serialised and never throw.
            lock (LogObject)
            {
                try
                {
                    File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
                }
                catch
                {
                }
            }
        }
    }
}
