/*
 * WCF service that hands out the sites file as raw XML and replaces it with XML from a client. The
 * client XML is written only if it parses into a urllist with at least one row. Start sets the
 * path under dir/Data and must run before the calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using SiteMonitorE.Common;

namespace SiteMonitorEnterprise
{
    /// <summary>
    /// "UrlDS": the sites of Data/SME_sites.xml, as urllist XML text.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CUrlDS : ICUrlDS, IWCFHost
    {
        /// <summary>
        /// Static and shared by all instances. Null or empty leaves the thread culture unchanged
        /// while parsing and writing.
        /// </summary>
        public static string uiCulture;
        private string file;

        public string Name
        {
            get { return "UrlDS"; }
        }

        public Type WCFContract
        {
            get { return typeof(ICUrlDS); }
        }

        public void Start(string dir)
        {
            file = Path.Combine(Path.Combine(dir, "Data"), "SME_sites.xml");
        }

        public void Stop()
        {
        }

        public string GetUrlDS()
        {
            return File.ReadAllText(file);
        }

        public bool SaveUrlDS(string xml)
        {
            using (SwapCulture.Swap(uiCulture))
            {
                urllist ds = new urllist();
                try
                {
                    // Parse errors are logged and answered with false, leaving the file untouched.
                    ds.ReadXml(new StringReader(xml));
                }
                catch (Exception e)
                {
                    Trace.WriteLine("error:SaveUrlDS: " + e.Message);
                    return false;
                }
                // An empty site list is refused, so this path never writes a file without sites.
                if (ds.Tables[0].Rows.Count == 0)
                {
                    return false;
                }
                // The file is rewritten from the parsed dataset, not from the client's text.
                ds.WriteXml(file);
                return true;
            }
        }
    }
}
