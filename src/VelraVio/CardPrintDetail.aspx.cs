/*
 * Shows the printed serial number of a matrix card to admin users and opens the CardDetailPrintIt
 * popup to print its grid. Page_Load checks the session against the admin roles, marks the print
 * tab and, on the first request, takes the device id from Session["FilterDeviceId"], redirecting
 * to devices.aspx when none is set; both ids are then kept in ViewState for postbacks.
 * SetDataFields loads the device and, after writing an audit entry, sends non-super-admins viewing
 * another partner's device, and any non-matrix device, to home.aspx. The popup reads the same
 * session value, and the close handler hands the id back to devicedetail.aspx.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Enums;
using DeviceTypes = SyleLioClassLib.Enums.DeviceTypesEnum;

namespace VelraVio
{
    public partial class CardPrintDetail : spCommonPage
    {
        private int _id = -1;
        private int _partnerId = -1;

        //--------------------------------------------------------------------
        protected void Page_Load(object sender, EventArgs e)
        {
            AdminRoleEnum[] roleList = SyleLioUserRoleUtility.GetAdminRoleList();

            // CheckSession gets the page name and the admin role list; the partner and role checks
            // further down rely on m_ospSession being set.
            CheckSession(this.GetType().Name, roleList);

            SetCurrentTab(NavigationTabs.m_JobTab, NavigationTabs.m_JobTabPrint, null);

            if (!IsPostBack)
            {
                // Unlike the popup, this page takes the partner from the session for every user,
                // super-admins included.
                this._partnerId = m_ospSession.PartnerId;
                this.ViewState["PartnerId"] = this._partnerId;

                #region " get find params"
                if (Session["FilterDeviceId"] != null)
                {
                    try
                    {
                        // A value that is not a boxed int throws and is swallowed, leaving _id at
                        // -1 and triggering the redirect below.
                        this._id = (int)Session["FilterDeviceId"];
                    }
                    catch (System.Exception)
                    {
                        // intentionally left blank
                    }
                }
                #endregion

                #region " if missing info, redirect to default page"
                if (this._id == -1)
                {
                    // Redirect with true ends the response by aborting the thread, so nothing
                    // after it runs for a missing id.
                    Response.Redirect("devices.aspx", true);
                    return;
                }
                #endregion

                // Postbacks from the buttons restore the id from here, since the session value may
                // change in between.
                this.ViewState["Id"] = this._id;

                btnActionClose.Text = GetSystemMessage("GEN_ButtonClose");
                btnAction.Text = GetSystemMessage("GEN_ButtonPrint");

                // The label only holds a caption; SetControls puts the actual serial number into
                // the text box.
                lblSerialNumber.Text = GetSystemMessage("frmTitleCardPrintDetail_aspxLabelPrintedStartSN");

                SetDataFields(this._id);
            }
            else
            {
                this._id = (int)this.ViewState["Id"];
                this._partnerId = (int)this.ViewState["PartnerId"];
            }
            SetPageTitle();
        }

        //--------------------------------------------------------------------
        protected void btnAction_Click(object sender, EventArgs e)
        {

            Connection connection = new Connection();
            try
            {
                if (connection.Connect(false))
                {
                    connection.OpenConnection();
                }
            }
            catch (System.Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
            finally
            {
                connection.CloseConnection();
            }
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Puts the id back in the session so devicedetail.aspx opens the same device it came
            // from.
            Session["FilterDeviceId"] = this._id;
            Response.Redirect("devicedetail.aspx", true);
        }


        //--------------------------------------------------------------------
        protected void btnActionPrint_Click(object sender, EventArgs e)
        {
            // The green start message shows on this page while the script below opens the popup.
            DisplayFormErrorMsg(GetSystemMessage("frmTitleCardPrintDetail_aspxMsgPrintJobStart"), Color.Green);

            StringBuilder strScript = new StringBuilder();
            strScript.Append("<script type=\"text/javascript\">");
            // The popup, 700 by 450 pixels, reads Session["FilterDeviceId"] itself, so no id
            // travels in the URL.
            strScript.Append("openCenteredWindow('carddetailprintit.aspx', 'Print', 700, 450, 'location=0, status=0, toolbar=0,resizable=0');");
            strScript.Append("</script>");
            // A script block is emitted only once per type and key within a response.
            ClientScript.RegisterClientScriptBlock(GetType(), "openPrintWindow", strScript.ToString());

        }

        //--------------------------------------------------------------------
        protected void SetControls(TableDevice device)
        {
            tbxSerialNumber.Text = device.PrintedSerialNumber;
        }

        //--------------------------------------------------------------------
        private void SetDataFields(int deviceId)
        {
            Connection connection = new Connection();
            InterfaceDevice dbDevice = new InterfaceDevice();

            try
            {
                if (connection.Connect(false))
                {
                    connection.OpenConnection();

                    // Page_Load redirects before an id of -1 reaches this method, but the check
                    // still sends it to home.aspx.
                    if (deviceId != -1)
                    {
                        TableDevice device = dbDevice.FindDeviceById(connection, deviceId);
                        if (device != null)
                        {
                            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                            {
                                if (device.PartnerId.Value != m_ospSession.CurrentUser.PartnerId)
                                {
                                    WriteRoleViolationAudit(this.GetType().Name, "invalid request");
                                    // Passing false keeps the page running, so the return is what
                                    // stops SetControls from filling in the serial number.
                                    Response.Redirect("home.aspx", false);
                                    return;
                                }
                            }

                            // Only matrix cards have a printable grid, so any other device type is
                            // refused and audited like a partner mismatch.
                            if (device.DeviceType != (int)DeviceTypes.MatrixCard)
                            {
                                WriteRoleViolationAudit(this.GetType().Name, "invalid request");
                                Response.Redirect("home.aspx", false);
                                return;                            
                            }

                            // Only the serial number is shown here; the grid itself is built by
                            // the popup page.
                            SetControls(device);
                        }
                        else
                            DisplayFormErrorMsg(dbDevice.GetLastError(), Color.Red);
                    }
                    else
                        Response.Redirect("home.aspx", false);
                }
                else
                    DisplayFormErrorMsg(connection.GetLastError(), Color.Red);
            }
            catch (System.Exception ex)
            {
                // Errors from the lookup are shown through the shared form message instead of an
                // error page.
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
            finally
            {
                // Closes the connection after each early return as well.
                connection.CloseConnection();
            }
        }

        //--------------------------------------------------------------------
        private void SetPageTitle()
        {
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleCardPrintDetailPrint_aspx");
            // The same resource string serves as the window title suffix and the visible page
            // header.
            lblPageHeader.Text = GetSystemMessage("frmTitleCardPrintDetailPrint_aspx");
        }

    }
}
