using System;

namespace SiteMonitorEnterprise
{
    /// <summary>
    /// A service that the Windows service publishes over WCF at http://host:RemotingPort/Name.
    /// </summary>
    public interface IWCFHost
    {
        string Name { get; }

        Type WCFContract { get; }

        void Start(string dir);

        void Stop();
    }
}
