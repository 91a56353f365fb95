/*
 * Holds the web and service ports and the host, and loads and saves them as XML. Every new
 * instance first takes free loopback ports, and values from a loaded file then replace them.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// Data/portconfig.xml: the web interface's port and the port and host of the WCF services.
    /// </summary>
    public class PortConf
    {
        public int WebPort = FreePort();
        public int RemotingPort = FreePort();
        public string Host = "localhost";

        public string GetHost()
        {
            return string.IsNullOrEmpty(Host) ? "localhost" : Host;
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick a free port. The listener stops at once, so the number
            // is known to be free only at that moment.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static PortConf Load(string file)
        {
            using (StreamReader sr = new StreamReader(file))
            {
                return (PortConf)new XmlSerializer(typeof(PortConf)).Deserialize(sr);
            }
        }

        public static void Save(string file, PortConf conf)
        {
            // Creating the folder first lets a save into a new data directory succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (StreamWriter sw = new StreamWriter(file))
            {
                new XmlSerializer(typeof(PortConf)).Serialize(sw, conf);
            }
        }
    }
}
