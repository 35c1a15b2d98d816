/*
 * Answers an HTTP GET by sending a push message to a partner's user and returning the outcome as
 * newline-separated text inside an HTML textarea. Page_Load wraps the body that ProcessRequest
 * fills. ProcessRequest checks credentials and the required ANM and ENM parameters, collects the
 * optional PUL, ACC, RE and RP values, and calls SendPushMessage. That method turns ENM into a
 * number, picks the permission the partner must hold, authorizes the partner and asks the API to
 * send the push. Success writes 0000, OK and the returned push key; failures write an error code
 * and message.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Task = System.Threading.Tasks.Task;

namespace AuthServerAPIHTML
{
    public partial class SendPush : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<html>");
            sb.Append("\n");
            sb.Append("<textarea rows=80 cols=20>");
            sb.Append("\n");

            StringBuilder body = new StringBuilder();
            this.ProcessRequest(body);
            // Encoding the body keeps a character such as '<' in a message or key from ending the
            // textarea early.
            sb.Append(HttpUtility.HtmlEncode(body.ToString()));

            sb.Append("</textarea>");
            sb.Append("\n");
            sb.Append("</html>");

            this.Response.Write(sb.ToString());
        }

        private void ProcessRequest(StringBuilder sb)
        {
            string partnerLoginName;
            string partnerLoginPassword;

            // On a false return the request ends here; the helper gets sb so it can write to the
            // body itself.
            if (!VelraVio.WebUtil.GetHttpGetRequestCreds(this, this.Context, out partnerLoginName, out partnerLoginPassword, sb))
            {
                return;
            }

            //
            // 1. First request param for API, appName
            //
            string appName = Request.QueryString["ANM"];
            if (appName.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append("\n");
                sb.Append("ANM parameter missing or empty");
                sb.Append("\n");
                return;
            }

            //
            // 2. Second request param for API, deliveryMethod
            //
            string deliveryMethod = Request.QueryString["ENM"];
            // Only presence is checked here; whether ENM is a number is settled later in
            // SendPushMessage.
            if (deliveryMethod.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append("\n");
                sb.Append("ENM parameter missing or empty");
                sb.Append("\n");
                return;
            }

            //
            // Optional Params
            //
            /*************
            rp Validity period for the push message in seconds.
            re Brief reason of performing the authentication.
            acc Account in question.
            PUL Partner User Login Name, i.e., username
            **************/
            string partnerUserLoginName = Request.QueryString["PUL"];
            // PUL, ACC, RE and RP are not checked and are passed on as QueryString returns them,
            // null when absent.
            string account = Request.QueryString["ACC"];
            string reason = Request.QueryString["RE"];
            string rp = Request.QueryString["RP"];
            // No query parameter feeds the alternate delivery location, so it is always sent
            // empty.
            string alternateDeliveryLocation = string.Empty;

            this.SendPushMessage(partnerLoginName, partnerLoginPassword, partnerUserLoginName, alternateDeliveryLocation, deliveryMethod, appName,
                account, reason, rp, sb);
        }

        private void SendPushMessage(string partnerLoginName, string partnerLoginPassword, string partnerUserLogin, string alternateDeliveryLocation,
            string deliveryMethod, string appName, string account, string reason, string rp, StringBuilder sb)
        {
            // The finally block closes the connection on every path, including the early return
            // after a refused authorization and any caught exception.
            SyleLioClassLib.Database.Connection conn1 = new SyleLioClassLib.Database.Connection();
            try
            {
                if (conn1.Connect(false))
                {
                    conn1.OpenConnection();
                }

                AuthServerApi api1 = new AuthServerApi();
                api1.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(this.Context);

                //
                // validate partner and if request is authorized
                //
                short deliveryMethodShort = -1;
                // A value that makes ToInt16 throw is ignored and leaves the method at -1, so
                // ENM=abc goes on as -1 rather than failing here.
                try
                {
                    deliveryMethodShort = deliveryMethod.ToInt16();
                }
                catch (Exception)
                { }

                // Delivery method 0 needs SendFIDOPush and 4 needs SendJolocomFidoPush; every
                // other value, including -1 from a failed parse, needs SendFCMPushMessage, while
                // the audit action is SendPushMessage in all cases.
                ApiPermissionsEnum apiPermissionsEnum = ApiPermissionsEnum.SendFCMPushMessage;
                if (deliveryMethodShort == 0)
                {
                    apiPermissionsEnum = ApiPermissionsEnum.SendFIDOPush;
                }
                else if (deliveryMethodShort == 4)
                {
                    apiPermissionsEnum = ApiPermissionsEnum.SendJolocomFidoPush;
                }

                TablePartner partner1 = api1.IsApiRequestAuthorized(
                    conn1, partnerLoginName, partnerLoginPassword, apiPermissionsEnum, AuditAction.SendPushMessage);
                if (partner1 == null)
                {
                    sb.Append(api1.ErrorCode.Code);
                    sb.Append("\n");
                    // Newlines become spaces so the message stays on the single line a client
                    // expects after the code line.
                    sb.Append(api1.ErrorMsg.Replace('\n', ' '));
                    sb.Append("\n");
                    return;
                }

                string pushAuthKey;
                // The parsed delivery method, -1 included, is passed on unchanged; both
                // string.Empty arguments are fixed by this page.
                if (api1.SendPushMessage(conn1, partner1, partnerUserLogin, string.Empty, deliveryMethodShort, appName,
                    account, reason, rp, string.Empty, alternateDeliveryLocation, out pushAuthKey))
                {
                    sb.Append("0000");
                    sb.Append("\n");
                    sb.Append("OK");
                    sb.Append("\n");
                    sb.Append(pushAuthKey);
                    sb.Append("\n");
                }
                else
                {
                    sb.Append(api1.ErrorCode.Code);
                    sb.Append("\n");
                    sb.Append(api1.ErrorMsg.Replace('\n', ' '));
                    sb.Append("\n");
                }
            }
            catch (Exception e)
            {
                // Any exception, from the database or the API call alike, is reported as 9900 with
                // its message instead of an error page.
                sb.Append("9900");
                sb.Append("\n");
                sb.Append(e.Message);
                sb.Append("\n");
            }
            finally
            {
                conn1.CloseConnection();
            }
        }
    }
}
