namespace SyleLioClassLib.Enums
{
    // Enums only the SOAP doors of the 008 site (AuthServerAPISOA, PribeRio, DalriTra,
    // EventLogSyncServiceLib) name.

    /// <summary>Phone OS of a software client token (DalriTra AddU2FUser passes it as the token's OTP type).</summary>
    public enum OsTypeEnum
    {
        Android = 0,
        iOS = 1
    }

    /// <summary>What AddU2FUser enrols; the values are EnrollUser's options (0 user, 1 token, 2 both).</summary>
    public enum AddU2FUserRequestTypeEnum
    {
        NoOption = 0,
        AddClientWithSoftwareDevice = 1,
        AddClient = 2
    }

    /// <summary>ErrorCode of a call that went through (AuditResultCode.Success).</summary>
    public enum AuthServerApiErrorCodes
    {
        NoError = 0
    }

    /// <summary>Connection.SqlTransactionRequest: Yes starts a transaction, No commits it, Rollback undoes it.</summary>
    public enum TransactionTypeEnum
    {
        No = 0,
        Yes = 1,
        Rollback = 2
    }

    /// <summary>Whose credentials ValidateUser checks: an end user, or an administrator of the portal.</summary>
    public enum LoginUserTypeEnum
    {
        EndUser = 0,
        AdminPortalUser = 1
    }

    /// <summary>A push request's delivery method, as SendPushMessage numbers it (0 SMS question, 2 app push, 4 voice call).</summary>
    public enum ECommunicationTransport
    {
        SMS = 0,
        Email = 1,
        FirebaseCloudMessaging = 2,
        Voice = 4
    }
}
