namespace SyleLioClassLib.Database
{
    // Data access only the SOAP doors of the 008 site call (PribeRio, DalriTra, EventLogSyncServiceLib).

    public partial class InterfaceDevice
    {
        /// <summary>All tokens assigned to the user.</summary>
        public TableDevice[] FindDeviceByPrintedSerialNumber(Connection conn, int partnerUserId)
        {
            return FindDeviceByPrintedSerialNumber(conn, partnerUserId, null);
        }
    }
}
