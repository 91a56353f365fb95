// Stand-in for the Cassini web server library (only the members SiteMonitor Enterprise calls),
// written for this project.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Hosting;

namespace Cassini
{
    public class Server
    {
        private string virtualPath;
        private string physicalPath;
        private HttpListener listener;
        private Host host;

        public Server(int port, string virtualPath, string physicalPath)
        {
            this.virtualPath = virtualPath;
            this.physicalPath = physicalPath;
            listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + virtualPath + "/");
        }

        public void Start()
        {
            listener.Start();
            host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), virtualPath, physicalPath);
            listener.BeginGetContext(OnContext, null);
        }

        public void Stop()
        {
            listener.Close();
            if (host != null)
                AppDomain.Unload(host.Domain());
            host = null;
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return;
            }

            StringWriter output = new StringWriter();
            try
            {
                string page = context.Request.Url.AbsolutePath.Substring(virtualPath.Length + 1);
                string query = context.Request.Url.Query.TrimStart('?');
                context.Response.StatusCode = host.ProcessRequest(page, query, output);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error:Web request failed " + ex.Message);
                context.Response.StatusCode = 500;
            }
            // Only the status and the page text reach the client in this stub, re-encoded as
            // UTF-8; response headers the page sets are dropped, unlike Cassini, which sends them.
            byte[] body = Encoding.UTF8.GetBytes(output.ToString());
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
