/*
 * Pairs a service object with the WCF ServiceHost publishing it; only the ServiceHost can be
 * replaced later.
 */
using System.ServiceModel;

namespace SiteMonitorEnterprise
{
    public class HostContainer
    {
        public IWCFHost Host { get; private set; }

        public ServiceHost WCFHost { get; set; }

        public HostContainer(IWCFHost host, ServiceHost wcfHost)
        {
            Host = host;
            WCFHost = wcfHost;
        }
    }
}
