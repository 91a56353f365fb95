/*
 * Runs scheduled availability checks over a list of sites stored as XML in a Data folder beside
 * the executable. Each check result is written to the activity and site logs and pushed to a
 * status service over WCF, and it drives failure and recovery alerts: an external program, a
 * sound, SMS and email. Start must run first: it prepares the folders, preferences, default site
 * list and a file watcher. PreInit then seeds the status service. After that, Tick is called
 * repeatedly (with null for scheduled runs) and walks every site row. The file watcher lets
 * another process request an immediate check by dropping a "check.txt" file; the result comes back
 * in a ".res" file. Per-URL dictionaries carry timing, last result and failure state from one Tick
 * to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Net.Mail;
using System.ServiceModel;
using SiteMonitorE.Common;
using System.Net;

namespace SiteMonitorEnterprise
{
    /// <summary>
    /// Holds state across calls, so one instance must live for the whole service run; the per-URL
    /// dictionaries are only touched by Tick and the notification methods it calls while holding
    /// the urlCheck lock.
    /// </summary>
    public class SitesWork
    {
        /// <summary>
        /// Site list loaded from SME_sites.xml; each row carries url, name, interval, enabled,
        /// group, match text and notification flags. Rows whose url is "dummy" are skipped
        /// everywhere.
        /// </summary>
        private urllist urlDS = null;
        /// <summary>
        /// Set to true while a Tick is inside its locked section, so an overlapping Tick returns
        /// immediately instead of queueing on the lock.
        /// </summary>
        private volatile bool tickRunning;
        /// <summary>
        /// Counts Tick calls that get past the stopped check; it throttles log truncation, the web
        /// ping and the trial event-log message to once per 100 ticks.
        /// </summary>
        private ulong _counterlocal = 0;

        /// <summary>
        /// Time of the last check per URL, used with the row interval to skip sites that are not
        /// due yet; also serves as the lock object for Tick.
        /// </summary>
        private Dictionary<string, DateTime> urlCheck = new Dictionary<string, DateTime>();
        /// <summary>
        /// Result of the previous check per URL; it is always added and updated together with
        /// urlCheck, so the two dictionaries share the same keys.
        /// </summary>
        private Dictionary<string, WebCheckResult> urlCheckLastStatus = new Dictionary<string, WebCheckResult>();
        /// <summary>
        /// Consecutive non-positive results per URL; a positive result sets it back to 0, and the
        /// value is compared with preferences.failureAfter.
        /// </summary>
        private Dictionary<string, int> urlFailures = new Dictionary<string, int>();

        /// <summary>
        /// True when a "down" email went out for the URL's current failure streak; it gates the
        /// one-email-per-failure option and the recovery notifications.
        /// </summary>
        private Dictionary<string, bool> sentEmailFailures = new Dictionary<string, bool>();

        private string _URLFile;
        private bool fullVersion = false;
        private EventLog eventLog;
        private string dataPath;
        private string logPath;
        private FileSystemWatcher fsw;
        /// <summary>
        /// The 1970 value is below the 1990 threshold in Tick, so the update check runs on the
        /// first Tick and then at most once per day after a successful check.
        /// </summary>
        private DateTime dtUpdate = new DateTime(1970, 1, 1);
        /// <summary>
        /// Time of the last Tick's locked section; it is set at the start and again in the finally
        /// block.
        /// </summary>
        private DateTime lastCalled = new DateTime(1990, 1, 1);
        /// <summary>
        /// Built in the constructor and rebuilt on every Tick, so changes to the template files in
        /// the Data folder take effect on the next check round.
        /// </summary>
        private EmailNotificationTemplate emt;
        private PortConf portsConfiguration;
        private SiteMonitorEnterpriseService parent;
        /// <summary>
        /// The Data and Logs paths are resolved against the folder of the running assembly, not the
        /// working directory, so they stay valid when run as a service. The Logs path can later be
        /// replaced by the folder set in the preferences.
        /// </summary>
        public SitesWork(EventLog eventlog, PortConf portsConfig, SiteMonitorEnterpriseService service)
        {
            eventLog = eventlog;
            this.portsConfiguration = portsConfig;
            this.parent = service;

            string mypath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            dataPath = Path.Combine(mypath, "Data");
            logPath = Path.Combine(mypath, "Logs");

            emt = new EmailNotificationTemplate(dataPath);
        }

        /// <summary>
        /// Must run before PreInit and Tick: it sets _URLFile and may change logPath. It creates
        /// any missing folders and files, evaluates the licence, and starts the file watcher.
        /// </summary>
        public void Start()
        {
            if (!Directory.Exists(dataPath))
            {
                Directory.CreateDirectory(dataPath);
            }

            string pFile = Path.Combine(dataPath, @"smeconfig.xml");
            // The preferences file is loaded with retries. A blank logFolder means first run, so
            // the default Logs path is written back; otherwise the configured folder replaces the
            // default for the rest of the run.
            Preferences p = Preferences.LoadWithRetry(pFile);
            if (string.IsNullOrEmpty(p.logFolder))
            {
                Trace.WriteLine("INFO: Initialize Preferences");
                p.logFolder = logPath;
                Preferences.Save(pFile, p);
            }
            else
            {
                logPath = p.logFolder;
            }

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            _URLFile = Path.Combine(dataPath, @"SME_sites.xml");
            // When there is no site list yet, a default dataset from Utilities.constDS is written,
            // so the urllist.ReadXml calls later find a valid file.
            if (!File.Exists(_URLFile))
            {
                Trace.WriteLine("INFO: Initialize URL DataSource...");
                StreamWriter sw = new StreamWriter(_URLFile);
                sw.Write(Utilities.constDS);
                sw.Close();
                Trace.WriteLine("INFO: Initialize URL DataSource...OK");
            }

            ActivityLog al = new ActivityLog(logPath);
            // The "F" format prints the version with two decimals and the current culture's
            // decimal separator, for example "3.81".
            al.WriteEntry("SiteMonitor Enterprise Service Started v" + 3.81.ToString("F"), ActivityLogType.Normal);

            try
            {
                // A decode or check failure in the key routines is caught and treated as trial
                // mode rather than stopping the service.
                if (!string.IsNullOrEmpty(p.unlock))
                {
                    string key = KeyDE.DecodeKey(p.unlock);
                    fullVersion = KeyDE.CheckKey(key);
                }
            }
            catch
            {
                fullVersion = false;
                Trace.WriteLine("ERROR:Key Failure .... Trial");
            }


            // In trial mode, the days-left notice is logged only while the trial is still active:
            // it is suppressed once the preferences file is more than 30 days old or Trial reports
            // expiry.
            if (!fullVersion)
            {
                Trial.SetTrial();

                bool FirstTriMess = false;
                FileInfo fi = new FileInfo(pFile);
                if (DateTime.Now > fi.CreationTime.AddDays(30))
                {
                    FirstTriMess = true;
                }

                if (Trial.TrialExpired())
                {
                    FirstTriMess = true;
                }

                if (!FirstTriMess)
                {
                    int daysleft = Trial.DaysLeft();
                    string extram = daysleft.ToString() + " days left";

                    al.WriteEntry("Trial Version - " + extram, ActivityLogType.Important);
                }
            }

            // Watches only *.txt files in the Data folder; fsw_Created then narrows these to names
            // containing "check.txt".
            fsw = new FileSystemWatcher(dataPath, "*.txt");
            fsw.EnableRaisingEvents = true;
            fsw.Created +=new FileSystemEventHandler(fsw_Created);

            al.Close();
        }

        private void fsw_Created(object sender, FileSystemEventArgs e)
        {
            try
            {
                Trace.WriteLine("INFO: File Watcher....");
                if (e.Name.IndexOf("check.txt", StringComparison.InvariantCultureIgnoreCase) < 0)
                {
                    return;
                }

                // The 500 ms pause gives the creating process time to finish writing; the read
                // loop below then makes up to three attempts, 500 ms apart, if the file is still
                // locked.
                System.Threading.Thread.Sleep(500);

                string check = string.Empty;
                int i = 0;
                // The condition is evaluated for i values 0, 1 and 2, so there are at most three
                // reads. Setting i to 10 after a successful read ends the loop, because 10 is not
                // below 3.
                while (i++ < 3)
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(e.FullPath))
                        {
                            check = sr.ReadToEnd().Trim();
                            sr.Close();
                        }
                        i = 10;
                    }
                    catch (Exception xc)
                    {
                        Trace.WriteLine("ERROR:FSW: " + xc.Message);
                        System.Threading.Thread.Sleep(500);
                    }
                }

                try
                {
                    // Results from an earlier request with the same name are removed first, so the
                    // requester never reads a stale ".res".
                    File.Delete(e.FullPath + ".res");
                    File.Delete(e.FullPath + ".rest");
                }
                catch
                {
                }

                if (check == "ALL")
                {
                    Tick(check);
                }
                else
                {
                    // Only the first row whose URL matches is checked, because of the break. If no
                    // row matches, no result file is written, but the request file is still
                    // deleted.
                    foreach (DataRow dr in urlDS.Tables[0].Rows)
                    {
                        string url = (string)dr["url"];
                        if (url == "dummy")
                        {
                            continue;
                        }

                        if (string.Equals(url, check, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Preferences are read again on each request so proxy and custom
                            // header settings are current; a proxy is passed only when useProxy is
                            // set.
                            Preferences p = Preferences.Load(Path.Combine(dataPath, @"smeconfig.xml"));
                            ProxySettings proxySettings = null;
                            if (p.useProxy)
                            {
                                proxySettings = Preferences.GetProxySettings(p);
                            }

                            int httpStatusCode;
                            string httpDescription;
                            TimeSpan responseTime;

                            string statusCodeMatch = Utilities._readStringDR(dr, "scmatch");
                            bool erequired = Utilities._readBooleanDR(dr, "ecred");
                            string euser = Utilities._readStringDR(dr, "euser");
                            string epass = Utilities._readStringDR(dr, "epass");
                            string httpverb = Utilities._readStringDR(dr, "verb");
                            string contenttype = Utilities._readStringDR(dr, "contenttype");
                            string httpheaders = Utilities._readStringDR(dr, "headers");
                            string postdata = Utilities._readStringDR(dr, "senddata");

                            WebCheckResult wcr = SiteCheck.CheckWebsiteHost(url, dr["txt"] as string, proxySettings,
                                                                            out responseTime, out httpDescription, out httpStatusCode,
                                                                            erequired, euser, epass, p.customHttpHeaders, statusCodeMatch,
                                                                            httpverb, contenttype, httpheaders, postdata);

                            // The result is written under a temporary ".rest" name and only
                            // renamed to ".res" after the WCF update, so a requester polling for
                            // ".res" sees a complete file.
                            string resultFilename = e.FullPath + ".rest";

                            using (StreamWriter write = new StreamWriter(resultFilename))
                            {
                                write.WriteLine("Result for {3} \"{1}\" [{0}] in {2}ms", wcr.ToString(), url, responseTime.TotalMilliseconds, dr["name"]);
                            }

                            try
                            {
                                WSHttpBinding wsHttpBinding = _CreateBinding();
                                EndpointAddress endpoint = new EndpointAddress("http://" + this.portsConfiguration.GetHost() + ":" + this.portsConfiguration.RemotingPort + "/Status");
                                SiteMonitorCStatus.CStatusClient wcfClient = 
                                    new SiteMonitorCStatus.CStatusClient(wsHttpBinding, endpoint);

                                // The saved status list is loaded only to reuse or create the
                                // entry for this URL; the updated list is not saved back here,
                                // only sent to the service.
                                List<CurrentStatus> statuses = CurrentStatus.Load(Path.Combine(dataPath, @"currentstatus.xml"));
                                CurrentStatus cs = getCreateCurrentStatus(statuses, url, dr);
                                cs.wcr = wcr;
                                cs.Response = responseTime;
                                cs.LastCheck = DateTime.Now;
                                cs.StatusCode = httpStatusCode;
                                wcfClient.AddStatus(cs);
                                wcfClient.Close();
                            }
                            catch (Exception wcfe)
                            {
                                // A WCF failure is only traced, so the ".res" file is still
                                // produced for the requester.
                                Trace.WriteLine("ERROR: File Watcher...." + wcfe.Message);
                            }

                            File.Move(resultFilename, e.FullPath + ".res");
                            break;
                        }
                    }
                }
                File.Delete(e.FullPath);
                Trace.WriteLine("INFO: File Watcher....OK");
            }
            catch (IOException exp)
            {
                Trace.WriteLine("ERROR:fsw_Created " + exp.Message);
            }
            catch (Exception exp)
            {
                Trace.WriteLine("ERROR:fsw_Created " + exp.Message);
            }
        }

        /// <summary>
        /// Builds the unsecured WS-HTTP binding shared by every status-service client. It allows
        /// messages of up to 9,999,999 bytes, 10-minute send and receive timeouts and a 3-minute
        /// open timeout.
        /// </summary>
        private System.ServiceModel.WSHttpBinding _CreateBinding()
        {
            WSHttpBinding wsHttpBinding = new WSHttpBinding(SecurityMode.None);
            wsHttpBinding.MaxReceivedMessageSize = 9999999;
            wsHttpBinding.SendTimeout = new TimeSpan(0, 10, 0);
            wsHttpBinding.ReceiveTimeout = new TimeSpan(0, 10, 0);
            wsHttpBinding.OpenTimeout = new TimeSpan(0, 3, 0);
            return wsHttpBinding;
        }

        /// <summary>
        /// Seeds the status service with one entry per site (enabled or not), marked Never and with
        /// status code 0, so the service lists every site before the first check. The site list is
        /// loaded here if Tick has not loaded it yet.
        /// </summary>
        public void PreInit()
        {
            try
            {
                if (urlDS == null)
                {
                    // When the file is missing, urlDS stays null and the loop below throws; the
                    // exception is caught by the general handler and only traced.
                    if (File.Exists(_URLFile))
                    {
                        urlDS = new urllist();
                        urlDS.ReadXml(_URLFile);
                    }
                }
            }
            catch (IOException e)
            {
                Trace.WriteLine("ERROR:PreInit: " + e.Message);
                return;
            }

            try
            {
                WSHttpBinding wsHttpBinding = _CreateBinding();
                // The endpoint is built from the host and remoting port in the port configuration
                // plus the "/Status" path, the same address used by fsw_Created and Tick.
                EndpointAddress endpoint = new EndpointAddress("http://" + this.portsConfiguration.GetHost() + ":" + this.portsConfiguration.RemotingPort + "/Status");
                
                SiteMonitorCStatus.CStatusClient wcfClient = new SiteMonitorCStatus.CStatusClient(wsHttpBinding, endpoint);
                
                foreach (DataRow dr in urlDS.Tables[0].Rows)
                {
                    string url = (string)dr["url"];
                    if (url == "dummy")
                    {
                        continue;
                    }

                    CurrentStatus cs = new CurrentStatus();
                    cs.URL = url;
                    cs.Check = Convert.ToBoolean(dr["enabled"]);
                    cs.FriendlyName = dr["name"].ToString();
                    cs.Match = dr["txt"].ToString();
                    cs.StatusCodeMatch = Utilities._readStringDR(dr, "scmatch");
                    cs.wcr = WebCheckResult.Never;
                    cs.Enabled = Convert.ToBoolean(dr["enabled"]);
                    cs.Group = dr["group"].ToString();
                    cs.StatusCode = 0;
                    wcfClient.AddStatus(cs);
                }
                wcfClient.Close();
            }
            catch (Exception e)
            {
                Trace.WriteLine("error:PreInit: " + e.Message);
            }
        }

        /// <summary>
        /// Finds the status entry for a URL by a case-insensitive comparison, or appends a new one
        /// to the caller's list. Either way, it refreshes the configuration fields from the site
        /// row and resets the result to Never, so callers must set the new result afterwards.
        /// </summary>
        private CurrentStatus getCreateCurrentStatus(List<CurrentStatus> cstatus, string url, DataRow dr)
        {
            CurrentStatus cs = null;
            foreach (CurrentStatus csUrl in cstatus)
            {
                if (string.Equals(csUrl.URL, url, StringComparison.InvariantCultureIgnoreCase))
                {
                    cs = csUrl;
                    break;
                }
            }

            if (cs == null)
            {
                cs = new CurrentStatus();
                cstatus.Add(cs);
                cs.URL = url;
            }

            cs.Check = Convert.ToBoolean(dr["enabled"]);
            cs.FriendlyName = dr["name"].ToString();
            cs.Match = dr["txt"].ToString();
            cs.StatusCodeMatch = Utilities._readStringDR(dr, "scmatch");
            cs.wcr = WebCheckResult.Never;
            cs.Enabled = Convert.ToBoolean(dr["enabled"]);
            cs.Group = dr["group"].ToString();

            return cs;
        }

        /// <summary>
        /// Runs one check round; o is null for scheduled calls and non-null (for example "ALL") to
        /// force every enabled site regardless of interval. It reloads preferences, may reload the
        /// site list, checks each due and enabled site, records results, and sends notifications.
        /// At the end it rewrites currentstatus.xml.
        /// </summary>
        public void Tick(object o)
        {
            if (this.parent.Stopped)
            {
                return;
            }

            //Current Status

            string pFile = Path.Combine(dataPath, @"smeconfig.xml");
            // Preferences are read on every Tick, so changes to timeouts, culture, log folder and
            // notification settings apply from the next round without a restart.
            Preferences p = Preferences.Load(pFile);

            CUrlDS.uiCulture = p.uiCulture;
            SiteLog.FolderPath = p.logFolder;
            logPath = p.logFolder;

            SiteCheck.HttpTimeout = p.timeout;
            SiteCheck.TcpTimeout = p.tcptimeout;

            ActivityLog al = new ActivityLog(logPath);

            SiteCheck.uiCulture = p.uiCulture;

            // Post-increment means the maintenance branch runs on the 1st, 101st, 201st... counted
            // call. It rotates large logs and requests the local ping page on the web port.
            if ((this._counterlocal++ % 100) == 0)
            {
                TruncateLogs(p);
                try
                {
                    WebClient web = new WebClient();
                    web.DownloadString("http://localhost:" + this.portsConfiguration.WebPort + "/SiteMonitor/ping.aspx");
                }
                catch (Exception e)
                {
                    Trace.WriteLine("error:PingCheck: " + e.Message);
                }
            }

            //Reload DataSource
            try
            {
                if (urlDS == null || lastCalled.AddMinutes(2) > DateTime.Now)
                {
                    Trace.WriteLine("INFO: Reload DS");
                    if (File.Exists(_URLFile))
                    {
                        urlDS = new urllist();
                        urlDS.ReadXml(_URLFile);
                    }
                }
            }
            catch (IOException ex)
            {
                Trace.WriteLine("ERROR:Failed to Load DS: " + ex.Message);
                return;
            }

            // This test is outside the lock, so a second caller usually returns at once. The lock
            // still serializes any two callers that pass it at the same moment.
            if (tickRunning)
            {
                return;
            }

            lock (urlCheck)
            {
                Trace.WriteLine("INFO: Checking...");
                tickRunning = true;

                // The update check runs when no check has succeeded yet or the last success is
                // more than a day old. dtUpdate is only advanced on success, so a failing check is
                // retried on every Tick.
                lastCalled = DateTime.Now;
                //Check Update
                if (dtUpdate.Year < 1990 ||
                    dtUpdate.AddDays(1) < DateTime.Now)
                {
                    try
                    { 
                        double d;
                        if (CheckUpdates.CheckUpdate(3.81, CheckUpdates.url_checkversionS, fullVersion, out d) == true)
                        {
                            al.WriteEntry("New Version Available!", ActivityLogType.Important);
                        }
                        dtUpdate = DateTime.Now;
                    }
                    catch (Exception exup)
                    {
                        al.WriteEntry("Failed to check if program update exists "+exup.Message, ActivityLogType.Important);
                    }
                }
                
                SiteMonitorCStatus.CStatusClient wcfClient = null;
                try
                {
                    // The TLS settings are process-wide through ServicePointManager, so they are
                    // applied before any site request in this round.
                    SetHttpsProtocol(p);

                    try
                    {
                        // The licence is re-evaluated on every round, so a key entered while the
                        // service runs takes effect without a restart.
                        if (!string.IsNullOrEmpty(p.unlock))
                        {
                            string key = KeyDE.DecodeKey(p.unlock);
                            fullVersion = KeyDE.CheckKey(key);
                        }
                    }
                    catch
                    {
                        fullVersion = false;
                    }


                    // In trial mode, the round stops when the preferences file is more than 30
                    // days old or Trial reports expiry. The event-log entry is written only when
                    // the counter is a multiple of 100, which is the 100th, 200th... counted call
                    // after the increment above. The activity-log entry is written on every round.
                    if (!fullVersion)
                    {
                        bool FirstTriMess = false;
                        FileInfo fi = new FileInfo(pFile);
                        if (DateTime.Now > fi.CreationTime.AddDays(30))
                        {
                            FirstTriMess = true;
                        }

                        if (Trial.TrialExpired())
                        {
                            FirstTriMess = true;
                        }

                        if (FirstTriMess)
                        {
                            if ((this._counterlocal % 100) == 0)
                            {
                                eventLog.WriteEntry("Trial Version Expired Functionality Not Available", EventLogEntryType.Error);
                            }
                            al.WriteEntry("Trial Version Expired!", ActivityLogType.Important);

                            // The flag is cleared here as well as in the finally block, which also
                            // runs on this return.
                            tickRunning = false;
                            return;
                        }

                    }

                    StringBuilder notifyMessage = new StringBuilder();

                    SiteLog siteLog = null;
                    // With a shared log, one SiteLog is opened for the whole round and closed
                    // after the loop; with individual logs, a SiteLog is opened and closed per
                    // site inside the loop.
                    if (!p.individualLog)
                    {
                        siteLog = new SiteLog("SiteMonitorE", true, p.csvLogs);
                    }

                    emt = new EmailNotificationTemplate(dataPath);

                    string cFile = Path.Combine(dataPath, @"currentstatus.xml");
                    // The saved status list is the working copy for this round;
                    // getCreateCurrentStatus updates or appends entries in it, and it is saved to
                    // the same file at the end.
                    List<CurrentStatus> statuses = CurrentStatus.Load(cFile);

                    bool hasCheckedSites = false;
                    bool hasCheckedSitesLog = false;
                    foreach (DataRow dr in urlDS.Tables[0].Rows)
                    {
                        try
                        {
                            int interval = Convert.ToInt32(dr["interval"]);
                            string url = (string)dr["url"];
                            if (url == "dummy")
                            {
                                continue;
                            }

                            // Skips a site whose interval has not elapsed since its last check.
                            // For example, with interval 5 and a last check at 10:00, a scheduled
                            // Tick at 10:03 skips it and one at 10:05:01 checks it. A site never
                            // checked before, an interval of 0 or less, or a forced call always
                            // proceeds.
                            if (interval > 0 && o == null)
                            {
                                if (urlCheck.ContainsKey(url))
                                {
                                    if (urlCheck[url].AddMinutes(interval) > DateTime.Now)
                                    {
                                        continue;
                                    }
                                }
                            }

                            if (wcfClient != null)
                            {
                                // A faulted client clears hasCheckedSites so the block below
                                // builds a fresh client before the next status push.
                                if (wcfClient.State == CommunicationState.Faulted)
                                {
                                    hasCheckedSites = false;
                                }
                            }
                            try
                            {
                                // A client is built while hasCheckedSites is false. That means one
                                // per row until the first enabled site is reached, and again after
                                // a fault. Any state other than Created, Opening or Opened drops
                                // the client, so status pushes are skipped.
                                if (!hasCheckedSites)
                                {
                                    WSHttpBinding wsHttpBinding = _CreateBinding();
                                    EndpointAddress endpoint = new EndpointAddress("http://" + this.portsConfiguration.GetHost() + ":" + this.portsConfiguration.RemotingPort + "/Status");

                                    wcfClient = new SiteMonitorCStatus.CStatusClient(wsHttpBinding, endpoint);
                                    if (wcfClient.State != CommunicationState.Created &&
                                        wcfClient.State != CommunicationState.Opened &&
                                        wcfClient.State != CommunicationState.Opening)
                                    {
                                        wcfClient = null;
                                    }
                                }
                            }
                            catch (ThreadAbortException)
                            {
                                return;
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine("ERROR:StartWCF: " + e.Message);
                                if (parent.Stopped)
                                {
                                    return;
                                }

                                // A client failure is logged and the round continues without
                                // status pushes; results are still logged, saved and used for
                                // notifications.
                                al.WriteEntry("Remote: " + e.Message, ActivityLogType.Failure);
                                wcfClient = null;
                            }
                            CurrentStatus cs = getCreateCurrentStatus(statuses, url, dr);

                            // Disabled sites are skipped after their status entry has been
                            // refreshed, so their configuration still reaches the saved status
                            // file, but they are not checked and have no result recorded.
                            if (!cs.Enabled)
                            {
                                continue;
                            }

                            if (!hasCheckedSites)
                            {
                                al.WriteEntry("Checking Sites/Hosts...", ActivityLogType.Normal);
                                hasCheckedSites = true;
                            }

                            int httpStatusCode = -1;
                            string httpDescription;
                            WebCheckResult wcr = WebCheckResult.Never;

                            TimeSpan responseTime;
                            bool sendOnSuccessAtFirstSuccess = false;
                            bool stillFailing = false;


                            // Credentials come from the ecred, euser and epass columns, with a
                            // DBNull value becoming an empty string. Unlike fsw_Created, proxy
                            // settings are passed whether or not useProxy is set.
                            try
                            {
                                bool erequired = Utilities._readBooleanDR(dr, "ecred");

                                string euser = string.Empty;
                                string epass = string.Empty;

                                if (dr["euser"] != DBNull.Value)
                                {
                                    euser = dr["euser"] as string;
                                }
                                if (dr["epass"] != DBNull.Value)
                                {
                                    epass = dr["epass"] as string;
                                }


                                ProxySettings proxySettings = Preferences.GetProxySettings(p);
                                string statusCodeMatch = Utilities._readStringDR(dr, "scmatch");

                                string httpverb = Utilities._readStringDR(dr, "verb");
                                string contenttype = Utilities._readStringDR(dr, "contenttype");
                                string httpheaders = Utilities._readStringDR(dr, "headers");
                                string postdata = Utilities._readStringDR(dr, "senddata");

                                wcr = SiteCheck.CheckWebsiteHost(url, dr["txt"] as string, proxySettings,
                                                                                out responseTime, out httpDescription, out httpStatusCode,
                                                                                erequired, euser, epass,
                                                                                p.customHttpHeaders, statusCodeMatch, httpverb, contenttype, httpheaders, postdata);

                            }
                            catch (ThreadAbortException)
                            {
                                return;
                            }
                            catch (Exception ex)
                            {
                                // Any failure inside the check is treated as a Negative result
                                // with zero response time and logged, so the site still goes
                                // through the failure notification path.
                                Trace.WriteLine("error:CheckFailed: " + ex.Message);
                                wcr = WebCheckResult.Negative;
                                responseTime = new System.TimeSpan(0);
                                al.WriteEntry("Check Error: " + ex.Message, ActivityLogType.Failure);
                            }

                            cs.wcr = wcr;
                            cs.Response = responseTime;
                            cs.LastCheck = DateTime.Now;
                            cs.StatusCode = httpStatusCode;

                            // Derives the transition flags from the previous result. Going from
                            // non-positive to Positive marks a recovery; staying non-positive
                            // marks a continuing failure. On a URL's first check, neither flag is
                            // set, even if it fails.
                            if (urlCheck.ContainsKey(url))
                            {
                                urlCheck[url] = DateTime.Now;

                                if (urlCheckLastStatus[url] != WebCheckResult.Positive &&
                                    wcr == WebCheckResult.Positive)
                                {
                                    sendOnSuccessAtFirstSuccess = true;
                                }

                                if (urlCheckLastStatus[url] != WebCheckResult.Positive &&
                                    wcr != WebCheckResult.Positive)
                                {
                                    stillFailing = true;
                                }

                                urlCheckLastStatus[url] = wcr;
                            }
                            else
                            {
                                urlCheck.Add(url, DateTime.Now);
                                urlCheckLastStatus.Add(url, wcr);
                            }


                            // Negative and NoMatch results are logged and added to the round's
                            // notification text; every other result is logged as OK with the
                            // status code.
                            if (wcr == WebCheckResult.Negative)
                            {
                                string str = "Check [" + dr["name"] + "] FAILED " + httpStatusCode;
                                al.WriteEntry(str, ActivityLogType.Failure);
                                notifyMessage.AppendLine(str);
                            }
                            else if (wcr == WebCheckResult.NoMatch)
                            {
                                string str = "Check [" + dr["name"] + "] NoMatch " + httpStatusCode;
                                al.WriteEntry(str, ActivityLogType.Important);
                                notifyMessage.AppendLine(str);
                            }
                            else
                            {
                                al.WriteEntry("Check [" + dr["name"] + "] OK " + httpStatusCode, ActivityLogType.Normal);
                            }

                            //Check and Send Failed Notification
                            RunNotifications(wcr, p, dr, al, sendOnSuccessAtFirstSuccess, stillFailing);

                            hasCheckedSitesLog = true;

                            // Each site log records the result, response time in milliseconds and
                            // status code under the row's name.
                            if (p.individualLog)
                            {
                                siteLog = new SiteLog((dr["name"] as string), p.csvLogs);
                                siteLog.Write(wcr, responseTime.TotalMilliseconds, httpStatusCode);
                                siteLog.Close();
                                siteLog.Dispose();
                            }
                            else
                            {
                                siteLog.Write((dr["name"] as string), wcr, responseTime.TotalMilliseconds, httpStatusCode);
                            }

                            /* WCF */
                            if (wcfClient != null)
                            {
                                    wcfClient.AddStatus(cs);
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            return;
                        }
                        catch (Exception e)
                        {
                            al.WriteEntry("Check Notificaiton Error: " + e.Message, ActivityLogType.Failure);
                        }
                    }
                    if (wcfClient != null)
                    {
                            wcfClient.Close();
                    }

                    if (hasCheckedSitesLog)
                    {
                        al.WriteEntry("Check Completed.", ActivityLogType.Normal);
                    }

                    if (!p.individualLog)
                    {
                        siteLog.Close();
                        siteLog.Dispose();
                    }

                    //write to logfile
                    if (notifyMessage.Length > 0)
                    {
                        string notifyLog = Path.Combine(logPath, "notifymsg.log");
                        if (File.Exists(notifyLog))
                        {
                            File.Delete(notifyLog);
                        }

                        using (StreamWriter nm = new StreamWriter(notifyLog))
                        {
                            nm.Write(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + "\r\n");
                            nm.Write(notifyMessage.ToString());
                        }
                    }

                    // The new status list is saved only when the old file was actually removed; if
                    // it is still locked after the retries in SafeDeleteFile, this round's
                    // statuses are not saved to disk.
                    SafeDeleteFile(cFile);
                    if (!File.Exists(cFile))
                    {
                        CurrentStatus.Save(cFile, statuses);
                    }
                }
                catch (CommunicationException e)
                {
                    if (wcfClient != null)
                    {
                            wcfClient.Abort();
                    }
                    al.WriteEntry("Communication Failed: " + e.Message, ActivityLogType.Failure);
                    try
                    {
                        eventLog.WriteEntry("SiteMonitor Enterprise Communication Failed: " + e.Message);
                    }
                    catch
                    {
                        eventLog.Clear();
                    }
                }
                catch (System.TimeoutException e)
                {
                    if (wcfClient != null)
                    {
                            wcfClient.Abort();
                    }

                    al.WriteEntry("Timeout: " + e.Message, ActivityLogType.Failure);
                    try
                    {
                        eventLog.WriteEntry("SiteMonitor Enterprise Timeout: " + e.Message);
                    }
                    catch
                    {
                        eventLog.Clear();
                    }
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception e)
                {
                    if (parent.Stopped)
                    {
                        return;
                    }
                    if (wcfClient != null) 
                    { 
                        wcfClient.Abort(); 
                    }
                    try
                    {
                        eventLog.WriteEntry("SiteMonitor Enterprise failed: " + e.Message);
                    }
                    catch
                    {
                        eventLog.Clear();
                    }

                    al.WriteEntry(e.Message, ActivityLogType.Failure);
                }
                finally
                {
                    lastCalled = DateTime.Now;
                    al.Close();
                    al.Dispose();
                    tickRunning = false;
                }
                Trace.WriteLine("INFO: Checking...OK");
            }
        }

        /// <summary>
        /// Retries deleting a file while it still exists, sleeping 5 seconds after each failed
        /// attempt. The counter ends the loop after 11 attempts, so the wait is bounded at about 55
        /// seconds; the caller must check whether the file is gone.
        /// </summary>
        private static void SafeDeleteFile(string fname)
        { 
            int count=0;
            while (File.Exists(fname))
            {
                try
                {
                    File.Delete(fname);
                }
                catch
                {
                    Thread.Sleep(5000);
                    Trace.WriteLine("SafeDeleteFile...Failed "+count);
                }

                if (++count > 10)
                {
                    break;
                }
            }

        }

        /// <summary>
        /// Applies the per-URL alert rules for one result. A non-positive result increments the
        /// failure count. Once the count reaches failureAfter, the external program, sound, SMS and
        /// email are fired. A positive result resets the count. If a down email had been sent and
        /// the result is a recovery, the recovery SMS, email and sound are sent. Each channel's
        /// error is logged without stopping the others.
        /// </summary>
        private void RunNotifications(WebCheckResult wcr, Preferences preferences, DataRow dr, ActivityLog al, bool sendSuccess, bool reFailure)
        {
            string url = (string)dr["url"];
            try
            {
                if (wcr != WebCheckResult.Positive)
                {
                    if (preferences.beepFailure)
                    {
                        Trace.WriteLine("Beep");
                        Console.Beep();
                    }

                    if (!urlFailures.ContainsKey(url))
                    {
                        urlFailures.Add(url, 0);
                    }
                    if (!sentEmailFailures.ContainsKey(url))
                    {
                        sentEmailFailures.Add(url, false);
                    }

                    urlFailures[url]++;

                    // Alerts start at the failureAfter-th consecutive failure and repeat on every
                    // later failure. For example, with failureAfter 3, the first two failures only
                    // count, and the third and following ones alert.
                    if (urlFailures[url] >= preferences.failureAfter)
                    {
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(preferences.exec))
                            {
                                al.WriteEntry("Exec Application...", ActivityLogType.Normal);
                                Trace.WriteLine("Exec Application " + preferences.exec);

                                // The site name is passed as one quoted argument, with inner
                                // quotes escaped by a backslash.
                                string argument1 = "\"" + dr["name"].ToString().Replace("\"", "\\\"") + "\"";
                                ProcessStartInfo startInfo = new ProcessStartInfo(preferences.exec, argument1);
                                startInfo.CreateNoWindow = false;
                                startInfo.UseShellExecute = true;

                                // Disposing the Process object only releases the handle; the
                                // started program keeps running.
                                using (Process process = Process.Start(startInfo))
                                {
                                    Trace.WriteLine("Running " + (!process.HasExited).ToString());
                                }
                            }
                        }
                        catch (Exception se)
                        {
                            al.WriteEntry("Failed to Execute Application " + se.Message, ActivityLogType.Failure);
                            Trace.WriteLine(se.StackTrace);
                        }

                        NotificationsSound(preferences.soundFail, al, preferences.soundFailRepeat);

                        if (!fullVersion) { Trial.TrialExpired(); }


                        try
                        {
                            NotificationsSMS(preferences, dr, al, wcr, "is down");
                        }
                        catch (Exception se)
                        {
                            al.WriteEntry("SMS Failed " + se.Message, ActivityLogType.Failure);
                            Trace.WriteLine(se.StackTrace);
                        }
                        // With oneFailureEmail set, the sent flag is cleared every
                        // oneFailureEmailReset failures, so another email goes out. For example,
                        // with a reset of 10, emails are allowed again at failure counts 10, 20
                        // and so on.
                        if (reFailure && preferences.oneFailureEmail && sentEmailFailures[url] && urlFailures[url] % preferences.oneFailureEmailReset == 0)
                        {
                            al.WriteEntry("Email Reset", ActivityLogType.Normal);
                            sentEmailFailures[url] = false;
                        }

                        if (reFailure && preferences.oneFailureEmail && sentEmailFailures[url])
                        {
                            al.WriteEntry("Email Skipped", ActivityLogType.Normal);
                        }
                        else
                        {
                            try
                            {
                                // The flag records whether an email actually went out. A throw
                                // from NotificationEMAIL leaves the previous value in place.
                                bool sentEmail = NotificationEMAIL(url, preferences, dr, al, wcr, "is down");
                                sentEmailFailures[url] = sentEmail;
                            }
                            catch (Exception se)
                            {
                                al.WriteEntry("Email Failed " + se.Message, ActivityLogType.Failure);
                                Trace.WriteLine(se.StackTrace);
                            }
                        }
                    }
                }
                else
                {
                    if (!urlFailures.ContainsKey(url))
                    {
                        urlFailures.Add(url, 0);
                    }
                    else
                    {
                        urlFailures[url] = 0;
                    }

                    // Reading and removing the sent flag ends the failure streak. Recovery
                    // notifications need both a non-positive to Positive transition and a down
                    // email sent during the streak, so this flag also gates the recovery SMS and
                    // sound.
                    bool senditnow = false;
                    if (sentEmailFailures.ContainsKey(url))
                    {
                        senditnow = sentEmailFailures[url];
                        sentEmailFailures.Remove(url);
                    }

                    if (sendSuccess && senditnow)
                    {
                        try
                        {
                            if (preferences.onReSuccessSMS)
                            {
                                NotificationsSMS(preferences, dr, al, wcr, "is up");
                            }
                            if (preferences.onReSuccessEmail)
                            {
                                NotificationEMAIL(url, preferences, dr, al, wcr, "is up again");
                            }

                            NotificationsSound(preferences.soundRecover, al, preferences.soundRecoverRepeat);

                        }
                        catch (Exception se)
                        {
                            al.WriteEntry("SMS/Email On Success Send Failed " + se.Message, ActivityLogType.Failure);
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {

            }
            catch (Exception e)
            {
                al.WriteEntry("Notification Error: " + e.Message, ActivityLogType.Failure);
            }
        }


        /// <summary>
        /// Plays a sound by starting PlaySound.exe from the assembly folder with the quoted file
        /// path and a repeat count of at least 1. It does not wait for playback, and an empty path
        /// does nothing.
        /// </summary>
        private void NotificationsSound(string soundFile, ActivityLog al, int repeat)
        {
            string bin = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            try
            {
                if (repeat <= 0)
                {
                    repeat = 1;
                }

                if (!string.IsNullOrWhiteSpace(soundFile))
                {
                    al.WriteEntry("Playing Failed Sound...", ActivityLogType.Normal);

                    string startargs = "\"" + soundFile + "\" " + repeat.ToString();
                    using (System.Diagnostics.Process.Start(Path.Combine(bin, "PlaySound.exe"), startargs))
                    {
                    }

                    Trace.WriteLine("Exec PlaySound.exe " + startargs);
                }
            }
            catch (Exception e)
            {
                al.WriteEntry("Failed to Play Sound " + e.Message, ActivityLogType.Failure);
            }
        }

        /// <summary>
        /// Sends an SMS only when SMS is enabled both globally and on the site row. Texts are
        /// limited to one per site name per hour through the shared SMSGateway.lastSMS dictionary,
        /// and the throttle only counts SMS that were actually sent.
        /// </summary>
        private void NotificationsSMS(Preferences preferences, DataRow dr, ActivityLog al, WebCheckResult wcr, string msgSnippet)
        {
            if (preferences.sms)
            {
                if (Utilities._readBooleanDR(dr, "sms"))
                {

                    bool senditnow = true;
                    string drname = (string)dr["name"];

                    // The whole decision and send runs under the lock on the shared dictionary, so
                    // two callers cannot both pass the one-hour test for the same site.
                    lock (SMSGateway.lastSMS)
                    {
                        if (SMSGateway.lastSMS.ContainsKey(drname))
                        {
                            // A send within the last hour suppresses this one. For example, a last
                            // send at 09:30 blocks sends until 10:30. An older entry is removed,
                            // so the Add after a successful send cannot hit a duplicate key.
                            if (DateTime.Now.Subtract(new System.TimeSpan(1, 0, 0)) < SMSGateway.lastSMS[drname])
                            {
                                senditnow = false;
                            }
                            else
                            {
                                SMSGateway.lastSMS.Remove(drname);
                            }
                        }

                        if (senditnow)
                        {
                            ISMSGateway iSMSGateway = SMSGateway.ConstructGateway(preferences);
                            al.WriteEntry("Sending SMS using " + iSMSGateway.SMSGatewayName, ActivityLogType.Normal);

                            const string SMSMessage = "{0} {2}: {1}. SiteMonitor";
                            // The arguments are placed by index, giving "<site name> <snippet>:
                            // <result>. SiteMonitor", for example "Shop is down: Negative.
                            // SiteMonitor".
                            String SMSText = String.Format(SMSMessage, drname, wcr.ToString(), msgSnippet);

                            string[] sendTo = null;
                            // Recipients are the global semicolon-separated list plus the row's
                            // smsadditional list, when that column exists and is not empty. For
                            // example, "a;b" plus "b;c" becomes a, b, b, c, and the Distinct call
                            // below reduces it to a, b, c.
                            if (!string.IsNullOrEmpty(preferences.smsTo))
                            {
                                if (dr.Table.Columns.Contains("smsadditional"))
                                {
                                    string addsms = Utilities._readStringDR(dr, "smsadditional");
                                    if (!string.IsNullOrEmpty(addsms))
                                    {
                                        sendTo = (preferences.smsTo + ";" + addsms).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    }
                                    else
                                    {
                                        sendTo = preferences.smsTo.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    }
                                }
                                else
                                {
                                    sendTo = preferences.smsTo.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                }
                            }
                            else if (dr.Table.Columns.Contains("smsadditional"))
                            {
                                sendTo = Utilities._readStringDR(dr, "smsadditional").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            }

                            if (sendTo == null)
                            {
                                return;
                            }

                            if (sendTo.Length == 0)
                            {
                                return;
                            }

                            if (sendTo.Length > 1)
                            {
                                sendTo = sendTo.Distinct().ToArray();
                                bool somesent = false;
                                foreach (string st in sendTo)
                                {
                                    if (SMSGateway.SendSMS(iSMSGateway, preferences, SMSText, st))
                                    {
                                        somesent = true;
                                    }
                                    else
                                    {
                                        al.WriteEntry("SMS Failed for [" + st + "]", ActivityLogType.Failure);
                                    }
                                }

                                // With several recipients, one success is enough to start the
                                // one-hour throttle; each failed number is logged separately.
                                if (somesent)
                                {
                                    SMSGateway.lastSMS.Add(drname, DateTime.Now);
                                    al.WriteEntry("SMSes Sent.", ActivityLogType.Normal);
                                }
                            }
                            else
                            {
                                if (SMSGateway.SendSMS(iSMSGateway, preferences, SMSText, sendTo[0]))
                                {
                                    SMSGateway.lastSMS.Add(drname, DateTime.Now);
                                    al.WriteEntry("SMS Sent.", ActivityLogType.Normal);
                                }
                                else
                                {
                                    al.WriteEntry("SMS Failed", ActivityLogType.Failure);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the down or recovery email when the row's email flag is set. It returns true only
        /// after a successful send and false when the row, the recipients or the transport settings
        /// are incomplete. A failed send throws ApplicationException, which RunNotifications
        /// catches and logs.
        /// </summary>
        private bool NotificationEMAIL(string url, Preferences preferences, DataRow dr, ActivityLog al, WebCheckResult wcr, string msgSnippet)
        {
            if (Utilities._readBooleanDR(dr, "email"))
            {
                al.WriteEntry("Sending Email(s)", ActivityLogType.Normal);

                string MessageText = null;
                string SubjectText = null;
                // When the template cannot be rendered, a fixed subject and body are used so the
                // alert still goes out.
                try
                {
                    MessageText = emt.GetMessageText(DateTime.Now, dr["name"].ToString(), url, wcr, msgSnippet, dr["group"].ToString());
                    SubjectText = emt.GetSubjectText(DateTime.Now, dr["name"].ToString(), url, wcr, msgSnippet, dr["group"].ToString());
                }
                catch (Exception ex)
                {
                    SubjectText = "Failed Report";
                    MessageText = "Failed \r\nSiteMonitor Enterprise";

                    Trace.WriteLine("Failed to Get EmailMessageTemplate " + ex.Message);
                }

                string emailTo = preferences.emailAddrTo;
                try
                {
                    // Recipients are the global list plus the row's emailadditional list. The
                    // separator is taken from the global list: ';' if it contains one after the
                    // first character, otherwise ',' if it has one, otherwise ';'. The merged list
                    // is de-duplicated and rejoined with ';'. For example, "a@x,b@x" plus "b@x"
                    // becomes "a@x;b@x".
                    if (dr.Table.Columns.Contains("emailadditional"))
                    {
                        string addemail = Utilities._readStringDR(dr, "emailadditional");
                        if (!string.IsNullOrEmpty(addemail))
                        {
                            string[] tos = null;

                            if (emailTo.IndexOf(';') > 0)
                            {
                                emailTo = emailTo + ";" + addemail;
                                tos = emailTo.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            }
                            else if (emailTo.IndexOf(',') > 0)
                            {
                                emailTo = emailTo + "," + addemail;
                                tos = emailTo.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            }
                            else
                            {
                                emailTo = emailTo + ";" + addemail;
                                tos = emailTo.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            }

                            tos = tos.Distinct().ToArray();
                            emailTo = string.Empty;
                            foreach (string mailTo in tos)
                            {
                                emailTo = emailTo + ";" + mailTo;
                            }

                            emailTo = emailTo.Trim(';');
                        }
                    }
                }
                catch (Exception esw)
                {
                    emailTo = preferences.emailAddrTo;
                    Trace.WriteLine("Failed to add additional email To " + esw.Message);
                }

                if( string.IsNullOrEmpty(emailTo))
                {
                    al.WriteEntry("No Email to Sending Email To.", ActivityLogType.Important);
                    return false;
                }

                // Picks the transport. Port25 needs a server and sender. Port587 also uses the
                // account name, decrypted password and SSL flag. Gmail needs the account name and
                // password. Missing settings fall through to return false, and an unknown value
                // throws.
                switch ((EmailPorto)preferences.emailporto)
                {
                    case EmailPorto.Port25:
                        {
                            if (!string.IsNullOrEmpty(preferences.smtpServer) && !string.IsNullOrEmpty(preferences.emailAddrFrom))
                            {
                                string exp;
                                if (!Utilities.SendEmail(MessageText,
                                    preferences.smtpServer, emailTo,
                                    preferences.emailAddrFrom,
                                    SubjectText, out exp))
                                {
                                    throw new ApplicationException("Failed to Send Email - " + exp);
                                }
                                return true;
                            }
                        }
                        break;
                    case EmailPorto.Port587:
                        {
                            if (!string.IsNullOrEmpty(preferences.smtpServer) && !string.IsNullOrEmpty(preferences.emailAddrFrom))
                            {
                                string passunlocked = null;

                                // The password is decrypted under the preferences' culture,
                                // restored when the using block ends.
                                using (SwapCulture.Swap(preferences.uiCulture))
                                {
                                    passunlocked = EncDec.decrypt(preferences.emailpass, "ENCRYPTION_KEY_PLACEHOLDER");
                                }

                                string exp;
                                if (!Utilities.SendEmail(MessageText,
                                    preferences.smtpServer, emailTo,
                                    preferences.emailAddrFrom,
                                    preferences.emailuser,
                                    passunlocked,
                                    SubjectText,
                                    preferences.emailssl,
                                    out exp))
                                {
                                    throw new ApplicationException("Failed to Send Email - " + exp);
                                }
                                return true;
                            }
                        }
                        break;
                    case EmailPorto.Gmail:
                        {
                            if (!string.IsNullOrEmpty(preferences.emailuser) && !string.IsNullOrEmpty(preferences.emailpass))
                            {
                                string passunlocked = null;

                                using (SwapCulture.Swap(preferences.uiCulture))
                                {
                                    passunlocked = EncDec.decrypt(preferences.emailpass, "ENCRYPTION_KEY_PLACEHOLDER");
                                }

                                string exp;
                                if (!GMailSender.SendEmail(preferences.emailuser,
                                    passunlocked,
                                    emailTo,
                                    SubjectText,
                                    MessageText,
                                    out exp))
                                {
                                    throw new ApplicationException("Failed to Send Email - " + exp);
                                }
                                return true;
                            }
                        }
                        break;
                    default: throw new Exception("Unknown EmailPorto");
                }
            }

            return false;
        }


        /// <summary>
        /// Rotates, in the configured log folder, every .csv or .log file larger than truncate
        /// megabytes: it is renamed to ".bak", replacing any older backup. For example, truncate 5
        /// rotates files over 5,242,880 bytes; a value of 0 or less turns rotation off.
        /// </summary>
        private void TruncateLogs(Preferences preferences)
        {
            try
            {
                if (preferences.truncate > 0)
                {
                    Trace.WriteLine("Log Truncation...");
                    string[] files = Directory.GetFiles(preferences.logFolder);
                    foreach (string file in files)
                    {
                        string ext = Path.GetExtension(file);
                        // The extension comparison is case-sensitive, so ".LOG" or ".CSV" files
                        // are left alone.
                        if (ext == ".csv" || ext == ".log")
                        {
                            FileInfo fiLog = new FileInfo(file);
                            if (fiLog.Length > (preferences.truncate * 1024 * 1024))
                            {
                                if (File.Exists(file + ".bak"))
                                {
                                    File.Delete(file + ".bak");
                                }

                                File.Move(file, file + ".bak");
                            }
                        }
                    }
                    Trace.WriteLine("Log Truncation...OK");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error:TruncateLogs: " + ex.Message);
                return;
            }
        }


        /// <summary>
        /// Writes the stop entry to the log folder last set by Start or Tick.
        /// </summary>
        public void Stop()
        {
            ActivityLog al = new ActivityLog(logPath);
            al.WriteEntry("SiteMonitor Enterprise Service Stopped.", ActivityLogType.Normal);
            al.Close();
        }

        /// <summary>
        /// Applies the HTTPS protocols enabled in preferences to the whole process. The first pass
        /// assigns each enabled protocol in turn, which drops whatever was set before; the second
        /// pass ORs all enabled ones together. For example, Tls and Tls12 both enabled give Tls |
        /// Tls12. With none enabled, the current setting is left unchanged.
        /// </summary>
        private void SetHttpsProtocol(Preferences p)
        {
            if (p.HttpsProtSsl3)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3;
            }

            if (p.HttpsProtTls)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
            }

            if (p.HttpsProtTls11)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
            }

            if (p.HttpsProtTls12)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }


            if (p.HttpsProtSsl3)
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3;
            }

            if (p.HttpsProtTls)
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls;
            }

            if (p.HttpsProtTls11)
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11;
            }

            if (p.HttpsProtTls12)
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
        }
    }
}
