using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SiteMonitorE.Common
{
    public static class SiteCheck
    {
        /// <summary>
        /// Seconds, multiplied by 1000 where used, since HttpWebRequest.Timeout and WaitOne take
        /// milliseconds; both fields are static, so a change applies to every later check in the
        /// process.
        /// </summary>
        public static int HttpTimeout = 30;     // seconds
        public static int TcpTimeout = 10;      // seconds
        /// <summary>
        /// Culture name applied by SwapCulture around each check; null or empty keeps the thread's
        /// culture. It affects the culture-sensitive text search below.
        /// </summary>
        public static string uiCulture;

        /// <summary>
        /// Checks an http/https url, or a "host:port" by TCP connect.
        /// </summary>
        public static WebCheckResult CheckWebsiteHost(string url, string txt, ProxySettings proxySettings,
                                                      out TimeSpan response, out string description, out int statusCode,
                                                      bool ecred, string euser, string epass, string customHttpHeaders,
                                                      string statusCodeMatch, string verb, string contenttype,
                                                      string headers, string postdata)
        {
            // The using restores the earlier culture on every return, including the early
            // CheckHost branch.
            using (SwapCulture.Swap(uiCulture))
            {
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return CheckHost(url, out response, out description, out statusCode);
                }

                // Timing starts before the request is built, so the response time covers sending
                // post data and reading the full body; the finally below records it on failure
                // too.
                Stopwatch sw = Stopwatch.StartNew();
                string body = null;
                // -1 survives when no HTTP response arrives at all (refused connection, name
                // failure, timeout), which the logs show as "FAILED -1".
                statusCode = -1;
                description = string.Empty;
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Timeout = HttpTimeout * 1000;
                    // An explicit verb wins; otherwise post data picks POST, else GET. Example:
                    // verb "" and postdata "a=1" gives POST.
                    req.Method = string.IsNullOrEmpty(verb) ? (string.IsNullOrEmpty(postdata) ? "GET" : "POST") : verb;
                    if (!string.IsNullOrEmpty(contenttype))
                    {
                        req.ContentType = contenttype;
                    }
                    // Both header sources are joined and split on CR and LF; the empty pieces from
                    // CRLF pairs have no colon and are skipped. A later line replaces an earlier
                    // one of the same name, so headers set here override customHttpHeaders.
                    foreach (string line in (customHttpHeaders + "\n" + headers).Split('\r', '\n'))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0)
                        {
                            string name = line.Substring(0, colon).Trim();
                            string value = line.Substring(colon + 1).Trim();
                            // These restricted headers cannot be set through the Headers
                            // collection of an HttpWebRequest, which throws, so they go to
                            // properties; any other restricted name reaches the default branch,
                            // throws, and the outer catch makes the check Negative with that
                            // message.
                            switch (name.ToLowerInvariant())
                            {
                                case "user-agent":
                                    req.UserAgent = value;
                                    break;
                                case "accept":
                                    req.Accept = value;
                                    break;
                                case "referer":
                                    req.Referer = value;
                                    break;
                                // Set after the contenttype argument, so a Content-Type header
                                // line overrides it.
                                case "content-type":
                                    req.ContentType = value;
                                    break;
                                case "host":
                                    req.Host = value;
                                    break;
                                default:
                                    req.Headers[name] = value;
                                    break;
                            }
                        }
                    }
                    if (ecred)
                    {
                        req.Credentials = new NetworkCredential(euser, epass);
                    }
                    // With no settings the request keeps WebRequest's default proxy; proxy
                    // credentials are added only when a user name is given.
                    if (proxySettings != null)
                    {
                        WebProxy proxy = new WebProxy(proxySettings.Address, proxySettings.Port);
                        if (!string.IsNullOrEmpty(proxySettings.User))
                        {
                            proxy.Credentials = new NetworkCredential(proxySettings.User, proxySettings.Password);
                        }
                        req.Proxy = proxy;
                    }
                    if (!string.IsNullOrEmpty(postdata))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(postdata);
                        using (Stream rs = req.GetRequestStream())
                        {
                            rs.Write(data, 0, data.Length);
                        }
                    }

                    HttpWebResponse resp;
                    // A 4xx or 5xx reply raises WebException carrying the response; unwrapping it
                    // lets such replies be rated by status code like any other, so a 500 is read
                    // and then fails StatusMatches. Only when no response exists is the
                    // exception's message returned at once.
                    try
                    {
                        resp = (HttpWebResponse)req.GetResponse();
                    }
                    catch (WebException we)
                    {
                        resp = we.Response as HttpWebResponse;
                        if (resp == null)
                        {
                            description = we.Message;
                            return WebCheckResult.Negative;
                        }
                    }
                    using (resp)
                    {
                        statusCode = (int)resp.StatusCode;
                        description = resp.StatusDescription;
                        using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                        {
                            body = sr.ReadToEnd();
                        }
                    }
                }
                catch (Exception e)
                {
                    description = e.Message;
                    return WebCheckResult.Negative;
                }
                finally
                {
                    // Out parameters must be assigned on every path, including the returns inside
                    // the catches.
                    response = sw.Elapsed;
                }

                // Status is judged before the text, so a 500 page containing the wanted text is
                // still Negative.
                if (!StatusMatches(statusCode, statusCodeMatch))
                {
                    return WebCheckResult.Negative;
                }
                // An empty or null txt skips the search; otherwise the search is case-sensitive
                // under the swapped culture. NoMatch means an acceptable status with the text
                // missing.
                if (!string.IsNullOrEmpty(txt) && body.IndexOf(txt, StringComparison.CurrentCulture) < 0)
                {
                    return WebCheckResult.NoMatch;
                }
                return WebCheckResult.Positive;
            }
        }

        /// <summary>
        /// Without a list any 2xx or 3xx passes; else the status must be in the comma list.
        /// </summary>
        private static bool StatusMatches(int statusCode, string statusCodeMatch)
        {
            // Example: no list lets 200 to 399 pass, so 301 passes and 404 fails; with "200, 404"
            // the trimmed entries make 404 pass and 301 fail. Entries that are not numbers never
            // match.
            if (string.IsNullOrWhiteSpace(statusCodeMatch))
            {
                return statusCode >= 200 && statusCode < 400;
            }
            return statusCodeMatch.Split(',').Any(s => s.Trim() == statusCode.ToString());
        }

        /// <summary>
        /// Host checks always report status code 0 on success, shown as "OK 0" in the activity log.
        /// </summary>
        private static WebCheckResult CheckHost(string host, out TimeSpan response, out string description, out int statusCode)
        {
            Stopwatch sw = Stopwatch.StartNew();
            statusCode = 0;
            description = string.Empty;
            try
            {
                // Splitting at the last colon keeps any earlier colons in the host part; with no
                // colon, Substring(0, -1) throws and the check is Negative with that message, as
                // is a port that is not a number.
                int colon = host.LastIndexOf(':');
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult ar = tcp.BeginConnect(host.Substring(0, colon), Convert.ToInt32(host.Substring(colon + 1)), null, null);
                    // On timeout the check returns without EndConnect; disposing the TcpClient
                    // closes the pending socket. A refused connection surfaces from EndConnect and
                    // is caught as Negative.
                    if (!ar.AsyncWaitHandle.WaitOne(TcpTimeout * 1000))
                    {
                        description = "Timeout";
                        return WebCheckResult.Negative;
                    }
                    tcp.EndConnect(ar);
                    return WebCheckResult.Positive;
                }
            }
            catch (Exception e)
            {
                description = e.Message;
                return WebCheckResult.Negative;
            }
            finally
            {
                response = sw.Elapsed;
            }
        }
    }
}
