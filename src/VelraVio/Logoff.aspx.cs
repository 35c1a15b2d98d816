/*
 * Signs out the current user. After the session check it writes a logoff audit record, clears and
 * abandons the session, and redirects to default.aspx with the domain and login name URL-encoded
 * in the query string.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using SyleLioClassLib.Extensions;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Models;
using SyleLioClassLib;

namespace VelraVio 
{
    public class Logoff : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(GetType().Name, null);

            // Both values are read before the session is cleared, because the redirect needs them
            // afterwards.
            string domain = m_ospSession.DomainName;
            string userName = m_ospSession.CurrentUser.LoginName;

            // log this event
            WriteAuditRecord( AuditAction.AdminLogoff, AuditResultCode.Success, AuditSeverity.Information, GetSystemMessage("frmTitleDefault_aspxMsgLogoffOK"), m_ospSession.CurrentUser );

            // and finally log this user off.
            Session[spSession.SESSION_CONST] = null;            
            Session.Abandon();
            Response.Redirect( string.Format("default.aspx?d={0}&u={1}", domain.UrlEncode(), userName.UrlEncode()) );

        }
    }
}
