// Stand-in for the Cassini web server library (only the members SiteMonitor Enterprise calls),
// written for this project.
using System.IO;
using System.Web.Hosting;

namespace Cassini
{
    public class WorkerRequest : SimpleWorkerRequest
    {
        public int Status = 200;

        public WorkerRequest(string page, string query, TextWriter output)
            : base(page, query, output)
        {
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Status = statusCode;
        }
    }
}
