/*
 * Hosts the site-monitoring engine as a Windows service. OnStart loads or creates the port
 * configuration in the Data folder, starts three host objects and publishes each as a WCF endpoint
 * on the remoting port. It then starts the SitesWork engine, drives it from a timer, and
 * optionally serves the www folder through an embedded web server on the web port. The ports
 * object, the hosts list and the timer are shared state: initWCF reads the ports to rebuild every
 * endpoint, and pause, continue and stop all act through the timer. OnStop sets Stopped, then
 * stops the timer, engine, endpoints and web server in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.IO;
using System.ServiceProcess;
using System.Configuration;
using SiteMonitorE.Common;
using Cassini;

namespace SiteMonitorEnterprise
{
    public partial class SiteMonitorEnterpriseService : ServiceBase
    {
        /// <summary>
        /// Event log to which the "SiteMonitorEnterprise" source is bound when it has to be
        /// created.
        /// </summary>
        private const string sLog = "Application";
        /// <summary>
        /// Virtual path under which the web server serves the www folder.
        /// </summary>
        internal const string webvirtualpath = "/SiteMonitor";
        Timer t;
        /// <summary>
        /// Period in milliseconds between Tick calls; 30000 unless minimumCheckTimer overrides it.
        /// </summary>
        private readonly int timeout = 30 * 1000;
        private SitesWork p;
        /// <summary>
        /// Each container pairs a host object with the ServiceHost that publishes it; initWCF
        /// replaces that ServiceHost and stopWCF closes it.
        /// </summary>
        List<HostContainer> hosts = new List<HostContainer>();
        private PortConf ports;
        private Server cassini;
        /// <summary>
        /// Volatile so that reads on other threads see OnStop's write at once.
        /// </summary>
        internal volatile bool Stopped = false;

        public SiteMonitorEnterpriseService()
        {
            InitializeComponent();
            // Overrides the "Service1" set in InitializeComponent, and matches the registry key
            // that Program.Install edits.
            ServiceName = "SiteMonitorEnterprise";
            string s = ConfigurationManager.AppSettings["minimumCheckTimer"];
            // The setting is in milliseconds, so "60000" gives one Tick a minute. A non-numeric
            // value makes Convert.ToInt32 throw from the constructor.
            if (!string.IsNullOrWhiteSpace(s))
                timeout = Convert.ToInt32(s);
        }


        protected override void OnStart(string[] args)
        {
            Trace.WriteLine("info:Starting...");
            try
            {
                bool fail = false;
                // The source is created once and bound to the Application log; later starts reuse
                // it.
                if (!EventLog.SourceExists("SiteMonitorEnterprise"))
                {
                    EventLog.CreateEventSource("SiteMonitorEnterprise", sLog);
                }
                EventLog.Source = "SiteMonitorEnterprise";
                string dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string file = Path.Combine(Path.Combine(dir, "Data"), "portconfig.xml");
                try
                {
                    // A missing file is replaced by a default configuration that is saved to disk.
                    // A file that fails to load or save leaves the service on defaults instead of
                    // aborting the start.
                    if (File.Exists(file))
                    {
                        ports = PortConf.Load(file);
                    }
                    else
                    {
                        ports = new PortConf();
                        PortConf.Save(file, ports);
                    }

                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("Failed to Read Ports Configuration " + ex.Message, EventLogEntryType.Error);
                    Trace.WriteLine("warn:Failed to Read Ports Configuration  " + ex.Message);
                     ports = new PortConf();
                } 
                
                
                // Hosts are started with the program directory first and only then published by
                // initWCF.
                hosts.Add(new HostContainer(new CStatus(), null));
                hosts.Add(new HostContainer(new CConfig(), null));
                hosts.Add(new HostContainer(new CUrlDS(), null));
                foreach (HostContainer h in hosts)
                {
                    h.Host.Start(dir);
                }
                // Must follow the port loading above, because every endpoint address is built from
                // ports.
                initWCF();
                p = new SitesWork(EventLog, ports, this);
                p.Start();
                // Start runs before PreInit, and both finish before the timer exists, so no Tick
                // can reach the engine earlier.
                p.PreInit();

                // The first Tick comes 60 seconds after start and later ones every timeout
                // milliseconds; with the default that is at 60 s, 90 s, 120 s and so on.
                t = new Timer(this.p.Tick, null, 60000, timeout);
                bool startweb = true;
                // Only the exact string "false" disables the web interface; a missing key or any
                // other value leaves it on.
                if (ConfigurationManager.AppSettings["startWebInterface"] == "false")
                    startweb = false;
                if (startweb)
                {
                    try
                    {
                        string wwwroot = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "www");
                        cassini = new Server(ports.WebPort, webvirtualpath, wwwroot);
                        cassini.Start();
                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        EventLog.WriteEntry("Web Server Failed to Start - Port in Use? " + ex.Message, EventLogEntryType.Error);
                        cassini = null;
                        // Only web server failures set fail. They suppress the success entry but
                        // do not stop the monitoring that has already started.
                        fail = true;
                        Trace.WriteLine("error:Web Server Failed to Start - Port in Use? " + ex.Message);

                    }
                    catch (Exception ex)
                    {
                        EventLog.WriteEntry("Web Server Failed to Start " + ex.Message, EventLogEntryType.Error);
                        cassini = null;
                        fail = true;
                        Trace.WriteLine("error:Web Server Failed to Start " + ex.Message);

                    }
                }
                if (!fail)
                    EventLog.WriteEntry("SiteMonitor Enterprise Started Successfully", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                // An exception anywhere else in start is logged, and the service keeps running
                // with whatever parts were started before it.
                try
                {
                    EventLog.WriteEntry("SiteMonitor Enterprise Error " + ex.Message, EventLogEntryType.Error);
                }
                catch
                {
                }
                Trace.WriteLine("error:Start Error " + ex.Message);

            }
            // Written whether or not an error was caught above.
            Trace.WriteLine("info:Starting...OK");
        }
        private void initWCF()
        {
            // Each host is handled separately. Any earlier ServiceHost is aborted with errors
            // ignored, then a new one is built; a failure for one host is logged and the loop
            // moves on.
            foreach (HostContainer h in hosts)
            {
                try
                {
                    if (h.WCFHost != null)
                        h.WCFHost.Abort();
                }
                catch (Exception)
                {
                }
                try
                {
                    ServiceHost wcfhost = new ServiceHost(h.Host, new Uri("http://" + ports.GetHost() + ":" + ports.RemotingPort + "/" + h.Host.Name));
                    ServiceMetadataBehavior mb = new ServiceMetadataBehavior();
                    // Lets clients fetch the service metadata by HTTP GET on the base address.
                    mb.HttpGetEnabled = true;
                    wcfhost.Description.Behaviors.Add(mb);
                    // The endpoint carries no security. With Exact matching, the host name in a
                    // request must equal the one in the address.
                    var binding = new WSHttpBinding(SecurityMode.None);

                    binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
                    wcfhost.AddServiceEndpoint(h.Host.WCFContract, binding, "http://" + ports.GetHost() + ":" + ports.RemotingPort + "/" + h.Host.Name);


                    var mexBinding = new BasicHttpBinding();
                    mexBinding.HostNameComparisonMode = HostNameComparisonMode.Exact;
                    wcfhost.AddServiceEndpoint(typeof(IMetadataExchange), mexBinding, "MEX");
                    wcfhost.Open();
                    // Attached after Open, so a fault during Open goes to the catch below instead.
                    // Later faults rebuild every host's endpoint, not only the faulted one.
                    wcfhost.Faulted += new EventHandler(host_Faulted);
                    h.WCFHost = wcfhost;
                    if (wcfhost.State != CommunicationState.Opened)
                    {
                        EventLog.WriteEntry("Host State: " + wcfhost.State.ToString(), EventLogEntryType.Information);
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        EventLog.WriteEntry("Failed to Create/Publish Service " + ex.Message, EventLogEntryType.Error);

                    }
                    catch
                    {
                    }
                    Trace.WriteLine("error:Failed to Create/Publish Service " + ex.Message);
                }

            }
        }

        void host_Faulted(object sender, EventArgs e)
        {
            try
            {
                // Rebuilding aborts and replaces the ServiceHost of every container, including the
                // faulted sender.
                initWCF();
            }
            catch (Exception ex)
            {
                try
                {
                    EventLog.WriteEntry("Failed to Create/Publish Service " + ex.Message, EventLogEntryType.Error);

                }
                catch
                {
                }
                Trace.WriteLine("error:Failed to Create/Publish Service " + ex.Message);
            }
        }

        void stopWCF()
        {
            foreach (HostContainer h in hosts)
            {
                ServiceHost wcfhost = h.WCFHost;
                try
                {
                    if (wcfhost != null)
                    {
                        wcfhost.Close();
                    }
                    wcfhost = null;
                }
                catch (Exception ex)
                {
                    try
                    {
                        EventLog.WriteEntry("Failed to Close Service " + ex.Message, EventLogEntryType.Error);

                    }
                    catch
                    {
                    }
                    Trace.WriteLine("error:Failed to Close Service " + ex.Message);
                }
                // Runs even when Close threw, so every host object is stopped.
                h.Host.Stop();
            }
        }



        protected override void OnStop()
        {
            Trace.WriteLine("info:Stopping...");
            try
            {
                // Set first so work still running on other threads can see the stop before the
                // parts below are torn down.
                Stopped = true;
                // Change(-1, -1) sets both due time and period to Timeout.Infinite, so no new Tick
                // starts while the engine stops. A Tick already running is not waited for.
                t.Change(-1, -1);
                p.Stop();
                stopWCF();
                try
                {
                    // Errors from stopping the web server are ignored.
                    if (cassini != null)
                        cassini.Stop();
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                try
                {
                    EventLog.WriteEntry("Failed to Stop Service " + ex.Message, EventLogEntryType.Error);
                }
                catch
                {
                }
                Trace.WriteLine("error:Failed to Stop Service " + ex.Message);
            }
            Trace.WriteLine("info:Stopping...OK");
        }

        protected override void OnPause()
        {
            base.OnPause();
            // t is null only when OnStart failed before creating the timer; the pause is then only
            // logged.
            if (t == null)
            {
                try
                {
                    EventLog.WriteEntry("Cannot Pause SiteMonitor Enterprise", EventLogEntryType.Error);
                }
                catch
                {
                }
                return;
            }
            // Pausing only halts the timer; the WCF endpoints and the web server keep serving.
            t.Change(-1, -1);

        }

        protected override void OnContinue()
        {
            base.OnContinue();
            if (t == null)
            {
                try
                {
                    EventLog.WriteEntry("Cannot Continue SiteMonitor Enterprise", EventLogEntryType.Error);
                }
                catch
                {
                }
                return;
            }
            // Resumes with a first Tick after 10 ms rather than the 60 s start delay, then one
            // every timeout milliseconds.
            t.Change(10, timeout);
        }
    }
}
