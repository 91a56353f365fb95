/*
 * Runs the service's check rounds against local servers: a TestServer serving pages with chosen
 * status and body, and a TcpListener for host:port checks. Each test starts a ServiceRun from
 * preferences and a site list on disk, then runs a round with Tick or by dropping a request file,
 * and reads the activity log, log files, status file and WCF status service. Trial expiry, set
 * through a registry value, and checks through a proxy are covered too.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using SiteMonitorE.Common;
using SiteMonitorEnterprise.SiteMonitorCStatus;
using Xunit;

namespace SiteMonitorEnterprise.Tests
{
    public class CheckRoundTests
    {
        /// <summary>
        /// Five sites, one per outcome: ok (200 and text found, Positive), error (500, Negative),
        /// nomatch (200 without the text, NoMatch), dead (no answer, status -1) and host (TCP
        /// connect, status 0). Pages are registered before the service starts.
        /// </summary>
        private static urllist Sites(TestServer web, TcpListener open)
        {
            web.Page("/ok", 200, "hello SiteMonitor");
            web.Page("/error", 500, "hello SiteMonitor");
            web.Page("/other", 200, "something else");
            urllist sites = new urllist();
            ServiceRun.AddSite(sites, "ok", web.Url("/ok"), "SiteMonitor");
            ServiceRun.AddSite(sites, "error", web.Url("/error"));
            ServiceRun.AddSite(sites, "nomatch", web.Url("/other"), "SiteMonitor");
            // The test expects nothing to answer on this port, so the request fails without a
            // response and the status stays -1.
            ServiceRun.AddSite(sites, "dead", "http://127.0.0.1:" + new PortConf().WebPort + "/");
            ServiceRun.AddSite(sites, "host", "127.0.0.1:" + ((IPEndPoint)open.LocalEndpoint).Port);
            return sites;
        }

        [Fact]
        public void CheckRoundRatesTheSitesAndLogsThem()
        {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint in Sites;
            // the listener never accepts, yet connects still complete through its backlog.
            TcpListener open = new TcpListener(IPAddress.Loopback, 0);
            open.Start();
            using (TestServer web = new TestServer())
            using (ServiceRun service = new ServiceRun(new Preferences { truncate = 1 }, Sites(web, open)))
            {
                CStatusClient status = service.Status();
                // Before any round every site reads Never: the list is loaded at start but not yet
                // checked.
                Assert.Equal(5, status.GetStatus().Count(s => s.wcr == WebCheckResult.Never));
                // One byte over 1024*1024; with truncate set to 1, the round is expected to move
                // it to old.log.bak, as asserted below.
                File.WriteAllBytes(Path.Combine(ServiceRun.Logs, "old.log"), new byte[1024 * 1024 + 1]);

                service.Tick();

                string log = ServiceRun.ActivityText();
                // Entries read "Check [name] result status", so dead shows -1 from the HTTP path
                // and host 0 from CheckHost.
                foreach (string entry in new string[] { "Check [ok] OK 200", "Check [error] FAILED 500", "Check [nomatch] NoMatch 200",
                                                        "Check [dead] FAILED -1", "Check [host] OK 0", "Check Completed." })
                {
                    Assert.Contains(entry, log);
                }
                Assert.True(File.Exists(Path.Combine(ServiceRun.Logs, "old.log.bak")));
                // One line per site after one round; only the failing 500 site is expected in
                // notifymsg.log.
                Assert.Equal(5, File.ReadAllLines(Path.Combine(ServiceRun.Logs, "SiteMonitorE.log")).Length);
                Assert.Contains("FAILED 500", File.ReadAllText(Path.Combine(ServiceRun.Logs, "notifymsg.log")));
                Assert.Equal(5, CurrentStatus.Load(Path.Combine(ServiceRun.Data, "currentstatus.xml")).Count);
                Assert.Equal(WebCheckResult.NoMatch, status.GetStatus().Single(s => s.FriendlyName == "nomatch").wcr);
                // Only Positive sites are listed, in site-list order; nomatch is left out.
                Assert.Equal(new string[] { "ok", "host" }, status.GetLastOKStatus().Select(s => s.FriendlyName));

                // Preferences change on disk between rounds, so the second Tick must reread
                // smeconfig.xml; per-site CSV logs then give five files whose lines begin with the
                // current year.
                Preferences p = Preferences.Load(Path.Combine(ServiceRun.Data, "smeconfig.xml"));
                p.individualLog = true;
                p.csvLogs = true;
                Preferences.Save(Path.Combine(ServiceRun.Data, "smeconfig.xml"), p);
                service.Tick();
                Assert.StartsWith(DateTime.Now.Year + "-", File.ReadAllText(Path.Combine(ServiceRun.Logs, "ok.csv")));
                Assert.Equal(5, Directory.GetFiles(ServiceRun.Logs, "*.csv").Length);
            }
            open.Stop();
        }

        /// <summary>
        /// No Tick here: the service itself must notice a URL written to mycheck.txt, check the
        /// site with that URL and write mycheck.txt.res; writing "ALL" starts a full round.
        /// </summary>
        [Fact]
        public void OnDemandCheckWritesItsResult()
        {
            TcpListener open = new TcpListener(IPAddress.Loopback, 0);
            open.Start();
            using (TestServer web = new TestServer())
            using (ServiceRun service = new ServiceRun(null, Sites(web, open)))
            {
                string check = Path.Combine(ServiceRun.Data, "mycheck.txt");
                File.WriteAllText(check, web.Url("/ok"));
                string result = WaitFor(check + ".res");
                Assert.StartsWith("Result for ok \"" + web.Url("/ok") + "\" [Positive] in ", result);
                Assert.Equal(WebCheckResult.Positive, service.Status().GetStatus().Single(s => s.FriendlyName == "ok").wcr);

                File.WriteAllText(check, "ALL");
                // Polls about 10 s for the round to finish; the loop never fails by itself, the
                // assertion after it does.
                for (int i = 0; i < 100 && !ServiceRun.ActivityText().Contains("Check Completed."); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Contains("Check [host] OK 0", ServiceRun.ActivityText());
            }
            open.Stop();
        }

        /// <summary>
        /// Polls up to 100 × 100 ms; if the file never appears, ReadAllText throws and the test
        /// fails there.
        /// </summary>
        private static string WaitFor(string file)
        {
            for (int i = 0; i < 100 && !File.Exists(file); i++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllText(file);
        }

        /// <summary>
        /// The trial start is kept in HKLM; the test backdates it 31 days for one round and
        /// restores the saved value in finally so later tests see a live trial. The unlock key is
        /// refused because the KeyDE stub's CheckKey always returns false.
        /// </summary>
        [Fact]
        public void ExpiredTrialChecksNothingAndAKeyIsRefused()
        {
            string key = @"HKEY_LOCAL_MACHINE\" + Trial.KeyName;
            Trial.SetTrial();
            object started = Registry.GetValue(key, Trial.ValueName, null);
            using (TestServer web = new TestServer())
            using (ServiceRun service = new ServiceRun(new Preferences { unlock = "ABCDE-FGHIJ-KLMNO" }, Sites(web, new TcpListener(IPAddress.Loopback, 0))))
            {
                Assert.Contains("Trial Version - ", ServiceRun.ActivityText());
                try
                {
                    Registry.SetValue(key, Trial.ValueName, DateTime.Now.AddDays(-31).Ticks.ToString());
                    service.Tick();
                }
                finally
                {
                    Registry.SetValue(key, Trial.ValueName, started);
                }
                Assert.Contains("Trial Version Expired!", ServiceRun.ActivityText());
                Assert.DoesNotContain("Check [", ServiceRun.ActivityText());
                // No request at all reached the web server, showing the expired trial skipped the
                // whole round.
                Assert.Empty(web.Requests);
            }
        }

        /// <summary>
        /// sitemonitor.test is never resolved: the request goes to the TestServer acting as proxy,
        /// whose request line carries the absolute URL.
        /// </summary>
        [Fact]
        public void CheckGoesThroughTheProxy()
        {
            using (TestServer proxy = new TestServer())
            {
                proxy.Page("/page", 200, "through the proxy");
                urllist sites = new urllist();
                ServiceRun.AddSite(sites, "proxied", "http://sitemonitor.test/page", "proxy");
                using (ServiceRun service = new ServiceRun(new Preferences { useProxy = true, proxyAddress = "127.0.0.1", proxyPort = proxy.Port }, sites))
                {
                    service.Tick();
                    Assert.Contains("Check [proxied] OK 200", ServiceRun.ActivityText());
                    Assert.Contains(proxy.Requests, r => r.StartsWith("GET http://sitemonitor.test:"));
                }
            }
        }
    }
}
