/*
 * Passes a user's browser data and sign data, together with a session id, to ValidateAppU2F for an
 * authorized partner, and reports the outcome as lines inside a textarea on a bare HTML page.
 * ProcessRequest reads the partner credentials and then requires the PUL, BD, SD and SID query
 * values, in that order. PreSignIt opens the database, authorizes the partner and runs the
 * validation. Every outcome is a code line followed by a message line.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;

using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;


namespace AuthServerAPIHTML
{
    public partial class Sign : Page
    {
        /// <summary>
        /// The wrapper is opened before ProcessRequest runs, so parameter errors and early returns
        /// still land inside the textarea.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();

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
        /// Writes 0000 and OK on success, and the API's code and message when authorization or
        /// validation fails. If anything throws, it writes 9900 with the encoded exception message.
        /// The connection is closed in every case.
        /// </summary>
        private void PreSignIt(string partnerLoginName, string partnerLoginPassword, string partnerUserLogin, string sessionId, string browserData, string signData, StringBuilder sb)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false) == true)
                {
                    conn.OpenConnection();
                }


                SyleLioClassLib.AuthServerApi authorizationServerApi = new SyleLioClassLib.AuthServerApi();
                authorizationServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);

                // The partner must hold the ValidateAppU2F permission, and the request is audited
                // as ValidateAppFido2.
                SyleLioClassLib.Database.TablePartner partner = authorizationServerApi.IsApiRequestAuthorized(conn, partnerLoginName, partnerLoginPassword, SyleLioClassLib.Enums.ApiPermissionsEnum.ValidateAppU2F, AuditAction.ValidateAppFido2);
                if (partner == null)
                {
                    sb.Append(authorizationServerApi.ErrorCode.Code);
                    sb.Append('\n');
                    // Newlines become spaces so the message fits on its single line, and encoding
                    // escapes markup characters.
                    sb.Append(HttpUtility.HtmlEncode(authorizationServerApi.ErrorMsg.Replace('\n', ' ')));
                    sb.Append('\n');
                    return;
                }

                // The argument order differs from PreSignIt's own parameters: here sessionId comes
                // before browserData and signData.
                if (authorizationServerApi.ValidateAppU2F(conn, partner, partnerUserLogin, sessionId, browserData, signData))
                {
                    sb.Append("0000");
                    sb.Append('\n');
                    sb.Append("OK");
                    sb.Append('\n');
                }
                else
                {
                    sb.Append(authorizationServerApi.ErrorCode.Code);
                    sb.Append('\n');
                    sb.Append(HttpUtility.HtmlEncode(authorizationServerApi.ErrorMsg.Replace('\n', ' ')));
                    sb.Append('\n');
                }
            }
            catch (Exception e)
            {
                // The exception message is HTML-encoded but its newlines are kept, so it can span
                // more than one line.
                sb.Append("9900");
                sb.Append('\n');
                sb.Append(HttpUtility.HtmlEncode(e.Message));
                sb.Append('\n');
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Checks stop at the first missing value, and each such error uses code 8000. For example,
        /// a request missing both PUL and SD reports only the PUL error.
        /// </summary>
        private void ProcessRequest(StringBuilder sb)
        {
            string partnerLoginName;
            string partnerLoginPassword;
            if (VelraVio.WebUtil.GetHttpGetRequestCreds(this, Context, out partnerLoginName, out partnerLoginPassword, sb) == false)
            {
                return;
            }

            string pul = Request.QueryString["PUL"];
            // IsNullOrEmpty is called as an extension method, which the language allows on a null
            // reference such as a missing query value.
            if (pul.IsNullOrEmpty() == true)
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PUL parameter missing or empty");
                sb.Append('\n');
                return;
            }

            string browserData = Request.QueryString["BD"];
            if (browserData.IsNullOrEmpty() == true)
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("BD parameter missing or empty");
                sb.Append('\n');
                return;
            }

            string signData = Request.QueryString["SD"];
            if (signData.IsNullOrEmpty() == true)
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("SD parameter missing or empty");
                sb.Append('\n');
                return;
            }

            string sessionId = Request.QueryString["SID"];
            if (sessionId.IsNullOrEmpty() == true)
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("SID parameter missing or empty");
                sb.Append('\n');
                return;
            }

            // Reached only when the credentials were read and all four query values are non-empty.
            PreSignIt(partnerLoginName, partnerLoginPassword, pul, sessionId, browserData, signData, sb);

            return;
        }
    }
}
