/*
 * Email sending modes, stored as int values in Preferences.emailporto.
 */
namespace SiteMonitorE.Common
{
    public enum EmailPorto
    {
        Port25,
        Port587,
        Gmail
    }
}
