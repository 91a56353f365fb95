/*
 * WCF contract that exchanges the site list as XML text.
 */
using System.ServiceModel;

namespace SiteMonitorEnterprise
{
    [ServiceContract]
    public interface ICUrlDS
    {
        [OperationContract]
        string GetUrlDS();

        [OperationContract]
        bool SaveUrlDS(string xml);
    }
}
