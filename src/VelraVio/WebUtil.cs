using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using QRCoder;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Crypto;
using SyleLioClassLib.Database;
using SyleLioClassLib.Domain.Tenant.Entities;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.Email;
using SyleLioClassLib.Utility;
using Color = System.Drawing.Color;

namespace VelraVio
{
    /// <summary>
    /// Request and page helpers shared by the AuthServer doors and the portal pages.
    /// </summary>
    public static partial class WebUtil
    {
        /// <summary>
        /// Reads the partner's login name (PLN) and key (PLP) from the query string of an HTML
        /// door. A missing one writes the door's "8000" error lines and returns false.
        /// </summary>
        public static bool GetHttpGetRequestCreds(Page page, HttpContext context, out string loginName, out string loginPassword, StringBuilder sb)
        {
            loginName = context.Request.QueryString["PLN"];
            loginPassword = context.Request.QueryString["PLP"];
            if (loginName.IsNullOrEmpty())
            {
                sb.Append("8000"); sb.Append('\n');
                sb.Append("PLN parameter missing or empty"); sb.Append('\n');
                return false;
            }

            if (loginPassword.IsNullOrEmpty())
            {
                sb.Append("8000"); sb.Append('\n');
                sb.Append("PLP parameter missing or empty"); sb.Append('\n');
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the partner's login name and key from an HTTP Basic Authorization header; both stay
        /// null when the header is missing or not Basic, and the JSON body is used instead.
        /// </summary>
        public static void GetHttpHeaderCreds(HttpContext context, out string loginName, out string loginPassword)
        {
            loginName = null;
            loginPassword = null;
            string header = context.Request.Headers["Authorization"];
            if (header.IsNullOrEmpty() || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return;

            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return;
            }

            int colon = pair.IndexOf(':');
            if (colon < 0)
                return;

            loginName = pair.Substring(0, colon);
            loginPassword = pair.Substring(colon + 1);
        }

        /// <summary>
        /// The site's licence file: the configured folder and name, else site.lic in bin. It is read
        /// here, so LastError tells whether a valid licence was found.
        /// </summary>
        public static MfaServerLicense GetLicenseFile()
        {
            string folder = SyleLioConfiguration.MfaServerLicenseFilePath.IsNullOrEmpty() ? HttpRuntime.BinDirectory : SyleLioConfiguration.MfaServerLicenseFilePath;
            string name = SyleLioConfiguration.MfaServerLicenseFileName.IsNullOrEmpty() ? "site.lic" : SyleLioConfiguration.MfaServerLicenseFileName;
            var license = new MfaServerLicense(Path.Combine(folder, name));
            license.ReadLicenseFile();
            return license;
        }

        /// <summary>
        /// The partner's name for audit texts; empty when the partner is not found.
        /// </summary>
        public static string GetPartnerName(Connection conn, int partnerId)
        {
            TablePartner partner = new InterfacePartner().GetPartner(conn, partnerId);
            return partner == null ? string.Empty : partner.PartnerName;
        }

        /// <summary>
        /// Draws the QR code of the text (a provisioning link) into the image as inline PNG data.
        /// </summary>
        public static void RenderQrCode(Image image, string qrCodeText)
        {
            using (var qrGen = new QRCodeGenerator())
            using (var qrCodeData = qrGen.CreateQrCode(qrCodeText, QRCodeGenerator.ECCLevel.Q))
            {
                image.ImageUrl = "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(qrCodeData).GetGraphic(5));
            }
        }

        /// <summary>
        /// Appends the site's version (?v=...) to the stylesheet and script URLs among the controls,
        /// so browsers fetch them again after an update.
        /// </summary>
        public static void SetLinkAndScriptFileVersion(ControlCollection controls)
        {
            string version = typeof(WebUtil).Assembly.GetName().Version.ToString();
            foreach (Control control in controls)
            {
                if (control is HtmlLink link && !link.Href.IsNullOrEmpty() && !link.Href.Contains("?v="))
                    link.Href += (link.Href.Contains("?") ? "&v=" : "?v=") + version;
                else if (control is HtmlGenericControl script && script.TagName.Equals("script", StringComparison.OrdinalIgnoreCase))
                {
                    string src = script.Attributes["src"];
                    if (!src.IsNullOrEmpty() && !src.Contains("?v="))
                        script.Attributes["src"] = src + (src.Contains("?") ? "&v=" : "?v=") + version;
                }

                if (control.HasControls())
                    SetLinkAndScriptFileVersion(control.Controls);
            }
        }
    
        /// <summary>
        /// Deletes the items a page's delete dialog confirmed (the ids, of the tenant partnerId for
        /// a super admin) through ServerJsonHelper, as the grid scripts' delete does, and audits
        /// the deletion with the items' names. False with the error when nothing could be deleted.
        /// </summary>
        public static bool DeleteItems(DeleteDialogItemEnum deleteType, int partnerId, ArrayList ids, ArrayList auditNames, bool keepCheckDevices, out string errorMessage, spCommonPage page)
        {
            errorMessage = string.Empty;
            if (ids == null || ids.Count == 0)
            {
                errorMessage = "nothing to delete";
                return false;
            }

            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    errorMessage = conn.GetLastError();
                    return false;
                }
                conn.OpenConnection();

                // The same deleters the portal's JSON delete calls.
                ServerResponse response = ServerJsonHelper.DeleteItems(conn, deleteType, ids, partnerId, keepCheckDevices, page);
                if (response.errorCode != 0)
                {
                    errorMessage = response.errorMessage;
                    return false;
                }

                // One audit row names what went.
                string names = auditNames == null ? string.Join(", ", ids.ToArray()) : string.Join(", ", auditNames.ToArray());
                page.WriteAuditRecord(AuditAction.DeleteObject, AuditResultCode.Success, AuditSeverity.Info,
                    "Deleted " + deleteType + ": " + names, page.m_ospSession.CurrentUser);
                return true;
            }
            catch (Exception exception)
            {
                errorMessage = exception.Message;
                return false;
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>The rows a grid shows a page, and (when given) the height of a row in pixels.</summary>
        public static void SetPagerSize(EO.Web.Grid grid, int pageSize, int itemHeight = 0)
        {
            grid.PageSize = pageSize;
            if (itemHeight > 0)
            {
                grid.ItemHeight = itemHeight;
            }
        }

        /// <summary>A page index saved before the rows changed is moved to the last page when it lies past it.</summary>
        public static void AdjustSavedPageSize(EO.Web.Grid grid)
        {
            if (grid.CurrentPage >= grid.PageCount)
            {
                grid.CurrentPage = grid.PageCount - 1;
            }
            if (grid.CurrentPage < 0)
            {
                grid.CurrentPage = 0;
            }
        }

        /// <summary>The most rows a list or report loads (appSetting Server.MaxRecordCount, default 5000).</summary>
        public static int GetMaxRecordCount()
        {
            return SyleLioConfiguration.GetConfigParameterInt("Server.MaxRecordCount", 5000);
        }

        /// <summary>
        /// The tenant's SAML2 apps for the SSO page's grid: each app's row id (the grid key, and
        /// the app id it is named by), ticked as enabled, its name, the library it came from, its
        /// kind and the policies that cover it.
        /// </summary>
        public static DataSet BuildSsoAppsGridEx(Connection conn, int partnerId)
        {
            // one row an app, with its policies' names joined
            DataTable apps = conn.Select(
                "SELECT a.[Id], 1 AS [Enabled], a.[SSO App Name] AS [SSOAppName], " +
                "CASE WHEN a.[Stock App Id] IS NULL OR a.[Stock App Id] = -1 THEN 'Custom' ELSE 'Library' END AS [Library], " +
                "CASE WHEN a.[SSO App Type] IS NULL OR a.[SSO App Type] = 0 THEN 'SAML2' ELSE 'Web' END AS [AppType], " +
                "(SELECT GROUP_CONCAT(p.[App Policy Name] ORDER BY p.[App Policy Name] SEPARATOR ', ') FROM [PartnerSSOAppsPoliciesApps] l " +
                " JOIN [PartnerSSOAppsPolicies] p ON p.[Id] = l.[SSO Apps Policies Id] WHERE l.[Partner Id] = a.[PartnerId] AND l.[SSO App Id] = a.[SSO App Id]) AS [Policies] " +
                "FROM [PartnerSSOApps] a WHERE a.[PartnerId] = @p0 ORDER BY a.[SSO App Name]", partnerId);
            return AsDataSet(apps);
        }

        /// <summary>The super admin's SAML2 app templates: id, name and kind.</summary>
        public static DataSet BuildAllSsoAppsGridEx(Connection conn)
        {
            DataTable templates = conn.Select(
                "SELECT [Id], [SSO App Name] AS [SSOAppName], " +
                "CASE WHEN [SSO App Type] IS NULL OR [SSO App Type] = 0 THEN 'SAML2' ELSE 'Web' END AS [AppType] " +
                "FROM [SSOApps] ORDER BY [SSO App Name]");
            return AsDataSet(templates);
        }

        /// <summary>The tenant's access policies: id, name and how the policy lets users in.</summary>
        public static DataSet BuildClientSsoPolicesGridEx(Connection conn, int partnerId)
        {
            // the policies by name
            DataTable policies = conn.Select(
                "SELECT [Id], [App Policy Name] AS [PolicyName], [Partner User Identity Type] AS [IdentityType] " +
                "FROM [PartnerSSOAppsPolicies] WHERE [Partner Id] = @p0 ORDER BY [App Policy Name]", partnerId);

            // the enforcement in words
            policies.Columns.Add("Enforcement", typeof(string));
            foreach (DataRow row in policies.Rows)
            {
                row["Enforcement"] = row["IdentityType"] == DBNull.Value ? string.Empty : ((SSOAppsStartOptionsEnum)Convert.ToInt32(row["IdentityType"])).ToString();
            }
            return AsDataSet(policies);
        }

        /// <summary>The tenant's apps, each ticked when the policy covers it (key: the app id).</summary>
        public static DataSet BuildClientSsoPolicyAppsGridEx(Connection conn, int partnerId, int policyId)
        {
            DataTable apps = conn.Select(
                "SELECT a.[SSO App Id] AS [Id], a.[SSO App Name] AS [SSOAppName], " +
                "CASE WHEN EXISTS (SELECT 1 FROM [PartnerSSOAppsPoliciesApps] l WHERE l.[Partner Id] = a.[PartnerId] " +
                " AND l.[SSO App Id] = a.[SSO App Id] AND l.[SSO Apps Policies Id] = @p1) THEN 1 ELSE 0 END AS [Checked] " +
                "FROM [PartnerSSOApps] a WHERE a.[PartnerId] = @p0 ORDER BY a.[SSO App Name]", partnerId, policyId);
            return AsDataSet(apps);
        }

        /// <summary>The tenant's roles, each ticked when the policy applies to it.</summary>
        public static DataSet BuildClientSsoPolicyRolesGridEx(Connection conn, int partnerId, int policyId)
        {
            DataTable roles = conn.Select(
                "SELECT r.[Id], r.[Name], " +
                "CASE WHEN EXISTS (SELECT 1 FROM [PartnerUserSSO] s WHERE s.[Partner Id] = r.[Partner Id] " +
                " AND s.[App Policy Id] = @p1 AND s.[Partner Group Id] = r.[Id]) THEN 1 ELSE 0 END AS [Checked] " +
                "FROM [PartnerSSORoles] r WHERE r.[Partner Id] = @p0 ORDER BY r.[Name]", partnerId, policyId);
            return AsDataSet(roles);
        }

        /// <summary>The tenant's roles: id, name and description.</summary>
        public static DataSet BuildClientSsoRolesGridEx(Connection conn, int partnerId)
        {
            DataTable roles = conn.Select(
                "SELECT [Id], [Name], [Description] FROM [PartnerSSORoles] WHERE [Partner Id] = @p0 ORDER BY [Name]", partnerId);
            return AsDataSet(roles);
        }

        /// <summary>The tenant's users, each ticked when the role holds them, with name, login and status.</summary>
        public static DataSet BuildClientSsoRoleUserGridEx(Connection conn, int partnerId, int roleId)
        {
            // the users and whether the role holds them
            DataTable users = conn.Select(
                "SELECT u.[Id], u.[First Name], u.[Last Name], u.[Login Name] AS [LoginName], u.[Disabled Date], " +
                "CASE WHEN EXISTS (SELECT 1 FROM [PartnerSSORolesUsers] m WHERE m.[Partner Id] = u.[Partner Id] " +
                " AND m.[Role Id] = @p1 AND m.[Partner User Id] = u.[Id]) THEN 1 ELSE 0 END AS [Checked] " +
                "FROM [PartnerUser] u WHERE u.[Partner Id] = @p0 ORDER BY u.[Login Name]", partnerId, roleId);

            // the full name and the status in words
            users.Columns.Add("FullName", typeof(string));
            users.Columns.Add("Status", typeof(string));
            foreach (DataRow row in users.Rows)
            {
                row["FullName"] = Util.CreateFullUserName(Convert.ToString(row["First Name"]), Convert.ToString(row["Last Name"]), Convert.ToString(row["LoginName"]));
                row["Status"] = row["Disabled Date"] == DBNull.Value ? "Enabled" : "Disabled";
            }
            return AsDataSet(users);
        }

        /// <summary>The most audit rows the audit trail shows (appSetting Server.MaxAuditRecords; 0: no limit).</summary>
        public static int GetMaxAuditRecordCount()
        {
            return SyleLioConfiguration.GetConfigParameterInt("Server.MaxAuditRecords", 500);
        }

        /// <summary>The statement that archives (takes out of the audit trail) every audit row of the tenant.</summary>
        public static string CreatePartnerUserAuditArchiveAllQuery(int partnerId)
        {
            return "UPDATE [PartnerUserAudit] SET [Archive] = 1 WHERE [Partner Id] = " + partnerId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The audit trail of the export: the audit page's query (kept in the session) run again for the dates.</summary>
        public static DataSet BuildPartnerUserAuditGridEx(Connection conn, ref string query, int partnerId, int auditType, int auditAction, int severity,
            DateTime? startDate, DateTime? endDate, bool isAuditGrid, bool showAllPartnersFlag, bool showArchivedLog, int maxRecords, Page page)
        {
            return BuildPartnerUserAuditGridEx(conn, ref query, partnerId, auditType, auditAction, severity, startDate, endDate, isAuditGrid, showAllPartnersFlag,
                showArchivedLog, maxRecords, FilterQueryComparatorsEnum.None, string.Empty, false, page, string.Empty, string.Empty, AuthServerAuditStatus.All.Id, false);
        }

        /// <summary>
        /// The audit trail's rows (newest first, at most maxRecords): by tenant (all tenants when
        /// showAllPartnersFlag and partnerId -1), type, action, severity, outcome (-1: any), date
        /// range, the user's login name (comparator), API key ("__NULL__": none) and address, with
        /// display columns (SeverityDisplay, TypeDisplay, ActionDisplay, AdjustedDate in the user's
        /// time zone, FullName, LoginName, SsoIdentity). A query given in query is run as it is;
        /// otherwise the built one is handed back in it, the dates staying parameters.
        /// </summary>
        public static DataSet BuildPartnerUserAuditGridEx(Connection conn, ref string query, int partnerId, int auditType, int auditAction, int severity,
            DateTime? startDate, DateTime? endDate, bool isAuditGrid, bool showAllPartnersFlag, bool showArchivedLog, int maxRecords,
            FilterQueryComparatorsEnum queryComparator, string userName, bool resetGridPageToFirstPage, Page page, string apiKeyFilter,
            string ipAddressFilter, int authStatusFilter, bool includeSsoIdentity)
        {
            if (query.IsNullOrEmpty())
            {
                // the rows with their user and, when asked, the user's SSO name
                StringBuilder sql = new StringBuilder();
                sql.Append("SELECT a.[Id], a.[Severity], a.[Type], a.[Action], a.[Result], a.[ResultCode], a.[Date], a.[IPv4], a.[IPv6], a.[ApiKeyName], ");
                sql.Append("a.[RequestData], a.[Partner Id], u.[Login Name] AS [LoginName], u.[First Name], u.[Last Name], ");
                sql.Append(includeSsoIdentity
                    ? "(SELECT MAX(s.[SSO Name]) FROM [PartnerUserSSOActivation] s WHERE s.[Partner User Id] = a.[Partner User Id]) AS [SsoIdentity] "
                    : "NULL AS [SsoIdentity] ");
                sql.Append("FROM [PartnerUserAudit] a LEFT JOIN [PartnerUser] u ON u.[Id] = a.[Partner User Id] ");
                sql.Append("WHERE (@p0 IS NULL OR a.[Date] >= @p0) AND (@p1 IS NULL OR a.[Date] <= @p1)");

                // archived rows only when asked for
                if (!showArchivedLog)
                {
                    sql.Append(" AND (a.[Archive] IS NULL OR a.[Archive] = 0)");
                }

                // one tenant, unless a super admin asked for all
                if (!showAllPartnersFlag || partnerId != -1)
                {
                    sql.Append(" AND a.[Partner Id] = ").Append(partnerId.ToString(CultureInfo.InvariantCulture));
                }

                // the number filters (-1: any)
                if (auditType != -1)
                {
                    sql.Append(" AND a.[Type] = ").Append(auditType.ToString(CultureInfo.InvariantCulture));
                }
                if (auditAction != -1)
                {
                    sql.Append(" AND a.[Action] = ").Append(auditAction.ToString(CultureInfo.InvariantCulture));
                }
                if (severity != -1)
                {
                    sql.Append(" AND a.[Severity] = ").Append(severity.ToString(CultureInfo.InvariantCulture));
                }
                if (authStatusFilter == AuthServerAuditStatus.Success.Id)
                {
                    sql.Append(" AND a.[ResultCode] = 0");
                }
                else if (authStatusFilter == AuthServerAuditStatus.Failure.Id)
                {
                    sql.Append(" AND a.[ResultCode] <> 0");
                }

                // the text filters; the text goes in as a hex literal, so it can't change the statement
                if (queryComparator != FilterQueryComparatorsEnum.None && !userName.IsNullOrEmpty())
                {
                    string text = SqlText(userName.Trim());
                    if (queryComparator == FilterQueryComparatorsEnum.Contains)
                    {
                        sql.Append(" AND u.[Login Name] LIKE CONCAT('%', ").Append(text).Append(", '%')");
                    }
                    else if (queryComparator == FilterQueryComparatorsEnum.StartsWith)
                    {
                        sql.Append(" AND u.[Login Name] LIKE CONCAT(").Append(text).Append(", '%')");
                    }
                    else
                    {
                        sql.Append(" AND u.[Login Name] = ").Append(text);
                    }
                }
                if (apiKeyFilter == "__NULL__")
                {
                    sql.Append(" AND (a.[ApiKeyName] IS NULL OR a.[ApiKeyName] = '')");
                }
                else if (!apiKeyFilter.IsNullOrEmpty())
                {
                    sql.Append(" AND a.[ApiKeyName] = ").Append(SqlText(apiKeyFilter));
                }
                if (!ipAddressFilter.IsNullOrEmpty())
                {
                    sql.Append(" AND (a.[IPv4] = ").Append(SqlText(ipAddressFilter)).Append(" OR a.[IPv6] = ").Append(SqlText(ipAddressFilter)).Append(")");
                }

                // newest first, at most the limit
                sql.Append(" ORDER BY a.[Date] DESC, a.[Id] DESC");
                if (maxRecords > 0)
                {
                    sql.Append(" LIMIT ").Append(maxRecords.ToString(CultureInfo.InvariantCulture));
                }
                query = sql.ToString();
            }

            // the grid goes back to its first page when asked
            if (resetGridPageToFirstPage && page != null)
            {
                EO.Web.Grid grid = FindControlById(page, "Grid1") as EO.Web.Grid;
                if (grid != null)
                {
                    grid.CurrentPage = 0;
                }
            }

            // the rows, then their display columns
            DataTable rows = conn.Select(query, startDate, endDate);
            string timeZone = null;
            spCommonPage portalPage = page as spCommonPage;
            if (portalPage != null && portalPage.m_ospSession != null)
            {
                timeZone = portalPage.m_ospSession.TimeZone;
            }
            rows.Columns.Add("SeverityDisplay", typeof(string));
            rows.Columns.Add("TypeDisplay", typeof(string));
            rows.Columns.Add("ActionDisplay", typeof(string));
            rows.Columns.Add("AdjustedDate", typeof(string));
            rows.Columns.Add("FullName", typeof(string));
            foreach (DataRow row in rows.Rows)
            {
                AuditAction action = AuditAction.Find(Convert.ToInt32(row["Action"]));
                DateTime date = Convert.ToDateTime(row["Date"]);
                row["SeverityDisplay"] = ((AuditSeverity)Convert.ToInt16(row["Severity"])).ToString();
                row["TypeDisplay"] = ((AuditType)Convert.ToInt16(row["Type"])).ToString();
                row["ActionDisplay"] = action == null ? Convert.ToString(row["Action"]) : action.Name;
                row["AdjustedDate"] = (timeZone.IsNullOrEmpty() ? date : date.ConvertServerTimeToLocalTime(timeZone)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                row["FullName"] = row["LoginName"] == DBNull.Value ? string.Empty : Util.CreateFullUserName(Convert.ToString(row["First Name"]), Convert.ToString(row["Last Name"]), Convert.ToString(row["LoginName"]));
            }
            return AsDataSet(rows);
        }

        /// <summary>The text of a web address (a service provider's metadata, a help page); throws when it can't be fetched.</summary>
        public static string GetUrlPage(string url)
        {
            // a plain GET that gives up after 15 seconds
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 15000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>Whether a name may be kept: it may not start with - or + (text a spreadsheet would take for a formula).</summary>
        public static bool IsValidName(string name)
        {
            if (name.IsNullOrEmpty())
            {
                return false;
            }
            return !name.StartsWith("-") && !name.StartsWith("+");
        }

        /// <summary>A data set of one table.</summary>
        private static DataSet AsDataSet(DataTable table)
        {
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(table);
            return dataSet;
        }

        /// <summary>Text for a statement as a hex literal of its UTF-8 bytes, read in the tables' character set and collation.</summary>
        private static string SqlText(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return "(CONVERT(X'" + BitConverter.ToString(bytes).Replace("-", string.Empty) + "' USING utf8mb4) COLLATE utf8mb4_unicode_ci)";
        }

        /// <summary>The control of this id anywhere below the parent.</summary>
        private static Control FindControlById(Control parent, string id)
        {
            foreach (Control child in parent.Controls)
            {
                if (child.ID == id)
                {
                    return child;
                }
                Control found = FindControlById(child, id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>The first-declared name of each single permission flag, with its category on the key pages.</summary>
        private static readonly Dictionary<ApiPermissionsEnum, string> ApiPermissionCategories = new Dictionary<ApiPermissionsEnum, string>
        {
            { ApiPermissionsEnum.Authenticate, "Authentication" },
            { ApiPermissionsEnum.AuthorizeResponse, "Authentication" },
            { ApiPermissionsEnum.OTP_PIN, "Authentication" },
            { ApiPermissionsEnum.SESSION_TOKEN, "Authentication" },
            { ApiPermissionsEnum.TransactionProcessing, "Authentication" },
            { ApiPermissionsEnum.GetUserStatus, "Users" },
            { ApiPermissionsEnum.CreateUser, "Users" },
            { ApiPermissionsEnum.UpdateUser, "Users" },
            { ApiPermissionsEnum.ChangeUserPasswordApi, "Users" },
            { ApiPermissionsEnum.UserDataApi, "Users" },
            { ApiPermissionsEnum.DirectorySync, "Users" },
            { ApiPermissionsEnum.ActivateDevice, "Tokens" },
            { ApiPermissionsEnum.SendReSyncDevice, "Tokens" },
            { ApiPermissionsEnum.AssignDevice, "Tokens" },
            { ApiPermissionsEnum.DeleteDevice, "Tokens" },
            { ApiPermissionsEnum.FindDevice, "Tokens" },
            { ApiPermissionsEnum.DeviceStatusOTPUpdate, "Tokens" },
            { ApiPermissionsEnum.ModifyUserTokens, "Tokens" },
            { ApiPermissionsEnum.PartnerQRDeviceProvision, "Tokens" },
            { ApiPermissionsEnum.SendOneTimePassword, "Messages" },
            { ApiPermissionsEnum.SendOneTimePasswordSms, "Messages" },
            { ApiPermissionsEnum.EmailOnly, "Messages" },
            { ApiPermissionsEnum.CallOnly, "Messages" },
            { ApiPermissionsEnum.SendOneTimePasswordPush, "Messages" },
            { ApiPermissionsEnum.FidoDataApi, "FIDO" },
            { ApiPermissionsEnum.ValidateAppU2F, "FIDO" },
            { ApiPermissionsEnum.EnrollAppFido2, "FIDO" },
            { ApiPermissionsEnum.AdminSettings, "Administration" },
            { ApiPermissionsEnum.SecurityProviderApi, "Administration" },
            { ApiPermissionsEnum.EventLogSynchronization, "Administration" },
            { ApiPermissionsEnum.RestApiUsage, "Administration" }
        };

        /// <summary>
        /// The tenants whose name holds filterCompanyName (all when it is empty), by name: Id,
        /// Partner Name, Domain Name, License Type (the licence type's name) and Last Updated.
        /// </summary>
        public static DataSet BuildClientGridEx(Connection conn, string filterCompanyName, spCommonPage page)
        {
            DataTable partners = conn.Select(
                "SELECT [Id],[Partner Name],[Domain Name],[Licensed Options],[Last Updated] FROM [Partner] WHERE [Partner Name] LIKE @p0 ORDER BY [Partner Name]",
                "%" + (filterCompanyName ?? string.Empty) + "%");

            // The licence type is shown by its name; the times in the admin's time zone.
            DataTable clients = new DataTable("Clients");
            clients.Columns.Add("Id", typeof(int));
            clients.Columns.Add("Partner Name", typeof(string));
            clients.Columns.Add("Domain Name", typeof(string));
            clients.Columns.Add("License Type", typeof(string));
            clients.Columns.Add("Last Updated", typeof(DateTime));
            foreach (DataRow partner in partners.Rows)
            {
                LicenseType licenseType = LicenseType.Find(partner["Licensed Options"].ToInt32());
                clients.Rows.Add(partner["Id"], partner["Partner Name"], partner["Domain Name"], licenseType != null ? licenseType.Name : string.Empty,
                    Convert.ToDateTime(partner["Last Updated"]).ConvertServerTimeToLocalTime(page.m_ospSession.TimeZone));
            }
            return AsDataSet(clients);
        }

        /// <summary>The API keys of a tenant: Id, Description, Access Login and Last Accessed Date (in the admin's time zone).</summary>
        public static DataSet BuildApiKeyGrid(Connection conn, int partnerId, spCommonPage page)
        {
            DataTable keys = new DataTable("ApiKeys");
            keys.Columns.Add("Id", typeof(int));
            keys.Columns.Add("Description", typeof(string));
            keys.Columns.Add("Access Login", typeof(string));
            keys.Columns.Add("Last Accessed Date", typeof(DateTime));
            foreach (TablePartnerApi partnerApi in new InterfacePartnerApi().GetPartnerApiList(conn, partnerId) ?? new List<TablePartnerApi>())
            {
                object lastAccessed = partnerApi.LastAccessedDate.HasValue
                    ? (object)partnerApi.LastAccessedDate.Value.ConvertServerTimeToLocalTime(page.m_ospSession.TimeZone)
                    : DBNull.Value;
                keys.Rows.Add(partnerApi.Id, partnerApi.Description, partnerApi.AccessLogin, lastAccessed);
            }
            return AsDataSet(keys);
        }

        /// <summary>
        /// The permissions of the API key apiId of the tenant, one row a permission (Permission,
        /// Allowed, Methods, Category); a key that does not exist (a new one) starts from the
        /// default template.
        /// </summary>
        public static DataTable BuildApiKeyPermissionsGrid(Connection conn, int partnerId, int apiId)
        {
            TablePartnerApi partnerApi = new InterfacePartnerApi().GetPartnerApi(conn, partnerId, apiId);
            ApiPermissionsEnum granted = partnerApi != null
                ? ApiPermissionsExtensions.FromAccessRights(partnerApi.AccessRights)
                : ApiPermissionTemplatesEnum.DefaultPermissions.Permissions();
            return BuildApiPermissionsTable(granted);
        }

        /// <summary>The permissions a template (an ApiPermissionTemplatesEnum name) ticks, one row a permission.</summary>
        public static DataTable BuildApiKeyPermissionsGrid(string apiPermissionTemplate)
        {
            ApiPermissionTemplatesEnum template = (ApiPermissionTemplatesEnum)Enum.Parse(typeof(ApiPermissionTemplatesEnum), apiPermissionTemplate);
            return BuildApiPermissionsTable(template.Permissions());
        }

        /// <summary>The tenant's API keys as the integration file pages offer them.</summary>
        public static IEnumerable<ApiAccessControlKey> GetApiAccessControlKeys(int partnerId)
        {
            Connection conn = new Connection();
            try
            {
                List<ApiAccessControlKey> keys = new List<ApiAccessControlKey>();
                if (!conn.Connect(false))
                {
                    return keys;
                }
                conn.OpenConnection();
                foreach (TablePartnerApi partnerApi in new InterfacePartnerApi().GetPartnerApiList(conn, partnerId) ?? new List<TablePartnerApi>())
                {
                    keys.Add(new ApiAccessControlKey
                    {
                        Id = partnerApi.Id,
                        Description = partnerApi.Description,
                        Login = partnerApi.AccessLogin,
                        Key = partnerApi.AccessKey,
                        LastUsed = partnerApi.LastAccessedDate,
                        Permissions = ApiPermissionsExtensions.FromAccessRights(partnerApi.AccessRights)
                    });
                }
                return keys;
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>The address of the site that answers this request (scheme, host and port), no trailing slash.</summary>
        public static string GetAuthServerRootDomain(HttpRequest request)
        {
            return request.Url.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>Whether new tenants may keep their secrets with a remote key management service (appSetting System.KmsEncryptionAllowed).</summary>
        public static bool IsKmsEncryptionAllowed()
        {
            return SyleLioConfiguration.GetConfigParameterBool("System.KmsEncryptionAllowed", false);
        }

        /// <summary>One row a single permission flag: its first name, whether granted holds it, its other names and its category.</summary>
        private static DataTable BuildApiPermissionsTable(ApiPermissionsEnum granted)
        {
            DataTable permissions = new DataTable("ApiPermissions");
            permissions.Columns.Add("Permission", typeof(string));
            permissions.Columns.Add("Allowed", typeof(bool));
            permissions.Columns.Add("Methods", typeof(string));
            permissions.Columns.Add("Category", typeof(string));

            // The enum's names in declaration order: the first of a flag names it, the others are its methods.
            FieldInfo[] fields = typeof(ApiPermissionsEnum).GetFields(BindingFlags.Public | BindingFlags.Static);
            foreach (KeyValuePair<ApiPermissionsEnum, string> category in ApiPermissionCategories)
            {
                List<string> names = fields.Where(field => (ApiPermissionsEnum)field.GetValue(null) == category.Key).Select(field => field.Name).ToList();
                permissions.Rows.Add(names[0], (granted & category.Key) == category.Key, string.Join(", ", names.Skip(1)), category.Value);
            }
            return permissions;
        }

        /// <summary>
        /// The tokens of the token lists (devices, a batch, a user): each filter of -1 (status -2)
        /// takes all; userStatus 0 the tokens given to no user, 1 those given to one; the serial
        /// number and user filters compare by their comparators (None: no filter); at most
        /// maxRecords rows (0: all). Adds the texts the lists show (StatusDisplay,
        /// DeviceTypeDisplay, OTPTypeDisplay, FullName "login, first last", AdjustedLastValidationDate
        /// in the signed-in user's time zone).
        /// </summary>
        public static DataSet BuildDeviceGridEx(Connection conn, int? jobId, int batchId, int partnerId, int partnerUserId, int deviceStatus,
            int userStatus, int deviceType, string serialNumber, FilterQueryComparatorsEnum serialNumberComparator, string assignedUser, int maxRecords,
            FilterQueryComparatorsEnum assignedUserComparator, spCommonPage page)
        {
            // the query with a condition for each filter that is set
            StringBuilder sql = new StringBuilder("SELECT d.[Id], d.[Partner Id], d.[Batch Id], d.[Printed Serial Number], d.[Token Alias], d.[Status], " +
                "d.[Device Type], d.[OTP Type], d.[OTP Length], d.[Assigned Partner User Id], d.[Last OTP Validation], d.[Push Provision Date], " +
                "d.[Provision Date], d.[Secret Key Expiration], u.[Login Name], u.[First Name], u.[Last Name] " +
                "FROM [Device] d LEFT JOIN [PartnerUser] u ON u.[Id] = d.[Assigned Partner User Id] WHERE 1=1");
            List<object> values = new List<object>();
            AddDeviceFilter(sql, values, jobId.HasValue, "d.[Job Id] = @p{0}", jobId);
            AddDeviceFilter(sql, values, batchId != -1, "d.[Batch Id] = @p{0}", batchId);
            AddDeviceFilter(sql, values, partnerId != -1, "d.[Partner Id] = @p{0}", partnerId);
            AddDeviceFilter(sql, values, partnerUserId != -1, "d.[Assigned Partner User Id] = @p{0}", partnerUserId);
            AddDeviceFilter(sql, values, deviceStatus != -2, "COALESCE(d.[Status], 0) = @p{0}", deviceStatus);
            AddDeviceFilter(sql, values, deviceType != -1, "d.[Device Type] = @p{0}", deviceType);
            if (userStatus == 0)
            {
                sql.Append(" AND d.[Assigned Partner User Id] IS NULL");
            }
            else if (userStatus == 1)
            {
                sql.Append(" AND d.[Assigned Partner User Id] IS NOT NULL");
            }
            AddDeviceFilter(sql, values, serialNumberComparator != FilterQueryComparatorsEnum.None && !serialNumber.IsNullOrEmpty(),
                "d.[Printed Serial Number] " + ComparatorSql(serialNumberComparator), ComparatorValue(serialNumberComparator, serialNumber));
            if (assignedUserComparator != FilterQueryComparatorsEnum.None && !assignedUser.IsNullOrEmpty())
            {
                // the user filter looks at the login name and the first and last names
                string comparison = ComparatorSql(assignedUserComparator);
                sql.Append(string.Format(" AND (u.[Login Name] {0} OR u.[First Name] {0} OR u.[Last Name] {0})", comparison.Replace("{0}", values.Count.ToString())));
                values.Add(ComparatorValue(assignedUserComparator, assignedUser));
            }
            sql.Append(" ORDER BY d.[Printed Serial Number]");
            if (maxRecords > 0)
            {
                sql.Append(" LIMIT " + maxRecords);
            }
            DataTable table = conn.Select(sql.ToString(), values.ToArray());
            // the texts the lists show
            table.Columns.Add("StatusDisplay", typeof(string));
            table.Columns.Add("DeviceTypeDisplay", typeof(string));
            table.Columns.Add("OTPTypeDisplay", typeof(string));
            table.Columns.Add("FullName", typeof(string));
            table.Columns.Add("AdjustedLastValidationDate", typeof(string));
            string timeZone = page == null || page.m_ospSession == null ? null : page.m_ospSession.TimeZone;
            foreach (DataRow row in table.Rows)
            {
                row["StatusDisplay"] = DeviceTypeExtensions.GetDeviceStatusDisplayText(row["Status"] == DBNull.Value ? (short?)null : Convert.ToInt16(row["Status"]));
                row["DeviceTypeDisplay"] = DeviceTypeExtensions.GetDeviceTypeDisplayText(Convert.ToInt16(row["Device Type"]));
                row["OTPTypeDisplay"] = OTPTypeExtensions.GetOtpTypeDisplayText(Convert.ToInt32(row["OTP Type"]));
                row["FullName"] = row["Login Name"] == DBNull.Value ? string.Empty
                    : (row["Login Name"] + ", " + row["First Name"] + " " + row["Last Name"]).Trim();
                row["AdjustedLastValidationDate"] = row["Last OTP Validation"] == DBNull.Value ? string.Empty
                    : ((DateTime)row["Last OTP Validation"]).ConvertServerTimeToLocalTime(timeZone).ToString(CultureInfo.CurrentCulture);
            }
            table.AcceptChanges();
            return AsDataSet(table);
        }

        /// <summary>Adds a condition and its value (as the next parameter) when the filter is set.</summary>
        private static void AddDeviceFilter(StringBuilder sql, List<object> values, bool isSet, string condition, object value)
        {
            if (isSet)
            {
                sql.Append(" AND ").Append(string.Format(condition, values.Count));
                values.Add(value);
            }
        }

        /// <summary>The SQL comparison of a list filter's comparator ({0}: the parameter's number).</summary>
        private static string ComparatorSql(FilterQueryComparatorsEnum comparator)
        {
            return comparator == FilterQueryComparatorsEnum.Equal ? "= @p{0}" : "LIKE @p{0}";
        }

        /// <summary>The value a list filter compares with (LIKE patterns for contains and starts with).</summary>
        private static string ComparatorValue(FilterQueryComparatorsEnum comparator, string text)
        {
            // the typed text is taken literally inside a LIKE pattern
            string literal = (text ?? string.Empty).Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            if (comparator == FilterQueryComparatorsEnum.Contains)
            {
                return "%" + literal + "%";
            }
            if (comparator == FilterQueryComparatorsEnum.StartsWith)
            {
                return literal + "%";
            }
            return text;
        }

        /// <summary>
        /// The token batches of a tenant (-1: of all tenants), newest first, with their token count
        /// (DeviceCount) and who changed them last (LastUpdatedBy).
        /// </summary>
        public static DataSet BuildBatchGridEx(Connection conn, int partnerId, spCommonPage page)
        {
            // the batches and how many tokens each holds
            DataTable table = conn.Select("SELECT b.[Id], b.[Partner Id], b.[Description], b.[Created On], b.[Last Updated], " +
                "b.[Last Updated By First Name], b.[Last Updated Last Name], (SELECT COUNT(*) FROM [Device] d WHERE d.[Batch Id] = b.[Id]) AS [DeviceCount] " +
                "FROM [Batch] b WHERE (@p0 = -1 OR b.[Partner Id] = @p0) ORDER BY b.[Created On] DESC", partnerId);
            // who changed it last, as one name
            table.Columns.Add("LastUpdatedBy", typeof(string));
            foreach (DataRow row in table.Rows)
            {
                row["LastUpdatedBy"] = (row["Last Updated By First Name"] + " " + row["Last Updated Last Name"]).Trim();
            }
            table.AcceptChanges();
            return AsDataSet(table);
        }

        /// <summary>
        /// The origins (column Facet App) a tenant trusts for a U2F app id, then a few empty rows
        /// for new ones.
        /// </summary>
        public static DataSet BuildFacetGridEx(Connection conn, int partnerId, string appId)
        {
            // the app id's further origins (its own row is the app id itself)
            DataTable table = conn.Select("SELECT [Id], [Facet App] FROM [FIDOFacetList] WHERE [Partner Id] = @p0 AND [AppId] = @p1 AND [Facet App] <> [AppId] ORDER BY [Id]",
                partnerId, appId ?? string.Empty);
            // room for new origins
            for (int emptyRow = 0; emptyRow < 3; emptyRow++)
            {
                table.Rows.Add(DBNull.Value, string.Empty);
            }
            return AsDataSet(table);
        }

        /// <summary>
        /// True while the tenant may give out another token: its [Max Devices] (none or 0: no limit)
        /// is above the tokens it has given to users. maximumDevices and devicesInUse tell the two.
        /// </summary>
        public static bool IsWithinMaximumDeviceLimit(Connection conn, int partnerId, out int maximumDevices, out int devicesInUse)
        {
            // the tenant's limit and the tokens in use
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partnerId);
            maximumDevices = settings == null ? 0 : settings.MaxDevices.GetValueOrDefault();
            devicesInUse = Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [Device] WHERE [Partner Id] = @p0 AND [Assigned Partner User Id] IS NOT NULL", partnerId));
            return maximumDevices <= 0 || devicesInUse < maximumDevices;
        }

        /// <summary>The name of a job's status ([Job].[Status]).</summary>
        public static string GetJobStatusString(int status)
        {
            // new, in progress, done
            switch (status)
            {
                case 0:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelJobStatusNew");
                case 1:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelJobStatusInProgress");
                case 2:
                    return SyleLioMessageUtility.GetSystemMessage("GEN_LabelJobStatusDone");
                default:
                    return status.ToString();
            }
        }

        /// <summary>The name of a job's type ([Job].[Type]).</summary>
        public static string GetJobTypeString(int type)
        {
            // a matrix-card print job is the one type
            if (type == InterfaceJob.JobTypePrintMatrixCards)
            {
                return SyleLioMessageUtility.GetSystemMessage("GEN_LabelJobTypePrintMatrixCards");
            }
            return type.ToString();
        }

        /// <summary>A message line in a page's message place, as the page's own DisplayFormErrorMsg writes it (the text as given).</summary>
        public static void SetErrorMsg(PlaceHolder placeHolder, string message, Color color)
        {
            // the page's message lines, numbered after those already in the place
            ((spCommonPage)placeHolder.Page).DisplayFormErrorMsg(new ArrayList { message }, color, placeHolder);
        }

        /// <summary>The dashboard widgets draw charts (appSetting Dashboard.ChartsEnabled, default true); else they show figures.</summary>
        public static bool ChartsEnabled()
        {
            return SyleLioConfiguration.GetConfigParameterBool("Dashboard.ChartsEnabled", true);
        }

        /// <summary>QR codes link to Google's chart service (appSetting QRCode.UseGoogleChart, default false: drawn by the site).</summary>
        public static bool UseGoogleBarCode()
        {
            return SyleLioConfiguration.GetConfigParameterBool("QRCode.UseGoogleChart", false);
        }

        /// <summary>QR codes come from the chart service of appSetting QRCode.CustomChartUrl when it is set.</summary>
        public static bool UseCustomChartBarCode()
        {
            return !SyleLioConfiguration.CustomChartUrl.IsNullOrEmpty();
        }

        /// <summary>
        /// Mails the user a password recovery link (forgotpasswordrecovery.aspx?RId=token&amp;MId=signature
        /// of the token and its expiry, valid 24 hours), from the tenant's forgotten-password sender and
        /// text (%1: the link) or the system's. False, with the reason in the place, when it can't be sent.
        /// </summary>
        public static bool SendRecoveryEmail(Connection conn, PlaceHolder placeHolder, int partnerId, TablePartnerUser user, HttpRequest request, spCommonPage page)
        {
            try
            {
                // a new token and its expiry on the user
                user.PasswordRecoveryToken = Guid.NewGuid().ToString("N");
                user.PasswordRecoveryTokenExpirationDate = DateTime.Now.AddHours(24);
                conn.Execute("UPDATE [PartnerUser] SET [Password Recovery Token]=@p0, [Password Recovery Token Expiration Date]=@p1 WHERE [Id]=@p2",
                    user.PasswordRecoveryToken, user.PasswordRecoveryTokenExpirationDate, user.Id);

                // the link the recovery page checks
                string signature = EncryptionTools.CreateSignature(string.Format(CultureInfo.InvariantCulture, "{0}{1}", user.PasswordRecoveryToken, user.PasswordRecoveryTokenExpirationDate));
                string link = SiteUrl(request) + "forgotpasswordrecovery.aspx?RId=" + user.PasswordRecoveryToken + "&MId=" + HttpUtility.UrlEncode(signature);

                // the tenant's text, else the system's
                TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partnerId);
                string subject = settings == null || settings.SendForgotPasswordEmailSubject.IsNullOrEmpty() ? SyleLioMessageUtility.GetSystemMessage("frmTitleForgotPassword_aspxEmailSubject") : settings.SendForgotPasswordEmailSubject;
                string body = settings == null || settings.SendForgotPasswordEmailBody.IsNullOrEmpty() ? SyleLioMessageUtility.GetSystemMessage("frmTitleForgotPassword_aspxEmailBody") : settings.SendForgotPasswordEmailBody;
                body = body.Contains("%1") ? body.Replace("%1", link) : body + Environment.NewLine + link;

                new EmailService().Send(settings == null ? null : settings.SendForgotPasswordEmailFromAddress, settings == null ? null : settings.SendForgotPasswordEmailFromName,
                    subject, body, new List<string> { user.Email }, Util.CreateFullUserName(user.FirstName, user.LastName, user.LoginName), null, MailPriority.High);
                return true;
            }
            catch (Exception exception)
            {
                SetErrorMsg(placeHolder, page.GetSystemMessage("frmTitleForgotPassword_aspxMsgEmailFailed") + " " + HttpUtility.HtmlEncode(exception.Message), Color.Red);
                page.WriteAuditRecord(AuditAction.ForgotPassword, AuditResultCode.PartnerUserSendPasswordEmailFailed, AuditSeverity.Error, exception.Message, user);
                return false;
            }
        }

        /// <summary>Mails the user that its password was changed (or that a change failed), and audits the mail under the action.</summary>
        public static void SendPasswordChangedEmail(Connection conn, TablePartnerUser user, bool changed, HttpRequest request, AuditAction auditAction, spCommonPage page)
        {
            if (user == null || user.Email.IsNullOrEmpty())
            {
                return;
            }
            try
            {
                // the notice, with the address the change came from
                string subject = SyleLioMessageUtility.GetSystemMessage(changed ? "PasswordChangedEmailSubject" : "PasswordChangeFailedEmailSubject");
                string body = SyleLioMessageUtility.GetSystemMessage(changed ? "PasswordChangedEmailBody" : "PasswordChangeFailedEmailBody")
                    .Replace("%1", user.LoginName).Replace("%2", page.GetIpAddressData().ToString()).Replace("%3", DateTime.Now.ToString());
                TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, user.PartnerId);
                new EmailService().Send(settings == null ? null : settings.SendForgotPasswordEmailFromAddress, settings == null ? null : settings.SendForgotPasswordEmailFromName,
                    subject, body, new List<string> { user.Email }, Util.CreateFullUserName(user.FirstName, user.LastName, user.LoginName), null, MailPriority.Normal);
                page.WriteAuditRecord(auditAction, AuditResultCode.Success, AuditSeverity.Info, "Password change notice mailed to " + user.Email, user);
            }
            catch (Exception exception)
            {
                page.WriteAuditRecord(auditAction, AuditResultCode.EmailSendError, AuditSeverity.Warning, "Password change notice not mailed: " + exception.Message, user);
            }
        }

        /// <summary>The e-mail addresses of every administrator of every tenant (comma-separated; the valid ones), how many there are, and how many administrators have none that is valid.</summary>
        public static string BuildPartnerUserAdminList(Connection conn, out int userCount, out int invalidCount)
        {
            List<string> addresses = new List<string>();
            invalidCount = 0;
            foreach (TablePartnerUser admin in GetAdministrators(conn))
            {
                // an administrator without a valid address can't be reached
                if (IsValidEmailAddress(admin.Email))
                {
                    addresses.Add(admin.Email.Trim());
                }
                else
                {
                    invalidCount++;
                }
            }
            userCount = addresses.Count;
            return string.Join(",", addresses.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>How many administrators of all tenants have no valid e-mail address.</summary>
        public static int InvalidEmailAddressCountForAdmins(Connection conn)
        {
            return GetAdministrators(conn).Count(admin => !IsValidEmailAddress(admin.Email));
        }

        /// <summary>The enabled users of every tenant that hold an administrator role.</summary>
        private static List<TablePartnerUser> GetAdministrators(Connection conn)
        {
            DataTable rows = conn.Select("SELECT [Email], [Admin Privilege], [Super Admin Privilege] FROM [PartnerUser] WHERE [Disabled Date] IS NULL ORDER BY [Partner Id], [Id]");
            return rows.Rows.Cast<DataRow>()
                .Select(row => new TablePartnerUser { Email = row["Email"] as string, AdminPrivilege = row["Admin Privilege"] as string, SuperAdminPrivilege = row["Super Admin Privilege"] as string })
                .Where(user => SyleLioUserRoleUtility.GetAdminRole(user) != AdminRoleEnum.None)
                .ToList();
        }

        /// <summary>
        /// An address MailAddress reads as itself (spaces around it aside). Not StringExtensions.IsEmailValid:
        /// that one refuses a domain without a dot, such as user@localhost.
        /// </summary>
        private static bool IsValidEmailAddress(string address)
        {
            try
            {
                // the address as MailAddress parses it must be the address written
                return !address.IsNullOrEmpty() && new MailAddress(address.Trim()).Address == address.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>The site's address as the request reached it, ending with /.</summary>
        private static string SiteUrl(HttpRequest request)
        {
            return GetAuthServerRootDomain(request) + request.ApplicationPath.TrimEnd('/') + "/";
        }
    }
}
