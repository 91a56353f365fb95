/*
 * Appends timestamped, tab-separated activity lines to one file in the given folder. The writer
 * opened in the constructor serves every WriteEntry until Close or Dispose closes it.
 */
using System;
using System.IO;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// Logs/activity.log: "date TAB type TAB message" lines; several writers may have it open.
    /// </summary>
    public class ActivityLog : IDisposable
    {
        public const string FileName = "activity.log";
        private StreamWriter sw;

        public ActivityLog(string logPath)
        {
            // Append mode creates a missing file, and the sharing flags let other processes read,
            // write or delete it while this writer holds it.
            FileStream fs = new FileStream(Path.Combine(logPath, FileName), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            sw = new StreamWriter(fs);
            // Each line reaches the file at once, without a separate flush.
            sw.AutoFlush = true;
        }

        public void WriteEntry(string msg, ActivityLogType type)
        {
            // The lock keeps lines from concurrent callers of one instance from interleaving.
            lock (this)
            {
                sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + type + "\t" + msg);
            }
        }

        public void Close()
        {
            sw.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
