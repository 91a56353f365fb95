using System;
using System.Net;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// An SMS gateway reached by an HTTP GET of Preferences.smsGatewayUrl: {0} the number, {1} the message.
    /// </summary>
    public class HttpSMSGateway : ISMSGateway
    {
        private readonly string urlTemplate;

        public HttpSMSGateway(string urlTemplate)
        {
            this.urlTemplate = urlTemplate;
        }

        public string SMSGatewayName
        {
            get { return "HTTP Gateway"; }
        }

        public void Send(string to, string text)
        {
            using (WebClient web = new WebClient())
            {
                web.DownloadString(string.Format(urlTemplate, Uri.EscapeDataString(to), Uri.EscapeDataString(text)));
            }
        }
    }
}
