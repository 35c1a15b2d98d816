/*
 * Lists the SSO apps for a PIN and device as lines in a textarea. ProcessSsoAppsRequest requires
 * DID and PIN, and GetSsoApps calls ProvisionSsoApps. On success it writes 0000, OK and a row
 * count, then four lines per app. A null DataSet gives the API's code and message, a missing
 * server URL setting gives 8800, and an exception gives 9900.
 */
using System;
using System.Data;
using System.Text;
using System.Web.UI;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace AuthServerAPIHTML
{
    public partial class ProvisionSSOApps : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<html>");
            sb.Append('\n');
            sb.Append("<textarea rows=80 cols=20>");
            sb.Append('\n');
            ProcessSsoAppsRequest(sb);
            sb.Append("</textarea>");
            sb.Append('\n');
            sb.Append("</html>");
            Response.Write(sb.ToString());
        }

        /// <summary>
        /// Uses only the first table of the returned DataSet and reads the four named columns from
        /// each row.
        /// </summary>
        private void GetSsoApps(string partnerUserPin, string deviceId, 
            string physicalDeviceId, StringBuilder sb)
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
                api.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);
                DataSet ds = api.ProvisionSsoApps(conn, partnerUserPin, deviceId, physicalDeviceId);
                if (ds != null)
                {
                    sb.Append("0000");
                    sb.Append('\n');
                    sb.Append("OK");
                    sb.Append('\n');
                    // The count tells the reader how many four-line records follow. Example: two
                    // apps give three header lines and then eight record lines.
                    sb.Append(ds.Tables[0].Rows.Count.ToString());
                    sb.Append('\n');
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // The id is appended as is. The name, status and image URL are converted
                        // with Convert.ToString, so a DBNull gives an empty line, then
                        // HTML-encoded.
                        sb.Append(dr["PartnerSSOAppsId"]);
                        sb.Append('\n');
                        sb.Append(Server.HtmlEncode(Convert.ToString(dr["PartnerSSOAppsSSOAppName"])));
                        sb.Append('\n');
                        sb.Append(Server.HtmlEncode(Convert.ToString(dr["StatusDisplay"])));
                        sb.Append('\n');
                        sb.Append(Server.HtmlEncode(Convert.ToString(dr["PartnerSSOAppsSSOAppImageURL"])));
                        sb.Append('\n');
                    }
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
        /// Unlike the activation page, this one sets no minimum PIN length. DID is checked before
        /// PIN, and each failure emits 8000.
        /// </summary>
        private void ProcessSsoAppsRequest(StringBuilder sb)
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
            string searchField = Request.QueryString["PID"];
            if (searchField.IsNullOrEmpty())
                searchField = string.Empty;

            GetSsoApps(partnerUserPin, strDeviceId, searchField, sb);
        }
    }
}
