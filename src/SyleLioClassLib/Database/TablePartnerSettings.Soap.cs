namespace SyleLioClassLib.Database
{
    // Data access only the SOAP doors of the 008 site call (PribeRio, DalriTra, EventLogSyncServiceLib).

    public partial class TablePartnerSettings
    {
        /// <summary>Which audit rows the event-log sync hands out: "1" selects, "0" leaves out.</summary>
        public string EventSpoolerSuccess { get; set; }
        public string EventSpoolerError { get; set; }
        public string EventSpoolerWarning { get; set; }
        public string EventSpoolerActionRequired { get; set; }
        public string EventSpoolerInfo { get; set; }

        /// <summary>Saves the event-log sync mark and selection.</summary>
        public bool Update(Connection conn)
        {
            return conn.Execute("UPDATE [PartnerSettings] SET [LastEventLogSyncId]=@p0, [LastEventLogSyncDate]=@p1, [EventSpoolerSuccess]=@p2, [EventSpoolerError]=@p3, " +
                         "[EventSpoolerWarning]=@p4, [EventSpoolerActionRequired]=@p5, [EventSpoolerInfo]=@p6 WHERE [Id]=@p7",
                LastEventLogSyncId, LastEventLogSyncDate, EventSpoolerSuccess, EventSpoolerError, EventSpoolerWarning, EventSpoolerActionRequired,
                EventSpoolerInfo, Id) > 0;
        }
    }
}
