/*
 * Declares a WCF service contract that takes directory users in numbered groups, with lastGroup
 * marking the final group.
 */
using System.ServiceModel;

namespace DirectorySyncServiceLib
{
    [ServiceContract]
    public interface IDirectorySyncService
    {
        [OperationContract]
        SynchronizeResponse SynchronizeUsers(string authServerPartnerLoginName, string authServerPartnerLoginPassword, DirectoryUser[] users, short groupNumber, bool lastGroup);
    }
}
