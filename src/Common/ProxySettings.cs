/*
 * Proxy address, port and login from Preferences.GetProxySettings; the constructor stores the four
 * values as given.
 */
namespace SiteMonitorE.Common
{
    public class ProxySettings
    {
        public string Address;
        public int Port;
        public string User;
        public string Password;

        public ProxySettings(string address, int port, string user, string password)
        {
            Address = address;
            Port = port;
            User = user;
            Password = password;
        }
    }
}
