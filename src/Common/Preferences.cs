/*
 * Holds every service setting as public fields with defaults and maps them to an XML file through
 * XmlSerializer. Load returns the defaults when the file is missing. LoadWithRetry wraps Load for
 * a file that another process may be writing, and Save writes the whole object back.
 * GetProxySettings turns the proxy fields into a ProxySettings object or null.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// Data/smeconfig.xml: the service's settings.
    /// </summary>
    [Serializable]
    public class Preferences
    {
        public string logFolder;
        public bool individualLog = false;
        public bool csvLogs = false;
        public int truncate = 0;                    // MB, 0 keeps the logs whole
        public string unlock;
        public string uiCulture;

        public int timeout = 30;                    // seconds
        public int tcptimeout = 10;                 // seconds
        public string customHttpHeaders;            // "Name: value" lines
        public bool HttpsProtSsl3 = false;
        public bool HttpsProtTls = false;
        public bool HttpsProtTls11 = false;
        public bool HttpsProtTls12 = false;

        public bool useProxy = false;
        public string proxyAddress;
        public int proxyPort = 8080;
        public string proxyUser;
        public string proxyPassword;

        public int failureAfter = 1;
        public bool beepFailure = false;
        public string exec;
        public string soundFail;
        public int soundFailRepeat = 1;
        public string soundRecover;
        public int soundRecoverRepeat = 1;

        /// <summary>
        /// Holds the int value of an EmailPorto member, Port25 by default.
        /// </summary>
        public int emailporto = (int)EmailPorto.Port25;
        public string smtpServer;                   // host, or host:port
        public string emailAddrFrom;
        public string emailAddrTo;                  // addresses split on ';' or ','
        public string emailuser;
        public string emailpass;                    // EncDec.encrypt
        public bool emailssl = false;
        public bool oneFailureEmail = false;
        public int oneFailureEmailReset = 10;
        public bool onReSuccessEmail = true;

        public bool sms = false;
        public string smsTo;                        // numbers split on ';'
        public string smsGatewayUrl;                // {0} the number, {1} the message
        public bool onReSuccessSMS = true;

        public static Preferences Load(string file)
        {
            if (!File.Exists(file))
            {
                return new Preferences();
            }

            // Sharing ReadWrite lets the read work while another process has the file open for
            // writing.
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return (Preferences)new XmlSerializer(typeof(Preferences)).Deserialize(fs);
            }
        }

        public static Preferences LoadWithRetry(string file)
        {
            // Makes up to five attempts. After failures one to four it waits 500 ms and tries
            // again, and the fifth IOException is rethrown, so a caller waits about two seconds at
            // most.
            for (int i = 1; ; i++)
            {
                // Only IOException is retried; malformed XML makes XmlSerializer throw
                // InvalidOperationException at once.
                try
                {
                    return Load(file);
                }
                catch (IOException)
                {
                    if (i >= 5)
                    {
                        throw;
                    }
                    Thread.Sleep(500);
                }
            }
        }

        public static void Save(string file, Preferences p)
        {
            // StreamWriter overwrites the file, so every field is written again in full.
            using (StreamWriter sw = new StreamWriter(file))
            {
                new XmlSerializer(typeof(Preferences)).Serialize(sw, p);
            }
        }

        public static ProxySettings GetProxySettings(Preferences p)
        {
            // Callers get null when the proxy is off, not an object with empty fields.
            if (!p.useProxy)
            {
                return null;
            }
            return new ProxySettings(p.proxyAddress, p.proxyPort, p.proxyUser, p.proxyPassword);
        }
    }
}
