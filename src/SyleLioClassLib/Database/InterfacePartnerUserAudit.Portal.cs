using System;
using System.Data;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib.Database
{
    // The portal's user pages: a user's recent sign-ins and other audited calls.
    public partial class InterfacePartnerUserAudit
    {
        /// <summary>How many audit rows the user pages show.</summary>
        public const int AuthenticationHistoryRows = 25;

        /// <summary>
        /// The user's latest audit rows, newest first, with the date (stored in server time) in
        /// the user's time zone (timeZone: a time zone id). Columns: Severity, Date,
        /// MethodName (the audited action), Action (who it concerned), Result, ResultCode,
        /// PrintedSerialNumber, IpAddress, ApiKeyName. Runs on a connection of its own.
        /// </summary>
        public static DataTable GetLatestUserAuthenticationHistory(int partnerUserId, string timeZone)
        {
            // the table the grid binds to
            DataTable history = new DataTable();
            history.Columns.Add("Severity", typeof(string));
            history.Columns.Add("Date", typeof(DateTime));
            history.Columns.Add("MethodName", typeof(string));
            history.Columns.Add("Action", typeof(string));
            history.Columns.Add("Result", typeof(string));
            history.Columns.Add("ResultCode", typeof(int));
            history.Columns.Add("PrintedSerialNumber", typeof(string));
            history.Columns.Add("IpAddress", typeof(string));
            history.Columns.Add("ApiKeyName", typeof(string));

            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    return history;
                }
                conn.OpenConnection();

                // the newest rows first
                DataTable rows = conn.Select(
                    "SELECT * FROM [PartnerUserAudit] WHERE [Partner User Id]=@p0 ORDER BY [Date] DESC, [Id] DESC LIMIT " + AuthenticationHistoryRows,
                    partnerUserId);
                foreach (DataRow row in rows.Rows)
                {
                    // names for the stored numbers, the date moved into the user's zone
                    AuditAction action = AuditAction.Find(Convert.ToInt32(row["Action"]));
                    DateTime date = Convert.ToDateTime(row["Date"]).ConvertServerTimeToLocalTime(timeZone);
                    string ipAddress = Convert.ToString(row["IPv4"]);
                    if (string.IsNullOrEmpty(ipAddress))
                    {
                        ipAddress = Convert.ToString(row["IPv6"]);
                    }
                    history.Rows.Add(
                        ((AuditSeverity)Convert.ToInt16(row["Severity"])).ToString(),
                        date,
                        action == null ? Convert.ToString(row["Action"]) : action.Name,
                        ((AuditType)Convert.ToInt16(row["Type"])).ToString(),
                        Convert.ToString(row["Result"]),
                        Convert.ToInt32(row["ResultCode"]),
                        Convert.ToString(row["PrintedSerialNumber"]),
                        ipAddress,
                        Convert.ToString(row["ApiKeyName"]));
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return history;
        }
    }
}
