/*
 * A contact page for support requests. On the first load it fills its labels from system messages,
 * shows the help site and help desk mailto links when they are configured, and pre-fills phone and
 * email from the signed-in user. On OK it requires both a phone and an email, then mails a
 * plain-text summary of the form to the configured support address at high priority.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Net.Mail;

using VelraVio;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Services.Email;

using VelraVio.utilities.eo;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
  public partial class ContactSupport : spCommonPage
  {

    protected void Page_Load(object sender, EventArgs e)
    {

      // Check to see if user has an active session and has navigated properly
      CheckSession(this.GetType().Name);

      SetCurrentTab(NavigationTabs.m_HomeTab, NavigationTabs.m_HomeTabSupport);
      // Runs on every request, postbacks included, so the button texts and page title are set each
      // time.
      SetPageTitle();

      if (!IsPostBack)
      {

        lblDescription.Text = GetSystemMessage("frmTitleContactSupport_aspxLabelDescription");
        lblEmail.Text = GetSystemMessage("frmTitleContactSupport_aspxLabelEmail");
        lblPhone.Text = GetSystemMessage("frmTitleContactSupport_aspxLabelPhone");
        lblProblemArea.Text = GetSystemMessage("frmTitleContactSupport_aspxLabelProblemArea");
        lblSite.Text = GetSystemMessage("frmTitleContactSupport_aspxLabelSupportSite");
        lblHelpDeskEmail.Text = GetSystemMessage("frmTitleContactSupport_aspxLabelHelDeskEmail");
        lblpdivSendMessage.Text = GetSystemMessage("frmTitleContactSupport_aspxLabelSendMessage");
        lblpdivQuickLinks.Text = GetSystemMessage("frmTitleContactSupport_aspxLabelQuickLinks");

        string helpWebsiteUrl = SyleLioConfiguration.HelpWebsiteUrl;
        // When no help URL is configured, the link keeps whatever the markup gives it; the help
        // desk email below works the same way.
        if (!helpWebsiteUrl.IsNullOrEmpty())
        {
          hplSite.Text = helpWebsiteUrl;
          hplSite.NavigateUrl = helpWebsiteUrl;
        }

        string toEmailAddress = SyleLioConfiguration.SupportToEmailAddress;
        if (!toEmailAddress.IsNullOrEmpty())
        {
          hplHelpDeskEmail.Text = toEmailAddress;
          // The subject and body are already percent-encoded for the mailto URL (%20 for spaces,
          // %0D%0A for line breaks), so the address is the only part inserted as is.
          hplHelpDeskEmail.NavigateUrl = "mailto:" + toEmailAddress + "?subject=Open%20Ticket&body=Hi%20Support,%0D%0AI%20would%20like%20to%20report%20the%20following%20issue:%0D%0A";
        }

        // Pre-filling only on the first load keeps anything the user typed on later postbacks.
        SetDataFields();
      }
      else
      {
        //Reset labels to black on postback.
        lblPhone.ForeColor = System.Drawing.Color.Black;
        // Page_Load runs before the click handler, so a label turned red by a failed check goes
        // back to black on the next postback unless that check fails again.
        lblEmail.ForeColor = System.Drawing.Color.Black;
      }


    }

    protected void btnAction_Click(object sender, EventArgs e)
    {

      try
      {
        // Phone is checked before email, so a click with both empty marks only the phone label.
        if (tbxPhone.Text.IsNullOrEmpty())
        {
          lblPhone.ForeColor = Color.Red;
          DisplayFormErrorMsg(GetSystemMessage("frmTitleContactSupport_aspxMsgNeedPhoneOrEmail"), Color.Red);
          return;
        }

        if (tbxEmail.Text.IsNullOrEmpty())
        {
          lblEmail.ForeColor = Color.Red;
          DisplayFormErrorMsg(GetSystemMessage("frmTitleContactSupport_aspxMsgNeedPhoneOrEmail"), Color.Red);
          return;
        }

        //Send support email
        EmailService emailService = new EmailService();
        StringBuilder sb = new StringBuilder("Name:" + Util.CreateFullUserName(m_ospSession.CurrentUser.FirstName, m_ospSession.CurrentUser.LastName, " ", false));
        sb.AppendLine($"PartnerId:{m_ospSession.CurrentUser.PartnerId}");
        // Interpolating the selected ListItem writes its display text, not its value.
        sb.AppendLine($"Area:{ddlProblemArea.SelectedItem}");
        sb.AppendLine("Phone:" + tbxPhone.Text);
        sb.AppendLine("Email:" + tbxEmail.Text);
        sb.AppendLine("Question:" + tbxDescription.Text);
        emailService.Send(SyleLioConfiguration.SupportFromEmailAddress, SyleLioConfiguration.SupportFromEmailName,
          "SyleLioID Production Support - Contact Us Question", sb.ToString(), new List<string> { SyleLioConfiguration.SupportToEmailAddress },
          SyleLioConfiguration.SupportToEmailName, null, System.Net.Mail.MailPriority.High);
        
        DisplayFormErrorMsg(GetSystemMessage("frmTitleContactSupport_aspxMsgIssueReceived"), System.Drawing.Color.Green);
        // Only the description is cleared; phone and email stay filled for a further message.
        tbxDescription.Text = string.Empty;
      }
      catch (Exception ex)
      {
        // The exception text is shown after the localized prefix.
        DisplayFormErrorMsg(GetSystemMessage("frmTitleContactSupport_aspxMsgSendIssueError") + ex.Message, Color.Red);
      }

    }

    /// <summary>
    /// Returns to the home page
    /// </summary>
    protected void btnAction_Close(object sender, EventArgs e)
    {

      // Passing false lets the current request finish instead of ending it at once.
      Response.Redirect("home.aspx", false);
    }

    private void SetDataFields()
    {

      ddlProblemArea.PopulateContactSupportProblemArea();

      if (!m_ospSession.CurrentUser.Email.IsNullOrEmpty())
        tbxEmail.Text = m_ospSession.CurrentUser.Email;

      if (!m_ospSession.CurrentUser.CellPhone.IsNullOrEmpty())
        tbxPhone.Text = m_ospSession.CurrentUser.CellPhone;

    }

    private void SetPageTitle()
    {

      btnAction.Text = GetSystemMessage("GEN_ButtonOK");
      btnClose.Text = GetSystemMessage("GEN_ButtonClose");

      Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleContactSupport_aspx");
      lblPageHeader.Text = GetSystemMessage("frmTitleContactSupport_aspx");

    }

  }
}
