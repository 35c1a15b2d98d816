/*
 * Declares a WCF service contract with two operations, pulling the event log and getting a count,
 * and each takes only the partner credentials.
 */
using System.ServiceModel;

namespace EventLogSyncServiceLib
{
    [ServiceContract]
    public interface IEventLogSyncService
    {
        [OperationContract]
        SynchronizeResponse PullEventLog(string authServerPartnerLoginName, string authServerPartnerLoginPassword);

        [OperationContract]
        SynchronizeCountResponse GetCount(string authServerPartnerLoginName, string authServerPartnerLoginPassword);
    }
}
