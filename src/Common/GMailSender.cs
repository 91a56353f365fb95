/*
 * Sends mail through smtp.gmail.com on port 587 with SSL, using the user as both sender and login.
 */
namespace SiteMonitorE.Common
{
    public static class GMailSender
    {
        public static bool SendEmail(string user, string pass, string to, string subject, string body, out string exp)
        {
            return Utilities.SendEmail(body, "smtp.gmail.com", to, user, user, pass, subject, true, out exp);
        }
    }
}
