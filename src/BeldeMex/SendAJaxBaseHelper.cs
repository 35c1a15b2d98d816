/*
 * Builds the JSON replies that the AJAX login handlers return, resolves a few display messages
 * from app settings, tags error text with the client IP and writes audit records. The JSON is
 * built by concatenation: each CreateJson helper emits one property fragment, and the Format
 * methods wrap a fixed sequence of fragments in braces. GetSystemMessage swallows errors from its
 * setting lookups and WriteAuditRecord drops exceptions from the audit call, so callers can use
 * both inside their own catch blocks.
 */
using System;
using System.Text;
using System.Configuration;
using System.Web;

using SyleLioClassLib.Extensions;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Utility;
using SyleLioClassLib;

namespace BeldeMex
{
	public class SendAJaxBaseHelper
	{

		/// <summary>
		/// Adds the address in square brackets with no separator, so "Timeout" becomes
		/// "Timeout[addr]".
		/// </summary>
		public string AppendIpAddress(HttpContext Context, string sErrorMsg)
		{
			return sErrorMsg + "[" + SyleLioIpAddressUtility.GetIPAddress(Context).ToString() + "]";
        }

        /// <summary>
        /// The value is written unquoted, and lastProp false adds the comma the next fragment
        /// needs. Only an object's final fragment may pass true, or the commas come out wrong.
        /// </summary>
        protected static string CreateJsonIntProperty(string prop, int val, bool lastProp)
        {
            string s = " \"" + prop + "\": " + val.ToString();

            if (!lastProp)
            {
                s += ",";
            }

            return s;
        }


        /// <summary>
        /// Only the value is escaped with JavaScriptStringEncode, so a quote inside it cannot end
        /// the string. The property name goes in as given.
        /// </summary>
        protected static string CreateJsonStringProperty(string prop, string val, bool lastProp)
		{
			string s = " \"" + prop + "\": \"" + HttpUtility.JavaScriptStringEncode(val) + "\"";

            if ( !lastProp )
            {
                s += ",";
            }

            return s;
        }


        /// <summary>
        /// With the defaults, (0, "ok") yields { "errorCode": 0, "errorMessage": "ok", "action": 0,
        /// "actionUrl": "", "actionData": ""}.
        /// </summary>
        protected static string FormatAjaxPushStatusResponse(int errorCode, string errorMsg, int action = 0, string actionUrl = "", string actionData = "")
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("{");

			sb.Append( CreateJsonIntProperty("errorCode", errorCode, false) );
			sb.Append( CreateJsonStringProperty("errorMessage", errorMsg, false) );
			sb.Append( CreateJsonIntProperty("action", action, false) );
			sb.Append( CreateJsonStringProperty("actionUrl", actionUrl, false) );
			sb.Append( CreateJsonStringProperty("actionData", actionData, true) );

			sb.Append("}");

			return sb.ToString();
		}



		protected static string FormatAjaxResponse(int errorCode, string errorMsg)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("{");

			sb.Append( CreateJsonIntProperty("errorCode", errorCode, false) );
			sb.Append( CreateJsonStringProperty("errorMessage", errorMsg, true) );

			sb.Append("}");

			return sb.ToString();
		}


		/// <summary>
		/// frmTitlePrefix and frmPageTitleIcon use their app setting when it is non-empty, and only
		/// the first is HTML-encoded. frmCopyright returns an empty string when
		/// Support.HideCopyright is TRUE in any letter case, and otherwise a notice with the
		/// current year. Any other name, or any exception in these checks, falls through to
		/// SyleLioMessageUtility.
		/// </summary>
		public string GetSystemMessage(string messageName)
		{
			try { 

				if (messageName.Equals("frmTitlePrefix") )
				{
					string s = ConfigurationManager.AppSettings[ "Support.HelpProductName" ];
					if (!s.IsNullOrEmpty())
					{
						return s.HtmlEncode();
					} 
				}
				if (messageName.Equals("frmCopyright") )
				{
					string s = ConfigurationManager.AppSettings[ "Support.HideCopyright" ];
					if (!s.IsNullOrEmpty())
					{
						if (s.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
						{
							// user not see the copy right message
							return string.Empty.HtmlEncode();
						}
					}

					return string.Format("&copy; 1999-{0} SyleLioId Corp. All rights reserved.", DateTime.Now.Year);
				}
				if (messageName.Equals("frmPageTitleIcon"))
				{
					string v = ConfigurationManager.AppSettings[ "Support.PageTitleIcon" ];
					if (!v.IsNullOrEmpty())
					{
						return v;
					}

                    return "http://www.sylelioid.com/favicon.ico";
                }
				
			}
			catch
			{
			}		

			return SyleLioMessageUtility.GetSystemMessage(messageName);
		}



		/// <summary>
		/// Without a partnerUser both ids stay -1 and the audit type stays Partner. Only an exact
		/// "Y" in SuperAdminPrivilege selects Administrator.
		/// </summary>
		public static void WriteAuditRecord(Connection conn, TablePartnerUser partnerUser, int errorCode, AuditSeverity severity, int auditAction, string msg)
		{
			
			int partnerId = -1;
			int partnerUserId = -1;

			AuditType auditType = AuditType.Partner;

			// locate partner user record
			if (partnerUser != null)
			{
				partnerId = partnerUser.PartnerId;
				partnerUserId = partnerUser.Id;

				// determine the type of login
				if ("Y".Equals(partnerUser.SuperAdminPrivilege))
				{
					auditType = AuditType.Administrator;
				}
			}


			AuthServerApi authServerApi = new AuthServerApi();
			authServerApi.ApiKeyName = "SyleLioID SAML2 IdP";
			authServerApi.AdminAuthRequest = true;

			try
			{
				authServerApi.WriteAuditRecord(AuditAction.Find(auditAction), AuditResultCode.Find(errorCode), severity, auditType, msg, partnerId, partnerUserId);

			}
			catch (Exception) {
                // audit failure may not be a critical issue
			}
		}
	}
}
