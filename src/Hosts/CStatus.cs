using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using SiteMonitorE.Common;
using SiteMonitorEnterprise.SiteMonitorCStatus;

namespace SiteMonitorEnterprise
{
    /// <summary>
    /// "Status": the sites' current status, their last OK status, the site logs and the activity log.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CStatus : ICStatus, IWCFHost
    {
        /// <summary>
        /// statuses and lastOK are both guarded by locking statuses.
        /// </summary>
        private readonly List<CurrentStatus> statuses = new List<CurrentStatus>();
        /// <summary>
        /// URL keys ignore case, matching the comparison AddStatus and RemoveStatus use on the
        /// list.
        /// </summary>
        private readonly Dictionary<string, CurrentStatus> lastOK = new Dictionary<string, CurrentStatus>(StringComparer.InvariantCultureIgnoreCase);
        private string logsFolder;

        public string Name
        {
            get { return "Status"; }
        }

        public Type WCFContract
        {
            get { return typeof(ICStatus); }
        }

        public void Start(string dir)
        {
            Preferences p = Preferences.Load(Path.Combine(Path.Combine(dir, "Data"), "smeconfig.xml"));
            // An empty logFolder falls back to the Logs folder under dir.
            logsFolder = string.IsNullOrEmpty(p.logFolder) ? Path.Combine(dir, "Logs") : p.logFolder;
        }

        public void Stop()
        {
        }

        public void AddStatus(CurrentStatus cs)
        {
            lock (statuses)
            {
                // The list keeps at most one status per URL, ignoring case, and the newest is
                // appended at the end.
                statuses.RemoveAll(s => string.Equals(s.URL, cs.URL, StringComparison.InvariantCultureIgnoreCase));
                statuses.Add(cs);
                if (cs.wcr == WebCheckResult.Positive)
                {
                    // Only Positive results enter lastOK, so a later failure leaves the last
                    // Positive entry in place.
                    lastOK[cs.URL] = cs;
                }
            }
        }

        public CurrentStatus[] GetStatus()
        {
            lock (statuses)
            {
                return statuses.ToArray();
            }
        }

        public CurrentStatus[] GetLastOKStatus()
        {
            lock (statuses)
            {
                return lastOK.Values.ToArray();
            }
        }

        public bool RemoveStatus(string url)
        {
            lock (statuses)
            {
                lastOK.Remove(url);
                return statuses.RemoveAll(s => string.Equals(s.URL, url, StringComparison.InvariantCultureIgnoreCase)) > 0;
            }
        }

        public string[] GetReportsAvailable()
        {
            // The activity log and notifymsg.log are not reports. The EndsWith checks are
            // case-sensitive, so ".CSV" files are not listed.
            return Directory.GetFiles(logsFolder)
                .Select(f => Path.GetFileName(f))
                .Where(f => (f.EndsWith(".csv") || f.EndsWith(".log")) && f != ActivityLog.FileName && f != "notifymsg.log")
                .ToArray();
        }

        public ReportLine[] GetReportLines(string name, int start, int end)
        {
            char separator = name.EndsWith(".csv") ? ',' : '\t';
            return ReadLines(Path.Combine(logsFolder, name))
                .Skip(start).Take(end - start)
                .Select(l => l.Split(separator))
                .Select(f => new ReportLine
                {
                    Date = DateTime.ParseExact(f[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Name = f[1],
                    Result = (WebCheckResult)Enum.Parse(typeof(WebCheckResult), f[2]),
                    ResponseMs = double.Parse(f[3], CultureInfo.InvariantCulture),
                    StatusCode = int.Parse(f[4])
                })
                .ToArray();
        }

        public void SetLogsFolder(string path)
        {
            logsFolder = path;
        }

        public string[] GetActivityLog()
        {
            return ReadLines(Path.Combine(logsFolder, ActivityLog.FileName));
        }

        public bool Test()
        {
            return true;
        }

        private static string[] ReadLines(string file)
        {
            // Sharing ReadWrite and Delete lets the file be read while the service still writes or
            // moves it. Empty lines are dropped, so report indexes count only non-empty lines.
            using (StreamReader sr = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return sr.ReadToEnd().Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
