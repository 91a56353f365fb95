using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using SiteMonitorE.Common;

namespace SiteMonitorEnterprise.Tests
{
    /// <summary>
    /// A web server on 127.0.0.1 for the tests (sites, SMS gateway, update server, proxy): answers each path
    /// with the status and body set for it, 404 otherwise, and keeps "METHOD url X-Check body" of each request.
    /// </summary>
    public class TestServer : IDisposable
    {
        public readonly int Port = new PortConf().WebPort;
        /// <summary>
        /// Both collections are written from listener callbacks on other threads, so this class
        /// locks each one while using it.
        /// </summary>
        public readonly Dictionary<string, KeyValuePair<int, string>> Pages = new Dictionary<string, KeyValuePair<int, string>>();
        public readonly List<string> Requests = new List<string>();
        private readonly HttpListener listener = new HttpListener();

        public TestServer()
        {
            listener.Prefixes.Add("http://*:" + Port + "/");
            listener.Start();
            // This starts the first asynchronous accept, and Serve schedules each later one.
            listener.BeginGetContext(Serve, null);
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        public void Page(string path, int status, string body)
        {
            lock (Pages)
            {
                Pages[path] = new KeyValuePair<int, string>(status, body);
            }
        }

        private void Serve(IAsyncResult ar)
        {
            HttpListenerContext c;
            try
            {
                c = listener.EndGetContext(ar);
                // The next accept is queued before this request is handled, so further requests
                // are taken while this one is served. Once the listener is closed, EndGetContext
                // throws and the loop ends here.
                listener.BeginGetContext(Serve, null);
            }
            catch (Exception)
            {
                return;
            }
            string sent = new StreamReader(c.Request.InputStream).ReadToEnd();
            lock (Requests)
            {
                // A missing X-Check header or an empty body leaves its field empty between the
                // spaces.
                Requests.Add(c.Request.HttpMethod + " " + c.Request.Url + " " + c.Request.Headers["X-Check"] + " " + sent);
            }
            KeyValuePair<int, string> page;
            lock (Pages)
            {
                // The lookup uses AbsolutePath, so a query string does not change which page is
                // served.
                if (!Pages.TryGetValue(c.Request.Url.AbsolutePath, out page))
                {
                    page = new KeyValuePair<int, string>(404, "not found");
                }
            }
            byte[] body = Encoding.UTF8.GetBytes(page.Value);
            c.Response.StatusCode = page.Key;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
