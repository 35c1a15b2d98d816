/*
 * Moves one device from the partner (tenant) that owns it to another partner, optionally assigning
 * it to a user of the new partner, and only super admins can use it. On first load, Page_Load
 * reads the device id and return page from session and keeps them in view state for postbacks.
 * SetDataFields loads the device and fills the destination list. The static SearchUsers web method
 * feeds the user autocomplete and leaves its result set and partner id in session, which
 * ResolveDestinationUser later reads, so a user can be assigned only after a search for the chosen
 * destination. ProcessMove rechecks everything against the database before it updates the device,
 * writes an audit record and resets the form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Web.Script.Services;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using SyleLioClassLib.Database;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio
{
    public class DeviceMove : spCommonPage
    {
        protected UpdateProgress UpdateProgress2;
        protected HtmlForm form1;
        protected ScriptManager ScriptManager1;
        protected UpdatePanel UpdatePanel;
        protected PlaceHolder phErrorMsgBoxLocal;
        protected Label lblPageHeader;
        protected Label lblPrinted_Serial_Number;
        protected Label lblPrinted_Serial_NumberData;
        protected Label lblSourceTenant;
        protected Label lblSourceTenantData;
        protected Label lblDestinationTenant;
        protected DropDownList ddlDestinationTenant;
        protected Label lblAssignedUser;
        protected TextBox tbxAssignedUser;
        protected AjaxControlToolkit.AutoCompleteExtender autoCompleteExtenderAssignedUser;
        protected Button btnAction;
        protected Button btnActionClose;

        /// <summary>
        /// Device being moved; -1 means no id came from session, which disables the form and makes
        /// ProcessMove stop at once.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Partner that owns the device, taken from the database; it is kept in view state under
        /// SourcePartnerId for postbacks and stays -1 until a device loads.
        /// </summary>
        private int _sourcePartnerId = -1;
        /// <summary>
        /// Chosen destination partner, read from the dropdown on every postback; its text is also
        /// the context key the autocomplete sends to SearchUsers.
        /// </summary>
        private int _destinationPartnerId = -1;
        /// <summary>
        /// Page that Close returns to when the session names none.
        /// </summary>
        private string _returnUrl = "devicedetail.aspx";
        /// <summary>
        /// Session keys shared by this page and the static SearchUsers method: the last search
        /// result set, the partner it was run for, and the flag that lets SearchUsers run at all.
        /// </summary>
        private static readonly string _searchListDataSetSessionName = "searchMoveListDataSet";
        private static readonly string _searchListPartnerSessionName = "searchMoveListPartnerId";
        private static readonly string _searchAllowedSessionName = "searchMoveListAllowed";

        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleApplicationOwnerList());
            // Non-super-admins get a role-violation audit and are sent home; redirecting with
            // endResponse true ends the request, so the rest of the load never runs for them.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                WriteRoleViolationAudit(this.GetType().Name, "invalid request");
                Response.Redirect("home.aspx", true);
                return;
            }
            // Set on every load that passes the super-admin check; SearchUsers returns nothing
            // unless this session value is boolean true, so the autocomplete works only after this
            // page has been opened.
            Session[_searchAllowedSessionName] = true;

            SetCurrentTab(NavigationTabs.m_DeviceTab);
            if (!IsPostBack)
            {
                if (Session["FilterDeviceId"] != null)
                {
                    // A session value that is not a boxed int is ignored, leaving _id at -1 and
                    // the form disabled.
                    try
                    {
                        _id = (int)Session["FilterDeviceId"];
                    }
                    catch
                    {
                    }
                }
                if (Session["FilterDeviceMoveReturnPage"] != null)
                {
                    _returnUrl = (string)Session["FilterDeviceMoveReturnPage"];
                }
                // The return page is used once and cleared from session; view state carries it and
                // the id through postbacks, where session is not read again.
                Session["FilterDeviceMoveReturnPage"] = null;
                this.ViewState["ReturnTo"] = _returnUrl;
                this.ViewState["Id"] = _id;

                lblPrinted_Serial_Number.Text = GetSystemMessage("frmTitleDeviceMove_aspxLabelPrinted_Serial_Number");
                lblSourceTenant.Text = GetSystemMessage("frmTitleDeviceMove_aspxLabelSourceTenant");
                lblDestinationTenant.Text = GetSystemMessage("frmTitleDeviceMove_aspxLabelDestinationTenant");
                lblAssignedUser.Text = GetSystemMessage("frmTitleDeviceMove_aspxLabelAssignedUser");
                btnAction.Text = GetSystemMessage("frmTitleDeviceMove_aspxButtonMove");
                btnActionClose.Text = GetSystemMessage("GEN_ButtonClose");

                SetDataFields(_id);
            }
            else
            {
                _id = (int)this.ViewState["Id"];
                _returnUrl = (string)this.ViewState["ReturnTo"];
                // SourcePartnerId is in view state only after SetDataFields found the device,
                // hence the -1 fallback.
                _sourcePartnerId = (int)(this.ViewState["SourcePartnerId"] ?? -1);
                _destinationPartnerId = ddlDestinationTenant.SelectedValue.ToInt32();
            }
            SetPageTitle();
        }

        private void SetPageTitle()
        {
            this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleDeviceMove_aspx");
            this.lblPageHeader.Text = GetSystemMessage("frmTitleDeviceMove_aspx");
        }

        private void SetDataFields(int deviceId)
        {
            // A missing id and a device with no owning partner both show the same message and
            // disable the move controls.
            if (deviceId == -1)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceMove_aspxMsgNoDeviceSelected"),
                    System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                DisableActions();
                return;
            }

            Connection conn = new Connection();
            InterfaceDevice interfaceDevice = new InterfaceDevice();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    TableDevice device = interfaceDevice.FindDeviceById(conn, deviceId);
                    if (device == null || !device.PartnerId.HasValue)
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceMove_aspxMsgNoDeviceSelected"),
                            System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                        DisableActions();
                        return;
                    }

                    // The owner goes into view state so postbacks know it without another query,
                    // though ProcessMove reads it fresh from the database before moving.
                    _sourcePartnerId = device.PartnerId.Value;
                    this.ViewState["SourcePartnerId"] = _sourcePartnerId;
                    lblPrinted_Serial_NumberData.Text = device.PrintedSerialNumber;
                    lblSourceTenantData.Text = GetPartnerName(conn, _sourcePartnerId);

                    SyleLioControlUtility.PopulatePartner(conn, ddlDestinationTenant, -1, false);
                    // The first partner that differs from the owner becomes the default, and the
                    // autocomplete is keyed to it so user searches run against that partner.
                    SelectDefaultDestination();
                    _destinationPartnerId = ddlDestinationTenant.SelectedValue.ToInt32();
                    autoCompleteExtenderAssignedUser.ContextKey = _destinationPartnerId.ToString();
                }
                else
                {
                    // A failed connection shows its error text but leaves the controls enabled.
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
            }
            finally
            {
                // Runs on every path, including the early return inside the try.
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Selects the first list entry whose value differs from the owner; if only the owner is
        /// listed, the selection is left as it was, and ProcessMove then rejects a same-tenant
        /// move.
        /// </summary>
        private void SelectDefaultDestination()
        {
            foreach (ListItem item in ddlDestinationTenant.Items)
            {
                if (item.Value.ToInt32() != _sourcePartnerId)
                {
                    ddlDestinationTenant.SelectedValue = item.Value;
                    break;
                }
            }
        }

        private void DisableActions()
        {
            btnAction.Enabled = false;
            ddlDestinationTenant.Enabled = false;
            tbxAssignedUser.Enabled = false;
        }

        /// <summary>
        /// Returns an empty string for -1, and the id as text when no partner row is found, so the
        /// message placeholders get a value either way.
        /// </summary>
        private string GetPartnerName(Connection conn, int partnerId)
        {
            if (partnerId == -1)
            {
                return string.Empty;
            }
            InterfacePartner interfacePartner = new InterfacePartner();
            TablePartner partner = interfacePartner.GetPartner(conn, partnerId);
            return partner?.PartnerName ?? partnerId.ToString();
        }

        /// <summary>
        /// Returns "not assigned" for -1 or an unknown user, otherwise the combined first and last
        /// name, falling back to the login name when that combination is blank.
        /// </summary>
        private string GetPartnerUserName(Connection conn, int id)
        {
            string userName = "not assigned";
            if (id == -1)
            {
                return userName;
            }

            InterfacePartnerUser interfacePartnerUser = new InterfacePartnerUser();
            TablePartnerUser partnerUser = interfacePartnerUser.GetPartnerUser(conn, id);
            if (partnerUser != null)
            {
                userName = Util.CreateFullUserName(partnerUser.FirstName, partnerUser.LastName, " ", false);
                if (userName.Trim().IsNullOrEmpty())
                {
                    userName = partnerUser.LoginName;
                }
            }
            return userName;
        }

        /// <summary>
        /// A user typed earlier belongs to the previous partner, so the box is cleared; the new
        /// context key makes later searches, and the result set they cache, refer to the new
        /// partner.
        /// </summary>
        protected void ddlDestinationTenant_SelectedIndexChanged(object sender, EventArgs e)
        {
            _destinationPartnerId = ddlDestinationTenant.SelectedValue.ToInt32();
            autoCompleteExtenderAssignedUser.ContextKey = _destinationPartnerId.ToString();
            tbxAssignedUser.Text = string.Empty;
        }

        protected void btnAction_Click(object sender, EventArgs e)
        {
            ProcessMove();
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Hands the device id back through session so the return page can show the same
            // device; endResponse true stops this request.
            Session["FilterDeviceId"] = _id;
            Response.Redirect(_returnUrl, true);
        }

        /// <summary>
        /// Order matters: form checks come first, then a fresh read of the device so the source
        /// partner comes from the database rather than view state, then the same-tenant check, user
        /// resolution and the device limit, and only then the update. Each failure shows a message
        /// and returns without changing data.
        /// </summary>
        private void ProcessMove()
        {
            if (_id == -1)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceMove_aspxMsgNoDeviceSelected"),
                    System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                return;
            }

            _destinationPartnerId = ddlDestinationTenant.SelectedValue.ToInt32();
            // -1 here means no usable destination is selected.
            if (_destinationPartnerId == -1)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceMove_aspxMsgInvalidDestination"),
                    System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                return;
            }

            Connection conn = new Connection();
            InterfaceDevice interfaceDevice = new InterfaceDevice();
            try
            {
                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                    return;
                }

                conn.OpenConnection();
                TableDevice device = interfaceDevice.FindDeviceById(conn, _id);
                if (device == null || !device.PartnerId.HasValue)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceMove_aspxMsgNoDeviceSelected"),
                        System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                    return;
                }

                _sourcePartnerId = device.PartnerId.Value;
                if (_destinationPartnerId == _sourcePartnerId)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceMove_aspxMsgSameTenant"),
                        System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                    return;
                }

                string destinationUserName;
                bool userError;
                // On error, ResolveDestinationUser has already shown the message; an empty user
                // box is not an error and yields -1.
                int destinationUserId = ResolveDestinationUser(out destinationUserName, out userError);
                if (userError)
                {
                    return;
                }

                // The destination's device limit is checked only when the device is assigned to a
                // user, so an unassigned move skips it. The message fills %1 with the allowed
                // count and %2 with the existing count.
                if (destinationUserId != -1 && !WebUtil.IsWithinMaximumDeviceLimit(conn, _destinationPartnerId,
                    out int numberAllowedDevices, out int numberExistingDevices))
                {
                    DisplayFormErrorMsg(GetSystemMessage("ASAPI_PARTNER_MAXIMUM_DEVICES_EXCEEDED")
                        .Replace("%1", numberAllowedDevices.ToString())
                        .Replace("%2", numberExistingDevices.ToString()),
                        System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                    return;
                }

                // Names are read before the update so the message and audit name both the old and
                // the new owner.
                string sourcePartnerName = GetPartnerName(conn, _sourcePartnerId);
                string destinationPartnerName = GetPartnerName(conn, _destinationPartnerId);

                // The moved device is set to inventory status under the new partner, assigned to
                // the resolved user or to nobody.
                device.AssignedPartnerUserId = destinationUserId == -1 ? (int?)null : destinationUserId;
                device.PartnerId = _destinationPartnerId;
                device.Status = (short)SyleLioClassLib.Enums.DeviceEnabledStatusEnum.Inventory;
                if (!interfaceDevice.UpdateDevice(conn, device, false))
                {
                    DisplayFormErrorMsg(interfaceDevice.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                    return;
                }

                string successMsg = GetSystemMessage("frmTitleDeviceMove_aspxMsgDeviceMovedSuccessfully")
                    .Replace("%1", device.PrintedSerialNumber)
                    .Replace("%2", sourcePartnerName)
                    .Replace("%3", destinationPartnerName);

                // The audit record is filed under the destination partner and uses the same text
                // as the success toast.
                WriteModifiedObjectAuditRecord(conn, _destinationPartnerId, AuditResultCode.Success,
                    AuditSeverity.Informational, AuditObjectType.Token, AuditObjectAction.Update,
                    device.PrintedSerialNumber, successMsg, null);
                AddToastSuccessMessage(this.Page, this.GetType(), successMsg);

                // The form now treats the new owner as the source, so a second move starts from
                // there; the default destination is picked again and the user box cleared.
                lblSourceTenantData.Text = destinationPartnerName;
                _sourcePartnerId = _destinationPartnerId;
                this.ViewState["SourcePartnerId"] = _sourcePartnerId;
                SelectDefaultDestination();
                tbxAssignedUser.Text = string.Empty;
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Maps the typed text to a user id of the destination partner, using the result set
        /// SearchUsers left in session. An empty box means no user (-1) and no error. A missing
        /// set, or one searched for another partner, is an error: int.Equals(object) is true only
        /// for a boxed int of the same value, so a missing partner entry also fails.
        /// </summary>
        private int ResolveDestinationUser(out string destinationUserName, out bool error)
        {
            destinationUserName = string.Empty;
            error = false;
            if (tbxAssignedUser.Text.IsNullOrEmpty())
            {
                return -1;
            }

            DataSet searchListDataSet = (DataSet)HttpContext.Current.Session[_searchListDataSetSessionName];
            if (searchListDataSet == null
                || !_destinationPartnerId.Equals(HttpContext.Current.Session[_searchListPartnerSessionName]))
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgInvalidAssignedUser"),
                    System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                lblAssignedUser.ForeColor = System.Drawing.Color.Red;
                error = true;
                return -1;
            }

            // Single quotes are doubled for the DataTable.Select filter literal, so O'Neil becomes
            // O''Neil; the text may match either the Name or the Login Name column, and the first
            // matching row wins.
            string assignedUser = tbxAssignedUser.Text.Replace("'", "''");
            DataRow[] drow = searchListDataSet.Tables[0]
                .Select("Name = '" + assignedUser + "' OR [Login Name]='" + assignedUser + "'");
            if (drow.Length == 0)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgInvalidAssignedUser"),
                    System.Drawing.Color.Red, phErrorMsgBoxLocal, false);
                lblAssignedUser.ForeColor = System.Drawing.Color.Red;
                error = true;
                return -1;
            }

            // The box is rewritten with the row's Name, so a login name that was typed in is
            // replaced by the display name.
            destinationUserName = (string)drow[0]["Name"];
            tbxAssignedUser.Text = destinationUserName;
            return (int)drow[0]["Id"];
        }

        /// <summary>
        /// Autocomplete service for the assigned-user box; contextKey carries the destination
        /// partner id set by the page. It returns an empty list when the session flag is not true
        /// or the prefix fails IsValidSqlString, and it swallows exceptions, returning an empty
        /// list if the lookup throws. On success it stores the full result set and the partner id
        /// in session for ResolveDestinationUser, replacing any earlier search.
        /// </summary>
        [WebMethod(EnableSession = true), ScriptMethod]
        public static List<string> SearchUsers(string prefixText, int count, string contextKey)
        {
            Connection conn = new Connection();
            List<string> userNameList = new List<string>();
            if (!true.Equals(HttpContext.Current.Session[_searchAllowedSessionName]))
            {
                return userNameList;
            }
            if (!prefixText.IsValidSqlString())
            {
                return userNameList;
            }
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    userNameList = SyleLioControlUtility.PopulatePartnerUserAutoComplete(conn, contextKey.ConvertIdToInt32(),
                        prefixText, count, string.Empty, out DataSet searchUsersDataList, false);
                    HttpContext.Current.Session[_searchListDataSetSessionName] = searchUsersDataList;
                    HttpContext.Current.Session[_searchListPartnerSessionName] = contextKey.ConvertIdToInt32();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                conn.CloseConnection();
            }
            return userNameList;
        }
    }
}
