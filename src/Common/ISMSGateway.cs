/*
 * Contract for SMS senders; SMSGateway.ConstructGateway returns the HTTP one.
 */
namespace SiteMonitorE.Common
{
    public interface ISMSGateway
    {
        string SMSGatewayName { get; }

        void Send(string to, string text);
    }
}
