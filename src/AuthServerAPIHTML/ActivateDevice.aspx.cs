/*
 * Activates a token through an HTTP GET request and writes the outcome as a code line followed by
 * a message line inside an html textarea. Page_Load wraps the output and calls ProcessRequest.
 * ProcessRequest reads the partner credentials and query parameters, then hands them to CheckOtp.
 * CheckOtp opens a database Connection, authorizes the partner, asks AuthServerApi to activate the
 * token, and closes the connection. All three methods append to one shared StringBuilder.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using Enums = SyleLioClassLib.Enums;


namespace AuthServerAPIHTML
{
    /// <summary>
    /// Summary description for ActivateDevice.
    /// </summary>
    public partial class ActivateDevice : Page
    {
        /// <summary>
        /// Plain-text GET endpoint that activates a token. Its output has the same line layout as
        /// FindUser.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The wrapper tags are written around ProcessRequest, so every result, including an
            // early return, ends up between the textarea tags.
            StringBuilder sb = new StringBuilder();

            sb.Append("<html>");
            sb.Append('\n');
            sb.Append("<textarea rows=80 cols=20>");
            sb.Append('\n');
            ProcessRequest(sb);
            sb.Append("</textarea>");
            sb.Append('\n');
            sb.Append("</html>");

            // The response is written once, after processing has finished.
            Response.Write(sb.ToString());
        }

        /// <summary>
        /// Activates the token after checking the partner's DeviceStatusOTPUpdate permission. The
        /// action is audited as UpdateDeviceStatus.
        /// </summary>
        private void CheckOtp(string partnerLoginName, string partnerLoginPassword, string partnerUserLogin, string otp1, string otp2, string printedSerialNumber, StringBuilder sb)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false) == true)
                {
                    conn.OpenConnection();
                }


                AuthServerApi authorizationServerApi = new AuthServerApi();

                // The caller's IP is set before the authorization call, so it is in place when the
                // request is checked and audited.
                authorizationServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);

                TablePartner partner = authorizationServerApi.IsApiRequestAuthorized(conn, partnerLoginName, partnerLoginPassword, Enums.ApiPermissionsEnum.DeviceStatusOTPUpdate, AuditAction.UpdateDeviceStatus);
                // A null partner means authorization failed. The API's code and message become the
                // two output lines, and activation is never attempted.
                if (partner == null)
                {
                    sb.Append(authorizationServerApi.ErrorCode.Code);
                    sb.Append('\n');
                    // HtmlEncode keeps characters such as "<" in the message from closing the
                    // textarea early.
                    sb.Append(HttpUtility.HtmlEncode(authorizationServerApi.ErrorMsg.Replace('\n', ' ')));
                    sb.Append('\n');
                    return;
                }

                if (authorizationServerApi.ActivateTokenDevice(conn, partner, partnerUserLogin, otp1, otp2, printedSerialNumber))
                {
                    // On success the output is "0000" on one line and "OK" on the next.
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
                // 9900 covers any exception thrown inside the try, including one from Connect or
                // OpenConnection.
                sb.Append("9900");
                sb.Append('\n');
                // Newlines in the exception message are replaced so that the error stays on one
                // line.
                sb.Append(HttpUtility.HtmlEncode(e.Message.Replace('\n', ' ')));
                sb.Append('\n');
            }
            finally
            {
                // The connection is closed on every path, including the early return after a
                // failed authorization.
                conn.CloseConnection();
            }
        }

        private void ProcessRequest(StringBuilder sb)
        {
            string partnerLoginName;
            string partnerLoginPassword;
            // sb is passed to the credential reader, so any text it appends appears in the same
            // output before this early return.
            if (VelraVio.WebUtil.GetHttpGetRequestCreds(this, Context, out partnerLoginName, out partnerLoginPassword, sb) == false)
            {
                return;
            }
            // PUL, O1 and O2 are passed on unchecked. Only PS is required here.
            string partnerUserLogin = Request.QueryString["PUL"];

            string otp1 = Request.QueryString["O1"];
            string otp2 = Request.QueryString["O2"];
            string ps = Request.QueryString["PS"];
            // 8000 marks a missing parameter. The check happens before any database connection is
            // made.
            if (ps.IsNullOrEmpty() == true)
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PS parameter missing or empty");
                sb.Append('\n');
                return;
            }

            CheckOtp(partnerLoginName, partnerLoginPassword, partnerUserLogin, otp1, otp2, ps, sb);

            return;
        }
    }
}
