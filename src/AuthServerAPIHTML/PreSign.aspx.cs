/*
 * Answers an HTTP GET by looking up a partner user's FIDO app registrations for one app id and
 * returning them as newline-separated text inside an HTML textarea. Page_Load wraps whatever
 * ProcessRequest writes into a body builder. ProcessRequest checks credentials and the PUL and AID
 * parameters, reads the optional OFF flag and hands off to PreSignIt, which authorizes the partner
 * and writes the result. Each outcome starts with a status code line and a message line: 0000 and
 * OK on success, 8000 for a missing parameter, 9900 for an exception, otherwise the API's own
 * code.
 */
using System;
using System.Collections.Generic;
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

namespace AuthServerAPIHTML
{
    public partial class PreSign : System.Web.UI.Page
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
            // Only the body is HTML-encoded, so a '<' in a returned value becomes '&lt;' and
            // cannot end the textarea; the surrounding tags are written raw.
            sb.Append(HttpUtility.HtmlEncode(body.ToString()));

            sb.Append("</textarea>");
            sb.Append("\n");
            sb.Append("</html>");

            this.Response.Write(sb.ToString());
        }

        /// <summary>
        /// The finally block closes the connection on every path, including the early return when
        /// authorization is refused.
        /// </summary>
        private void PreSignIt(string partnerLoginName, string partnerLoginPassword, string partnerUserLogin, string appId,
            bool isOffLine, StringBuilder sb)
        {
            SyleLioClassLib.Database.Connection conn1 = new SyleLioClassLib.Database.Connection();
            try
            {
                if (conn1.Connect(false))
                {
                    conn1.OpenConnection();
                }

                AuthServerApi api1 = new AuthServerApi();
                api1.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(this.Context);

                // IpAddressData is set before this call, so it is already on the api object when
                // authorization runs; a null partner means refused, with the reason left in
                // ErrorCode and ErrorMsg.
                TablePartner partner1 = api1.IsApiRequestAuthorized(conn1, partnerLoginName, partnerLoginPassword, ApiPermissionsEnum.ValidateAppFido2, AuditAction.ValidateAppFido2);
                if (partner1 == null)
                {
                    sb.Append(api1.ErrorCode.Code);
                    sb.Append("\n");
                    // Newlines become spaces so the message stays on one line and does not shift
                    // the line-based layout.
                    sb.Append(api1.ErrorMsg.Replace('\n', ' '));
                    sb.Append("\n");
                    return;
                }

                List<TableDeviceFIDOApp> apps = api1.ValidateAppU2FInit(conn1, partner1, appId, partnerUserLogin);
                // Only a null list is a failure; an empty list still writes 0000, OK and a count
                // of 0.
                if (apps != null)
                {
                    sb.Append("0000");
                    sb.Append("\n");
                    sb.Append("OK");
                    sb.Append("\n");
                    sb.Append(apps.Count.ToString());
                    sb.Append("\n");

                    // Each app adds six lines, or seven when offline adds its public certificate;
                    // two apps offline give 3 header lines plus 14, so 17 lines.
                    foreach (TableDeviceFIDOApp app in apps)
                    {
                        sb.Append(app.AppIdFriendlyName);
                        sb.Append("\n");
                        sb.Append(app.ChallengeHashB64);
                        sb.Append("\n");
                        sb.Append(app.KeyHandleB64);
                        sb.Append("\n");
                        sb.Append(app.SessionIdB64);
                        sb.Append("\n");
                        sb.Append(app.UserDefinedName);
                        sb.Append("\n");
                        sb.Append(app.SupportedTransports);
                        sb.Append("\n");

                        if (isOffLine)
                        {
                            sb.Append(app.AppIdECC256PublicCertB64);
                            sb.Append("\n");
                        }
                    }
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
                sb.Append("9900");
                sb.Append("\n");
                sb.Append(e.Message);
                sb.Append("\n");
            }
            finally
            {
                conn1.CloseConnection();
            }

            return;

        }

        private void ProcessRequest(StringBuilder sb)
        {
            string partnerLoginName;
            string partnerLoginPassword;

            // On a false return the request ends here; sb is passed so the helper can write to the
            // body itself.
            if (!VelraVio.WebUtil.GetHttpGetRequestCreds(this, this.Context, out partnerLoginName, out partnerLoginPassword, sb))
            {
                return;
            }

            //
            // 1. First request param for API, partner user login name
            //
            string partnerUserLoginName = Request.QueryString["PUL"];
            // Both an absent PUL key, which QueryString returns as null, and an empty value end
            // with code 8000 before any database work.
            if (partnerUserLoginName.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append("\n");
                sb.Append("PUL parameter missing or empty");
                sb.Append("\n");
                return;
            }

            // 2. Second request param for API, appId
            string appId = Request.QueryString["AID"];
            if (appId.IsNullOrEmpty())
            {
                sb.Append("8000");
                sb.Append("\n");
                sb.Append("AID parameter missing or empty");
                sb.Append("\n");
                return;
            }

            //
            // Optional params
            //

            string offLineParam = Request.QueryString["OFF"];
            bool isOffLine = false;
            if (!offLineParam.IsNullOrEmpty())
            {
                // Only the exact string 1 turns offline mode on; values such as true or 01 leave
                // it false.
                isOffLine = offLineParam.Equals("1");
            }

            this.PreSignIt(partnerLoginName, partnerLoginPassword, partnerUserLoginName, appId, isOffLine, sb);


        }

    }
}
