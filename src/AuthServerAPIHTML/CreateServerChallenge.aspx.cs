/*
 * Serves a GET request that asks the server to create a challenge for a partner's user or token,
 * and returns the result as plain lines inside an HTML textarea. Page_Load wraps whatever
 * ProcessRequest writes. ProcessRequest reads the partner credentials through
 * WebUtil.GetHttpGetRequestCreds, then the PUL and PS query values, and hands them to
 * CreateChallenge. CreateChallenge authorizes the partner against the database, asks AuthServerApi
 * for the challenge, and writes a result code, a message and, on success, the server code.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;


using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using VelraVio;

namespace AuthServerAPIHTML
{
    public partial class CreateServerChallenge : System.Web.UI.Page
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<html>");
            sb.Append('\n');
            sb.Append("<textarea rows=80 cols=20>");
            sb.Append('\n');
            // The body is built separately so that only it is HTML-encoded, while the wrapping
            // tags stay raw markup.
            StringBuilder body = new StringBuilder();
            ProcessRequest(body);
            sb.Append(HttpUtility.HtmlEncode(body.ToString()));
            sb.Append("</textarea>");
            sb.Append('\n');
            sb.Append("</html>");
            Response.Write(sb.ToString());
        }

        /// <summary>
        /// CreateChallenge
        /// </summary>
        /// <returns></returns>
        private void CreateChallenge(string partnerLoginName, string partnerLoginPassword, string partnerUserLogin, string printedSerialNumber, StringBuilder sb)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                }

                AuthServerApi authServerApi = new AuthServerApi();
                authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(this.Context);
                // Authorization needs the GetOneTimePassword permission and is audited as
                // CreateServerChallenge. A null partner means the request is refused, and the
                // API's own code and message explain why.
                TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, partnerLoginName, partnerLoginPassword, ApiPermissionsEnum.GetOneTimePassword, AuditAction.CreateServerChallenge);
                if (tablePartner == null)
                {
                    sb.Append(authServerApi.ErrorCode.Code); sb.Append('\n');
                    // Newlines in the message become spaces, so each field of the reply stays on
                    // its own single line.
                    sb.Append(authServerApi.ErrorMsg.Replace('\n', ' ')); sb.Append('\n');
                    return;
                }

                if (authServerApi.CreateServerChallenge(conn, tablePartner, partnerUserLogin, printedSerialNumber))
                {
                    sb.Append("0000"); sb.Append('\n');
                    sb.Append("OK"); sb.Append('\n');
                    sb.Append(authServerApi.OcraServerCode); sb.Append('\n');
                }
                else
                {
                    sb.Append(authServerApi.ErrorCode.Code); sb.Append('\n');
                    sb.Append(authServerApi.ErrorMsg.Replace('\n', ' ')); sb.Append('\n');
                }

                return;
            }
            catch (Exception ex)
            {
                // 9900 marks any exception thrown inside the try block, and its message is
                // flattened to one line like the API errors.
                sb.Append("9900"); sb.Append('\n');
                sb.Append(ex.Message.Replace('\n', ' ')); sb.Append('\n');
                return;
            }
            finally
            {
                // Runs on every exit, including the early return after a refused authorization and
                // the catch.
                conn.CloseConnection();
            }
        }

        private void ProcessRequest(StringBuilder sb)
        {
            string strHash;
            string strJson;

            // Stops the request when the credentials cannot be read; sb is handed to that call
            // along with the page and context.
            if (!WebUtil.GetHttpGetRequestCreds(this, Context, out strHash, out strJson, sb))
            {
                return;
            }

            string sULP = Request.QueryString["PUL"]; // partnerUserLogin
            string sPSN = Request.QueryString["PS"];  // printedSerialNumber

            CreateChallenge(strHash, strJson, sULP, sPSN, sb);
        }

    }
}
