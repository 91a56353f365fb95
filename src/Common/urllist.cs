/*
 * Defines the schema of the site list XML: a dataset named urllist with one table, site, holding
 * string columns for text settings, bool flags and an int interval.
 */
using System;
using System.Data;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// The sites to check (Data/SME_sites.xml): one row a site or host.
    /// </summary>
    public class urllist : DataSet
    {
        public urllist()
        {
            DataSetName = "urllist";
            DataTable t = Tables.Add("site");
            foreach (string col in new string[] { "name", "url", "txt", "group", "scmatch", "euser", "epass", "verb",
                                                  "contenttype", "headers", "senddata", "emailadditional", "smsadditional" })
            {
                t.Columns.Add(col, typeof(string));
            }
            foreach (string col in new string[] { "enabled", "ecred", "email", "sms" })
            {
                // Only enabled defaults to true. ecred, email and sms default to false for rows
                // that leave them out.
                t.Columns.Add(col, typeof(bool)).DefaultValue = col == "enabled";
            }
            t.Columns.Add("interval", typeof(int)).DefaultValue = 0;    // minutes, 0 every round
        }
    }
}
