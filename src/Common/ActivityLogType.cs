/*
 * Severity written into each entry by ActivityLog.WriteEntry.
 */
namespace SiteMonitorE.Common
{
    public enum ActivityLogType
    {
        Normal,
        Important,
        Failure
    }
}
