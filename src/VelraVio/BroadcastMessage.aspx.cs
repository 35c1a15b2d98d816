/*
 * Admin page that emails one subject and body to each address in an editable distribution list.
 * Access is limited to super admins on hosted installs; anyone else is audited and sent to the
 * home page. The first load fills the labels, the format list and the distribution list, which is
 * read from the database and shown one address per line. A click on the action button checks the
 * body and subject and turns the lines back into a comma list. It then counts invalid admin
 * addresses, sends one message per address and shows a status line with the counts.
 */
using System;
using System.Linq;
using System.Drawing;
using SyleLioClassLib.Database;
using SyleLioClassLib.Services.Email;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using SyleLioClassLib;

namespace VelraVio
{
    /// <summary>
    ///     Summary description for broadcastMessage.
    /// </summary>
    public partial class BroadcastMessage : spCommonPage
    {
        protected new void Page_Load(object sender, EventArgs e)
        {
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            SetCurrentTab(NavigationTabs.m_ClientTab);
            SetPageTitle();

            // Either failing check is enough to refuse: a super admin on a non-hosted install is
            // redirected too.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) || !m_ospSession.HostedInstall)
            {
                WriteRoleViolationAudit(GetType().Name, "invalid request");
                Response.Redirect("home.aspx", true);
                return;
            }

            if (!IsPostBack)
            {
                btnCopy.Attributes.Add("onclick", "javascript:copyToClipboard(); return true");
                btnCopy.Text = GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspxLabelCopy);
                lblDescription.Text = GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspxLabelBody);
                lblSubject.Text = GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspxLabelSubject);
                lblEmailFormat.Text = GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspxLabelEmailFormat);
                tbxSubject.Text =
                    GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspxLabelDefaultSubject);
                lblDistributionList.Text =
                    GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspxLabelDistributionList);
                SetDataFields();
            }
            else
            {
                // Resets colours that a failed validation may have set to red on an earlier
                // postback; a label keeps a changed ForeColor across postbacks.
                lblDescription.ForeColor = Color.Black;
                lblSubject.ForeColor = Color.Black;
            }
        }

        protected void btnAction_Click(object sender, EventArgs e)
        {
            try
            {
                if (tbxDescription.Text.IsNullOrEmpty())
                {
                    lblDescription.ForeColor = Color.Red;
                    DisplayFormErrorMsg(GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspxMsgNeedBody),
                        Color.Red);
                    return;
                }

                if (tbxSubject.Text.IsNullOrEmpty())
                {
                    lblSubject.ForeColor = Color.Red;
                    DisplayFormErrorMsg(
                        GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspxMsgNeedSubject), Color.Red);
                    return;
                }

                var conn = new Connection();
                // Turns the one-address-per-line text from SetDataFields back into a comma list,
                // so two lines become two comma-separated entries.
                var distList = tbxDistributionList.Text.Trim().Replace("\r\n", ",");

                // The count is the number of comma-separated pieces. It is used only in the status
                // message, not to drive the send loop.
                var sentCount = !distList.IsNullOrEmpty() ? distList.Split(',').Count() : 0;

                var errorCount = 0;
                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                    }
                    else
                    {
                        DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                    }

                    // Only feeds the warning branch below; a failure here is shown but does not
                    // stop the send.
                    errorCount = WebUtil.InvalidEmailAddressCountForAdmins(conn);
                }
                catch (Exception ex)
                {
                    DisplayFormErrorMsg(ex.Message, Color.Red);
                }
                finally
                {
                    conn.CloseConnection();
                }

                // This check comes after the database query, so an empty list still opens and
                // closes a connection before returning without sending anything.
                if (distList.IsNullOrEmpty())
                {
                    DisplayFormErrorMsg(
                        GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspxMsgSendIssueErrorNoAdmins),
                        Color.Red);
                    return;
                }

                var formatId = -1;
                // On a parse failure TryParse sets formatId to 0, replacing the -1. The mail goes
                // out as HTML only when the value equals EmailFormat.Html.Id.
                int.TryParse(ddlEmailFormat.SelectedItem.Value, out formatId);

                var emailCache = new EmailService();

                // One message to each address of the distribution list.
                foreach (var address in distList.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0))
                {
                    // Each call gets a list holding just one trimmed, non-empty address taken from
                    // the loop header.
                    emailCache.Send(null, null, tbxSubject.Text, tbxDescription.Text, new System.Collections.Generic.List<string> { address }, null, null,
                        System.Net.Mail.MailPriority.Normal, formatId == EmailFormat.Html.Id);
                }

                // A zero count gives a green message with %1 replaced. Otherwise a yellow message
                // is shown with %1 as the sent count and %2 as the invalid count.
                if (errorCount == 0)
                {
                    var successString = GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspxMsgSent)
                        .Replace("%1", sentCount.ToString());
                    DisplayFormErrorMsg(successString, Color.Green);
                }
                else
                {
                    var successString = GetSystemMessage(
                            SystemMsgConstant.frmTitleBroadcastMessage_aspxMsgSentWithWarning)
                        .Replace("%1", sentCount.ToString()).Replace("%2", errorCount.ToString());
                    DisplayFormErrorMsg(successString, Color.Yellow);
                }

                // Only the body is cleared, so the subject and the list stay ready for another
                // send.
                tbxDescription.Text = string.Empty;
            }
            catch (Exception ex2)
            {
                // Errors from validation, sending or message lookup end here, with the exception
                // text appended to a generic send error.
                DisplayFormErrorMsg(
                    GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspxMsgSendIssueError) +
                    ex2.Message, Color.Red);
            }
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Passing false lets the current request finish instead of ending the response at
            // once.
            Response.Redirect("home.aspx", false);
        }

        private void SetDataFields()
        {
            // Fills the format choices with plain text preselected.
            ddlEmailFormat.PopulateEmailFormat(EmailFormat.Text.Id);

            var conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                }

                int userCounts, invalidCounts;
                var str = WebUtil.BuildPartnerUserAdminList(conn, out userCounts, out invalidCounts);
                // The admin list comes back comma-separated; each comma becomes a line break so
                // the text box shows one address per line.
                tbxDistributionList.Text = str.Replace(",", Environment.NewLine);
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private void SetPageTitle()
        {
            btnAction.Text = GetSystemMessage(SystemMsgConstant.GEN_ButtonOK);
            btnClose.Text = GetSystemMessage(SystemMsgConstant.GEN_ButtonClose);
            // The browser title is the shared prefix, then " :: ", then the page name, while the
            // header shows only the page name.
            Title = GetSystemMessage(SystemMsgConstant.frmTitlePrefix) + " :: " +
                    GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspx);
            lblPageHeader.Text = GetSystemMessage(SystemMsgConstant.frmTitleBroadcastMessage_aspx);
        }
    }
}
