/*
 * WCF service that reads and saves the preferences file under dir/Data. One instance serves every
 * call, and Start must run first because it sets the path that both operations use.
 */
using System;
using System.IO;
using System.ServiceModel;
using SiteMonitorE.Common;

namespace SiteMonitorEnterprise
{
    /// <summary>
    /// "Config": the settings of Data/smeconfig.xml.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CConfig : ICConfig, IWCFHost
    {
        private string file;

        public string Name
        {
            get { return "Config"; }
        }

        public Type WCFContract
        {
            get { return typeof(ICConfig); }
        }

        public void Start(string dir)
        {
            file = Path.Combine(Path.Combine(dir, "Data"), "smeconfig.xml");
        }

        public void Stop()
        {
        }

        public Preferences GetPreferences()
        {
            // The retry lets a read succeed after a short wait when another process briefly holds
            // the file.
            return Preferences.LoadWithRetry(file);
        }

        public void SavePreferences(Preferences p)
        {
            Preferences.Save(file, p);
        }
    }
}
