/*
 * Code-behind for a loading image control that sets its alternate text and tooltip from the
 * HTML-encoded system message GEN_Loading.
 */
using SyleLioClassLib.Utility;
using SyleLioClassLib;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using SyleLioClassLib.Constants;
using System.Security.Cryptography.X509Certificates;

namespace VelraVio.Controls
{
    public partial class SyleLioIdSpinner : System.Web.UI.UserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on every load, including postbacks, so both texts are fetched again each time.
            imgUpdateProgress.AlternateText = SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_Loading");
            imgUpdateProgress.ToolTip = SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_Loading");
        }
    }
}
