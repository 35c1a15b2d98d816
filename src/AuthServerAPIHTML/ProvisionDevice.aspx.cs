/*
 * Returns a token device's provisioning settings as one value per line inside an HTML-encoded
 * textarea. Credentials come straight from the PUL and PUP query values rather than through
 * WebUtil, and only DID is required. GetDevice checks that the authorization server URL is
 * configured, then asks AuthServerApi.ProvisionDevice for the device record. When a record comes
 * back, it writes fields in a fixed order, ending with that URL, the challenge keys, the key
 * expiry and the alias. The reply has no labels, so each field's meaning is its position.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Net;


using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using VelraVio;

namespace AuthServerAPIHTML
{
    public partial class ProvisionDevice : System.Web.UI.Page
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<html>");
            sb.Append('\n');
            sb.Append("<textarea rows=80 cols=80>");
            sb.Append('\n');
            StringBuilder body = new StringBuilder();
            ProcessRequest(body);
            sb.Append(HttpUtility.HtmlEncode(body.ToString()));
            sb.Append("</textarea>");
            sb.Append('\n');
            sb.Append("</html>");
            Response.Write(sb.ToString());
        }

        private void GetDevice(string partnerUserLogin, string partnerUserPassword, string deviceId, string physicalDeviceId, StringBuilder sb)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                }

                // The URL is written into the success reply, so a missing setting stops the
                // request with 8800 before the device is looked up.
                string serverURL = SyleLioConfiguration.AuthorizationServerUrl;
                if (serverURL.IsNullOrEmpty())
                {
                    sb.Append("8800"); sb.Append('\n');
                    sb.Append("web.config missing Authorization.ServerURL"); sb.Append('\n');
                    return;
                }

                AuthServerApi authServerApi = new AuthServerApi();
                authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(this.Context);
                TableDevice tableDevice;
                AuthServerApi.ProvisionMobile pMob;
                // Only the login, password, device id and physical device id vary per request; the
                // remaining arguments are fixed for this page.
                tableDevice = authServerApi.ProvisionDevice(conn,
                    partnerUserLogin,
                    partnerUserPassword,
                    deviceId,
                    physicalDeviceId,
                    false,
                    string.Empty,
                    null /* secretPinConfirm */,
                    0 /* clientDeviceType */,
                    string.Empty /* clientDeviceId */,
                    string.Empty /* clientDeviceOs */,
                    out pMob);

                // A null record is the failure case, and the API's error code and message are
                // written instead.
                if (tableDevice != null)
                {
                    // The success layout after 0000 and OK is: device version, OTP length, OTP
                    // type, window size, secret key, starting counter, printed serial number, next
                    // counter, max uses, server URL, client challenge key, server challenge key,
                    // secret key expiration, token alias.
                    sb.Append("0000"); sb.Append('\n');
                    sb.Append("OK"); sb.Append('\n');
                    sb.Append(tableDevice.DeviceVersion); sb.Append('\n');
                    sb.Append(tableDevice.OTPLength); sb.Append('\n');
                    sb.Append(tableDevice.OTPType); sb.Append('\n');
                    sb.Append(tableDevice.OTPWindowSize); sb.Append('\n');
                    sb.Append(tableDevice.SecretKey); sb.Append('\n');
                    sb.Append(tableDevice.StartingCounter); sb.Append('\n');
                    sb.Append(tableDevice.PrintedSerialNumber); sb.Append('\n');
                    sb.Append(tableDevice.NextCounter); sb.Append('\n');
                    sb.Append(tableDevice.MaxUses.ToInt64()); sb.Append('\n');
                    sb.Append(serverURL); sb.Append('\n');
                    sb.Append(tableDevice.SecretKeyChallengeClient); sb.Append('\n');
                    sb.Append(tableDevice.SecretKeyChallengeServer); sb.Append('\n');
                    sb.Append(tableDevice.SecretKeyExpiration); sb.Append('\n');
                    // An absent alias still gets its own line, so the success reply keeps the same
                    // line count.
                    if (tableDevice.TokenAlias.IsNullOrEmpty())
                        sb.Append(string.Empty);
                    else
                        sb.Append(tableDevice.TokenAlias);
                    sb.Append('\n');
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
                sb.Append("9900"); sb.Append('\n');
                sb.Append(ex.Message.Replace('\n', ' ')); sb.Append('\n');
                return;
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private void ProcessRequest(StringBuilder sb)
        {
            string sULP = Request.QueryString["PUL"]; // partnerUserLogin
            string sPS = Request.QueryString["PUP"]; // partnerUserPassword
            string sDID = Request.QueryString["DID"]; // deviceId
            // DID is the only required value here; the partner login and password are passed on as
            // read, null included.
            if (sDID.IsNullOrEmpty())
            {
                sb.Append("8000"); sb.Append('\n');
                sb.Append("DID parameter missing or empty"); sb.Append('\n');
                return;
            }

            string sPID = Request.QueryString["PID"]; // physicalDeviceId
            // A missing PID becomes an empty string, so GetDevice never receives null for it.
            if (sPID.IsNullOrEmpty())
            {
                sPID = string.Empty;
            }

            GetDevice(sULP, sPS, sDID, sPID, sb);
        }
    }
}
