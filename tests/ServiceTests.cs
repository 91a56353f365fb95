/*
 * Checks the service's lifecycle and its WCF configuration services: start publishes the status,
 * config and site-list endpoints and the web page, stop closes them, and preferences and sites
 * saved over WCF are used by later rounds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using SiteMonitorE.Common;
using Xunit;

namespace SiteMonitorEnterprise.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartPublishesTheServicesAndStopClosesThem()
        {
            // Started with no preferences or sites, so the asserts below show the service writes
            // default files.
            ServiceRun service = new ServiceRun();
            try
            {
                foreach (string f in new string[] { "portconfig.xml", "smeconfig.xml", "SME_sites.xml" })
                {
                    Assert.True(File.Exists(Path.Combine(ServiceRun.Data, f)), f);
                }
                string[] log = ServiceRun.ActivityText().Split('\n');
                // The first activity line ends with the start message and version, the second
                // carries the trial notice.
                Assert.EndsWith("SiteMonitor Enterprise Service Started v3.81", log[0].Trim());
                Assert.Contains("Trial Version - ", log[1]);

                Assert.True(service.Status().Test());
                using (WebClient web = new WebClient())
                {
                    Assert.Contains("wsdl", web.DownloadString(service.Endpoint("Config") + "?wsdl"));
                    Assert.Contains("wsdl", web.DownloadString(service.Endpoint("UrlDS") + "?wsdl"));
                    // The ping page is served by the web server on WebPort under /SiteMonitor.
                    Assert.Equal("pong", web.DownloadString("http://localhost:" + service.Ports.WebPort + "/SiteMonitor/ping.aspx").Trim());
                }
            }
            finally
            {
                service.Dispose();
            }
            Assert.Contains("SiteMonitor Enterprise Service Stopped.", ServiceRun.ActivityText());
            // After OnStop the status endpoint is closed, so a call throws.
            Assert.ThrowsAny<Exception>(() => service.Status().Test());
        }

        [Fact]
        public void ConfigAndSitesRoundTripOverWcf()
        {
            using (TestServer web = new TestServer())
            using (ServiceRun service = new ServiceRun())
            {
                web.Page("/ok", 200, "fine");
                ICConfig config = service.Channel<ICConfig>("Config");
                Preferences p = config.GetPreferences();
                Assert.Equal(ServiceRun.Logs, p.logFolder);
                p.csvLogs = true;
                config.SavePreferences(p);
                Assert.True(config.GetPreferences().csvLogs);

                ICUrlDS urlds = service.Channel<ICUrlDS>("UrlDS");
                urllist sites = new urllist();
                sites.ReadXml(new StringReader(urlds.GetUrlDS()));
                ServiceRun.AddSite(sites, "saved", web.Url("/ok"));
                Assert.True(urlds.SaveUrlDS(sites.GetXml()));
                // Well-formed XML that is not a site list and text that is not XML are both
                // refused with false.
                Assert.False(urlds.SaveUrlDS("<html>not a site list</html>"));
                Assert.False(urlds.SaveUrlDS("not xml"));

                // The newly saved site is expected to be checked within two rounds; csvLogs
                // without individualLog gives one shared SiteMonitorE.csv.
                service.Tick();
                service.Tick();
                Assert.Contains("Check [saved] OK 200", ServiceRun.ActivityText());
                Assert.True(File.Exists(Path.Combine(ServiceRun.Logs, "SiteMonitorE.csv")));
            }
        }
    }
}
