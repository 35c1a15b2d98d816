using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Database
{
    // Data access only the SOAP doors of the 008 site call (PribeRio, DalriTra, EventLogSyncServiceLib).

    public partial class Connection
    {
        /// <summary>Starts (Yes), commits (No) or rolls back (Rollback) a transaction on this connection.</summary>
        public void SqlTransactionRequest(TransactionTypeEnum request, int level)
        {
            switch (request)
            {
                case TransactionTypeEnum.Yes:
                    Execute("START TRANSACTION");
                    break;
                case TransactionTypeEnum.No:
                    Execute("COMMIT");
                    break;
                default:
                    Execute("ROLLBACK");
                    break;
            }
        }
    }
}
