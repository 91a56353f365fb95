/*
 * Installer for installation tools: it registers the Windows service to start automatically under
 * the LocalSystem account.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SiteMonitorEnterprise
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            // LocalSystem gives the service rights such as writing under HKLM, which Trial needs.
            processInstaller.Account = ServiceAccount.LocalSystem;
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = "SiteMonitorEnterprise";
            serviceInstaller.DisplayName = "SiteMonitor Enterprise";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
