/*
 * Collects the import options for user rows already parsed into Session["import_data"] and its
 * column map Session["import_data_map"], then runs the import. Page_Load reloads both on every
 * request. On the first GET it fills the partner, device-type, OTP, group and email-template
 * controls and warns about rows whose logon id already exists. btnAction_Click validates the
 * device settings and may create a new group. It then builds a default device, drops existing
 * users unless merging, and calls ImportPartnerUsers. Finally it writes an audit record and either
 * hands the results through Session to partneruserimport4.aspx or deletes the new group.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using System.Collections;
using SyleLioClassLib.Database;
using System.Text;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Utility;
using VelraVio.Controls.sp;
using System.Drawing;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;
using KeyManagement = SyleLioClassLib.Database.KeyProviderInfo;

namespace VelraVio
{
	public partial class PartnerUserImport3 : spCommonPage
	{
		/// <summary>
		/// Imported rows, reloaded from Session["import_data"] in every Page_Load; null when the
		/// session has none, which the duplicate helpers treat as nothing to do.
		/// </summary>
		private DataSet _importList;
		/// <summary>
		/// Column meanings as UserImportColumnsEnum values; position i is read as the meaning of
		/// column i of _importList.Tables[0].
		/// </summary>
		private ArrayList _importListMap;

		/// <summary>
		/// Loads the partner's groups, appends an "unassigned" row with Id "-1", binds the result
		/// to a ListBox or DropDownList and selects the item whose value equals groupId. Any other
		/// control type is left untouched. A null group list throws with the library's last error,
		/// which SetDataFields catches and shows.
		/// </summary>
		private static void PopulateGroups(Connection conn, Control listControl, int partnerId, int groupId)
		{
			var m_OspPartnerGroupsDb = new InterfacePartnerGroups();
			var groupsDs = m_OspPartnerGroupsDb.GetPartnerGroupsList(conn, partnerId);
			if (groupsDs == null) throw new Exception(m_OspPartnerGroupsDb.GetLastError());

			// The synthetic row is added after the loaded rows, so "unassigned" is listed last; a
			// groupId of -1 selects it.
			DataRow newRow = groupsDs.Tables[0].NewRow();
			newRow["Id"] = "-1";
			newRow["Group Name"] = SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelPartnerUserUnassigned");
			groupsDs.Tables[0].Rows.Add(newRow);

			switch (listControl)
			{
				case ListBox ctrl:
					ctrl.Items.Clear();
					ctrl.DataSource = groupsDs.Tables[0];
					ctrl.DataTextField = "Group Name";
					ctrl.DataValueField = "Id";
					ctrl.DataBind();
					for (int i = 0; i < ctrl.Items.Count; i++)
					{
						// Values are compared as strings, so groupId 12 matches an item whose
						// value is "12"; when nothing matches, the selection DataBind left stays
						// in place.
						if (ctrl.Items[i].Value == groupId.ToString())
						{
							ctrl.SelectedIndex = i;
							break;
						}
					}
					break;
				case DropDownList ctrl:
					ctrl.Items.Clear();
					ctrl.DataSource = groupsDs.Tables[0];
					ctrl.DataTextField = "Group Name";
					ctrl.DataValueField = "Id";
					ctrl.DataBind();

					for (int i = 0; i < ctrl.Items.Count; i++)
					{
						if (ctrl.Items[i].Value == groupId.ToString())
						{
							ctrl.SelectedIndex = i;
							break;
						}
					}
					break;
			}
		}

		/// <summary>
		/// Partner the page works for: a super admin with Session["FilterPartnerId"] set gets that
		/// partner, everyone else gets the session's partner. Templates and the duplicate warning
		/// use it, while btnAction_Click picks its partner separately from ddlClientData.
		/// </summary>
		private int TargetPartnerId
		{
			get
			{
				if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) &&
					Session["FilterPartnerId"] != null)
					return (int)Session["FilterPartnerId"];
				else
					return m_ospSession.PartnerId;
			}
		}

		/// <summary>
		/// Read fresh on each access; only the Fido branch of SetFieldsByDeviceType uses it.
		/// </summary>
		private TablePartnerSettings TargetPartnerSettings
		{
			get
			{
				return SyleLioClassLib.Configuration.SyleLioConfiguration.GetPartnerSettings(TargetPartnerId);
			}
		}

		/// <summary>
		/// First-load setup of the partner list, device type, OTP fields and group list. For a
		/// super admin with no filter, partnerId stays -1 for both PopulatePartner and the group
		/// lookup. A non-admin uses CurrentUser.PartnerId.
		/// </summary>
		private void SetControls (Connection conn)
		{
			var partnerId = -1;
			if (SyleLioUserRoleUtility.IsUserSuperAdmin (m_ospSession.CurrentUser))
			{
				lblClient.Text = GetSystemMessage ("GEN_LabelPartner");
				if (Session ["FilterPartnerId"] != null)
				{
					partnerId = (int)Session ["FilterPartnerId"];
				}
				SyleLioControlUtility.PopulatePartner (conn, ddlClientData, partnerId, false);
			}
			else
			{
				partnerId = m_ospSession.CurrentUser.PartnerId;
			}

			// Device Type
			var lastUsedDeviceType = UserUiSettings.GetImportUserLastUsedDeviceType (Request);
			// With no saved choice, the default is Mobile's numeric value, since the "D" format
			// renders the enum's underlying integer.
			if (lastUsedDeviceType.IsNullOrEmpty())
			{
				lastUsedDeviceType = SyleLioClassLib.Enums.DeviceTypesEnum.Mobile.ToString ("D");
			}
			ddlDevice_TypeData.PopulateDeviceType (lastUsedDeviceType, DeviceTypeOptionsEnum.Restricted);

			// OTP Type
			var lastUsedOtpType = UserUiSettings.GetImportUserLastUsedOtpType (Request);
			if (lastUsedOtpType.IsNullOrEmpty())
			{
				lastUsedOtpType = SyleLioClassLib.Enums.OTPTypesEnum.SHA1.ToString ("D");
			}
			// Must follow the device-type population above, because SetFieldsByDeviceType branches
			// on ddlDevice_TypeData.SelectedValue.
			SetFieldsByDeviceType (lastUsedOtpType);

			// Group
			int groupId = FindGroupId (conn, partnerId);
			// -2 switches the form to create-group mode and then selects the "unassigned" row (-1)
			// in the disabled list.
			if (groupId == -2)
			{
				groupId = -1;
				chkCreateGroup.Checked = true;
				tbxNewGroup.Enabled = true;
				ddlGroups.Enabled = false;
			}
			PopulateGroups (conn, ddlGroups, partnerId, groupId);
		}

		/// <summary>
		/// Opens one connection for the first-load setup and runs SetControls,
		/// LoadTemplateDropdowns and CheckForDuplicateUsers in that order. A failed connect or any
		/// exception is shown in red. The finally block closes the connection on every path, the
		/// early return included.
		/// </summary>
		private void SetDataFields ()
		{
			var conn = new Connection();
			try
			{
				if (conn.Connect (false))
				{
					conn.OpenConnection();

					SetControls (conn);
					LoadTemplateDropdowns (conn);
					CheckForDuplicateUsers (conn);
				}
				else
				{
					DisplayFormErrorMsg (conn.GetLastError(), System.Drawing.Color.Red);
				}
				return;
			}
			catch (Exception ex)
			{
				DisplayFormErrorMsg (ex.Message, System.Drawing.Color.Red);
			}
			finally
			{
				conn.CloseConnection();
			}
		}

		/// <summary>
		/// Counts import rows whose logon id already exists for TargetPartnerId and shows a warning
		/// panel; it changes no data. It issues one SelectLogonUserEx lookup per row. Any exception
		/// is swallowed, so the warning simply does not appear.
		/// </summary>
		private void CheckForDuplicateUsers (Connection conn)
		{
			try
			{
				if (_importList == null || _importListMap == null)
					return;

				var firstNameIndex = -1;
				for (var i = 0; i < _importListMap.Count; i++)
				{
					if ((UserImportColumnsEnum)_importListMap[i] == UserImportColumnsEnum.FirstName)
					{
						firstNameIndex = i;
						break;
					}
				}

				// Without a FirstName column there is no way to locate the logon id, so no check
				// runs.
				if (firstNameIndex < 0)
					return;

				var partnerId = TargetPartnerId;
				var userDb = new TablePartnerUser();
				var duplicateCount = 0;
				var dataTable = _importList.Tables[0];
				// The logon id is read from the column just after FirstName. For example, a map of
				// [LastName, FirstName, ...] gives firstNameIndex 1 and reads column 2.
				var systemIdColumnIndex = firstNameIndex + 1;

				// Guards against FirstName being the last column, which would make index
				// firstNameIndex + 1 fall outside the table.
				if (systemIdColumnIndex >= dataTable.Columns.Count)
					return;

				foreach (System.Data.DataRow row in dataTable.Rows)
				{
					// When the table has a "selected" column, only rows flagged true are checked;
					// without that column every row is. A value there that is not a bool throws,
					// and the outer catch ends the count with no warning.
					if (!dataTable.Columns.Contains("selected") || (bool)row["selected"])
					{
						var systemId = row[systemIdColumnIndex]?.ToString()?.Trim();
						if (!systemId.IsNullOrEmpty())
						{
							if (userDb.SelectLogonUserEx(conn, partnerId, systemId))
							{
								duplicateCount++;
							}
						}
					}
				}

				// The message quotes chkMergeDuplicateUsers.Text, which Page_Load sets before
				// calling SetDataFields, so the label in the warning matches the checkbox.
				if (duplicateCount > 0)
				{
					pnlDuplicateWarning.Visible = true;
					lblDuplicateWarning.Text = $"⚠ Warning: {duplicateCount} user(s) in the import list already exist in the system. " +
						$"These users will be removed from the import list unless you check the '{chkMergeDuplicateUsers.Text}' option below.";
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Same detection as CheckForDuplicateUsers, but for the partner chosen at click time, and
		/// matching rows are removed from the table. Unselected rows are kept even if they already
		/// exist. Exceptions are swallowed, leaving whatever rows remain.
		/// </summary>
		private void RemoveDuplicateUsersFromImportList (Connection conn, int partnerId)
		{
			try
			{
				if (_importList == null || _importListMap == null)
					return;

				var firstNameIndex = -1;
				for (var i = 0; i < _importListMap.Count; i++)
				{
					if ((UserImportColumnsEnum)_importListMap[i] == UserImportColumnsEnum.FirstName)
					{
						firstNameIndex = i;
						break;
					}
				}

				if (firstNameIndex < 0)
					return;

				var userDb = new TablePartnerUser();
				var dataTable = _importList.Tables[0];
				var systemIdColumnIndex = firstNameIndex + 1;

				if (systemIdColumnIndex >= dataTable.Columns.Count)
					return;

				// Matches are collected first and removed afterwards, because removing rows from
				// dataTable.Rows while a foreach enumerates it throws an
				// InvalidOperationException.
				var rowsToRemove = new ArrayList();
				foreach (System.Data.DataRow row in dataTable.Rows)
				{
					if (!dataTable.Columns.Contains("selected") || (bool)row["selected"])
					{
						var systemId = row[systemIdColumnIndex]?.ToString()?.Trim();
						if (!systemId.IsNullOrEmpty())
						{
							if (userDb.SelectLogonUserEx(conn, partnerId, systemId))
							{
								rowsToRemove.Add(row);
							}
						}
					}
				}

				foreach (System.Data.DataRow row in rowsToRemove)
				{
					dataTable.Rows.Remove(row);
				}

				// Pending row changes are committed only when at least one row was removed.
				if (rowsToRemove.Count > 0)
				{
					dataTable.AcceptChanges();
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Fills two template dropdowns with the partner's active email templates, one for user
		/// activation and one for device activation. System defaults are excluded. Each list starts
		/// with a "default" entry whose value is empty, and btnAction_Click sends that as null.
		/// Item values are template names. A null query result leaves only the default entry.
		/// </summary>
		private void LoadTemplateDropdowns (Connection conn)
		{
			var templateService = new NotificationTemplateService();
			var partnerId = TargetPartnerId;

			var userTemplates = templateService.QueryTemplates(conn,
				new TemplateQueryFilter
				{
					PartnerId = partnerId,
					TemplateCode = NotificationTemplateEnum.UserActivation,
					NotificationType = NotificationTransportEnum.Email,
					IsActive = true,
					IncludeSystemDefaults = false
				})?.ToList();

			ddlUserActivationTemplate.Items.Clear();
			string defaultText = GetSystemMessage("GEN_LabelDefaultTemplate");
			ddlUserActivationTemplate.Items.Add(new System.Web.UI.WebControls.ListItem(defaultText, ""));
			if (userTemplates != null)
			{
				foreach (var template in userTemplates)
				{
					ddlUserActivationTemplate.Items.Add(
						new System.Web.UI.WebControls.ListItem(template.TemplateName, template.TemplateName));
				}
			}
			// Both panels are always shown here; FormatAuditMessage checks their visibility before
			// logging a template choice.
			pnlUserActivationTemplate.Visible = true;
			string userTemplateLabel = GetSystemMessage("GEN_LabelEmailTemplate");
			lblUserActivationTemplate.Text = userTemplateLabel;

			var deviceTemplates = templateService.QueryTemplates(conn,
				new TemplateQueryFilter
				{
					PartnerId = partnerId,
					TemplateCode = NotificationTemplateEnum.DeviceActivation,
					NotificationType = NotificationTransportEnum.Email,
					IsActive = true,
					IncludeSystemDefaults = false
				})?.ToList();

			ddlDeviceActivationTemplate.Items.Clear();
			defaultText = GetSystemMessage("GEN_LabelDefaultTemplate");
			ddlDeviceActivationTemplate.Items.Add(new System.Web.UI.WebControls.ListItem(defaultText, ""));
			if (deviceTemplates != null)
			{
				foreach (var template in deviceTemplates)
				{
					ddlDeviceActivationTemplate.Items.Add(
						new System.Web.UI.WebControls.ListItem(template.TemplateName, template.TemplateName));
				}
			}
			pnlDeviceActivationTemplate.Visible = true;
			string deviceTemplateLabel = GetSystemMessage("GEN_LabelEmailTemplate");
			lblDeviceActivationTemplate.Text = deviceTemplateLabel;
		}

		/// <summary>
		/// Rebuilds the OTP and notification controls for the selected device type. It resets OTP
		/// length to "6" and the window to "30", unchecks send-notification and merge-duplicates,
		/// and hides the mobile-usage control. It then enables fields per device type. It runs on
		/// first load with the last-used OTP type and on every device-type change with null, so
		/// switching device type discards those choices.
		/// </summary>
		private void SetFieldsByDeviceType (string otpType = null)
		{
			// Null or empty falls back to SHA1's numeric value as a string.
			if (otpType.IsNullOrEmpty())
			{
				otpType = SyleLioClassLib.Enums.OTPTypesEnum.SHA1.ToString ("D");
			}

			// OTP Length

			ddlOTP_LengthData.PopulateOtpLength ("6", OTPLengthOptionsEnum.All);
			// OTP Type
			ddlOTP_TypeData.PopulateOtpType (otpType, OTPTypeOptionsEnum.RestrictedForTotpHotp, false, null);

			lblOTP_Length.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPLength");
			lblOTP_Window_Size.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPWindowSize");
			lblOTP_Type.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPType");
			tbxOTP_Window_SizeData.Text = "30";
			chkSendNotification.Checked = false;
			chkMergeDuplicateUsers.Checked = false;
			ucMobileUsage.Visible = false;

			// The delivery-method list defaults to "Email"; the flag passed is true only for
			// Mobile, OathHard and Yubikey.
			ddlDeliveryMethod.PopulateSendNotificationTransport(
				"Email",
				StringExtensions.ToInt16(ddlDevice_TypeData.SelectedValue) == (int)SyleLioClassLib.Enums.DeviceTypesEnum.Mobile ||
				StringExtensions.ToInt16(ddlDevice_TypeData.SelectedValue) == (int)SyleLioClassLib.Enums.DeviceTypesEnum.OathHard ||
				StringExtensions.ToInt16(ddlDevice_TypeData.SelectedValue) == (int)SyleLioClassLib.Enums.DeviceTypesEnum.Yubikey);

			switch (StringExtensions.ToInt16(ddlDevice_TypeData.SelectedValue))
			{
				case -1:
					ddlOTP_LengthData.Enabled = false;
					ddlOTP_TypeData.Enabled = false;
					tbxOTP_Window_SizeData.Enabled = false;
					chkMergeDuplicateUsers.Enabled = true;
					chkSendDeviceActivationInfo.Enabled = chkMergeDuplicateUsers.Checked;
					chkSendNotification.Enabled = true;
					chkSendUserAccountInfo.Enabled = true;
					ddlDeliveryMethod.Enabled = true;
					return;
				// Fido repopulates the length and type lists with Fido options and Fido labels,
				// presets OTP type "-1" and passes the target partner's settings.
				case (short)SyleLioClassLib.Enums.DeviceTypesEnum.Fido:
					ddlOTP_LengthData.PopulateOtpLength("6", OTPLengthOptionsEnum.Fido);
					ddlOTP_TypeData.PopulateOtpType("-1", OTPTypeOptionsEnum.Fido, false, TargetPartnerSettings);
					lblOTP_Length.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelFidoOTPLength");
					lblOTP_Window_Size.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelFidoOTPWindowSize");
					lblOTP_Type.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelFidoOTPType");
					ddlOTP_TypeData.Enabled = true;
					tbxOTP_Window_SizeData.Enabled = false;
					chkSendDeviceActivationInfo.Enabled = false;
					chkSendNotification.Enabled = true;
					chkSendUserAccountInfo.Enabled = true;
					ddlDeliveryMethod.Enabled = true;
					chkMergeDuplicateUsers.Enabled = true;
					break;
				// Only Mobile shows the mobile-usage control, which btnAction_Click then requires
				// to have OATH or push enabled.
				case (short)SyleLioClassLib.Enums.DeviceTypesEnum.Mobile:
					ddlOTP_TypeData.Enabled = true;
					tbxOTP_Window_SizeData.Enabled = false;
					chkSendNotification.Enabled = true;
					chkMergeDuplicateUsers.Enabled = true;
					chkSendDeviceActivationInfo.Enabled = false;
					chkSendUserAccountInfo.Enabled = true;
					ddlDeliveryMethod.Enabled = true;
					ucMobileUsage.Visible = true;
					break;
				// Yubikey is the only listed type that enables sending device activation info
				// here.
				case (short)SyleLioClassLib.Enums.DeviceTypesEnum.Yubikey:
					ddlOTP_LengthData.PopulateOtpLength("6", OTPLengthOptionsEnum.Yubikey);
					ddlOTP_TypeData.PopulateOtpType(otpType, OTPTypeOptionsEnum.Yubikey, false);
					ddlOTP_TypeData.Enabled = true;
					tbxOTP_Window_SizeData.Enabled = false;
					chkSendNotification.Enabled = true;
					chkMergeDuplicateUsers.Enabled = true;
					chkSendDeviceActivationInfo.Enabled = true;
					chkSendUserAccountInfo.Enabled = true;
					ddlDeliveryMethod.Enabled = true;
					ucMobileUsage.Visible = false;
					break;
				case (short)SyleLioClassLib.Enums.DeviceTypesEnum.OathHard:
					ddlOTP_TypeData.Enabled = true;
					tbxOTP_Window_SizeData.Enabled = false;
					chkSendNotification.Enabled = true;
					chkMergeDuplicateUsers.Enabled = true;
					chkSendDeviceActivationInfo.Enabled = false;
					chkSendUserAccountInfo.Enabled = true;
					ddlDeliveryMethod.Enabled = true;
					ucMobileUsage.Visible = false;
					break;
				// Every other device type, Messaging included, gets the generic settings.
				default:
					ddlOTP_TypeData.Enabled = true;
					tbxOTP_Window_SizeData.Enabled = false;
					chkSendNotification.Enabled = true;
					chkMergeDuplicateUsers.Enabled = true;
					chkSendDeviceActivationInfo.Enabled = false;
					chkSendUserAccountInfo.Enabled = true;
					ddlDeliveryMethod.Enabled = true;
					break;
			}
			// All cases but -1 end with OTP length enabled.
			ddlOTP_LengthData.Enabled = true;
		}


		private void SetPageTitle ()
		{
			// Runs on every request, postbacks included, so button and title texts are always set.
			btnAction.Text = GetSystemMessage ("GEN_ButtonImport");
			btnClose.Text = GetSystemMessage ("GEN_ButtonClose");
			this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitlePartnerUserImport_aspx");
			lblPageHeader.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspx");
		}

		#region Event Handlers

		/// <summary>
		/// This method is invoked when the web form is loaded.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Runs outside the try block, so a session or role failure here is not turned into a
			// form error message.
			CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleApplicationOwnerList());
			try
			{
				SetCurrentTab(NavigationTabs.m_PartnerUserTab);

				// Instance fields do not survive between requests, so the import data and map are
				// re-read from Session each time; a missing key leaves them null.
				_importList = (DataSet)Session["import_data"];
				_importListMap = (ArrayList)Session["import_data_map"];

				IsSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);

				// Labels are set before SetDataFields because CheckForDuplicateUsers quotes
				// chkMergeDuplicateUsers.Text in its warning.
				if (!IsPostBack)
				{
					lblDevice_Type.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelDeviceType");
					lblOTP_Length.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPLength");
					lblOTP_Type.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPType");
					lblOTP_Window_Size.Text = GetSystemMessage("frmTitleDeviceDetail_aspxLabelOTPWindowSize");
					lblGroup.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspxLabelAssignToUserGroup");
					chkSendUserAccountInfo.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspxLabelSendAccountLoginInfo");
					chkCommitWithErrors.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspxLabelCommitWithErrors");
					chkMergeDuplicateUsers.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspxLabelMergeDuplicateUsers");
					lblpdivNoDevices.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspxLabelCreateSoftDevicesForUsers");
					lblpdivOptions.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspxLabelImportOptions");
					lblpdivUserNotifications.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspxLabelUserNotifications");
					chkSendDeviceActivationInfo.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspxLabelSendDeviceActivationInfo");
					chkSendNotification.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspxLabelchkSendNotification");
					lblDeliveryMethod.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspxLabelNotificationDeliveryMethod");
					chkCreateGroup.Text = GetSystemMessage("frmTitlePartnerUserImportPart3_aspxLabelCreateGroup");
					SetDataFields();
				}
				else
				{
					// Clears the red highlighting that a failed window-size check or a duplicate
					// group name set on the previous postback.
					lblOTP_Window_Size.ForeColor = Color.Black;
					tbxNewGroup.ForeColor = Color.Black;
				}

				SetPageTitle();
			}
			catch (Exception ex)
			{
				DisplayFormErrorMsg(ex.Message, Color.Red);
			}
		}

		/// <summary>
		/// Execute User Action
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected void btnAction_Click (object sender, System.EventArgs e)
		{
			// The defaults apply when a control read below fails: window 30, device type -1, OTP
			// type 7, group -1 (unassigned). Each control is read in its own try so that one bad
			// value does not skip the others.
			Connection conn = new Connection();
			short otpWindowSize = 30;
			short deviceTypeId = -1;
			short otpTypeId = 7;
			int groupId = -1;
			string groupName = string.Empty;
			MobileUsage mobileUsage = new MobileUsage (MobileUsage.DEFAULT_NONE);

			try
			{
				groupId = StringExtensions.ToInt32(ddlGroups.SelectedValue);
				groupName = ddlGroups.SelectedItem.Text;
			}
			catch { }

			try
			{
				deviceTypeId = ddlDevice_TypeData.SelectedValue.ToInt16();
			}
			catch { }

			try
			{
				otpTypeId = ddlOTP_TypeData.SelectedValue.ToInt16();
			}
			catch { }

			// Window-size and mobile-usage checks apply only when a real device type other than
			// Messaging is chosen. Example: "20" is rejected as too small; text that makes the
			// parse throw is rejected as invalid.
			if (deviceTypeId != -1 && deviceTypeId != (int)SyleLioClassLib.Enums.DeviceTypesEnum.Messaging)
			{
				try
				{
					otpWindowSize = tbxOTP_Window_SizeData.Text.ToInt16();
					if (otpWindowSize < 30 &&
						ddlDevice_TypeData.SelectedValue.ToInt16() != -1)
					{
						lblOTP_Window_Size.ForeColor = Color.Red;
						DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImportPart3_aspxMsgWindowToosmall"), Color.Red);
						return;
					}
				}
				catch (System.Exception)
				{
					lblOTP_Window_Size.ForeColor = Color.Red;
					DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImportPart3_aspxMsgWindowSizeInvalid"), Color.Red);
					return;
				}

				// Non-mobile device types get the Unknonw usage flag; Mobile takes the control's
				// choices and must include OATH or push.
				mobileUsage = new MobileUsage (MobileUsage.FlagsEnum.Unknonw);
				if (deviceTypeId == (int)SyleLioClassLib.Enums.DeviceTypesEnum.Mobile)
				{
					mobileUsage = ucMobileUsage.GetMobileUsage();
					if (!mobileUsage.HasOath () && !mobileUsage.HasPushYesNo())
					{
						DisplayFormErrorMsg (GetSystemMessage("frmTitleDeviceDetail_aspxMsgNoUsageOptions"), Color.Red);
						ucMobileUsage.SetMobileUsageError();
						return;
					}
				}
			}

			// A super admin imports into the partner picked in ddlClientData; everyone else
			// imports into the session's partner.
			var partnerId = m_ospSession.PartnerId;
			if (SyleLioUserRoleUtility.IsUserSuperAdmin (m_ospSession.CurrentUser))
			{
				partnerId = StringExtensions.ToInt32(ddlClientData.SelectedValue);
			}

			try
			{
				if (conn.Connect (false))
				{
					conn.OpenConnection ();

					// Add new User Group
					TablePartnerGroups partnerGroup = null;
					// The group is created before anything is imported. AddGroup has already shown
					// its error when it returns null, and the return lets finally close the
					// connection.
					if (chkCreateGroup.Checked)
					{
						partnerGroup = AddGroup (conn, partnerId, tbxNewGroup.Text);
						if (partnerGroup == null) return ;
						groupId = partnerGroup.Id;
						groupName = tbxNewGroup.Text;
					}

					var partnerSettingsDb = new InterfacePartnerSettings();
					var importResults = new ImportResults()
					{
						ImportType = ImportResults.ImportResultsType.UserData
					};

					KeyManagement keyProv = partnerSettingsDb.GetKeyProviderInfo(conn, partnerId);

					InterfaceDevice deviceDb = new InterfaceDevice ();

					InterfacePartnerUser partnerUserDb = new InterfacePartnerUser();

					// Builds the device settings from the form; ImportPartnerUsers receives them
					// as deviceData.
					var deviceData = deviceDb.CreateDefaultDevice (
						conn,
						keyProv,
						partnerId,
						-1,
						-1,
						deviceTypeId,
						otpTypeId,
						otpWindowSize,
						StringExtensions.ToInt16 (ddlOTP_LengthData.SelectedValue),
						null,
						null,
						null,
						null,
						null,
						0,
						(short)SyleLioClassLib.Util.GetDefaultTotpTokenDriftUnits(),
						mobileUsage,
						SyleLioClassLib.Configuration.SyleLioConfiguration.MobileProvisioningIssuer(null),
						string.Empty);

					// Existing users are dropped before the import unless merging is checked. This
					// also shrinks the row count the audit reports as total records.
					if (chkMergeDuplicateUsers.Checked == false)
						RemoveDuplicateUsersFromImportList(conn, partnerId);

					// Start and end times are kept in Session as long-time strings in the user's
					// time zone and read back for the audit message.
					Session["import_start_time"] = System.DateTime.Now.ConvertServerTimeToLocalTime (m_ospSession.TimeZone).ToLongTimeString();
					SyleLioClassLib.Enums.NotificationTransportEnum notificationTransport;
					// If the value does not parse, notificationTransport keeps the enum's zero
					// value.
					Enum.TryParse(ddlDeliveryMethod.SelectedValue, out notificationTransport);
					var ipAddressData = GetIpAddressData();

					// These values are template names or empty; empty is passed on as null.
					var userActivationTemplateId = ddlUserActivationTemplate.SelectedValue;
					var deviceActivationTemplateId = ddlDeviceActivationTemplate.SelectedValue;
					var userDs = partnerUserDb.ImportPartnerUsers (
						conn,
						keyProv,
						m_ospSession.CurrentUser,
						partnerId,
						groupId,
						_importList.Tables[0],
						_importListMap,
						importResults,
						false,
						chkSendUserAccountInfo.Checked,
						chkSendDeviceActivationInfo.Checked,
						notificationTransport,
						deviceData,
						chkCommitWithErrors.Checked,
						chkMergeDuplicateUsers.Checked,
						ipAddressData,
						userActivationTemplateId.IsNullOrEmpty() ? null : userActivationTemplateId,
						deviceActivationTemplateId.IsNullOrEmpty() ? null : deviceActivationTemplateId);

					// The last-used device and OTP types are saved even when rows failed;
					// SetControls reads them on the next visit.
					UserUiSettings.SaveImportUserLastUsedDeviceType(Response, deviceTypeId.ToString());
					UserUiSettings.SaveImportUserLastUsedOtpType(Response, otpTypeId.ToString());

					var auditResultCode = AuditResultCode.Success;
					var auditSeverity = AuditSeverity.Info;
					// Success/Info applies when committing with errors is allowed or no row
					// failed. Otherwise the code records AuditResultCode.PartnerNotFound with
					// Warning severity.
					if (chkCommitWithErrors.Checked || userDs.UserAddErrorCount == 0)
					{
						auditResultCode = AuditResultCode.Success;
						auditSeverity = AuditSeverity.Info;
					}
					else
					{
						auditResultCode = AuditResultCode.PartnerNotFound;
						auditSeverity = AuditSeverity.Warning;
					}

					Session["import_end_time"] = System.DateTime.Now.ConvertServerTimeToLocalTime (m_ospSession.TimeZone).ToLongTimeString();
					// An unexpected exception during the import overrides both with DatabaseError
					// and Error.
					var error = userDs.UnexpectedException ? AuditResultCode.DatabaseError : auditResultCode;
					var severity = userDs.UnexpectedException ? AuditSeverity.Error : auditSeverity;

					WriteModifiedObjectAuditRecord(
						conn,
						partnerId,
						error,
						severity,
						AuditObjectType.PartnerUser,
						AuditObjectAction.Add,
						FormatAuditMessage (
							userDs, (string)Session ["import_filename"], groupName,
							_importList.Tables[0].Rows.Count,
							userDs.UserAddSuccessCount,
							userDs.UserAddErrorCount,
							userDs.UserAddDuplicateCount,
							(string)Session ["import_start_time"],
							(string)Session ["import_end_time"]),
						userDs.UnexpectedException ? partnerUserDb.GetLastError() : string.Empty);

					// After an unexpected exception, a group created by this click is deleted
					// again. Otherwise the stats, error list and partner go to Session for the
					// next page. Redirect(…, false) lets the finally block still close the
					// connection.
					if (userDs.UnexpectedException)
					{
						DisplayFormErrorMsg(partnerUserDb.GetLastError(), Color.Red);
						if (partnerGroup != null)
						{
							DeleteGroup(conn, partnerId, partnerGroup.Id);
						}
					}
					else
					{
						Session ["import_stats"] = userDs;
						Session ["import_error_list"] = importResults;
						Session ["import_partnerid"] = partnerId;
						Response.Redirect("partneruserimport4.aspx", false);
					}
				}
				else
				{
					DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
				}
				return;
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

		protected string FormatAuditMessage (
			InterfaceDevice.ImportDeviceStats stats,
			string importFileName,
			string newGroup,
			int usersCount,
			int recordsAdd,
			int recordsWithError,
			int recordsUpdated,
			string startTime,
			string endTime)
		{
			// Builds the audit text from the current control state, so it must run before any
			// control is reset. When the import hit an unexpected exception the text is just
			// "Import ".
			StringBuilder s = new StringBuilder();

			s.Append ("Import ");
			if (stats.UnexpectedException)
			{
				return s.ToString();
			}

			s.Append (FormatAuditModificationChangeItem ("Import File Name:", importFileName));
			s.Append (FormatAuditModificationChangeItem (GetSystemMessage ("frmTitlePartnerUserImportPart4_aspxLabelTotalRecords"), usersCount.ToString()));
			s.Append (FormatAuditModificationChangeItem (GetSystemMessage ("frmTitlePartnerUserImportPart4_aspxLabelRecordsAdded"), recordsAdd.ToString()));
			s.Append (FormatAuditModificationChangeItem (
				GetSystemMessage ("frmTitlePartnerUserImportPart4_aspxLabelRecordsWithErrors"), recordsWithError.ToString()));
			s.Append (FormatAuditModificationChangeItem (GetSystemMessage ("frmTitlePartnerUserImportPart4_aspxLabelRecordsUpdated"), recordsUpdated.ToString()));
			s.Append (FormatAuditModificationChangeItem (GetSystemMessage ("frmTitlePartnerUserImportPart4_aspxLabelStartTime"), startTime));
			s.Append (FormatAuditModificationChangeItem (GetSystemMessage ("frmTitlePartnerUserImportPart4_aspxLabelEndTimeTime"), endTime));
			s.Append (FormatAuditModificationChangeItem (lblDevice_Type.Text, ddlDevice_TypeData.SelectedItem.Text));
			s.Append (FormatAuditModificationChangeItem (lblOTP_Length.Text, ddlOTP_LengthData.SelectedItem.Text));
			s.Append (FormatAuditModificationChangeItem (lblOTP_Type.Text, ddlOTP_TypeData.SelectedItem.Text));
			s.Append (FormatAuditModificationChangeItem (lblOTP_Window_Size.Text, tbxOTP_Window_SizeData.Text));
			s.Append (FormatAuditModificationChangeItem (ucMobileUsage.GetLabel(), ucMobileUsage.GetMobileUsage().ToString()));
			s.Append (FormatAuditModificationChangeItem (chkCreateGroup.Text, chkCreateGroup.Checked));
			s.Append (FormatAuditModificationChangeItem (lblGroup.Text, newGroup));
			s.Append (FormatAuditModificationChangeItem (chkSendUserAccountInfo.Text, chkSendUserAccountInfo.Checked));
			s.Append (FormatAuditModificationChangeItem (chkCommitWithErrors.Text, chkCommitWithErrors.Checked));
			s.Append (FormatAuditModificationChangeItem (chkMergeDuplicateUsers.Text, chkMergeDuplicateUsers.Checked));
			s.Append (FormatAuditModificationChangeItem (chkSendDeviceActivationInfo.Text, chkSendDeviceActivationInfo.Checked));
			s.Append (FormatAuditModificationChangeItem (chkSendNotification.Text, chkSendNotification.Checked));
			// The delivery method is logged as "off" unless send-notification is checked.
			s.Append (FormatAuditModificationChangeItem (lblDeliveryMethod.Text, chkSendNotification.Checked ? ddlDeliveryMethod.SelectedItem.Text : "off"));

			// A template choice is logged only when its send box is checked and its panel is
			// visible; an empty value is shown as "(Partner Default)".
			if (chkSendUserAccountInfo.Checked && pnlUserActivationTemplate.Visible)
			{
				string templateDisplay = ddlUserActivationTemplate.SelectedValue.IsNullOrEmpty() ? "(Partner Default)" : ddlUserActivationTemplate.SelectedItem.Text;
				s.Append(FormatAuditModificationChangeItem("User Activation Template", templateDisplay));
			}

			if (chkSendDeviceActivationInfo.Checked && pnlDeviceActivationTemplate.Visible)
			{
				string templateDisplay = ddlDeviceActivationTemplate.SelectedValue.IsNullOrEmpty() ? "(Partner Default)" : ddlDeviceActivationTemplate.SelectedItem.Text;
				s.Append(FormatAuditModificationChangeItem("Device Activation Template", templateDisplay));
			}

			return s.ToString();
		}

		/// <summary>
		/// Closes the form.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected void btnAction_Close (object sender, System.EventArgs e)
		{
			// Clears the import data, map and filename from Session before returning to the user
			// list.
			Session ["import_data_map"] = null;
			Session ["import_data"] = null;
			Session ["import_filename"] = null;
			Session ["import_data_map"] = null;
			Response.Redirect("partnerusers.aspx", false);
		}

		protected void chkCreateGroup_CheckedChanged(object sender, System.EventArgs e)
		{
			// Choosing an existing group and typing a new one are mutually exclusive.
			ddlGroups.Enabled = !chkCreateGroup.Checked;
			tbxNewGroup.Enabled = chkCreateGroup.Checked;
		}

		protected void chkSendNotification_CheckedChanged(object sender, System.EventArgs e)
		{
			// Device activation info follows send-notification, except with device type -1 and
			// merge unchecked, where it stays disabled. Each template dropdown is enabled only
			// when notifications and its own send box are both checked.
			var deviceTypeId = ddlDevice_TypeData.SelectedValue.ToInt16();
			chkSendDeviceActivationInfo.Enabled = chkSendNotification.Checked;
			if (deviceTypeId == -1 &&
				chkMergeDuplicateUsers.Checked == false)
			{
				chkSendDeviceActivationInfo.Enabled = false;
			}
			chkSendUserAccountInfo.Enabled = chkSendNotification.Checked;
			ddlDeliveryMethod.Enabled = chkSendNotification.Checked;
			ddlUserActivationTemplate.Enabled = chkSendNotification.Checked && chkSendUserAccountInfo.Checked;
			ddlDeviceActivationTemplate.Enabled = chkSendNotification.Checked && chkSendDeviceActivationInfo.Checked;
		}

		protected void ddlDevice_TypeData_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Rebuilds the device-dependent fields, which also resets the OTP and notification
			// choices.
			SetFieldsByDeviceType (null);
		}

		#endregion

		/// <summary>
		/// Selects and reports the first group whose trimmed display text equals the trimmed name.
		/// The comparison is case-sensitive, so "Sales" does not match "sales".
		/// </summary>
		private bool FindGroup (string groupName)
		{
			for (int i = 0; i < ddlGroups.Items.Count; i++)
			{
				if (ddlGroups.Items[i].Text.Trim().Equals(groupName.Trim()))
				{
					ddlGroups.SelectedIndex = i;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Inserts a new group named groupName, also used as its AD group name, for the partner,
		/// and returns it. It returns null after showing an error when the name is empty, already
		/// listed or the insert fails. The AD group filter from the import session is applied when
		/// present.
		/// </summary>
		private TablePartnerGroups AddGroup (Connection conn, int partnerId, string groupName)
		{
			try
			{
				if (!groupName.IsNullOrEmpty())
				{
					// On a name clash FindGroup has already selected the existing group, so the
					// form switches back to that list and marks the name red.
					if (FindGroup (groupName))
					{
						DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgErrorAddingGroup") + "Group already exists.", Color.Red);
						chkCreateGroup.Checked = false;
						ddlGroups.Enabled = true;
						tbxNewGroup.ForeColor = Color.Red;
						return null;
					}

					var partnerGroupsDb = new InterfacePartnerGroups();
					var d = new TablePartnerGroups()
					{
						GroupName = groupName,
						ADGroupName = groupName,
						PartnerId = partnerId
					};

					if (!((string)Session["frmTitlePartnerUserImport_aspx_ADGroupFilter"]).IsNullOrEmpty())
					{
						d.ADGroupFilter = (string)Session["frmTitlePartnerUserImport_aspx_ADGroupFilter"];
					}

					if (partnerGroupsDb.InsertPartnerGroups(conn, d))
					{
						return d;
					}
					else
					{
						DisplayFormErrorMsg(GetSystemMessage ("frmTitleDeviceDetail_aspxMsgErrorAddingGroup") + partnerGroupsDb.GetLastError(), Color.Red);
					}
				}
				else
				{
					DisplayFormErrorMsg(GetSystemMessage ("frmTitleDeviceDetail_aspxMsgErrorAddingGroupNoGroupName").Replace ("%1", GetSystemMessage ("frmTitlePartnerUserImportPart3_aspxLabelCreateGroup")), Color.Red);
				}
			}
			catch (Exception ex)
			{
				DisplayFormErrorMsg (GetSystemMessage ("frmTitleDeviceDetail_aspxMsgErrorAddingGroup") + ex.Message, Color.Red);
			}
			return null;
		}

		/// <summary>
		/// Removes the group created earlier in the same click; failures are ignored.
		/// </summary>
		private void DeleteGroup (Connection conn, int partnerId, int groupId)
		{
			try
			{
				var partnerGroupsDb = new InterfacePartnerGroups();
				int[] groups = new int[] {groupId};
				partnerGroupsDb.DeletePartnerGroups (conn, partnerId, groups);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Looks up the AD group name stored by the import session. It returns that group's id when
		/// found. When the name is unknown, it pre-fills tbxNewGroup and returns -2. It returns -1
		/// when no name is stored or an exception occurs.
		/// </summary>
		private int FindGroupId (Connection conn, int partnerId)
		{
			int groupId = -1;

			try
			{
				if (!((string)Session["frmTitlePartnerUserImport_aspx_ADGroup"]).IsNullOrEmpty())
				{
					var partnerGroupsDb = new InterfacePartnerGroups();
					TablePartnerGroups d = partnerGroupsDb.FindGroupByGroupName (conn, partnerId, (string)Session["frmTitlePartnerUserImport_aspx_ADGroup"]);
					if (d != null)
					{
						groupId = d.Id;
					}
					else
					{
						tbxNewGroup.Text = (string)Session["frmTitlePartnerUserImport_aspx_ADGroup"];
						groupId = -2;
					}
				}
			}
			catch (Exception)
			{
			}

			return groupId;
		}
		protected void chkSendUserAccountInfo_CheckedChanged(object sender, EventArgs e)
		{
			ddlUserActivationTemplate.Enabled = chkSendNotification.Checked && chkSendUserAccountInfo.Checked;
		}

		protected void chkSendDeviceActivationInfo_CheckedChanged(object sender, EventArgs e)
		{
			ddlDeviceActivationTemplate.Enabled = chkSendNotification.Checked && chkSendDeviceActivationInfo.Checked;
		}

		protected void chkMergeDuplicateUsers_CheckedChanged1(object sender, EventArgs e)
		{
			var deviceTypeId = ddlDevice_TypeData.SelectedValue.ToInt16();
			// Device activation info is both enabled and checked whenever a device type is chosen
			// or merging is on. With device type -1 and merge unchecked it is disabled and
			// unchecked.
			chkSendDeviceActivationInfo.Enabled = deviceTypeId != -1 || chkMergeDuplicateUsers.Checked;
			chkSendDeviceActivationInfo.Checked = deviceTypeId != -1 || chkMergeDuplicateUsers.Checked;
		}
	}
}
