using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Script.Serialization;
using System.Web.Security;

namespace VelraVio.otppushotaauthprovision
{
    public partial class _default : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.TrySkipIisCustomErrors = true;
            // The title joins the prefix message and the page message with " :: " between them.
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleMobileOTA_aspx");
            this.lblCopy.Text = GetSystemMessage("frmCopyright");
            this.lblWhy.Text = GetSystemMessage("frmTitleMobileOTA_aspxLabelWhy");
            this.lblInstructionsAndroid.Text = GetSystemMessage("frmTitleMobileOTA_aspxLabelAndroid");
            this.lblInstructionsiOS.Text = GetSystemMessage("frmTitleMobileOTA_aspxLabeliOS");
        }
    }
}
