using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;

namespace SyleLioClassLib
{
    /// <summary>Directory sync (users pushed from a directory) and event-log sync (the audit trail pulled by a SIEM).</summary>
    public partial class AuthServerApi
    {
        /// <summary>A user as the directory sync sends it.</summary>
        public class SyncDirectoryUser
        {
            public string Username { get; set; }
            public string GivenName { get; set; }
            public string SirName { get; set; }
            public string Email { get; set; }
            public string MobileNumber { get; set; }
            /// <summary>"enabled" / "disabled" ("deleted" removes the user).</summary>
            public string Status { get; set; }
            public string AdditionalStatusInfo { get; set; }
        }

        public enum EventLogSyncFormat
        {
            Piped = 0,
            JsonArray = 1
        }

        public class EventLogSyncResult
        {
            public EventLogSyncFormat Format { get; set; }
            public int Count { get; set; }
            public List<EventLogRecord> Records { get; set; }
            public string Message { get; set; }
            public int ResultCode { get; set; }
            public int Severity { get; set; }
        }

        /// <summary>Creates or updates the users, puts them into the group (groupId &gt; 0), disables or deletes them as their status says.</summary>
        public bool SyncDirectory(Connection conn, TablePartner partner, SyncDirectoryUser[] users, short groupId, bool isLast)
        {
            ClearError();
            int created = 0, updated = 0, failed = 0;
            foreach (SyncDirectoryUser u in users ?? new SyncDirectoryUser[0])
            {
                if (u == null || u.Username.IsNullOrEmpty())
                {
                    failed++;
                    continue;
                }
                string status = (u.Status ?? "enabled").Trim().ToLowerInvariant();
                TablePartnerUser user = LoadUser(conn, partner, u.Username);
                if (status == "deleted")
                {
                    if (user != null)
                    {
                        DeleteUser(conn, partner, user.LoginName, false);
                    }

                    continue;
                }
                object disabled = status == "disabled" ? (object)DateTime.Now : null;
                int id;
                if (user == null)
                {
                    id = conn.Insert("INSERT INTO [PartnerUser] ([Partner Id],[Login Name],[First Name],[Last Name],[Email],[Cell Phone],[Created Date],[Disabled Date],[Group Id],[Bypass MFA],[VIP]) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,NOW(),@p6,@p7,0,0)",
                        partner.Id, u.Username, u.GivenName, u.SirName, u.Email, u.MobileNumber, disabled, groupId > 0 ? (object)(int)groupId : null);
                    created++;
                }
                else
                {
                    id = user.Id;
                    conn.Execute("UPDATE [PartnerUser] SET [First Name]=@p0,[Last Name]=@p1,[Email]=@p2,[Cell Phone]=@p3,[Disabled Date]=@p4 WHERE [Id]=@p5",
                        u.GivenName ?? user.FirstName, u.SirName ?? user.LastName, u.Email ?? user.Email, u.MobileNumber ?? user.CellPhone,
                        disabled == null ? null : (object)(user.DisabledDate ?? DateTime.Now), id);
                    updated++;
                }
                if (groupId > 0 && Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [PartnerGroupsUser] WHERE [Group Id]=@p0 AND [Partner User Id]=@p1", (int)groupId, id)) == 0)
                {
                    conn.Execute("INSERT INTO [PartnerGroupsUser] ([Partner Id],[Group Id],[Partner User Id]) VALUES (@p0,@p1,@p2)", partner.Id, (int)groupId, id);
                }
            }
            ClearError();
            if (failed > 0)
            {
                Fail(AuditResultCode.SyncUserFailed, failed + " user(s) without a user name");
            }

            return Audit(conn, AuditAction.UserSynchronization, failed == 0, partner, null,
                $"Directory sync: {created} created, {updated} updated{(isLast ? " (last batch)" : string.Empty)}");
        }

        /// <summary>
        /// The tenant's audit rows after the last one handed out ([PartnerSettings].[LastEventLogSyncId],
        /// unless ignoreSyncStatus) within the dates, at most maxRecords, oldest first; the mark
        /// moves past them. format "json" gives records, else one piped line per row
        /// ("eventId|recordId|dateTime|severity|resultCode|message").
        /// </summary>
        public EventLogSyncResult SyncEventLogEx(Connection conn, TablePartner partner, string format, int maxRecords, DateTime? startUtc, DateTime? endUtc, bool ignoreSyncStatus)
        {
            ClearError();
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id);
            int after = ignoreSyncStatus ? 0 : settings?.LastEventLogSyncId ?? 0;
            DataTable rows = conn.Select("SELECT * FROM [PartnerUserAudit] WHERE [Partner Id]=@p0 AND [Id]>@p1 AND (@p2 IS NULL OR [Date]>=@p2) AND (@p3 IS NULL OR [Date]<=@p3) ORDER BY [Id] LIMIT @p4",
                partner.Id, after, startUtc, endUtc, Math.Max(1, maxRecords));
            List<EventLogRecord> records = RowMapper.All<TablePartnerUserAudit>(rows).Select(a => new EventLogRecord
            {
                RecordId = a.Id, EventId = a.Action, DateTime = a.Date.ToString("o"), Severity = a.Severity, ResultCode = a.ResultCode, Type = a.Type,
                Message = a.Result, PartnerUserId = a.PartnerUserId, IPv4 = a.IPv4, IPv6 = a.IPv6
            }).ToList();
            if (records.Count > 0 && !ignoreSyncStatus)
            {
                conn.Execute("UPDATE [PartnerSettings] SET [LastEventLogSyncId]=@p0, [LastEventLogSyncDate]=NOW() WHERE [Partner Id]=@p1", records.Last().RecordId, partner.Id);
            }

            EventLogSyncResult result = new EventLogSyncResult
            {
                Count = records.Count,
                ResultCode = records.Count == 0 ? AuditResultCode.SyncEventLogNothingToSync.Code : 0,
                Severity = (int)AuditSeverity.Info
            };
            if (string.Equals(format, "json", StringComparison.OrdinalIgnoreCase))
            {
                result.Format = EventLogSyncFormat.JsonArray;
                result.Records = records;
            }
            else
            {
                result.Format = EventLogSyncFormat.Piped;
                StringBuilder sb = new StringBuilder();
                foreach (EventLogRecord r in records)
                {
                    sb.Append($"{r.EventId}|{r.RecordId}|{r.DateTime}|{r.Severity}|{r.ResultCode}|{JsonConvert.SerializeObject(r)}\n");
                }

                result.Message = sb.ToString();
            }
            return result;
        }
    }
}
