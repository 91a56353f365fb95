/*
 * Checks how CStatus keeps the latest result for each site, and how it lists and reads the report
 * files that SiteLog and ActivityLog write into a logs folder.
 */
using System.IO;
using System.Linq;
using SiteMonitorE.Common;
using Xunit;

namespace SiteMonitorEnterprise.Tests
{
    public class StatusTests
    {
        [Fact]
        public void StatusesAreKeptByUrlWithTheLastOkOne()
        {
            CStatus status = new CStatus();
            status.AddStatus(new CurrentStatus { URL = "http://a/", wcr = WebCheckResult.Positive, StatusCode = 200 });
            status.AddStatus(new CurrentStatus { URL = "http://A/", wcr = WebCheckResult.Negative, StatusCode = 500 });
            status.AddStatus(new CurrentStatus { URL = "http://b/", wcr = WebCheckResult.NoMatch });

            Assert.Equal(new int[] { 500, 0 }, status.GetStatus().Select(s => s.StatusCode));
            // The last Positive result for a site is kept apart, so its 200 survives the
            // replacement. Removing the URL drops it too, and a second removal returns false.
            Assert.Equal(200, status.GetLastOKStatus().Single().StatusCode);
            Assert.True(status.RemoveStatus("http://a/"));
            Assert.False(status.RemoveStatus("http://a/"));
            Assert.Equal("http://b/", status.GetStatus().Single().URL);
            Assert.Empty(status.GetLastOKStatus());
        }

        [Fact]
        public void ReportsAreTheSiteLogsReadLineByLine()
        {
            // The folder is emptied first so that files from earlier runs do not change the
            // expected report list.
            string logs = Path.Combine(Path.GetTempPath(), "sme-reports");
            if (Directory.Exists(logs))
            {
                Directory.Delete(logs, true);
            }
            Directory.CreateDirectory(logs);
            SiteLog.FolderPath = logs;
            using (SiteLog all = new SiteLog("SiteMonitorE", true, false))
            {
                all.Write("shop", WebCheckResult.Positive, 12.4, 200);
                all.Write("blog", WebCheckResult.Negative, 30, 500);
            }
            using (SiteLog one = new SiteLog("shop", true))
            {
                one.Write(WebCheckResult.NoMatch, 7, 200);
            }
            using (ActivityLog al = new ActivityLog(logs))
            {
                al.WriteEntry("Check Completed.", ActivityLogType.Normal);
            }
            File.WriteAllText(Path.Combine(logs, "notifymsg.log"), "x");

            CStatus status = new CStatus();
            // Start is called before the logs folder is pointed at the temporary directory.
            status.Start(ServiceRun.Dir);
            status.SetLogsFolder(logs);
            // Only the combined SiteMonitorE.log and the per-site shop.csv count as reports, and
            // the activity log and notifymsg.log are left out.
            Assert.Equal(new string[] { "SiteMonitorE.log", "shop.csv" }, status.GetReportsAvailable().OrderBy(n => n, System.StringComparer.Ordinal));
            ReportLine[] lines = status.GetReportLines("SiteMonitorE.log", 1, 10);
            Assert.Equal("blog", lines.Single().Name);
            Assert.Equal(WebCheckResult.Negative, lines[0].Result);
            Assert.Equal(500, lines[0].StatusCode);
            ReportLine csv = status.GetReportLines("shop.csv", 0, 1).Single();
            Assert.Equal(WebCheckResult.NoMatch, csv.Result);
            Assert.Equal(7, csv.ResponseMs);
            Assert.EndsWith("Check Completed.", status.GetActivityLog().Single());
        }
    }
}
