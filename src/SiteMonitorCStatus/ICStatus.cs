using System.ServiceModel;
using SiteMonitorE.Common;

namespace SiteMonitorEnterprise.SiteMonitorCStatus
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(ConfigurationName="SiteMonitorCStatus.ICStatus")]
    public interface ICStatus
    {
        [OperationContract(Action="http://tempuri.org/ICStatus/AddStatus", ReplyAction="http://tempuri.org/ICStatus/AddStatusResponse")]
        void AddStatus(CurrentStatus cs);

        [OperationContract(Action="http://tempuri.org/ICStatus/GetStatus", ReplyAction="http://tempuri.org/ICStatus/GetStatusResponse")]
        CurrentStatus[] GetStatus();

        [OperationContract(Action="http://tempuri.org/ICStatus/GetLastOKStatus", ReplyAction="http://tempuri.org/ICStatus/GetLastOKStatusResponse")]
        CurrentStatus[] GetLastOKStatus();

        [OperationContract(Action="http://tempuri.org/ICStatus/RemoveStatus", ReplyAction="http://tempuri.org/ICStatus/RemoveStatusResponse")]
        bool RemoveStatus(string url);

        [OperationContract(Action="http://tempuri.org/ICStatus/GetReportsAvailable", ReplyAction="http://tempuri.org/ICStatus/GetReportsAvailableResponse")]
        string[] GetReportsAvailable();

        [OperationContract(Action="http://tempuri.org/ICStatus/GetReportLines", ReplyAction="http://tempuri.org/ICStatus/GetReportLinesResponse")]
        ReportLine[] GetReportLines(string name, int start, int end);

        [OperationContract(Action="http://tempuri.org/ICStatus/SetLogsFolder", ReplyAction="http://tempuri.org/ICStatus/SetLogsFolderResponse")]
        void SetLogsFolder(string path);

        [OperationContract(Action="http://tempuri.org/ICStatus/GetActivityLog", ReplyAction="http://tempuri.org/ICStatus/GetActivityLogResponse")]
        string[] GetActivityLog();

        [OperationContract(Action="http://tempuri.org/ICStatus/Test", ReplyAction="http://tempuri.org/ICStatus/TestResponse")]
        bool Test();
    }

}
