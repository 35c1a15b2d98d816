namespace SyleLioClassLib.Enums
{
    // Enums only the SOAP doors of the 008 site (AuthServerAPISOA, PribeRio, DalriTra,
    // EventLogSyncServiceLib) name.

    /// <summary>Connection.SqlTransactionRequest: Yes starts a transaction, No commits it, Rollback undoes it.</summary>
    public enum TransactionTypeEnum
    {
        No = 0,
        Yes = 1,
        Rollback = 2,
        // the names the portal's pages use
        Begin = Yes,
        Commit = No
    }
}
