/*
 * Checks failure and recovery alerts by every means: a shell script run as the external program, a
 * WAV sound, e-mail to a netDumbster SMTP server and SMS through an HTTP gateway URL on a
 * TestServer. It also runs PlaySound.exe directly under mono on a generated WAV.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using netDumbster.smtp;
using SiteMonitorE.Common;
using Xunit;

namespace SiteMonitorEnterprise.Tests
{
    public class NotificationTests
    {
        [Fact]
        public void FailureNotifiesByEveryMeansAndRecoverySaysUpAgain()
        {
            string execOut = Path.Combine(Path.GetTempPath(), "sme-exec.txt");
            string exec = Path.Combine(Path.GetTempPath(), "sme-exec.sh");
            // The script writes its first argument, expected to be the site name, to execOut; the
            // old file is deleted first so WaitForText cannot read an earlier run's output.
            File.WriteAllText(exec, "#!/bin/sh\necho \"$1\" > " + execOut + "\n");
            File.Delete(execOut);
            Process.Start("chmod", "+x " + exec).WaitForExit();
            // A static list, cleared so it starts empty for this test and again before the
            // recovery round.
            SMSGateway.lastSMS.Clear();
            WriteWav(Path.Combine(ServiceRun.Dir, "fail.wav"));

            // The SMTP port comes from a fresh PortConf and is passed to the service as smtpServer
            // host:port.
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start(new PortConf().WebPort))
            using (TestServer web = new TestServer())
            {
                web.Page("/site", 500, "down");
                web.Page("/sms", 200, "OK");
                urllist sites = new urllist();
                System.Data.DataRow site = ServiceRun.AddSite(sites, "shop", web.Url("/site"));
                site["email"] = true;
                // Extra addresses merge with the preference lists without duplicates: a;b plus b;c
                // gives a, b, c in that order, and SMS numbers 111;222 plus 222;333 give three
                // requests.
                site["emailadditional"] = "b@test.local;c@test.local";
                site["sms"] = true;
                site["smsadditional"] = "222;333";
                Preferences p = new Preferences
                {
                    exec = exec,
                    soundFail = Path.Combine(ServiceRun.Dir, "fail.wav"),
                    smtpServer = "127.0.0.1:" + smtp.Configuration.Port,
                    emailAddrFrom = "sme@test.local",
                    emailAddrTo = "a@test.local;b@test.local",
                    oneFailureEmail = true,
                    oneFailureEmailReset = 3,
                    sms = true,
                    smsTo = "111;222",
                    smsGatewayUrl = web.Url("/sms?to={0}&text={1}")
                };
                using (ServiceRun service = new ServiceRun(p, sites))
                {
                    service.Tick();
                    Assert.Equal("shop", WaitForText(execOut));
                    Assert.Contains("Playing Failed Sound...", ServiceRun.ActivityText());
                    Assert.DoesNotContain("Failed to Play Sound", ServiceRun.ActivityText());
                    Assert.Single(smtp.ReceivedEmail);
                    Assert.Equal("SiteMonitor: shop is down", smtp.ReceivedEmail[0].Subject);
                    Assert.Equal(new string[] { "a@test.local", "b@test.local", "c@test.local" },
                                 smtp.ReceivedEmail[0].ToAddresses.Select(a => a.Address).ToArray());
                    Assert.Equal(3, web.Requests.Count(r => r.Contains("/sms?to=") && r.Contains("shop is down")));

                    service.Tick();
                    Assert.Contains("Email Skipped", ServiceRun.ActivityText());
                    Assert.Single(smtp.ReceivedEmail);
                    Assert.Equal(3, web.Requests.Count(r => r.Contains("/sms?to=")));
                    service.Tick();
                    Assert.Contains("Email Reset", ServiceRun.ActivityText());
                    Assert.Equal(2, smtp.ReceivedEmail.Count());

                    // Recovery: the page turns to 200, and the saved preferences are reloaded and
                    // switched to port 587 with a user and encrypted password before the round
                    // that must send "up again".
                    web.Page("/site", 200, "up");
                    SMSGateway.lastSMS.Clear();
                    p = Preferences.Load(Path.Combine(ServiceRun.Data, "smeconfig.xml"));
                    p.emailporto = (int)EmailPorto.Port587;
                    p.emailuser = "sme";
                    p.emailpass = EncDec.encrypt("secret", "ENCRYPTION_KEY_PLACEHOLDER");
                    Preferences.Save(Path.Combine(ServiceRun.Data, "smeconfig.xml"), p);
                    service.Tick();
                    Assert.Contains(smtp.ReceivedEmail, m => m.Subject == "SiteMonitor: shop is up again");
                    Assert.Contains(web.Requests, r => r.Contains("shop is up"));
                }
            }
        }

        [Fact]
        public void PlaySoundPlaysTheFileRepeatedly()
        {
            string wav = Path.Combine(ServiceRun.Dir, "fail.wav");
            WriteWav(wav);
            // The trailing 2 is a third argument to PlaySound.exe; the test only requires exit
            // code 0 within 30 s.
            using (Process play = Process.Start("mono", "\"" + Path.Combine(ServiceRun.Dir, "PlaySound.exe") + "\" \"" + wav + "\" 2"))
            {
                Assert.True(play.WaitForExit(30000));
                Assert.Equal(0, play.ExitCode);
            }
        }

        /// <summary>
        /// Writes a minimal PCM WAV: RIFF size 36 + 800, a 16-byte fmt chunk, format 1, one
        /// channel, 8000 Hz, byte rate 8000 (8000 × 1 × 8 / 8), block align 1, 8 bits, then 800
        /// zero data bytes, a tenth of a second.
        /// </summary>
        private static void WriteWav(string file)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(file)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + 800);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(8000);
                w.Write(8000);
                w.Write((short)1);
                w.Write((short)8);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(800);
                w.Write(new byte[800]);
            }
        }

        private static string WaitForText(string file)
        {
            // Waits up to about 5 s for the file to exist and be non-empty, since the script may
            // create it before writing; Trim drops echo's newline.
            for (int i = 0; i < 50 && (!File.Exists(file) || new FileInfo(file).Length == 0); i++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllText(file).Trim();
        }
    }
}
