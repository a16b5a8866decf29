using System;
using System.IO;

namespace JALNELIO.Utility
{
    /// <summary>
    /// The library's log: one file a day in a Log folder beside the program, one time-stamped line
    /// a call. The lock makes it safe to call from the receive and parse threads at once.
    /// </summary>
    public static class MessageService
    {
        public enum LOGLEVEL
        {
            DEBUG,
            ERROR
        }

        private static readonly object logLock = new object();

        /// <summary>
        /// Appends "yyyy-MM-dd HH:mm:ss.fff [LEVEL] text" to Log/yyyyMMdd.log.
        /// </summary>
        public static void WriteLogToFile(LOGLEVEL level, string text)
        {
            DateTime now = DateTime.Now;
            string folder = Path.Combine(AppContext.BaseDirectory, "Log");
            lock (logLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, now.ToString("yyyyMMdd") + ".log"),
                                   string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", now, level, text, Environment.NewLine));
            }
        }
    }
}
