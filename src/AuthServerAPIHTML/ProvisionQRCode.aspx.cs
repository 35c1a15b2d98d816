/*
 * Returns a QR device provisioning result as plain lines inside a textarea. Page_Load wraps
 * whatever ProcessRequest appends. ProcessRequest reads PUL, DID, ACN, PID and the partner
 * credentials. GetDevice then authorizes the partner and asks AuthServerApi for the QR data. Each
 * reply is a status code line and a message line, with the QR data added as a third line on
 * success.
 */
using VelraVio;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;
using System.Text;
using System.Web.UI;

namespace AuthServerAPIHTML
{
    /// <summary>
    /// Provisioning
    /// </summary>
    public partial class ProvisionQRCode : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // ProcessRequest and GetDevice append their lines to this builder, and it is written
            // to the response only once, after the wrapper is closed.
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
        /// The status codes are 8800 for a missing server URL setting, 9900 for an exception, and
        /// otherwise the API's ErrorCode. Messages are HTML-encoded and have newlines replaced with
        /// spaces, so each one stays on a single line of the reply.
        /// </summary>
        private void GetDevice(string partnerLoginName, string partnerLoginPassword,
            string partnerUserLogin, string deviceId, string physicalDeviceId,
            string accountName, System.Text.StringBuilder sb)
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect())
                    conn.OpenConnection();
                if (SyleLioConfiguration.AuthorizationServerUrl.IsNullOrEmpty())
                {
                    sb.Append("8800");
                    sb.Append('\n');
                    sb.Append("webconfig.dat missing Authorization.ServerURL");
                    sb.Append('\n');
                    return;
                }
                AuthServerApi api = new AuthServerApi();
                api.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(this.Context);
                // A null partner means authorization failed, and the api's ErrorCode and ErrorMsg
                // describe why.
                TablePartner tp = api.IsApiRequestAuthorized(conn, partnerLoginName, partnerLoginPassword,
                    ApiPermissionsEnum.PartnerQRDeviceProvision, AuditAction.DeviceProvisioning);
                if (tp == null)
                {
                    sb.Append(api.ErrorCode.Code);
                    sb.Append('\n');
                    sb.Append(Server.HtmlEncode(api.ErrorMsg.Replace('\n', ' ')));
                    sb.Append('\n');
                    return;
                }
                string qr = api.ProvisionGoogleDeviceQR(conn, tp, partnerUserLogin, deviceId, physicalDeviceId,
                    accountName, true, null, false, true);
                // A null result means provisioning failed. The else branch reports the api's error
                // in the same two-line form.
                if (qr != null)
                {
                    // return OK
                    sb.Append("0000");
                    sb.Append('\n');
                    sb.Append("OK");
                    sb.Append('\n');
                    sb.Append(qr);
                    sb.Append('\n');
                }
                else
                {
                    sb.Append(api.ErrorCode.Code);
                    sb.Append('\n');
                    sb.Append(Server.HtmlEncode(api.ErrorMsg.Replace('\n', ' ')));
                    sb.Append('\n');
                }
            }
            catch (Exception e)
            {
                sb.Append("9900");
                sb.Append('\n');
                sb.Append(Server.HtmlEncode(e.Message.Replace('\n', ' ')));
                sb.Append('\n');
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Only PUL is required. DID and ACN pass through unchecked and may be null, and a missing
        /// PID becomes an empty string.
        /// </summary>
        private void ProcessRequest(System.Text.StringBuilder sb)
        {
            string partnerUserLogin = Request.QueryString["PUL"];
            string strDeviceId = Request.QueryString["DID"];
            string accountName = Request.QueryString["ACN"];
            string partnerLoginName;
            string partnerLoginPassword;
            // Credentials come from the request through WebUtil. When that returns false, nothing
            // more is appended here.
            if (!WebUtil.GetHttpGetRequestCreds(this, this.Context, out partnerLoginName, out partnerLoginPassword, sb))
                return;
            if (partnerUserLogin.IsNullOrEmpty())
            {
                // 8000 marks a missing or invalid request parameter.
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PUL parameter missing or empty");
                sb.Append('\n');
                return;
            }
            string searchField = Request.QueryString["PID"];
            if (searchField.IsNullOrEmpty())
                searchField = string.Empty;
            GetDevice(partnerLoginName, partnerLoginPassword, partnerUserLogin, strDeviceId, searchField, accountName, sb);
        }
    }
}
