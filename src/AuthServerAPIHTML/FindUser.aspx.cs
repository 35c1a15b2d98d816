/*
 * Looks up a partner's user by login name and writes the result as plain lines inside a textarea
 * on a bare HTML page. Page_Load builds the wrapper, ProcessRequest reads the partner credentials
 * and the PUL query value, and FindPartnerUser opens the database, authorizes the partner for
 * FindUserByLogin, finds the user and counts their devices. Every outcome starts with a code line
 * and a message line, and only success adds more lines.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using SyleLioClassLib.Constants;

namespace AuthServerAPIHTML
{
	public partial class FindUser : Page
	{
        /// <summary>
        /// The whole response is built in one StringBuilder and written once, so every path through
        /// ProcessRequest, early returns included, still ends up between the textarea tags.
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
        /// On success this writes four or five lines: 0000, OK, the device count, and the user's
        /// BypassMFA value when it is asked for. A failed authorization or lookup writes the API's
        /// code and message. An exception writes 9900 and the encoded exception message.
        /// </summary>
        private void FindPartnerUser(string partnerLoginName, string partnerLoginPassword, string partnerUserLogin, StringBuilder sb)
        {
            SyleLioClassLib.Database.Connection conn = new SyleLioClassLib.Database.Connection();
            try
            {
                // OpenConnection runs only when Connect(false) reports true; otherwise the code
                // carries on with the connection in whatever state Connect left it.
                if (conn.Connect(false) == true)
                {
                    conn.OpenConnection();
                }

                SyleLioClassLib.AuthServerApi authServerApi = new SyleLioClassLib.AuthServerApi();
                authServerApi.IpAddressData = SyleLioClassLib.Utility.SyleLioIpAddressUtility.GetIPAddress(Context);

                SyleLioClassLib.Database.TablePartner partner = authServerApi.IsApiRequestAuthorized(conn, partnerLoginName, partnerLoginPassword, SyleLioClassLib.Enums.ApiPermissionsEnum.FindUserByLogin, AuditAction.FindUser);
                if (partner == null)
                {
                    sb.Append(authServerApi.ErrorCode.Code);
                    sb.Append('\n');
                    // Newlines become spaces before HTML encoding, so the message stays on its
                    // single line and its markup characters are escaped inside the textarea.
                    sb.Append(HttpUtility.HtmlEncode(authServerApi.ErrorMsg.Replace('\n', ' ')));
                    sb.Append('\n');
                    return;
                }

                SyleLioClassLib.Database.TablePartnerUser user = authServerApi.FindUser(conn, partner, partnerUserLogin);
                if (user != null)
                {
                    SyleLioClassLib.Database.InterfaceDevice interfaceDevice = new SyleLioClassLib.Database.InterfaceDevice();
                    SyleLioClassLib.Database.TableDevice[] devices = interfaceDevice.FindDeviceByPrintedSerialNumber(conn, user.Id, null);

                    sb.Append("0000");
                    sb.Append('\n');
                    sb.Append("OK");
                    sb.Append('\n');
                    if (devices != null)
                    {
                        sb.Append(devices.Length.ToString());
                    }
                    else
                    {
                        sb.Append("0");
                    }
                    sb.Append('\n');

                    // Any non-empty BypassMFA query value, even "false", adds the flag line; the
                    // value itself is never read.
                    string bypassMFA = Request.QueryString["BypassMFA"];
                    if (string.IsNullOrEmpty(bypassMFA) == false)
                    {
                        sb.Append(user.BypassMFA);
                        sb.Append('\n');
                    }
                }
                else
                {
                    sb.Append(authServerApi.ErrorCode.Code);
                    sb.Append('\n');
                    sb.Append(HttpUtility.HtmlEncode(authServerApi.ErrorMsg.Replace('\n', ' ')));
                    sb.Append('\n');
                }
                return;
            }
            catch (Exception e)
            {
                sb.Append("9900");
                sb.Append('\n');
                sb.Append(HttpUtility.HtmlEncode(e.Message));
                sb.Append('\n');
                return;
            }
            finally
            {
                // Runs after every return above, including the one on the exception path.
                conn.CloseConnection();
            }
        }

        private void ProcessRequest(StringBuilder sb)
        {
            string partnerLoginName;
            string partnerLoginPassword;
            // When the credential helper returns false, this page appends nothing more, and sb
            // holds only what the helper appended.
            if (VelraVio.WebUtil.GetHttpGetRequestCreds(this, Context, out partnerLoginName, out partnerLoginPassword, sb) == false)
            {
                return;
            }

            // PUL is not checked for null or empty here; it goes to FindPartnerUser exactly as
            // read.
            string partnerUserLogin = Request.QueryString["PUL"];

            FindPartnerUser(partnerLoginName, partnerLoginPassword, partnerUserLogin, sb);

            return;
        }
	}
}
