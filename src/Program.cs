/*
 * Runs as a Windows service unless a recognized switch asks for install, uninstall or help, in
 * which case the process acts as a console tool and exits. Install drives an AssemblyInstaller
 * over this assembly. After a successful install it also sets an extra bit on the service's
 * registry Type value. Before the service runs, a process-wide certificate callback is registered,
 * so HTTPS calls made through ServicePointManager are checked by ValidateRemoteCertificate.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;
using System.Reflection;
using Microsoft.Win32;

namespace SiteMonitorEnterprise
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {

            Console.WriteLine("SiteMonitor Enterprise Service");
            Console.WriteLine("======================================================\r\n");
            if (args != null)
            {
                // Arguments are checked in order and the first recognized switch decides the
                // action. Unrecognized ones are skipped, so with none recognized the service is
                // started.
                foreach (string arg in args)
                {
                    switch (arg)
                    {
                        case "/i":
                        case "-i":
                        case "-install":
                            // The whole argument array is passed to the installer as its command
                            // line, not just the matched switch.
                            Install(false, args);
                            return;
                        case "/u":
                        case "-u":
                        case "-uninstall":
                            Install(true, args);
                            return;
                        case "-h":
                        case "-help":
                        case "-?":
                        case "/?":
                        case "/h":
                        case "/help":
                            Console.WriteLine("-i : Install");
                            Console.WriteLine("-u: Unintall");
                            return;
                    }

                }
            }

            // Registered before ServiceBase.Run so it is in place for every connection the service
            // opens.
            System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                       ValidateRemoteCertificate;

            ServiceBase.Run(new ServiceBase[] { new SiteMonitorEnterpriseService() });
        }
        static bool ValidateRemoteCertificate(
              object sender,
              System.Security.Cryptography.X509Certificates.X509Certificate certificate,
              System.Security.Cryptography.X509Certificates.X509Chain chain,
              System.Net.Security.SslPolicyErrors policyErrors)
        {
            // Accepts a certificate only when the platform reported no chain, name or availability
            // errors; any such error rejects the connection.
            return policyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        static void Install(bool undo, string[] args)
        {
            try
            {
                Console.WriteLine(undo ? "Uninstalling...." : "Installing....");
                using (AssemblyInstaller inst = new AssemblyInstaller(typeof(Program).Assembly, args))
                {
                    IDictionary state = new Hashtable();
                    inst.UseNewContext = true;
                    try
                    {
                        if (undo)
                            inst.Uninstall(state);

                        else
                        {
                            inst.Install(state);
                            // Commit only runs after Install succeeds. An exception from either
                            // goes to the catch below, which rolls back using the same state
                            // dictionary.
                            inst.Commit(state);
                            try
                            {

                                // Registry key of the installed service, so the name must match
                                // the ServiceName set in the service constructor.
                                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM" + "\\CurrentControlSet\\Services\\" + "SiteMonitorEnterprise", true);
                                if (key != null)
                                {
                                    if (key.GetValue("Type") != null)
                                    {
                                        // The cast expects a DWORD value; any other kind throws
                                        // and is only reported by the catch below, leaving the
                                        // install committed.
                                        int currvalue = (int)key.GetValue("Type");
                                        // OR-ing in 0x100, the interactive-process flag that the
                                        // failure message calls interacting with the desktop,
                                        // keeps the existing type bits; for example an own-process
                                        // type of 0x10 becomes 0x110.
                                        key.SetValue("Type", currvalue | 0x100);
                                    }
                                    key.Close();
                                }

                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Interact with Desktop Failed: " + ex.Message);
                            }
                        }

                    }
                    catch
                    {
                        try
                        {
                            // Rollback errors are ignored so that the original exception is the
                            // one rethrown.
                            inst.Rollback(state);
                        }
                        catch
                        {
                        }

                        throw;
                    }




                }
            }
            catch (Exception ex)
            {
                // Every install or uninstall error ends here and is only printed; the process then
                // exits normally.
                Console.WriteLine(ex.Message);
            }
        }
    }
}
