/*
 * Static helpers for the SAML identity provider pages. They cover configuration and directory
 * lookups, partner and password-change checks, policy evaluation and audit logging. They also
 * build role and group values for assertions as comma lists, SAMLAttribute objects or raw XML. The
 * role and group helpers share one rule: with the override flag they pick a single name,
 * preferring a prefixed one and optionally stripping the prefix; without it they return every
 * name. Tracing goes through WriteTraceFile, which checks the tracing switch and then writes to
 * one lazily created, process-wide log. Authentication methods used during a login are collected
 * in the HTTP session under a shared key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI.HtmlControls;
using System.Xml.Linq;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using System.Text.RegularExpressions;
using ComponentSpace.SAML2.Assertions;
using SyleLioClassLib.Policies;
using SyleLioClassLib.Utility;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace BeldeMex
{
    public class SsoUtil
    {
        /// <summary>
        /// Which side started the SSO flow. ValidatePolicy maps it to the policy engine's
        /// initiator, and WriteLogInfo maps it to a message prefix.
        /// </summary>
        public enum SsoInitiator
        {
            SP,
            IdP
        }
        /// <summary>
        /// Values GetDirectoryType can return; the setting text must use these exact member
        /// spellings.
        /// </summary>
        public enum DirectoryType
        {
            SyleLioId,
            ActiveDirectory,
            Ldap,
            Local
        }
        /// <summary>
        /// Explicit numbers starting at 1 keep each member's integer value fixed even if members
        /// are reordered.
        /// </summary>
        public enum SsoInternalError
        {
            InvalidSsoAppId = 1,
            DatabaseConnectionError = 2,
            InvalidPartnerUser = 3,
            Exception = 4,
            InvalidSspAppId = 5,
            InvalidAi = 6,
            InvalidAuthFlow = 7
        }

        /// <summary>How a tenant's app may be started ([SSO Allowable Initiation], the numbers of SSOAppsStartOptionsEnum).</summary>
        public enum SSOAllowableInitiation
        {
            IdpOnly = (int)SyleLioClassLib.Enums.SSOAppsStartOptionsEnum.IdpOnly
        }

        /// <summary>
        /// IDP_API_KEY_NAME holds the same text that ValidatePolicy passes to
        /// FederationPolicyDecision as a literal.
        /// </summary>
        public const string IDP_API_KEY_NAME = "SyleLioID SAML2 IdP";
        public const string IDP_API_KEY_NAME_MOBILE = "SyleLioID SAML2 IdP Mobile";

        /// <summary>
        /// Created once by GetTraceLog and then shared by every trace write in the process;
        /// _logInitLock guards only its creation.
        /// </summary>
        private static SoltaVex.Logger.SPLog _traceLog;
        private static readonly object _logInitLock = new object();

        private static SoltaVex.Logger.SPLog GetTraceLog()
        {
            // Fast path that skips the lock once the log exists.
            if (_traceLog != null)
            {
                return _traceLog;
            }

            lock (_logInitLock)
            {
                // Checked again under the lock because another thread may have created the log
                // between the first check and taking the lock; without this check two logs could
                // be built.
                if (_traceLog != null)
                {
                    return _traceLog;
                }

                // Example: a setting of D:\Logs with a trailing space becomes D:\Logs\ after Trim
                // and the separator append. An unset value falls back to the Trace folder under
                // the application root.
                var tracePath = ssoWebUtil.GetConfigParameter("Server.TracePath");
                if (StringExtensions.IsNullOrEmpty(tracePath))
                {
                    tracePath = HttpRuntime.AppDomainAppPath + "Trace\\"; 
                }
                else
                {
                    tracePath = tracePath.Trim();
                    if (!tracePath.EndsWith("\\"))
                    {
                        tracePath += "\\";
                    }
                }

                // Tracing is gated by IsTraceOn before this log is ever used, so the log itself is
                // set always on. File names are built from a prefix, an underscore, a yyyyMMdd
                // stamp and .log.
                _traceLog = new SoltaVex.Logger.SPLog
                {
                    TraceOn = true,
                    MessageTimestampFormat = "MM/dd/yyyy HH:mm:ss.fff",
                    PathConfig =
                    {
                        UseAppPath = false,
                        BaseLogPath = tracePath,
                        FilenamePrefixSeparator = "_",
                        FilenameDateStampFormat = "yyyyMMdd",
                        FilenameExtension = ".log"
                    }
                };

                return _traceLog;
            }
        }

        /// <summary>
        /// Prefixes that WriteLogInfo puts in front of audit messages, chosen by SsoInitiator.
        /// </summary>
        public const string IDP_INITIATED_SP = "[SP Initiated]";
        public const string IDP_INITIATED_IDP = "[IdP Initiated]";

        /// <summary>
        /// HttpSession key for the list of authentication methods used in the session
        /// </summary>
        public const string SESSION_AUTH_METHODS = "SsoAuthMethods";

        /// <summary>
        /// Trims and lower-cases the token, so " PWD " and "pwd" become one entry. The list is put
        /// into the session on first use and then added to, and duplicates are skipped. A null
        /// session or a blank token does nothing.
        /// </summary>
        public static void RecordAuthMethod(System.Web.HttpSessionStateBase session, string amrToken)
        {
             if (session == null || string.IsNullOrWhiteSpace(amrToken)) return;

            var normalized = amrToken.Trim().ToLowerInvariant();
            var list = session[SESSION_AUTH_METHODS] as List<string>;
            if (list == null) { list = new List<string>(); session[SESSION_AUTH_METHODS] = list; }
            if (!list.Contains(normalized)) list.Add(normalized);
        }
        /// <summary>
        /// Same logic as the HttpSessionStateBase overload, for code that holds the classic
        /// HttpSessionState.
        /// </summary>
        public static void RecordAuthMethod(HttpSessionState session, string amrToken)
        {
            if (session == null || string.IsNullOrWhiteSpace(amrToken)) return;

            var normalized = amrToken.Trim().ToLowerInvariant();
            var list = session[SESSION_AUTH_METHODS] as List<string>;
            if (list == null) { list = new List<string>(); session[SESSION_AUTH_METHODS] = list; }
            if (!list.Contains(normalized)) list.Add(normalized);
        }
        /// <summary>
        /// Returns a copy, so callers can change the result without touching the session's list. A
        /// null session or a missing key yields an empty list.
        /// </summary>
        public static List<string> GetAuthMethods(HttpSessionState session)
        {
            var list = session?[SESSION_AUTH_METHODS] as List<string>;
            return list == null ? new List<string>() : new List<string>(list);
        }

        /// <summary>
        /// Falls back to SyleLioId when the setting is missing or does not name a member; parsing
        /// is case-sensitive, so "activedirectory" also falls back.
        /// </summary>
        public static DirectoryType GetDirectoryType()
        {
            string dirTypeString = SyleLioConfiguration.GetAppSetting("System.DirectoryType");
            DirectoryType dirType = DirectoryType.SyleLioId;
            try
            {
                // Enum.Parse throws on a null, empty or unknown name, and the catch keeps the
                // default. A numeric string such as "2" is accepted and maps to Ldap.
                dirType = (DirectoryType)Enum.Parse(typeof(DirectoryType), dirTypeString);
            }
            catch (Exception) { }
            return dirType;
        }

        /// <summary>
        /// Returns null both when the lookup returns null and when it finds no devices, so callers
        /// need only a null check.
        /// </summary>
        public static TableDevice[] GetSyleLioUserDevices(Connection conn, int partnerUserId)
        {
            var deviceListInt = new InterfaceDevice();
            TableDevice[] devArray = deviceListInt.FindDeviceByPrintedSerialNumber(conn, partnerUserId, null);
            if (devArray == null)
            {
                return (null);
            }

            if (devArray.Length == 0)
            {
                return (null);
            }
            return devArray;
        }


        public static bool CheckConfigSettings()
        {
            // True only when all five secrets are non-empty; the && chain stops at the first
            // missing one.
            return (!StringExtensions.IsNullOrEmpty(GetConfigServer("Connection.Server"))
                    && !StringExtensions.IsNullOrEmpty(GetConfigServer("Connection.Database"))
                    && !StringExtensions.IsNullOrEmpty(GetConfigServer("System.Key"))
                    && !StringExtensions.IsNullOrEmpty(GetConfigServer("System.IV"))
                    && !StringExtensions.IsNullOrEmpty(GetConfigServer("System.Salt")));
        }

        public static string FormatXml(string xml)
        {
            // The input must be a fragment without its own declaration, because a second
            // declaration makes Parse throw. XDocument.ToString omits the declaration and indents
            // the elements, so the declaration is written back on its own line followed by CRLF.
            var doc = XDocument.Parse("<?xml version=\"1.0\"?>" + xml);
            return (doc.Declaration == null ? "" : doc.Declaration + "\r\n") + doc;
        }

        public static string GetConfigServer(string parameter)
        {
            // Reads from the secrets store, not from the app settings that GetDirectoryType uses.
            return SyleLioConfiguration.GetAppSecrets(parameter);
        }

        public static string GetDocumentContents(HttpRequest request)
        {
            string documentContents;
            try
            {
                // Disposing the reader also closes the request input stream.
                var stream = request.InputStream;
                using (
                    var receiveStream = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    documentContents = receiveStream.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // A failure returns an error text in place of the body rather than throwing, so
                // callers receive it as if it were the document.
                documentContents = "Exception getting document contents. Error=" + ex.Message;
            }
            return documentContents;
        }

        public static string GetSingleTenantMode()
        {
            return (GetConfigServer("Server.SingleTenantMode"));
        }

        public static string ReadWebServerFile(HttpRequest req,string filename)
        {
            // Looks only in the account_setup folder under the application root. A missing or
            // unreadable file gives an empty string via ReadTextFile.
            var srcFilename = req.PhysicalApplicationPath + "account_setup\\" + filename;
            return ReadTextFile(srcFilename);
        }

        /// <summary>
        /// Checks policies associated with Sso App Id. If any restrictions
        /// are in place, message is written to error. 
        /// </summary>
        /// <param name="ssoAppId">Sso App ID table entry</param>
        public static bool ValidatePolicy(Connection conn, TablePartnerUser partnerUser, int ssoAppId,
            string callerIpAddress, SsoInitiator initiator, spCommonPage sp, out string errorMsg)
        {
            // errorMsg stays empty on success, and also when the policy fails without a LastError.
            errorMsg = string.Empty;

            try
            {
                // With a null page, both values are null and the policy is evaluated without time
                // zone or IP data.
                var tzString = sp?.MOspSession?.TimeZone;
                var ipAddressData = sp?.GetIpAddressData();

                var policyInitiator = initiator == SsoInitiator.IdP
                    ? FederationInitiator.IdentityProvider
                    : FederationInitiator.ServiceProvider;
                var fedPolicy = new FederationPolicyDecision(
                    conn,
                    partnerUser,
                    ssoAppId,
                    callerIpAddress,
                    tzString,
                    "SyleLioID SAML2 IdP",
                    ipAddressData);

                var retval = fedPolicy.Evaluate(policyInitiator);
                if (!retval && fedPolicy.LastError != null)
                {
                    errorMsg = fedPolicy.LastError;
                }

                WriteDiagnosticTrace($"SsoUtil.cs: ValidatePolicy() - Result={retval}, PolicyDecision.Result={fedPolicy.Result?.ToJson()}");

                return retval;

            }
            catch (Exception e)
            {
                // Any exception counts as a policy failure, and its message is returned to the
                // caller.
                errorMsg = e.Message;
                WriteDiagnosticTrace("SsoUtil.cs: ValidatePolicy() - Exception: " + e.Message);
                return false;
            }
        }

        public static void WriteLogInfo(Connection conn, TablePartnerUser partner, SsoInitiator initiator,
            AuditResultCode result, AuditSeverity severity, string msg, string requestData, spCommonPage sp)
        {
            // Tracks whether the connection came from the caller; only a connection opened here is
            // closed in finally.
            bool bExternalConn = true;

            try
            {
                if (conn == null)
                {
                    conn = new Connection();
                    // When the database cannot be reached, no audit record is written; only a
                    // trace line notes it.
                    if (!conn.Connect(false))
                    {
                     WriteDiagnosticTrace("WriteLogInfo(): Error Connection to Database. ERROR=" + conn.GetLastError());
                        return ;
                    }

                    conn.OpenConnection();
                    bExternalConn = false;
                }

                var initiatorString = (initiator == SsoInitiator.IdP) ? IDP_INITIATED_IDP : IDP_INITIATED_SP;
                var message = "Initiator:" + initiatorString + " " + msg;
                // Every record uses the IdentityProviderLogin action. The message reads like
                // "Initiator:[IdP Initiated]" followed by msg.
                sp.WriteAuditRecord(partner, result.Code,  severity, AuditAction.IdentityProviderLogin.Id,
                   message, requestData);
            }

            catch (Exception e)
            {
                // Exceptions are swallowed, so audit failures are not passed to the caller.
                return;
            }
            finally
            {
                if (!bExternalConn)
                {
                    conn.CloseConnection();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true only when three conditions hold: SSO settings exist, they do not set
        /// AllowChangePassword to 0, and the partner has directory auth type 0 or no directory
        /// endpoint. A plain refusal leaves errorMessage empty; it is filled only on a connection
        /// failure or an exception.
        /// </summary>
        public static bool IsChangePasswordAllowed(int partnerId, out string errorMessage)
        {
            errorMessage = string.Empty;
            var conn = new Connection();
            
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    var ssoSettings = new InterfacePartnerSsoSettings();
                    var ssoAppSettings = ssoSettings.GetPartnerSsoSettingsByPartnerId(conn, partnerId);
                    if (ssoAppSettings != null)
                    {
                        // A null AllowChangePassword counts as allowed; only an explicit 0
                        // refuses.
                        if (ssoAppSettings.AllowChangePassword != null && ssoAppSettings.AllowChangePassword == 0)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // A partner with no SSO settings row cannot change passwords.
                        return false;
                    }

                    var partnerSettingsInt = new InterfacePartnerSettings();
                    // Partners without their own settings row use the default settings.
                    var partnerSettings = (partnerSettingsInt.FindPartnerSettingsByPartnerId(conn, partnerId) ??
                                           partnerSettingsInt.GetDefaultSettings());

                    // Any other combination falls through to the final false.
                    if (partnerSettings.DirectoryAuthType == 0 || string.IsNullOrEmpty(partnerSettings.DirectoryAuthEndPoint.ToString()))
                    {
                        return true;
                    }
                }
                else
                {
                    errorMessage = "Error changing password. ERROR=" + conn.GetLastError();
                }
            }
            catch (Exception e)
            {
                errorMessage = "Error changing password. ERROR=" + e.Message;
            }
            finally
            {
                // The connection created at the top is always closed, including after the early
                // returns.
                conn.CloseConnection();
                conn.Dispose();
            }
            return (false);
        }

        private static string CreateQuotedString(string inval)
        {
            // Encodes first and then quotes, so a"b becomes "a&quot;b".
            return ("\"" + HttpUtility.HtmlEncode(inval) + "\"");
        }

        private static bool IsTraceOn()
        {
            return (ssoWebUtil.IsTracingOn());
        }

        /// <summary>
        /// Any read failure, such as a missing file, yields an empty string, which cannot be told
        /// apart from an empty file.
        /// </summary>
        private static string ReadTextFile(string path)
        {
            var retval = string.Empty;
            try
            {
                using (var sr = new StreamReader(path))
                {
                    retval = sr.ReadToEnd();
                }
            }
            catch
            {
            }
            return retval;
        }

        /// <summary>
        /// Adds a second gate: Saml2.TraceSensitiveData must be true (default false), and
        /// WriteTraceFile still requires tracing to be on.
        /// </summary>
        public static void WriteSensitiveDiagnosticTrace(string message)
        {
            if (!SyleLioConfiguration.GetConfigParameterBool("Saml2.TraceSensitiveData", false))
            {
                return;
            }
            WriteTraceFile("BeldeMex", message);
        }

        /// <summary>
        /// Writes under the BeldeMex source, and only when tracing is on.
        /// </summary>
        public static void WriteDiagnosticTrace(string message)
        {
            WriteTraceFile("BeldeMex", message);
        }

        public static string GetOrganizationName(Connection conn, int partnerId)
        {
            var errMsg = string.Empty;
            var orgName = string.Empty;
            // The error text from GetPartner is dropped; a missing partner just gives an empty
            // name.
            var partner = SsoUtil.GetPartner(conn, partnerId, ref errMsg);
            if (partner != null)
            {
                orgName = partner.PartnerName;
            }

            return orgName;
        }

        public static string GetActiveDirectoryGroup(Connection conn, string userName)
        {
            var sb = new StringBuilder();
            var roleList = new List<string>();
            // Builds a Windows identity for the name; a failure here is not caught and reaches the
            // caller.
            var id = new System.Security.Principal.WindowsIdentity(userName);
            if (id.Groups == null)
            {
                return string.Empty;
            }
            // Group SIDs that cannot be translated to account names are skipped.
            foreach (System.Security.Principal.IdentityReference groupReference in id.Groups)
            {
                try
                {
                    roleList.Add(groupReference.Translate(
                        typeof(System.Security.Principal.NTAccount)).ToString());
                }
                catch (Exception)
                {
                }
            }
            // Sorted, then comma-joined. For example, groups DOM\B and DOM\A give DOM\A,DOM\B, and
            // no translatable groups give an empty string.
            roleList.Sort();
            foreach (var role in roleList)
            {
                if (sb.Length != 0)
                {
                    sb.Append(",");
                }
                sb.Append(role);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unlike GetSyleLioSsoRoles, this keeps every role as a separate value even with the
        /// override flag. The flag only strips the primary_ prefix, and only when
        /// Saml2.RemoveSsoRolePrefix (default true) allows it.
        /// </summary>
        public static SAMLAttribute GetSyleLioSsoRolesXml(Connection conn, int partnerId, int partnerUserId, bool useSsoRoleOverride)
        {
            var ifaceRoles = new InterfacePartnerSsoRoles();
            List<AttributeValue> rolesValueList = new List<AttributeValue>();

            var roleList = ifaceRoles.GetPartnerUserSsoRolesList(conn, partnerId, partnerUserId);
            // A failed read produces an attribute with one placeholder value instead of throwing.
            if (roleList == null)
            {
                var errMsg = string.Format("Error reading roles. partnerId={0} partnerUserId={1} Error={2}"
                    , partnerId, partnerUserId, ifaceRoles.GetLastError());
                rolesValueList.Add(new AttributeValue("Error!!! see audit trail."));
            }
            else
            {
                foreach (DataRow row in roleList.Tables[0].Rows)
                {
                    var roleName = row["Name"].ToString();
                    if (useSsoRoleOverride && roleName.ToLower().StartsWith("primary_") && SyleLioConfiguration.GetConfigParameterBool("Saml2.RemoveSsoRolePrefix", true))
                    {
                        // 8 is the length of primary_. The ToLower check makes the prefix match
                        // case-insensitive, so Primary_Admin becomes Admin.
                        roleName = roleName.Remove(0, 8);
                    }
                    rolesValueList.Add(new AttributeValue(roleName));
                }
            }
            SAMLAttribute rolesXmlAttribute = new SAMLAttribute("roles",
                        @"urn:oasis:names:tc:SAML:2.0:attrname-format:basic", "roles") { Values = rolesValueList };
            return (rolesXmlAttribute);
        }

        /// <summary>
        /// With the override flag it returns a single role. That is the first primary_ role (prefix
        /// stripped unless Saml2.RemoveSsoRolePrefix is false), else the first role read, else an
        /// empty string. Without the flag, all roles are joined with commas in row order. A failed
        /// read returns an error text instead.
        /// </summary>
        public static string GetSyleLioSsoRoles(Connection conn, int partnerId, int partnerUserId, bool useSsoRoleOverride)
        {
            var ssoRoleOverride = string.Empty;
            var sb = new StringBuilder();
            var ifaceRoles = new InterfacePartnerSsoRoles();
            SsoUtil.WriteDiagnosticTrace($"ssoUtil::GetSyleLioSsoRoles() - Entry partnerId={partnerId} partnerUserId={partnerUserId} useSsoRoleOverride={useSsoRoleOverride}");

            var roleList = ifaceRoles.GetPartnerUserSsoRolesList(conn, partnerId, partnerUserId);
            if (roleList == null)
            {
                var errMsg1 = string.Format("Error reading roles. partnerId={0} partnerUserId={1} Error={2}"
                    , partnerId, partnerUserId, ifaceRoles.GetLastError());
                SsoUtil.WriteDiagnosticTrace($"ssoUtil::GetSyleLioSsoRoles() - {errMsg1} "); return ("Error reading sso roles. see audit trail.");
            }

            // Example with override: rows Editor, Primary_Admin return Admin; rows Editor, Viewer
            // return Editor.
            foreach (DataRow row in roleList.Tables[0].Rows)
            {
                var roleName = row["Name"].ToString();
                if (useSsoRoleOverride)
                {
                    // Returns at once on the first primary_ role, so later rows are not read.
                    if (roleName.ToLower().StartsWith("primary_"))
                    {
                        return ( SyleLioConfiguration.GetConfigParameterBool("Saml2.RemoveSsoRolePrefix", true) ? roleName.Remove(0, 8) : roleName);
                    }
                    else if (string.IsNullOrEmpty(ssoRoleOverride))
                    {
                        ssoRoleOverride = roleName;
                    }
                }
                else
                {
                    if (sb.ToString().Length != 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(roleName);
                }
            }

            if (!useSsoRoleOverride)
            { 
                    return (sb.ToString());
            }
            return ssoRoleOverride;
        }

    /// <summary>
    /// Same rules as GetSyleLioSsoRoles, applied to groups with the "sso_" prefix and the
    /// Saml2.RemoveSsoGroupPrefix setting.
    /// </summary>
    public static string GetSyleLioGroup(Connection conn, int partnerId, int partnerUserId, bool useSsoGroupOverride)
    {
        var ssoGroupOverride = string.Empty;
        var sb = new StringBuilder();
        var ifaceGroups = new InterfacePartnerGroupsUsers();
            SsoUtil.WriteDiagnosticTrace($"ssoUtil::GetSyleLioGroup() - Entry partnerId={partnerId} partnerUserId={partnerUserId} useSsoGroupOverride={useSsoGroupOverride}");

            var groupList = ifaceGroups.GetPartnerUserGroupNamesList(conn, partnerId, partnerUserId);
        if (groupList == null)
        {
            var errMsg1 = string.Format("Error reading groups. partnerId={0} partnerUserId={1} Error={2}"
                , partnerId, partnerUserId, ifaceGroups.GetLastError());
                SsoUtil.WriteDiagnosticTrace($"ssoUtil::GetSyleLioGroup() - {errMsg1} "); return ("Error reading groups. see audit trail.");
            }

        // Example with override: rows Staff, SSO_Sales return Sales (4 is the length of sso_);
        // rows Staff, Ops return Staff; no rows return an empty string.
        foreach (DataRow row in groupList.Tables[0].Rows)
        {
            // Reads the Group Name column, unlike the role helpers, which read Name.
            var groupName = row["Group Name"].ToString();
            if (useSsoGroupOverride)
            {
                if(groupName.ToLower().StartsWith("sso_"))
                {
                    return ( SyleLioConfiguration.GetConfigParameterBool("Saml2.RemoveSsoGroupPrefix", true) ? groupName.Remove(0, 4) : groupName);
                }
                else if (string.IsNullOrEmpty(ssoGroupOverride))
                {
                    ssoGroupOverride = groupName;
                }
            }
            else
            {
                if (sb.ToString().Length != 0)
                {
                    sb.Append(",");
                }
                sb.Append(groupName);
            }
        }

        if (!useSsoGroupOverride)
        {
            return (sb.ToString());
        }
        return ssoGroupOverride;
    }

        /// <summary>
        /// Keeps every group as a value. With the override flag, the sso_ prefix is stripped when
        /// Saml2.RemoveSsoGroupPrefix (default true) allows it, so sso_Sales becomes Sales.
        /// </summary>
        public static SAMLAttribute GetSyleLioGroupXml(Connection conn, int partnerId, int partnerUserId, bool useSsoGroupOverride)
        {
            var ifaceGroups = new InterfacePartnerGroupsUsers();

            List<AttributeValue> groupValueList = new List<AttributeValue>();

            var groupList = ifaceGroups.GetPartnerUserGroupNamesList(conn, partnerId, partnerUserId);
            // A failed read produces an attribute with one placeholder value, and the error goes
            // to the trace.
            if (groupList == null)
            {
                var errMsg1 = string.Format("Error reading groups. partnerId={0} partnerUserId={1} Error={2}"
                    , partnerId, partnerUserId, ifaceGroups.GetLastError());
                groupValueList.Add(new AttributeValue("Error!!! see audit trail."));
                SsoUtil.WriteDiagnosticTrace($"ssoUtil::GetSyleLioGroup() - {errMsg1} ");
            }
            else
            {
                foreach (DataRow row in groupList.Tables[0].Rows)
                {
                    var groupName = row["Group Name"].ToString();
                    if (useSsoGroupOverride)
                    {
                        if (groupName.ToLower().StartsWith("sso_") && SyleLioConfiguration.GetConfigParameterBool("Saml2.RemoveSsoGroupPrefix", true))
                        {
                            groupName = groupName.Remove(0, 4);
                        }
                    }
                    groupValueList.Add(new AttributeValue(groupName));
                }
            }

            SAMLAttribute groupXmlAttribute = new SAMLAttribute("groups",
                            @"urn:oasis:names:tc:SAML:2.0:attrname-format:basic", "groups") { Values = groupValueList };
            return (groupXmlAttribute);
        }

        /// <summary>
        /// Without the override flag, builds the groups attribute as raw XML text with one
        /// AttributeValue element per group. With the flag, it returns a single plain group name,
        /// not XML, chosen as in GetSyleLioGroup.
        /// </summary>
        public static string GetSyleLioGroupXmlString(Connection conn, int partnerId, int partnerUserId, bool useSsoGroupOverride)
        {
            var ssoGroupOverride = string.Empty;
            var sb = new StringBuilder();
            var groupListString = "";
            var ifaceGroups = new InterfacePartnerGroupsUsers();
            SsoUtil.WriteDiagnosticTrace($"ssoUtil::GetSyleLioGroup() - Entry partnerId={partnerId} partnerUserId={partnerUserId} useSsoGroupOverride={useSsoGroupOverride}");

            var groupList = ifaceGroups.GetPartnerUserGroupNamesList(conn, partnerId, partnerUserId);
            if (groupList == null)
            {
                var errMsg1 = string.Format("Error reading groups. partnerId={0} partnerUserId={1} Error={2}"
                    , partnerId, partnerUserId, ifaceGroups.GetLastError());
                SsoUtil.WriteDiagnosticTrace($"ssoUtil::GetSyleLioGroup() - {errMsg1} ");
                return ("Error reading groups. see audit trail.");
            }

            // groupListString is empty, so the elements are written without a namespace prefix.
            // The opening tag built here is discarded when the override path returns a bare name.
            sb.Append("<" + groupListString + "Attribute Name=\"groups\" NameFormat=\"urn:oasis:names:tc:SAML:2.0:attrname-format:basic\" FriendlyName=\"groups\">");

            foreach (DataRow row in groupList.Tables[0].Rows)
            {
                var groupName = row["Group Name"].ToString();
                if (useSsoGroupOverride)
                {
                    if (groupName.ToLower().StartsWith("sso_"))
                    {
                        return (SyleLioConfiguration.GetConfigParameterBool("Saml2.RemoveSsoGroupPrefix", true) ? groupName.Remove(0, 4) : groupName);
                    }
                    else
                    {
                        // Here the first non-sso group is kept as the fallback, as in
                        // GetSyleLioGroup.
                        if (string.IsNullOrEmpty(ssoGroupOverride))
                        {
                            ssoGroupOverride =  groupName;
                        }
                    }
                }
                else
                {
                    // HtmlAttributeEncode escapes quotes, ampersands and less-than signs in the
                    // name before it is placed inside the element.
                    sb.Append("<" + groupListString + "AttributeValue>" + HttpUtility.HtmlAttributeEncode(groupName) + "</" + groupListString + "AttributeValue>");
                }
            }
            if(!useSsoGroupOverride)
            {
                sb.Append("</" + groupListString + "Attribute>");
            }

            if (!useSsoGroupOverride)
            {
                return (sb.ToString());
            }
            return ssoGroupOverride;
        }
        /// <summary>
        /// Returns the partner or null. On null, messageCode receives the interface's last error or
        /// the exception message; it is left untouched on success.
        /// </summary>
        public static TablePartner GetPartner(Connection conn, int partnerId, ref string messageCode)
        {
            InterfacePartner partnerInt = new InterfacePartner();
            try
            {
                TablePartner partner = partnerInt.GetPartner(conn, partnerId);
                if (partner != null)
                {
                    return partner;
                }
                messageCode = partnerInt.GetLastError();
            }
            catch (Exception e)
            {
                messageCode = e.Message;
            }

            return null;
        }

        private static string WriteTraceFile(string source, string message)
        {
            // Returns before GetTraceLog when tracing is off, so the log and its folder are set up
            // only at the first traced message. The return value is always empty.
            if (!IsTraceOn())
                return String.Empty;

            var log = GetTraceLog();
            // The folder chosen when the log was created stays in use for the life of the process,
            // because the log is cached.
            log.Trace(source, message);
            return string.Empty;
        }
    }
}
