using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using VelraVio;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Services.Audit;


namespace VelraVio.pushotaauthprovision
{
    public partial class _default : VelraVio.spCommonPage
    {
        /// <summary>
        /// Main Entry into this class
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // With this set, IIS leaves any error status this page sets as it is and does not swap
            // in its own error page.
            Response.TrySkipIisCustomErrors = true;
            // The title is the shared prefix message and the page message joined by " :: ".
            base.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleMobileOTA_aspx");

            lblCopy.Text = GetSystemMessage("frmCopyright");
            lblWhy.Text = GetSystemMessage("frmTitleMobileOTA_aspxLabelWhy");
            lblInstructionsAndroid.Text = GetSystemMessage("frmTitleMobileOTA_aspxLabelAndroid");
            lblInstructionsiOS.Text = GetSystemMessage("frmTitleMobileOTA_aspxLabeliOS");

        }
    }
}
