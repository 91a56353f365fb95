using System;
using System.Runtime.Serialization;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// One line of a site log: date, site name, result, response ms, status code.
    /// </summary>
    [DataContract]
    public class ReportLine
    {
        [DataMember] public DateTime Date;
        [DataMember] public string Name;
        [DataMember] public WebCheckResult Result;
        [DataMember] public double ResponseMs;
        [DataMember] public int StatusCode;
    }
}
