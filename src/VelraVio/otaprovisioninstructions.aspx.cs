/*
 * Fills a mobile over-the-air instructions page with localized text on every request, building the
 * title from a prefix and a page key joined by " :: ".
 */
using System;

namespace VelraVio
{
    public partial class otaprovisioninstructions : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Keeps IIS from replacing this response with its own custom error page.
            Response.TrySkipIisCustomErrors = true;

            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleMobileOTA_aspx");

            lblCopy.Text = GetSystemMessage("frmCopyright");
            PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon");

            lblWhy.Text = GetSystemMessage("frmTitleMobileOTA_aspxLabelWhy");
            lblInstructionsAndroid.Text = GetSystemMessage("frmTitleMobileOTA_aspxLabelAndroid");
            lblInstructionsiOS.Text = GetSystemMessage("frmTitleMobileOTA_aspxLabeliOS");
        }
    }
}
