/*
 * Code-behind for a page that lets a super admin on a hosted install build a true-up CSV for one
 * partner. On first load it restores the partner filter from session, fills the partner drop-down
 * and loads that partner's max users and expiration date into the form; changing the partner
 * reloads those settings. The download button reads the form into TrueUpReportSettings, asks
 * TrueUpReportService for the report, writes an audit record and sends the CSV as an attachment.
 * Each database step opens its own Connection, closes it in finally and shows failures as a red
 * form message.
 */
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.TrueUpReport;
using SyleLioClassLib.Utility;
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using SyleLioClassLib.Models;
using SyleLioClassLib;

namespace VelraVio
{
    public partial class trueupreport : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            int filterPartnerId = 0;

            CheckSession(this.GetType().Name, null);

            bool isSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);

            SetCurrentTab(isSuperAdmin ? NavigationTabs.m_ClientTab : NavigationTabs.m_HomeTab, this.Page.Title, null);

            // Both super-admin rights and a hosted install are required; anyone else is audited as
            // a role violation and redirected to home.
            if (!isSuperAdmin || !m_ospSession.HostedInstall)
            {
                WriteRoleViolationAudit(this.GetType().Name, string.Empty);

                Response.Redirect("home.aspx", true);

                return;
            }

            // On postback the controls keep their values from view state, so the list and settings
            // load only on the first request.
            if (IsPostBack)
            {
                return;
            }

            if (Session["FilterPartnerId"] != null)
            {
                // The session value is unboxed as int, so it must have been stored as an int;
                // without one, partner 0 is used.
                filterPartnerId = (int)Session["FilterPartnerId"];
            }

            LoadPartners(filterPartnerId);
            
            GetPartnerSettings(filterPartnerId);
        }

        protected void btnDownload_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    // An unparsable selection leaves partnerId at 0.
                    int.TryParse(ddlClient.SelectedValue, out int partnerId);
                    
                    string partnerName = WebUtil.GetPartnerName(conn, partnerId);

                    TrueUpReportData reportData = GenerateReportData(partnerId);

                    // The audit record is written once the report data is built and before the
                    // file is sent.
                    WriteModifiedObjectAuditRecord(
                        conn, 
                        partnerId, 
                        AuditResultCode.Success, 
                        AuditSeverity.Info, 
                        AuditObjectType.Partner, 
                        AuditObjectAction.View, 
                        partnerName, 
                        " True-up report created.",
                        null);

                    // Clear drops page output buffered so far, so the response holds only the CSV;
                    // End stops further page processing after the write.
                    Response.Clear();
                    Response.AddHeader("content-disposition", "attachment; filename = " + reportData.FileName);
                    Response.ContentType = "text/csv";
                    Response.Write(reportData.Content);
                    Response.End();
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception exception)
            {
                DisplayFormErrorMsg(exception.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                // Runs on every path, including a failed connect.
                conn.CloseConnection();
            }
        }

        protected void dtPickerStart_SelectionChanged(object sender, EventArgs e)
        {
        }

        protected void ddlClient_SelectedIndexChanged(object sender, EventArgs e)
        {
            int.TryParse(ddlClient.SelectedValue, out int partnerId);
            
            // Refills max users and expiration for the newly chosen partner, replacing whatever
            // the user had typed.
            GetPartnerSettings(partnerId);
        }

        private TrueUpReportData GenerateReportData(int partnerId)
        {
            // Unparsable max users becomes 0.
            int.TryParse(tbxMaxUsersLicensed.Text, out int maxUsersLicensed);
            // A blank fee defaults to 5, and non-numeric text fails TryParse and gives 0: "" -> 5,
            // "abc" -> 0, "12.5" -> 12.5 in a culture that uses a dot for decimals.
            decimal.TryParse(tbxMonthlyFee.Text.IsNullOrEmpty() ? "5" : tbxMonthlyFee.Text, out decimal monthlyFee);

            // Keeps only the picked date, at midnight.
            DateTime expirationDate = new DateTime(
                dtPickerStart.SelectedDate.Year,
                dtPickerStart.SelectedDate.Month,
                dtPickerStart.SelectedDate.Day,
                0,
                0,
                0);

            TrueUpReportService service = new TrueUpReportService();

            // Arguments are positional and must follow the constructor's parameter order, with the
            // fee last.
            TrueUpReportSettings settings = new TrueUpReportSettings(
                this.chkIncludeNewUsers.Checked,
                this.chkIncludeExistingUsers.Checked,
                this.chkIncludeDisabledUsers.Checked,
                this.chkIncludeLoginName.Checked,
                this.chkIncludeUserRole.Checked,
                this.chkIncludeCreatedDate.Checked,
                this.chkIncludeLastLoginDate.Checked,
                this.chkIncludeUsername.Checked,
                this.chkIncludeDisabledDate.Checked,
                this.chkIncludeProratedMonths.Checked,
                monthlyFee);

            // The selected item's text is passed as the partner's display name.
            return service.GenerateReportData(
                partnerId,
                ddlClient.SelectedItem.Text,
                maxUsersLicensed,
                expirationDate,
                settings);
        }

        private void GetPartnerSettings(int partnerId)
        {
            Connection conn = new Connection();
            InterfacePartnerSettings ifcPartnerSettings = new InterfacePartnerSettings();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    
                    TablePartnerSettings tablePartnerSettings =
                        ifcPartnerSettings.FindPartnerSettingsByPartnerId(conn, partnerId);

                    // A null result means the lookup failed or found nothing, and the interface's
                    // last error is shown.
                    if (tablePartnerSettings != null)
                    {
                        LoadPartnerSettings(tablePartnerSettings);
                    }
                    else
                    {
                        DisplayFormErrorMsg(ifcPartnerSettings.GetLastError(), System.Drawing.Color.Red, null);
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception e)
            {
                DisplayFormErrorMsg(e.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private void LoadPartners(int partnerId)
        {
            Connection spConn = new Connection();
            try
            {
                if (spConn.Connect(false))
                {
                    spConn.OpenConnection();
                    // No None or All entries, so only real partners are offered. Any exception
                    // from population, including a partnerId that is not in the list, is shown as
                    // a form error.
                    SyleLioControlUtility.PopulatePartner(spConn, ddlClient, partnerId, false);
                }
                else
                {
                    DisplayFormErrorMsg(spConn.GetLastError(), System.Drawing.Color.Red, null);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, null);
            }
            finally
            {
                spConn.CloseConnection();
            }
        }
        
        private void LoadPartnerSettings(TablePartnerSettings tablePartnerSettings)
        {
            // Empty text when MaxUsers has no value, otherwise its number.
            tbxMaxUsersLicensed.Text = !tablePartnerSettings.MaxUsers.HasValue
                ? string.Empty
                : tablePartnerSettings.MaxUsers.HasValue
                    ? tablePartnerSettings.MaxUsers.Value.ToString()
                    : null;

            // Uses the stored expiration date, or today when none is set.
            dtPickerStart.SelectedDate =
                (tablePartnerSettings.ExpirationDate.HasValue
                    ? tablePartnerSettings.ExpirationDate
                    : DateTime.Now).Value;
        }
    }
}
