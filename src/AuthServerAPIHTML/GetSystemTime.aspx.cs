/*
 * Replies with the server's current Unix time as result lines HTML-encoded inside a textarea.
 * ProcessRequest simply calls GetUnixTime, which takes no query values and no partner credentials.
 * GetUnixTime opens a database connection, reads the time from Util.GetCurrentUnixTime, and closes
 * the connection in finally.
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
    public partial class GetSystemTime : System.Web.UI.Page
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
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

        private static void GetUnixTime(StringBuilder sb)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                }

                AuthServerApi authServerApi = new AuthServerApi();
                long ll = Util.GetCurrentUnixTime();
                // -1 is treated as the failure value. On success the reply is 0000, OK and then
                // the number as decimal text.
                if (ll != -1)
                {
                    sb.Append("0000"); sb.Append('\n');
                    sb.Append("OK"); sb.Append('\n');
                    sb.Append(ll.ToString()); sb.Append('\n');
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
                // Exceptions produce 9900 with the message flattened to one line, and the
                // connection is still closed in finally.
                sb.Append("9900"); sb.Append('\n');
                sb.Append(ex.Message.Replace('\n', ' ')); sb.Append('\n');
                return;
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private static void ProcessRequest(StringBuilder sb)
        {
            GetUnixTime(sb);
        }
    }
}
