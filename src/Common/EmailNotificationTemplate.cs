/*
 * Builds the subject and body of a notification email from composite format strings. Built-in
 * defaults apply unless override files exist in the data folder. The constructor chooses the
 * templates once, and both Get methods then fill the same six placeholders in the same order.
 */
using System;
using System.IO;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// The notification email's subject and body: Data/emailsubject.txt and Data/emailbody.txt when present.
    /// {0} date, {1} site name, {2} url, {3} result, {4} "is down" / "is up again", {5} group.
    /// </summary>
    public class EmailNotificationTemplate
    {
        /// <summary>
        /// Readonly fields may still be replaced in the constructor, which is how file contents
        /// override these defaults.
        /// </summary>
        private readonly string subject = "SiteMonitor: {1} {4}";
        private readonly string message = "{1} ({2}) {4}: {3}\r\nGroup: {5}\r\nDate: {0}\r\n\r\nSiteMonitor Enterprise";

        public EmailNotificationTemplate(string dataPath)
        {
            string file = Path.Combine(dataPath, "emailsubject.txt");
            if (File.Exists(file))
            {
                // The whole file becomes the template, so braces other than valid placeholders
                // make string.Format throw later.
                subject = File.ReadAllText(file);
            }
            file = Path.Combine(dataPath, "emailbody.txt");
            if (File.Exists(file))
            {
                message = File.ReadAllText(file);
            }
        }

        public string GetSubjectText(DateTime date, string name, string url, WebCheckResult wcr, string snippet, string group)
        {
            // Trim drops surrounding whitespace, such as a newline at the end of the subject file;
            // the body is not trimmed.
            return string.Format(subject, date, name, url, wcr, snippet, group).Trim();
        }

        public string GetMessageText(DateTime date, string name, string url, WebCheckResult wcr, string snippet, string group)
        {
            return string.Format(message, date, name, url, wcr, snippet, group);
        }
    }
}
