// Stand-in for the Cassini web server library (only the members SiteMonitor Enterprise calls),
// written for this project.
using System;
using System.IO;
using System.Web;

namespace Cassini
{
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public int ProcessRequest(string page, string query, TextWriter output)
        {
            WorkerRequest request = new WorkerRequest(page, query, output);
            HttpRuntime.ProcessRequest(request);
            return request.Status;
        }

        public AppDomain Domain()
        {
            return AppDomain.CurrentDomain;
        }
    }
}
