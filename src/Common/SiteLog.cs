/*
 * Appends one line per check result to a log file named after the site, with fields separated by
 * commas or tabs. The static FolderPath must be set before any instance is created, because the
 * constructor combines it with the name. Write flushes after each line, and Close or Dispose
 * releases the file.
 */
using System;
using System.Globalization;
using System.IO;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// A site's log, or the one log of all sites: FolderPath/name.csv (comma) or name.log (tab) lines of
    /// date, site name, result, response ms and status code.
    /// </summary>
    public class SiteLog : IDisposable
    {
        public static string FolderPath;
        private readonly string name;
        private readonly string separator;
        private StreamWriter sw;

        public SiteLog(string name, bool csv) : this(name, false, csv)
        {
        }

        public SiteLog(string name, bool allSites, bool csv)
        {
            this.name = name;
            separator = csv ? "," : "\t";
            // For example, name shop with csv true opens FolderPath/shop.csv. Existing content is
            // kept, and other processes may read, write or delete the file meanwhile.
            FileStream fs = new FileStream(Path.Combine(FolderPath, name + (csv ? ".csv" : ".log")), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            sw = new StreamWriter(fs);
        }

        public void Write(WebCheckResult wcr, double ms, int code)
        {
            Write(name, wcr, ms, code);
        }

        /// <summary>
        /// The explicit name lets a log shared by all sites record which site each line belongs to.
        /// </summary>
        public void Write(string name, WebCheckResult wcr, double ms, int code)
        {
            // Math.Round rounds halves to even, so 12.5 ms is written as 12 and 13.5 ms as 14.
            sw.WriteLine(string.Join(separator, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), name, wcr,
                                     Math.Round(ms).ToString(CultureInfo.InvariantCulture), code));
            // The writer has no AutoFlush, so this flush puts each line on disk right away.
            sw.Flush();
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
