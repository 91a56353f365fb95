/*
 * Outcome of a site check; Never, the first member, is the default value.
 */
namespace SiteMonitorE.Common
{
    public enum WebCheckResult
    {
        Never,
        Positive,
        Negative,
        NoMatch
    }
}
