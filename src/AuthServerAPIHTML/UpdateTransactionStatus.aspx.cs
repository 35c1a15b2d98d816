/*
 * Handles a request that sets a transaction to approved or denied, and writes the outcome as two
 * lines (a code, then a message) inside a textarea in a bare HTML wrapper. Page_Load builds the
 * wrapper and lets ProcessRequest fill the middle. ProcessRequest reads the query-string
 * parameters in a fixed order and stops at the first missing one with code 8000. Once all are
 * present, CreateUpdateTransactionStatus opens a database connection and calls
 * AuthServerApi.UpdateTransactionStatus. It writes "0000"/"OK", the API's own error code and
 * message, or "9900" with the exception message.
 */
using System;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;
using SyleLioClassLib;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Database;

namespace AuthServerAPIHTML
{
    public partial class UpdateTransactionStatus : Page
    {
        /// <summary>
        /// The whole response is built in one StringBuilder and written once, so whatever
        /// ProcessRequest appends ends up between the opening and closing textarea tags.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            var sb = new StringBuilder();
            sb.Append("<html>");
            sb.Append('\n');
            sb.Append("<textarea rows=80 cols=20>");
            sb.Append('\n');
            ProcessRequest(sb);
            sb.Append("</textarea>");
            sb.Append('\n');
            sb.Append("</html>");
            Response.Write(sb.ToString());
        }

        /// <summary>
        /// Every path appends exactly one code line and one message line to sb: "0000"/"OK" on
        /// success, the API's ErrorCode and ErrorMsg on a false result, or "9900" and the exception
        /// message if anything throws.
        /// </summary>
        private void CreateUpdateTransactionStatus(string partnerLoginName, string partnerLoginPassword, string partnerUserLogin, string approvalCode, string referenceCode, bool pushSms, bool pushEmail, bool approveTransaction, StringBuilder sb)
        {
            var conn = new Connection();
            try
            {
                // OpenConnection is called only when Connect(false) returns true; otherwise the
                // connection object is passed to the API without being opened here.
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                }
                // The caller's IP address, taken from the current HTTP context, is handed to the
                // API along with the request data.
                var authserverApi = new AuthServerApi
                {
                    IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context)
                };

                // Denied is the default, so the API receives Approved only when approveTransaction
                // is true.
                var approveStatus = AuthServerTransactionStatusEnum.Denied;
                if (approveTransaction)
                    approveStatus = AuthServerTransactionStatusEnum.Approved;

                if (authserverApi.UpdateTransactionStatus(conn, partnerLoginName, partnerLoginPassword, partnerUserLogin, approvalCode, referenceCode, pushSms, pushEmail, approveStatus))
                {
                    sb.Append("0000");
                    sb.Append('\n');
                    sb.Append("OK");
                    sb.Append('\n');
                    return;
                }
                sb.Append(authserverApi.ErrorCode.Code);
                sb.Append('\n');
                // Newlines are replaced with spaces so the message stays on the single second line
                // of the two-line format. HtmlEncode makes any markup characters in it show as
                // text inside the textarea.
                sb.Append(HttpUtility.HtmlEncode(authserverApi.ErrorMsg.Replace('\n', ' ')));
                sb.Append('\n');
                return;
            }
            catch (Exception ex)
            {
                // Any exception, including one from Connect or OpenConnection, is reported with
                // code 9900 instead of propagating out of the page.
                sb.Append("9900");
                sb.Append('\n');
                sb.Append(HttpUtility.HtmlEncode(ex.Message.Replace('\n', ' ')));
                sb.Append('\n');
            }
            finally
            {
                // The finally block also runs after the early returns above, so the connection is
                // closed on success, on an API error and on an exception.
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Parameters are checked in the order PLN, PLP, PUL, APC, RC, PSMS, PEML, APT. Only the
        /// first missing or empty one is reported, and the API is called only when all eight are
        /// present.
        /// </summary>
        private void ProcessRequest(StringBuilder sb)
        {
            var partnerLoginName = Request.QueryString["PLN"];
            if (partnerLoginName.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PLN parameter missing or empty");
                sb.Append('\n');
                return;
            }

            var partnerLoginPassword = Request.QueryString["PLP"];
            if (partnerLoginPassword.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PLP parameter missing or empty");
                sb.Append('\n');
                return;
            }

            var partnerUserLogin = Request.QueryString["PUL"];
            if (partnerUserLogin.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PUL parameter missing or empty");
                sb.Append('\n');
                return;
            }

            var approvalCode = Request.QueryString["APC"];
            if (approvalCode.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("APC parameter missing or empty");
                sb.Append('\n');
                return;
            }

            var referenceCode = Request.QueryString["RC"];
            if (referenceCode.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("RC parameter missing or empty");
                sb.Append('\n');
                return;
            }

            var pushSms = Request.QueryString["PSMS"];
            if (pushSms.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PSMS parameter missing or empty");
                sb.Append('\n');
                return;
            }
            bool bPushSms;
            try
            {
                // Only the exact value "1" yields true. Any other non-empty value, for example
                // "0", "true" or "yes", yields false.
                bPushSms = Convert.ToBoolean(pushSms == "1");
            }
            catch
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PSMS parameter is invalid");
                sb.Append('\n');
                return;
            }
            
            var pushEmail = Request.QueryString["PEML"];
            if (pushEmail.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PEML parameter missing or empty");
                sb.Append('\n');
                return;
            }
            bool bPushEmail;
            try
            {
                bPushEmail = Convert.ToBoolean(pushEmail == "1");
            }
            catch
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PEML parameter is invalid");
                sb.Append('\n');
                return;
            }
            
            var approve = Request.QueryString["APT"];
            if (approve.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("APT parameter missing or empty");
                sb.Append('\n');
                return;
            }
            bool bApprove;
            try
            {
                // APT=1 approves the transaction; any other non-empty value denies it.
                bApprove = Convert.ToBoolean(approve == "1");
            }
            catch
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("APT parameter is invalid");
                sb.Append('\n');
                return;
            }

            CreateUpdateTransactionStatus(partnerLoginName, partnerLoginPassword, partnerUserLogin, approvalCode, referenceCode, bPushSms, bPushEmail, bApprove, sb);
        }
    }
}
