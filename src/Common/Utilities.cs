/*
 * Shared helpers for tolerant column reads from DataRow objects and for SMTP sending. Both
 * SendEmail overloads call Send. Send picks the default port by overload, 25 without login and 587
 * with it, lets host:port override that port, and reports a failure as false plus the exception
 * message instead of throwing.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Mail;

namespace SiteMonitorE.Common
{
    public static class Utilities
    {
        /// <summary>
        /// A new Data/SME_sites.xml.
        /// </summary>
        public const string constDS =
@"<?xml version=""1.0"" standalone=""yes""?>
<urllist>
  <site>
    <name>dummy</name>
    <url>dummy</url>
    <enabled>false</enabled>
  </site>
</urllist>
";

        /// <summary>
        /// A missing column or DBNull gives an empty string, so rows from files without that column
        /// still read.
        /// </summary>
        public static string _readStringDR(DataRow dr, string col)
        {
            if (!dr.Table.Columns.Contains(col) || dr[col] == DBNull.Value)
            {
                return string.Empty;
            }
            return dr[col].ToString();
        }

        /// <summary>
        /// A missing column or DBNull reads as false. Other values go through Convert.ToBoolean,
        /// which throws on text other than true or false.
        /// </summary>
        public static bool _readBooleanDR(DataRow dr, string col)
        {
            if (!dr.Table.Columns.Contains(col) || dr[col] == DBNull.Value)
            {
                return false;
            }
            return Convert.ToBoolean(dr[col]);
        }

        /// <summary>
        /// Port 25 without login; smtpServer is host or host:port.
        /// </summary>
        public static bool SendEmail(string message, string smtpServer, string to, string from, string subject, out string exp)
        {
            return Send(message, smtpServer, 25, to, from, null, null, subject, false, out exp);
        }

        /// <summary>
        /// Port 587 with login; smtpServer is host or host:port.
        /// </summary>
        public static bool SendEmail(string message, string smtpServer, string to, string from, string user, string pass,
                                     string subject, bool ssl, out string exp)
        {
            return Send(message, smtpServer, 587, to, from, user, pass, subject, ssl, out exp);
        }

        private static bool Send(string message, string smtpServer, int port, string to, string from, string user, string pass,
                                 string subject, bool ssl, out string exp)
        {
            // exp starts empty, so a successful send leaves no message.
            exp = string.Empty;
            try
            {
                string host = smtpServer;
                // Only a colon after the first character splits off a port: host:2525 connects to
                // host on port 2525. A non-numeric port throws and ends in the catch below.
                int colon = smtpServer.LastIndexOf(':');
                if (colon > 0)
                {
                    host = smtpServer.Substring(0, colon);
                    port = Convert.ToInt32(smtpServer.Substring(colon + 1));
                }

                using (MailMessage mail = new MailMessage())
                using (SmtpClient smtp = new SmtpClient(host, port))
                {
                    mail.From = new MailAddress(from);
                    // Addresses may be separated by semicolons or commas; empty pieces from
                    // doubled or trailing separators are dropped.
                    foreach (string addr in to.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        mail.To.Add(addr.Trim());
                    }
                    mail.Subject = subject;
                    mail.Body = message;

                    smtp.EnableSsl = ssl;
                    // The port-25 overload passes null here, so it sends without credentials.
                    if (user != null)
                    {
                        smtp.Credentials = new NetworkCredential(user, pass);
                    }
                    smtp.Send(mail);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, from address parsing to the SMTP exchange, ends here with its
                // message in exp.
                exp = ex.Message;
                return false;
            }
        }
    }
}
