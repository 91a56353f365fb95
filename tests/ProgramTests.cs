/*
 * Runs the service executable's entry point in-process with command-line switches, capturing
 * console output, and checks the help text and that the installer installs under the service's own
 * name.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace SiteMonitorEnterprise.Tests
{
    public class ProgramTests
    {
        private static string Run(params string[] args)
        {
            // Console output is restored in finally, so an entry point that throws does not leave
            // later tests writing into the StringWriter.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(SiteMonitorEnterpriseService).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void HelpPrintsTheSwitches()
        {
            string help = Run("-h");
            Assert.Contains("-i : Install", help);
            Assert.Contains("-u: Unintall", help);
        }

        [Fact]
        public void InstallerInstallsTheServiceByItsName()
        {
            Assert.Contains("Installing....", Run("-i"));
            ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new SiteMonitorEnterpriseService().ServiceName, installer.ServiceName);
        }
    }
}
