using System;
using System.IO;

namespace BrivoTra.Services
{
    /// <summary>
    /// The downloader's log file in the user's temp folder.
    /// </summary>
    public static class Tracking
    {
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "BrivoTra.log");
        private static readonly object LogLock = new object();

        /// <summary>
        /// Appends a time-stamped line to the log file.
        /// </summary>
        internal static void writeErrorLog(string message)
        {
            lock (LogLock)
            {
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Appends a line to the log file while CreateDebugFile is on.
        /// </summary>
        internal static void writeLog(string message)
        {
            if (StateService.CreateDebugFile)
            {
                writeErrorLog(message);
            }
        }
    }
}
