/*
 * Asks the server to send a one-time password to a partner's user or token by a chosen delivery
 * method, and replies with result lines HTML-encoded inside a textarea. ProcessRequest reads the
 * partner credentials through WebUtil, requires ENM, takes PUL and PS, and calls SendOtp with an
 * empty alternate delivery location. SendOtp turns ENM into a number, picks the permission that
 * number needs and authorizes the partner. It then calls AuthServerApi.SendOtp and writes 0000 and
 * OK on success, or the API's code and message otherwise.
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

namespace AuthServerAPIHTML {
    public partial class SendOTP : System.Web.UI.Page {
        protected void Page_Load(object sender, System.EventArgs e) {
            StringBuilder sb = new StringBuilder();
            sb.Append("<html>");
            sb.Append('\n');
            sb.Append("<textarea rows=80 cols=20>");
            sb.Append('\n');
            StringBuilder body = new StringBuilder();
            ProcessRequest(body);
            sb.Append(HttpUtility.HtmlEncode(body.ToString()));
            sb.Append("</textarea>");
            sb.Append('\n');
            sb.Append("</html>");
            Response.Write(sb.ToString());
        }

        private void ProcessRequest(StringBuilder sb) {
            string strHash;
            string strJson;

            if (WebUtil.GetHttpGetRequestCreds(this, Context, out strHash, out strJson, sb) == false) {
                return;
            }

            // ENM must be present here, but its value is only checked as a number later, so text
            // that is not a number still gets past this point.
            string sENM = Request.QueryString["ENM"]; // deliveryMethod
            if (sENM.IsNullOrEmpty()) {
                sb.Append("8000"); sb.Append('\n');
                sb.Append("ENM parameter missing or empty"); sb.Append('\n');
                return;
            }

            string sULP = Request.QueryString["PUL"]; // partnerUserLogin
            string sPSN = Request.QueryString["PS"];  // printedSerialNumber
            // This page never sends to an alternate location; the empty value is passed straight
            // through to AuthServerApi.SendOtp.
            string sAltDelivery = string.Empty; // alternateDeliveryLocation

            SendOtp(strHash, strJson, sULP, sPSN, sAltDelivery, sENM, sb);
        }

        /// <summary>
        /// send otp
        /// </summary>
        /// <returns></returns>
        private void SendOtp(string partnerLoginName, string partnerLoginPassword, string partnerUserLogin, string printedSerialNumber, string alternateDeliveryLocation, string deliveryMethod, StringBuilder sb) {
            Connection conn = new Connection();
            try {
                if (conn.Connect(false)) {
                    conn.OpenConnection();
                }

                AuthServerApi authServerApi = new AuthServerApi();
                authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(this.Context);
                // Any exception during conversion leaves 0, which falls through to the default
                // permission; for example, ENM "sms" is treated like any other value that is
                // neither push nor SMS.
                short deliveryMethodInt = 0;
                try {
                    deliveryMethodInt = deliveryMethod.ToInt16();
                } catch (Exception) {
                }
                ApiPermissionsEnum authBit = ApiPermissionsEnum.SendOneTimePassword; // Default to email
                // The permission follows the transport: the push value needs
                // SendOneTimePasswordPush, the SMS value needs SendOneTimePasswordSms, and every
                // other number, 0 included, needs SendOneTimePassword. The same number is then
                // passed on to SendOtp as the delivery method.
                if (deliveryMethodInt == (short)NotificationTransportEnum.NotificationPush) {
                    authBit = ApiPermissionsEnum.SendOneTimePasswordPush;
                } else if (deliveryMethodInt == (short)NotificationTransportEnum.NotificationSMS) {
                    authBit = ApiPermissionsEnum.SendOneTimePasswordSms;
                }
                TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, partnerLoginName, partnerLoginPassword, authBit, AuditAction.SendOTP);
                if (tablePartner == null) {
                    sb.Append(authServerApi.ErrorCode.Code); sb.Append('\n');
                    sb.Append(authServerApi.ErrorMsg.Replace('\n', ' ')); sb.Append('\n');
                    return;
                }

                // The false flag and the two nulls are fixed for this page; only the user login,
                // serial number, empty alternate location and method vary.
                if (authServerApi.SendOtp(conn, tablePartner, partnerUserLogin, printedSerialNumber, alternateDeliveryLocation, deliveryMethodInt, false, null, null)) {
                    sb.Append("0000"); sb.Append('\n');
                    sb.Append("OK"); sb.Append('\n');
                }
                else {
                    sb.Append(authServerApi.ErrorCode.Code); sb.Append('\n');
                    sb.Append(authServerApi.ErrorMsg.Replace('\n', ' ')); sb.Append('\n');
                }

                return;
            }
            catch (Exception ex) {
                sb.Append("9900"); sb.Append('\n');
                sb.Append(ex.Message); sb.Append('\n');
                return;
            }
            finally {
                conn.CloseConnection();
            }
        }
    }
}
