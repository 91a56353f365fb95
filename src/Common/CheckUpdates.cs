using System.Configuration;
using System.Globalization;
using System.Net;

namespace SiteMonitorE.Common
{
    public static class CheckUpdates
    {
        public static string url_checkversionS = ConfigurationManager.AppSettings["checkUpdatesUrl"];

        /// <summary>
        /// True when the version number served at url is newer than current; no url, no check.
        /// </summary>
        public static bool CheckUpdate(double current, string url, bool fullVersion, out double newest)
        {
            newest = current;
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            using (WebClient web = new WebClient())
            {
                newest = double.Parse(web.DownloadString(url).Trim(), CultureInfo.InvariantCulture);
            }
            return newest > current;
        }
    }
}
