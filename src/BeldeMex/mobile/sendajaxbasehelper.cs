/*
 * Builds the small JSON strings sent back to the mobile page's AJAX calls, resolves a few display
 * messages from app settings before falling back to the shared message table, and writes audit
 * records through the auth server API. The JSON is put together by hand, so each property writer
 * adds a trailing comma unless told it is the last one, and callers must flag only the final
 * property. An exception thrown by the audit call itself is caught, so the caller's response is
 * not changed by it.
 */
using System;
using System.Text;
using System.Configuration;
using SyleLioClassLib;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Extensions;
using BeldeMex;

namespace BeldeMex.mobile
{
    public class SendAJaxBaseHelper
    {
        //===================support TM ip address in audit record start=====================
        public string AppendIpAddress(System.Web.HttpContext Context, string sErrorMsg)
        {
            // Adds the client IP in square brackets with no space before it, so "Connect failed"
            // becomes "Connect failed[<ip>]"; the audit texts in the derived helper pass through
            // here.
            return sErrorMsg + "[" + SyleLioIpAddressUtility.GetIPAddress(Context).ToString() + "]";
        }
        //===================support TM ip address in audit record end=====================
        protected static string CreateJsonIntProperty(string prop, int val, bool lastProp)
        {
            // Gives one name/value pair with a leading space, e.g. ("errorCode", 0, false) gives `
            // "errorCode": 0,` and with lastProp true the comma is left off.
            string sTemp = " \"" + prop + "\": " + val.ToString();
            if (!lastProp)
            {
                sTemp += ",";
            }

            return sTemp;
        }

        protected static string CreateJsonStringProperty(string prop, string val, bool lastProp)
        {
            // Only the value is escaped, with JavaScriptStringEncode, so quotes or backslashes in
            // messages keep the JSON valid; the name is written raw, so callers pass fixed literal
            // names.
            string sTemp = " \"" + prop + "\": \"" + System.Web.HttpUtility.JavaScriptStringEncode(val) + "\"";
            if (!lastProp)
            {
                sTemp += ",";
            }

            return sTemp;
        }
        protected static string FormatAjaxPushStatusResponse(int errorCode, string errorMsg, int action = (int)SyleLioConstants.SyleLioAuthActions.DefaultAuthAction, string actionUrl = "", string actionData = "")
        {
            // Properties come out in a fixed order: errorCode, errorMessage, action, actionUrl,
            // actionData. With the defaults, the action is the default auth action and both
            // strings are empty.
            StringBuilder sbJson = new StringBuilder();

            sbJson.Append("{");
            sbJson.Append(CreateJsonIntProperty("errorCode", errorCode, false));
            sbJson.Append(CreateJsonStringProperty("errorMessage", errorMsg, false));
            sbJson.Append(CreateJsonIntProperty("action", action, false)); //kludge until we have a forwardUrl
            sbJson.Append(CreateJsonStringProperty("actionUrl", actionUrl, false));
            sbJson.Append(CreateJsonStringProperty("actionData", actionData, true));
            sbJson.Append("}");

            return sbJson.ToString();
        }
        protected static string FormatAjaxResponse(int errorCode, string errorMsg)
        {
            // The two-property form is used by the send and cancel calls, which carry no
            // navigation data.
            StringBuilder sbJson = new StringBuilder();

            sbJson.Append("{");
            sbJson.Append(CreateJsonIntProperty("errorCode", errorCode, false));
            sbJson.Append(CreateJsonStringProperty("errorMessage", errorMsg, true));
            sbJson.Append("}");

            return sbJson.ToString();
        }

        public string GetSystemMessage(string messageName)
        {
            //Support TM: copyright and icon
            try {
                string msg;
                // Three names are taken from app settings; any other name, or an empty
                // product-name setting, goes on to the message table below. An exception while
                // reading settings is swallowed and also falls back.
                if ("frmTitlePrefix" == messageName) {
                    msg = System.Configuration.ConfigurationManager.AppSettings["Support.HelpProductName"];
                    if (!msg.IsNullOrEmpty()) return msg.HtmlEncode();
                }
                else if ("frmCopyright" == messageName) {
                    msg = System.Configuration.ConfigurationManager.AppSettings["Support.HideCopyright"];
                    // When HideCopyright is "true" in any letter case, an empty string comes back;
                    // otherwise a notice with the current year is built, so this name never
                    // reaches the message table.
                    if (!msg.IsNullOrEmpty() && msg.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return "".HtmlEncode();
                    return string.Format("&copy; 1999-{0} PelreZa Corp. All rights reserved.", System.DateTime.Now.Year);
                }
                else if ("frmPageTitleIcon" == messageName) {
                    msg = System.Configuration.ConfigurationManager.AppSettings["Support.PageTitleIcon"];
                    if (!msg.IsNullOrEmpty()) return msg;
                    return "http://www.pelreza.com/favicon.ico";
                }
            }
            catch {}
            return SyleLioMessageUtility.GetSystemMessage(messageName);
        }

        public static void WriteAuditRecord(Connection conn, TablePartnerUser partnerUser, int errorCode, AuditSeverity severity, int auditAction, string msg)
        {
            // When there is no user, both ids stay -1 and the record is an Operation entry; a user
            // with SuperAdminPrivilege "Y" turns it into an Administration entry.
            int auditPartnerId = -1;
            int auditPartnerUserId = -1;
            AuditType auditType = AuditType.Operation;
            if(null != partnerUser)
            {
                auditPartnerId = partnerUser.PartnerId;
                auditPartnerUserId = partnerUser.Id;
                if ("Y".Equals(partnerUser.SuperAdminPrivilege))
                    auditType = AuditType.Administration;
            }

            AuthServerApi api = new AuthServerApi();
            api.ApiKeyName = "PelreZa SAML2 IdP";
            api.AdminAuthRequest = true;
            try
            {
                api.WriteAuditRecord(AuditAction.Find(auditAction), AuditResultCode.Find(errorCode), severity, auditType, msg, auditPartnerId, auditPartnerUserId);
            }
            catch (Exception)
            {
                // We may not be able to log audit messages due to security level set in UI
            }
        }

    }

}
