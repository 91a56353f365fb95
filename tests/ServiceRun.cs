/*
 * Subclasses the service so tests can call its protected OnStart and OnStop and reach its private
 * timer worker. Every run deletes and rewrites the same Data and Logs folders, so parallel tests
 * are disabled for the assembly.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using SiteMonitorE.Common;
using SiteMonitorEnterprise.SiteMonitorCStatus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SiteMonitorEnterprise.Tests
{
    /// <summary>
    /// The service started as its host starts it (OnStart), on new Data and Logs folders next to
    /// SiteMonitorEnterprise.exe, with its own ports; Dispose stops it (OnStop).
    /// </summary>
    public class ServiceRun : SiteMonitorEnterpriseService, IDisposable
    {
        /// <summary>
        /// Next to the service assembly, where the started service reads its files.
        /// </summary>
        public static readonly string Dir = Path.GetDirectoryName(typeof(SiteMonitorEnterpriseService).Assembly.Location);
        public static readonly string Data = Path.Combine(Dir, "Data");
        public static readonly string Logs = Path.Combine(Dir, "Logs");
        public readonly PortConf Ports = new PortConf();

        public ServiceRun(Preferences p = null, urllist sites = null)
        {
            // Removes folders from any earlier run; with no preferences or sites given, the
            // service is expected to create default files itself.
            foreach (string d in new string[] { Data, Logs })
            {
                if (Directory.Exists(d))
                {
                    Directory.Delete(d, true);
                }
            }
            PortConf.Save(Path.Combine(Data, "portconfig.xml"), Ports);
            if (p != null)
            {
                Preferences.Save(Path.Combine(Data, "smeconfig.xml"), p);
            }
            if (sites != null)
            {
                sites.WriteXml(Path.Combine(Data, "SME_sites.xml"));
            }
            OnStart(null);
        }

        public static DataRow AddSite(urllist sites, string name, string url, string txt = null)
        {
            // Adds by column position (name, url, text); the other columns take their defaults, so
            // this depends on the column order of the first table.
            return sites.Tables[0].Rows.Add(name, url, txt);
        }

        /// <summary>
        /// One round of the service's timer.
        /// </summary>
        public void Tick()
        {
            // Reads the private field "p" by reflection; if that field is renamed, GetField
            // returns null and Tick throws NullReferenceException.
            SitesWork work = (SitesWork)typeof(SiteMonitorEnterpriseService).GetField("p", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            work.Tick(null);
        }

        public static string ActivityText()
        {
            // FileShare.ReadWrite lets the log be read while the service holds it open for
            // writing.
            using (StreamReader sr = new StreamReader(new FileStream(Path.Combine(Logs, "activity.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return sr.ReadToEnd();
            }
        }

        public string Endpoint(string name)
        {
            return "http://localhost:" + Ports.RemotingPort + "/" + name;
        }

        public CStatusClient Status()
        {
            return new CStatusClient(new WSHttpBinding(SecurityMode.None), new EndpointAddress(Endpoint("Status")));
        }

        public T Channel<T>(string name)
        {
            return ChannelFactory<T>.CreateChannel(new WSHttpBinding(SecurityMode.None), new EndpointAddress(Endpoint(name)));
        }

        /// <summary>
        /// Because ServiceRun lists IDisposable itself, using blocks call this method, which runs
        /// OnStop, not the inherited Component.Dispose.
        /// </summary>
        public new void Dispose()
        {
            OnStop();
        }
    }
}
