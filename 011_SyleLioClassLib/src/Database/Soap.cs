using System;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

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

    /// <summary>A row of [PartnerUserTransaction]: a transaction waiting for (or given) the user's approval.</summary>
    public class TablePartnerUserTransaction
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int? PartnerUserId { get; set; }
        public DateTime TransactionDate { get; set; }
        public string ApprovalCode { get; set; }
        public DateTime? ReviewDate { get; set; }
        /// <summary>"Y" approved, "N" denied, null pending.</summary>
        public string Approved { get; set; }
        public string TransactionReferenceCode { get; set; }
        public string Message { get; set; }
    }

    public partial class TablePartnerSettings
    {
        /// <summary>Which audit rows the event-log sync hands out: "1" selects, "0" leaves out.</summary>
        public string EventSpoolerSuccess { get; set; }
        public string EventSpoolerError { get; set; }
        public string EventSpoolerWarning { get; set; }
        public string EventSpoolerActionRequired { get; set; }
        public string EventSpoolerInfo { get; set; }

        /// <summary>Saves the event-log sync mark and selection.</summary>
        public bool Update(Connection conn) =>
            conn.Execute("UPDATE [PartnerSettings] SET [LastEventLogSyncId]=@p0, [LastEventLogSyncDate]=@p1, [EventSpoolerSuccess]=@p2, [EventSpoolerError]=@p3, " +
                         "[EventSpoolerWarning]=@p4, [EventSpoolerActionRequired]=@p5, [EventSpoolerInfo]=@p6 WHERE [Id]=@p7",
                LastEventLogSyncId, LastEventLogSyncDate, EventSpoolerSuccess, EventSpoolerError, EventSpoolerWarning, EventSpoolerActionRequired,
                EventSpoolerInfo, Id) > 0;
    }

    public partial class TablePartnerUserAudit
    {
        /// <summary>When the event-log sync handed this row out (null: not yet).</summary>
        public DateTime? RemoteSyncDate { get; set; }

        /// <summary>Saves RemoteSyncDate, on a connection of its own.</summary>
        public bool Update()
        {
            var conn = new Connection();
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

    public class InterfacePartnerUserAudit : InterfaceBase
    {
        /// <summary>
        /// The tenant's oldest audit row not yet handed out (RemoteSyncDate null) whose severity
        /// the flags select ("1"): success (Success), error (Error, High, Severe), warning
        /// (Warning, Medium), action required (Attention), info (Info, Debug). Null when none.
        /// Runs on a connection of its own.
        /// </summary>
        public TablePartnerUserAudit SelectPartnerUserAuditListRemote(int partnerId, string success, string error, string warning, string actionRequired, string info)
        {
            var severities = new System.Collections.Generic.List<short>();
            void Add(string flag, params Constants.AuditSeverity[] values)
            {
                if (flag == "1")
                    foreach (var v in values)
                        severities.Add((short)v);
            }
            Add(success, Constants.AuditSeverity.Success);
            Add(error, Constants.AuditSeverity.Error, Constants.AuditSeverity.High, Constants.AuditSeverity.Severe);
            Add(warning, Constants.AuditSeverity.Warning, Constants.AuditSeverity.Medium);
            Add(actionRequired, Constants.AuditSeverity.Attention);
            Add(info, Constants.AuditSeverity.Info, Constants.AuditSeverity.Debug);
            if (severities.Count == 0)
                return null;
            var conn = new Connection();
            try
            {
                return Try(() =>
                {
                    if (!conn.Connect(true))
                        throw new InvalidOperationException(conn.GetLastError());
                    return RowMapper.First<TablePartnerUserAudit>(conn.Select(
                        "SELECT * FROM [PartnerUserAudit] WHERE [Partner Id]=@p0 AND [RemoteSyncDate] IS NULL AND FIND_IN_SET([Severity], @p1) > 0 ORDER BY [Id] LIMIT 1",
                        partnerId, string.Join(",", severities)));
                });
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    }

    public partial class InterfacePartnerUser
    {
        /// <summary>Set by FindPartnerUser: a password (PIN) reset is pending for the user found.</summary>
        public bool PinResetMode { get; private set; }

        /// <summary>The tenant's user by login name (GetLastError tells why when null).</summary>
        public TablePartnerUser FindPartnerUser(Connection conn, int partnerId, string loginName)
        {
            var user = FindPartnerUserByLoginName(conn, partnerId, loginName);
            PinResetMode = user != null && !user.PasswordRecoveryToken.IsNullOrEmpty();
            if (user == null && LastError.IsNullOrEmpty())
                LastError = "User not found: " + loginName;
            return user;
        }

        /// <summary>Saves the user's [Login Password] (already in its stored form) and [Password Expiration Date].</summary>
        public bool UpdatePassword(Connection conn, TablePartnerUser user) =>
            Try(() => conn.Execute("UPDATE [PartnerUser] SET [Login Password]=@p0, [Password Expiration Date]=@p1 WHERE [Id]=@p2",
                user.LoginPassword, user.PasswordExpirationDate, user.Id) > 0);
    }

    public partial class InterfacePartnerUserSsoActivation
    {
        /// <summary>As FindAccountByMobileSessionToken; the caller's address is not part of the match.</summary>
        public TablePartnerUserSSOActivation FindAccountByMobileSessionToken(Connection conn, string sessionToken, string mobileIp) =>
            FindAccountByMobileSessionToken(conn, sessionToken);
    }

    public partial class InterfaceDevice
    {
        /// <summary>All tokens assigned to the user.</summary>
        public TableDevice[] FindDeviceByPrintedSerialNumber(Connection conn, int partnerUserId) =>
            FindDeviceByPrintedSerialNumber(conn, partnerUserId, null);
    }

    public static class KeyProviderInfoExtensions
    {
        /// <summary>The stored form of a secret under the server's local key (LocalEncVariableStringToBase64).</summary>
        public static string LocalEncVariableStringDataToBase64(this KeyProviderInfo keys, string value) =>
            keys.LocalEncVariableStringToBase64(value);
    }
}
