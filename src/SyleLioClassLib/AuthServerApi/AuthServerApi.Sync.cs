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

        /// <summary>How the event-log sync hands its rows out.</summary>
        public enum EventLogSyncFormat
        {
            Piped = 0,
            JsonArray = 1
        }

        /// <summary>What the event-log sync hands out: the records (JSON) or their piped lines (Message).</summary>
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
            int created = 0;
            int updated = 0;
            int failed = 0;
            foreach (SyncDirectoryUser directoryUser in users ?? new SyncDirectoryUser[0])
            {
                // a user without a name can't be synchronised
                if (directoryUser == null || directoryUser.Username.IsNullOrEmpty())
                {
                    failed++;
                    continue;
                }

                // a deleted user is deleted here too (its tokens go back to stock)
                string status = (directoryUser.Status ?? "enabled").Trim().ToLowerInvariant();
                TablePartnerUser user = LoadUser(conn, partner, directoryUser.Username);
                if (status == "deleted")
                {
                    if (user != null)
                    {
                        DeleteUser(conn, partner, user.LoginName, false);
                    }

                    continue;
                }
                // a new user is added, a known one takes the directory's fields; a disabled one keeps its first disabled date
                bool disabled = status == "disabled";
                int id;
                if (user == null)
                {
                    DateTime? disabledDate = null;
                    if (disabled)
                    {
                        disabledDate = DateTime.Now;
                    }
                    int? userGroupId = null;
                    if (groupId > 0)
                    {
                        userGroupId = groupId;
                    }
                    id = conn.Insert("INSERT INTO [PartnerUser] ([Partner Id],[Login Name],[First Name],[Last Name],[Email],[Cell Phone],[Created Date],[Disabled Date],[Group Id],[Bypass MFA],[VIP]) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,NOW(),@p6,@p7,0,0)",
                        partner.Id, directoryUser.Username, directoryUser.GivenName, directoryUser.SirName, directoryUser.Email, directoryUser.MobileNumber, disabledDate, userGroupId);
                    created++;
                }
                else
                {
                    id = user.Id;
                    DateTime? disabledDate = null;
                    if (disabled)
                    {
                        disabledDate = user.DisabledDate ?? DateTime.Now;
                    }
                    conn.Execute("UPDATE [PartnerUser] SET [First Name]=@p0,[Last Name]=@p1,[Email]=@p2,[Cell Phone]=@p3,[Disabled Date]=@p4 WHERE [Id]=@p5",
                        directoryUser.GivenName ?? user.FirstName, directoryUser.SirName ?? user.LastName, directoryUser.Email ?? user.Email, directoryUser.MobileNumber ?? user.CellPhone,
                        disabledDate, id);
                    updated++;
                }

                // the user joins the group given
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

            string summary = $"Directory sync: {created} created, {updated} updated";
            if (isLast)
            {
                summary += " (last batch)";
            }
            return Audit(conn, AuditAction.UserSynchronization, failed == 0, partner, null, summary);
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
            // the rows after the mark (all of them when the mark is ignored)
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id);
            int after = 0;
            if (!ignoreSyncStatus)
            {
                after = settings?.LastEventLogSyncId ?? 0;
            }
            DataTable rows = conn.Select("SELECT * FROM [PartnerUserAudit] WHERE [Partner Id]=@p0 AND [Id]>@p1 AND (@p2 IS NULL OR [Date]>=@p2) AND (@p3 IS NULL OR [Date]<=@p3) ORDER BY [Id] LIMIT @p4",
                partner.Id, after, startUtc, endUtc, Math.Max(1, maxRecords));
            List<EventLogRecord> records = RowMapper.All<TablePartnerUserAudit>(rows).Select(audit => new EventLogRecord
            {
                RecordId = audit.Id,
                EventId = audit.Action,
                DateTime = audit.Date.ToString("o"),
                Severity = audit.Severity,
                ResultCode = audit.ResultCode,
                Type = audit.Type,
                Message = audit.Result,
                PartnerUserId = audit.PartnerUserId,
                IPv4 = audit.IPv4,
                IPv6 = audit.IPv6
            }).ToList();

            // the mark moves past them
            if (records.Count > 0 && !ignoreSyncStatus)
            {
                conn.Execute("UPDATE [PartnerSettings] SET [LastEventLogSyncId]=@p0, [LastEventLogSyncDate]=NOW() WHERE [Partner Id]=@p1", records.Last().RecordId, partner.Id);
            }

            // the records, or their piped lines
            EventLogSyncResult result = new EventLogSyncResult
            {
                Count = records.Count,
                ResultCode = 0,
                Severity = (int)AuditSeverity.Info
            };
            if (records.Count == 0)
            {
                result.ResultCode = AuditResultCode.SyncEventLogNothingToSync.Code;
            }
            if (string.Equals(format, "json", StringComparison.OrdinalIgnoreCase))
            {
                result.Format = EventLogSyncFormat.JsonArray;
                result.Records = records;
            }
            else
            {
                result.Format = EventLogSyncFormat.Piped;
                StringBuilder lines = new StringBuilder();
                foreach (EventLogRecord record in records)
                {
                    lines.Append($"{record.EventId}|{record.RecordId}|{record.DateTime}|{record.Severity}|{record.ResultCode}|{JsonConvert.SerializeObject(record)}\n");
                }

                result.Message = lines.ToString();
            }
            return result;
        }
    }
}
