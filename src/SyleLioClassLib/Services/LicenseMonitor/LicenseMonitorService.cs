using System;
using System.Data;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Services.Audit;
using SyleLioClassLib.Utility;

namespace SyleLioClassLib.Services.LicenseMonitor
{
    /// <summary>
    /// Finds tenants whose subscription ([PartnerSettings].[Expiration Date]) has run out or runs
    /// out within the warning period and records each in the audit trail.
    /// </summary>
    public class LicenseMonitorService
    {
        public int WarningDays { get; set; } = 30;

        /// <summary>The days before the licence's expiry on which the admins are told.</summary>
        private static readonly int[] AlertDays = { 90, 60, 30, 14, 7, 3, 1 };

        /// <summary>Whether this many days before expiry is one of the alert days.</summary>
        public bool ShouldSendNotification(int daysUntilExpiration)
        {
            return Array.IndexOf(AlertDays, daysUntilExpiration) >= 0;
        }

        /// <summary>
        /// Calendar days until the installation's licence expires; int.MaxValue when it has no
        /// expiry or can't be read.
        /// </summary>
        public int GetDaysUntilExpiration()
        {
            // an unreadable licence has no date to count to
            MfaServerLicense license = new MfaServerLicense();
            if (!license.ReadLicenseFile() || !license.HasExpirationDate)
            {
                return int.MaxValue;
            }
            return (license.ExpirationDate.Date - DateTime.Now.Date).Days;
        }

        /// <summary>Records each tenant whose subscription ran out or runs out within WarningDays; resultMessage counts them.</summary>
        public bool CheckAndNotifyLicenseExpiration(Connection conn, out string resultMessage)
        {
            try
            {
                // the tenants whose expiry falls before the end of the warning period
                DataTable rows = conn.Select("SELECT [Partner Id], [Expiration Date] FROM [PartnerSettings] WHERE [Expiration Date] IS NOT NULL AND [Expiration Date] < @p0",
                    DateTime.Now.AddDays(WarningDays));
                int expired = 0;
                int expiring = 0;
                foreach (DataRow row in rows.Rows)
                {
                    // expired already, or expiring soon
                    int partnerId = Convert.ToInt32(row[0]);
                    DateTime date = Convert.ToDateTime(row[1]);
                    AuditSeverity severity;
                    string result;
                    if (date < DateTime.Now)
                    {
                        expired++;
                        severity = AuditSeverity.High;
                        result = "Subscription expired on " + date.ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        expiring++;
                        severity = AuditSeverity.Warning;
                        result = "Subscription expires on " + date.ToString("yyyy-MM-dd");
                    }

                    // a row in the tenant's audit trail
                    AuditService.WriteAuditRecord(conn, new TablePartnerUserAudit
                    {
                        Action = AuditAction.ServerConfiguration.Id,
                        ResultCode = AuditResultCode.SystemTrace.Code,
                        Severity = (short)severity,
                        Type = (short)AuditType.System,
                        PartnerId = partnerId,
                        PartnerUserId = -1,
                        Result = result
                    });
                }
                resultMessage = $"{expired} expired, {expiring} expiring within {WarningDays} days";
                return true;
            }
            catch (Exception ex)
            {
                resultMessage = ex.Message;
                return false;
            }
        }
    }
}
