using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.Services.TrueUpReport
{
    /// <summary>
    /// The true-up (usage) report of a hosted tenant for the licence year that ends at its
    /// expiration date: the users added in that year (new), before it (existing) and disabled,
    /// with the columns asked for, and what the users beyond the licensed number cost: each of
    /// them pays the monthly fee for the months from its start to the expiration (a user added
    /// before the year pays the whole year). The newest users are the ones beyond the number.
    /// </summary>
    public class TrueUpReportService
    {
        public TrueUpReportData GenerateReportData(int partnerId, string partnerName, int maxUsersLicensed, DateTime expirationDate, TrueUpReportSettings settings)
        {
            // The tenant's users, oldest first.
            DataTable users = Read(partnerId);
            DateTime yearStart = expirationDate.AddYears(-1);

            // Active users beyond the licensed number are the newest ones.
            List<DataRow> active = users.Rows.Cast<DataRow>().Where(row => row["Disabled Date"] == DBNull.Value).ToList();
            HashSet<DataRow> overLicence = new HashSet<DataRow>(active.Skip(Math.Max(0, maxUsersLicensed)));

            StringBuilder csv = new StringBuilder();
            csv.AppendLine("Tenant," + Quote(partnerName));
            csv.AppendLine("Licence expiration," + expirationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            csv.AppendLine("Licensed users," + maxUsersLicensed);
            csv.AppendLine("Active users," + active.Count);
            csv.AppendLine("Users over licence," + overLicence.Count);

            // The header of the user lines, then a line a user the settings include.
            List<string> header = new List<string> { "Status" };
            AddIf(header, settings.IncludeLoginName, "Login Name");
            AddIf(header, settings.IncludeUsername, "User Name");
            AddIf(header, settings.IncludeUserRole, "Role");
            AddIf(header, settings.IncludeCreatedDate, "Created Date");
            AddIf(header, settings.IncludeLastLoginDate, "Last Login Date");
            AddIf(header, settings.IncludeDisabledDate, "Disabled Date");
            AddIf(header, settings.IncludeProratedMonths, "Prorated Months");
            header.Add("True-up Amount");
            csv.AppendLine();
            csv.AppendLine(string.Join(",", header));

            decimal total = 0;
            foreach (DataRow row in users.Rows)
            {
                DateTime? created = row["Created Date"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["Created Date"]);
                bool disabled = row["Disabled Date"] != DBNull.Value;
                bool isNew = created.HasValue && created.Value >= yearStart;
                string status = disabled ? "Disabled" : isNew ? "New" : "Existing";
                if ((disabled && !settings.IncludeDisabledUsers) || (!disabled && isNew && !settings.IncludeNewUsers) || (!disabled && !isNew && !settings.IncludeExistingUsers))
                {
                    continue;
                }

                // A user over the licence pays the fee for its months of the licence year.
                int months = isNew ? MonthsUntil(created.Value, expirationDate) : 12;
                decimal amount = overLicence.Contains(row) ? months * settings.MonthlyFee : 0;
                total += amount;

                List<string> line = new List<string> { status };
                AddIf(line, settings.IncludeLoginName, Quote(row["Login Name"].ToString()));
                AddIf(line, settings.IncludeUsername, Quote(Util.CreateFullUserName(row["First Name"] as string, row["Last Name"] as string, row["Login Name"] as string)));
                AddIf(line, settings.IncludeUserRole, SyleLioUserRoleUtility.GetAdminRole(new TablePartnerUser { AdminPrivilege = row["Admin Privilege"] as string, SuperAdminPrivilege = row["Super Admin Privilege"] as string }).ToString());
                AddIf(line, settings.IncludeCreatedDate, Date(row["Created Date"]));
                AddIf(line, settings.IncludeLastLoginDate, Date(row["Last Login Date"]));
                AddIf(line, settings.IncludeDisabledDate, Date(row["Disabled Date"]));
                AddIf(line, settings.IncludeProratedMonths, months.ToString(CultureInfo.InvariantCulture));
                line.Add(amount.ToString("0.00", CultureInfo.InvariantCulture));
                csv.AppendLine(string.Join(",", line));
            }
            csv.AppendLine();
            csv.AppendLine("True-up total," + total.ToString("0.00", CultureInfo.InvariantCulture));

            string fileName = "trueup_" + new string(partnerName.Where(char.IsLetterOrDigit).ToArray()) + "_" + expirationDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv";
            return new TrueUpReportData(fileName, csv.ToString());
        }

        private static DataTable Read(int partnerId)
        {
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    throw new InvalidOperationException(conn.GetLastError());
                }
                return conn.Select("SELECT [Login Name], [First Name], [Last Name], [Admin Privilege], [Super Admin Privilege], [Created Date], [Last Login Date], [Disabled Date] " +
                    "FROM [PartnerUser] WHERE [Partner Id]=@p0 ORDER BY [Created Date], [Id]", partnerId);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>Whole months from a date to the expiration, a started month counting (at least 1, at most 12).</summary>
        private static int MonthsUntil(DateTime start, DateTime expirationDate)
        {
            int months = (expirationDate.Year - start.Year) * 12 + expirationDate.Month - start.Month + (expirationDate.Day > start.Day ? 1 : 0);
            return Math.Min(12, Math.Max(1, months));
        }

        private static void AddIf(List<string> line, bool include, string value)
        {
            if (include)
            {
                line.Add(value);
            }
        }

        private static string Date(object value)
        {
            return value == DBNull.Value ? string.Empty : Convert.ToDateTime(value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }
    }
}
