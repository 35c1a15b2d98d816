using System;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Models;

namespace SyleLioClassLib.Services.Audit
{
    /// <summary>Writes rows of the audit trail [PartnerUserAudit] on a connection of its own.</summary>
    public static class AuditService
    {
        /// <summary>An audit row of the values given.</summary>
        public static void WriteAuditRecord(AuditAction action, AuditResultCode resultCode, AuditSeverity severity, AuditType type, string message,
            int? partnerId = -1, int? partnerUserId = -1, IpAddressData ipAddressData = null, string apiKeyName = null, string requestData = null)
        {
            WriteAuditRecord(new TablePartnerUserAudit
            {
                Action = action?.Id ?? 0,
                ResultCode = resultCode?.Code ?? 0,
                Severity = (short)severity,
                Type = (short)type,
                Result = message,
                PartnerId = partnerId,
                PartnerUserId = partnerUserId,
                IPv4 = ipAddressData?.IPv4,
                IPv6 = ipAddressData?.IPv6,
                ApiKeyName = apiKeyName,
                RequestData = requestData
            });
        }

        /// <summary>An audit row about an object added, changed or deleted (objectName: what, msg: the changes).</summary>
        public static void WriteModifiedObjectAuditRecord(AuditResultCode resultCode, AuditObjectType auditObjectType, AuditObjectAction auditObjectAction,
            AuditAction action, AuditSeverity severity, AuditType type, string objectName, string msg, IpAddressData ipAddressData,
            int partnerId = -1, int partnerUserId = -1, string additional = null)
        {
            // "Action Type: name changes [additional]"
            string text = $"{auditObjectAction} {auditObjectType}: {objectName} {msg}";
            if (!string.IsNullOrEmpty(additional))
            {
                text += " " + additional;
            }

            WriteAuditRecord(action, resultCode, severity, type, text, partnerId, partnerUserId, ipAddressData);
        }

        /// <summary>Never throws: an audit failure must not break the call it records.</summary>
        public static bool WriteAuditRecord(TablePartnerUserAudit audit)
        {
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    return false;
                }

                return WriteAuditRecord(conn, audit);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>Writes the row, dated now, on the connection given; false when it fails (never throws).</summary>
        public static bool WriteAuditRecord(Connection conn, TablePartnerUserAudit audit)
        {
            try
            {
                conn.Execute("INSERT INTO [PartnerUserAudit] ([Action],[Result],[ResultCode],[Severity],[Date],[Type],[Partner User Id],[Partner Id],[IPv4],[IPv6],[ApiKeyName],[RequestData]) " +
                             "VALUES (@p0,@p1,@p2,@p3,NOW(),@p4,@p5,@p6,@p7,@p8,@p9,@p10)",
                    audit.Action, audit.Result ?? string.Empty, audit.ResultCode, audit.Severity, audit.Type,
                    audit.PartnerUserId, audit.PartnerId, audit.IPv4, audit.IPv6, audit.ApiKeyName, audit.RequestData);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
