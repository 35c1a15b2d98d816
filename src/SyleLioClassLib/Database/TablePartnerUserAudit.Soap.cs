using System;

namespace SyleLioClassLib.Database
{
    // Data access only the SOAP doors of the 008 site call (PribeRio, DalriTra, EventLogSyncServiceLib).

    public partial class TablePartnerUserAudit
    {
        /// <summary>When the event-log sync handed this row out (null: not yet).</summary>
        public DateTime? RemoteSyncDate { get; set; }

        /// <summary>Saves RemoteSyncDate, on a connection of its own.</summary>
        public bool Update()
        {
            Connection conn = new Connection();
            try
            {
                return conn.Connect(true) && conn.Execute("UPDATE [PartnerUserAudit] SET [RemoteSyncDate]=@p0 WHERE [Id]=@p1", RemoteSyncDate, Id) > 0;
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    }
}
