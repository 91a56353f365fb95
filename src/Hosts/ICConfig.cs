/*
 * WCF contract for reading and saving the Preferences object as a whole.
 */
using System.ServiceModel;
using SiteMonitorE.Common;

namespace SiteMonitorEnterprise
{
    [ServiceContract]
    public interface ICConfig
    {
        [OperationContract]
        Preferences GetPreferences();

        [OperationContract]
        void SavePreferences(Preferences p);
    }
}
