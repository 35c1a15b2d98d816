/*
 * A page with no logic of its own; its load handler only runs the shared CheckSession check with
 * its type name.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace VelraVio
{
    public class WebForm3 : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(this.GetType().Name);
        }
    }
}
