/*
 * Activates an SSO account from a PIN and a device id and returns the result as lines in a
 * textarea. ProcessSsoActivationRequest validates DID and PIN, which must have at least 6
 * characters. GetSsoAccount calls ProvisionSSOAccount, then reads the user's secure SSO option and
 * the partner's single-factor engine. On success the reply is 0000, OK, cell phone, secure SSO
 * option and primary mode, each on its own line. Failures follow the 8000, 8800, 9900 or API-code
 * pattern.
 */
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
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
    public partial class ProvisionSSO : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<html>");
            sb.Append('\n');
            sb.Append("<textarea rows=80 cols=20>");
            sb.Append('\n');
            ProcessSsoActivationRequest(sb);
            sb.Append("</textarea>");
            sb.Append('\n');
            sb.Append("</html>");
            Response.Write(sb.ToString());
        }

        private void GetSsoAccount(string partnerUserPin, string deviceId,
            string physicalDeviceId, System.Text.StringBuilder sb)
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
                // -1 goes into ProvisionSSOAccount by ref. It is reported unchanged if neither
                // that call nor the activation row sets it.
                int secureSsoOption = -1;
                // 0 is reported unless the partner's SSO settings hold a SingleFactorAuthEngine
                // value.
                int primaryOBKMode = 0;
                TablePartnerUser tPartnerUser = api.ProvisionSSOAccount(conn, partnerUserPin, deviceId,
                    physicalDeviceId, ref secureSsoOption);
                if (tPartnerUser != null)
                {
                    InterfacePartnerUserSsoActivation interfacePartnerUserSsoActivation = new InterfacePartnerUserSsoActivation();
                    TablePartnerUserSSOActivation tPartnerUserSsoActivation =
                        interfacePartnerUserSsoActivation.GetPartnerUseSsoActivationByPartnerUserId(
                        conn, tPartnerUser.PartnerId, tPartnerUser.Id);
                    // The activation row's SecureSSOOption wins over the value returned by ref. A
                    // null row or null field keeps the ref value.
                    if (tPartnerUserSsoActivation != null)
                    {
                        if (tPartnerUserSsoActivation.SecureSSOOption != null)
                        {
                            secureSsoOption = tPartnerUserSsoActivation.SecureSSOOption.Value;
                        }
                    }

                    InterfacePartnerSsoSettings interfacePartnerSsoSettings = new InterfacePartnerSsoSettings();
                    TablePartnerSSOSettings tPartnerSsoSettings = interfacePartnerSsoSettings.GetPartnerSsoSettingsByPartnerId(
                        conn, tPartnerUser.PartnerId);
                    // A null settings row or null engine leaves primaryOBKMode at 0.
                    if (tPartnerSsoSettings != null)
                    {
                        if (tPartnerSsoSettings.SingleFactorAuthEngine != null)
                        {
                            primaryOBKMode = tPartnerSsoSettings.SingleFactorAuthEngine.Value;
                        }

                    }

                    // The line order is the reply format: status, OK, phone, option, mode. Only
                    // the phone is HTML-encoded, since the other two are integers.
                    sb.Append("0000");
                    sb.Append('\n');
                    sb.Append("OK");
                    sb.Append('\n');
                    sb.Append(Server.HtmlEncode(tPartnerUser.CellPhone));
                    sb.Append('\n');
                    sb.Append(secureSsoOption.ToString());
                    sb.Append('\n');
                    sb.Append(primaryOBKMode.ToString());
                    sb.Append('\n');
                }
                else
                {
                    // A null user means provisioning failed, and the api holds the code and
                    // message.
                    sb.Append(api.ErrorCode.Code);
                    sb.Append('\n');
                    sb.Append(Server.HtmlEncode(api.ErrorMsg.Replace('\n', ' ')));
                    sb.Append('\n');
                }
            }
            catch (Exception e)
            {
                // Any exception, including from the activation or settings lookups, replaces the
                // whole result with 9900 and the message.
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
        /// Checks run in this order: DID present, PIN present, PIN length. The first failure emits
        /// 8000 and its message. Example: the 5-character PIN "12345" yields "PIN parametertoo
        /// small". A missing PID becomes an empty string.
        /// </summary>
        private void ProcessSsoActivationRequest(System.Text.StringBuilder sb)
        {
            string partnerUserPin = Request.QueryString["PIN"];
            string strDeviceId = Request.QueryString["DID"];
            if (strDeviceId.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("DID parameter missing or empty");
                sb.Append('\n');
                return;
            }
            if (partnerUserPin.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PIN parameter missing or empty");
                sb.Append('\n');
                return;
            }
            if (partnerUserPin.Length < 6)
            {
                sb.Append("8000");
                sb.Append('\n');
                sb.Append("PIN parametertoo small");
                sb.Append('\n');
                return;
            }
            string searchField = Request.QueryString["PID"];
            if (searchField.IsNullOrEmpty())
                searchField = string.Empty;

            GetSsoAccount(partnerUserPin, strDeviceId, searchField, sb);
        }
    }
}
