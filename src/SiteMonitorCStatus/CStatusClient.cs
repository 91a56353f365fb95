using System.ServiceModel;
using SiteMonitorE.Common;

namespace SiteMonitorEnterprise.SiteMonitorCStatus
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class CStatusClient : System.ServiceModel.ClientBase<ICStatus>, ICStatus
    {

        public CStatusClient()
        {
        }

        public CStatusClient(string endpointConfigurationName) :
            base(endpointConfigurationName)
        {
        }

        public CStatusClient(string endpointConfigurationName, string remoteAddress) :
            base(endpointConfigurationName, remoteAddress)
        {
        }

        public CStatusClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
            base(endpointConfigurationName, remoteAddress)
        {
        }

        public CStatusClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
            base(binding, remoteAddress)
        {
        }

        public void AddStatus(CurrentStatus cs)
        {
            base.Channel.AddStatus(cs);
        }

        public CurrentStatus[] GetStatus()
        {
            return base.Channel.GetStatus();
        }

        public CurrentStatus[] GetLastOKStatus()
        {
            return base.Channel.GetLastOKStatus();
        }

        public bool RemoveStatus(string url)
        {
            return base.Channel.RemoveStatus(url);
        }

        public string[] GetReportsAvailable()
        {
            return base.Channel.GetReportsAvailable();
        }

        public ReportLine[] GetReportLines(string name, int start, int end)
        {
            return base.Channel.GetReportLines(name, start, end);
        }

        public void SetLogsFolder(string path)
        {
            base.Channel.SetLogsFolder(path);
        }

        public string[] GetActivityLog()
        {
            return base.Channel.GetActivityLog();
        }

        public bool Test()
        {
            return base.Channel.Test();
        }
    }
}
