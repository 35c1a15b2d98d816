/*
 * Assigns a device, found by its printed serial number, to a partner user, or unassigns it, and
 * can optionally email that user an activation message. On the first request, Page_Load reads the
 * partner id, device id and return page from session and keeps them in view state; on postbacks it
 * restores them from there. The Check and Assign buttons both run ProcessAction. ProcessAction
 * checks that the device exists, that it belongs to the caller's partner, whether reassignment is
 * allowed and the device limit, and only then updates the device. The static SearchUsers web
 * method feeds the user autocomplete and stores its result set and partner id in session.
 * ProcessAction turns the typed user name into an id only through that stored set, so an
 * assignment works only after a search for the same partner.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.UI;
using SyleLioClassLib;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Services.Notification;

namespace VelraVio
{
	public partial class DeviceAssign : spCommonPage
	{
		private String _filterName = String.Empty;
		/// <summary>
		/// -1 means no device was selected; SetDataFields then skips the database lookup.
		/// </summary>
		private int _id = -1;
		/// <summary>
		/// Stays -1 for a super admin when no FilterPartnerId is in session; it is replaced by the
		/// device's partner once a device is loaded or found.
		/// </summary>
		private int _partnerId = -1;
		private String _returnUrl = "devices.aspx";

		/// <summary>
		/// Session keys shared by the static SearchUsers and the instance method ProcessAction.
		/// They are static so that the static web method can read them.
		/// </summary>
		private static readonly string _searchListDataSetSessionName = "searchAssignedListDataSet";
		private static readonly string _searchListPartnerIdSessionName = "searchAssignedListPartnerId";

		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		public DeviceAssign()
		{
		}

		/// <summary>
		/// Page on_load method.
		/// </summary>
		/// <param name="sender">Sender object</param>
		/// <param name="e">Event arguments</param>
		protected void Page_Load(Object sender, EventArgs e)
		{
			// Runs on every request, both the first load and postbacks, before any page state is
			// read.
			CheckSession(GetType().Name, SyleLioClassLib.SyleLioUserRoleUtility.GetAdminRoleApplicationOwnerList());
			SetCurrentTab(NavigationTabs.m_DeviceTab);

			// A new page instance is built for each request. The first load therefore saves its
			// values to ViewState, and the postback branch below reads them back into the fields.
			if (!IsPostBack)
			{
				//get for super admin after they have selected a sub partner
				if (!SyleLioClassLib.SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
				{
					// Non super admins are pinned to their own partner. Super admins take the
					// partner they picked earlier, if any is in session.
					_partnerId = m_ospSession.PartnerId;
				}
				else
				{
					if (Session["FilterPartnerId"] != null)
					{
						_partnerId = (int)Session["FilterPartnerId"];
					}
				}
				// Written back unconditionally, because the postback branch unboxes this session
				// value to int and would throw if it were null.
				Session["FilterPartnerId"] = _partnerId;

				// The autocomplete passes this value to SearchUsers as contextKey, which parses it
				// as the partner id.
				autoCompleteExtenderAssignedUser.ContextKey = _partnerId.ToString();

				if (Session["FilterDeviceId"] != null)
				{
					// If the session holds a value that is not an int, the cast throws and _id
					// stays -1.
					try
					{
						_id = (int)Session["FilterDeviceId"];
					}
					catch
					{
						//field list was corrupted, ignore error and continue												
					}
				}

				//create a return path
				if (Session["FilterDeviceAssignReturnPage"] != null)
				{
					_returnUrl = (string)Session["FilterDeviceAssignReturnPage"];
				}
				// Cleared so that the return page stored by the caller is used only once.
				Session["FilterDeviceAssignReturnPage"] = null;

				// The default is devices.aspx, so this only applies when the session supplied an
				// empty string.
				if (!SyleLioClassLib.SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) &&
					 !SyleLioClassLib.SyleLioUserRoleUtility.IsUserAdmin(m_ospSession.CurrentUser) &&
					 _returnUrl.IsNullOrEmpty())
				{
					_returnUrl = "partneruserdetailreadonly.aspx";
				}

				// These ViewState keys are read back on postback, further down in Page_Load.
				ViewState[String.Format("ReturnTo")] = _returnUrl;
				ViewState["Id"] = _id;

				lblPrinted_Serial_Number.Text = GetSystemMessage("frmTitleDeviceAssign_aspxLabelPrinted_Serial_Number");
				lblAssignedUser.Text = GetSystemMessage("frmTitleDeviceAssign_aspxLabelAssignedUser");
				lblAllowReassignment.Text = GetSystemMessage("frmTitleDeviceAssign_aspxLabelAllowAlreadyAssignedItemsToBeReassigned");
				lblEnableDevice.Text = GetSystemMessage("frmTitleDeviceAssign_aspxLabelAllowChangeStatusToEnabled");
				// The enable and email checkboxes start checked. Because email is checked,
				// UpdateEmailTemplateVisibility below loads the template list at once.
				chkEnableDevice.Checked = true;

				lblEmailTokenActivation.Text = GetSystemMessage("frmTitleDeviceAssign_aspxLabelEmailtokenActivation");
				chkEmailTokenActivation.Checked = true;

				lblEmailTemplate.Text = GetSystemMessage("GEN_LabelEmailTemplate");

				ViewState["FilterUserName"] = _filterName;
				// May replace _partnerId with the device's partner, or redirect a non super admin
				// who asks for another partner's device.
				SetDataFields(_id);
				UpdateEmailTemplateVisibility();
			}
			else
			{
				// Resets any red highlight left from a failed validation on the previous postback.
				lblPrinted_Serial_Number.ForeColor = System.Drawing.Color.Black;
				_filterName = (String)ViewState["FilterUserName"];
				_id = (int)ViewState["Id"];
				_returnUrl = (String)ViewState["ReturnTo"];
				// The partner id comes from session, not ViewState, because ProcessAction switches
				// it to the found device's partner and stores it there.
				_partnerId = (int)Session["FilterPartnerId"];
			}

			SetPageTitle();
		}

		/// <summary>
		/// Method used to validate the data and display defects w/o updating database.
		/// </summary>
		/// <param name="sender">Sender object</param>
		/// <param name="e">Event parms</param>
		protected void btnAction_Check(Object sender, EventArgs e)
		{
			// Check mode reports whether the device is currently assigned and never writes to the
			// database.
			ProcessAction(true);
		}

		/// <summary>
		/// Method used to assign the device.
		/// </summary>
		/// <param name="sender">Sender object</param>
		/// <param name="e">Event parms</param>
		protected void btnAction_Click(Object sender, EventArgs e)
		{
			ProcessAction(false);
		}

		/// <summary>
		/// Method used to return to caller without update.
		/// </summary>
		/// <param name="sender">Sender object</param>
		/// <param name="e">Event parms</param>
		protected void btnAction_Close(Object sender, EventArgs e)
		{
			// Hands the device id back to the calling page through session before leaving.
			Session["FilterDeviceId"] = _id;
			Response.Redirect(_returnUrl, true);
		}

		/// <summary>
		/// Returns "not assigned" for id -1, or when the lookup fails (the error is shown on the
		/// form). Otherwise it returns the user's full name, or the login name when the first and
		/// last names are both blank.
		/// </summary>
		protected String GetPartnerUserName(Connection conn, int id)
		{
			String pupName = "not assigned";

			if (id == -1)
			{
				return pupName;
			}

			try
			{
				InterfacePartnerUser partnerUserInterface = new InterfacePartnerUser();
				TablePartnerUser partnerUser = partnerUserInterface.GetPartnerUser(conn, id);

				if (partnerUser != null)
				{
					pupName = Util.CreateFullUserName(partnerUser.FirstName, partnerUser.LastName);

					if (pupName.Trim().IsNullOrEmpty())
					{
						pupName = partnerUser.LoginName;
					}
				}
				else
				{
					DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
				}
			}
			catch (Exception ex)
			{
				DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
			}

			return pupName;
		}

		/// <summary>
		/// Method used to process the save functionality.
		/// </summary>
		/// <param name="isCheckOnly">Just check for errors only</param>
		protected void ProcessAction(bool isCheckOnly)
		{
			Connection conn = new Connection();
			InterfaceDevice deviceInterface = new InterfaceDevice();

			// A blank serial number is rejected before any database work is done.
			if (tbxPrinted_Serial_NumberData.Text.IsNullOrEmpty())
			{
				lblPrinted_Serial_Number.ForeColor = System.Drawing.Color.Red;
				DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceAssign_aspxMsgInvalidBlankSerialNumber"), System.Drawing.Color.Red, phErrorMsgBoxLocal);
				return;
			}

			try
			{
				//open database connection
				if (conn.Connect(false))
				{
					conn.OpenConnection();

					// A null result means either a lookup error (GetLastError is non-empty) or no
					// device with that serial number.
					TableDevice dev = deviceInterface.FindDeviceByPrintedSerialNumber(conn, tbxPrinted_Serial_NumberData.Text);
					if (dev == null)
					{
						if (!deviceInterface.GetLastError().IsNullOrEmpty())
						{
							lblPrinted_Serial_Number.ForeColor = System.Drawing.Color.Red;
							DisplayFormErrorMsg(deviceInterface.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
							return;
						}
						else
						{
							lblPrinted_Serial_Number.ForeColor = System.Drawing.Color.Red;
							DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceAssign_aspxMsgInvalidSerialNumber").Replace("%1", tbxPrinted_Serial_NumberData.Text), System.Drawing.Color.Red, phErrorMsgBoxLocal);
							return;
						}
					}
					else
					{
						// A device with no partner gets the same invalid-serial message as an
						// unknown serial, and so does another partner's device below.
						if (dev.PartnerId == null)
						{
							lblPrinted_Serial_Number.ForeColor = System.Drawing.Color.Red;
							DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceAssign_aspxMsgInvalidSerialNumber").Replace("%1", tbxPrinted_Serial_NumberData.Text), System.Drawing.Color.Red, phErrorMsgBoxLocal);
							return;
						}

						if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
						{
							if (dev.PartnerId != m_ospSession.CurrentUser.PartnerId)
							{
								lblPrinted_Serial_Number.ForeColor = System.Drawing.Color.Red;
								DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceAssign_aspxMsgInvalidSerialNumber").Replace("%1", tbxPrinted_Serial_NumberData.Text), System.Drawing.Color.Red, phErrorMsgBoxLocal);
								return;
							}
						}

						// Work switches to the device's partner. Session and the autocomplete key
						// are updated so that the next postback and the next user search use this
						// partner.
						_partnerId = (int)dev.PartnerId;
						Session["FilterPartnerId"] = _partnerId;
						autoCompleteExtenderAssignedUser.ContextKey = _partnerId.ToString();

						// Null is turned into -1 so the int casts below cannot throw, and
						// GetPartnerUserName then returns "not assigned".
						if (dev.AssignedPartnerUserId == null)
						{
							dev.AssignedPartnerUserId = -1;
						}

						String oldName = GetPartnerUserName(conn, (int)dev.AssignedPartnerUserId);
						// Taken before the device is changed; the device-limit check below needs
						// the original state.
						Boolean wasAssigned = ((int)dev.AssignedPartnerUserId != -1);
						if ((int)dev.AssignedPartnerUserId != -1)
						{
							// For an assigned device, Check always stops and names the current
							// holder. Assign goes on only when reassignment is allowed. For
							// example, a device held by user A with the box unchecked gives an
							// error naming A.
							if (isCheckOnly || (chkAllowReassignment.Checked == false))
							{
								lblPrinted_Serial_Number.ForeColor = System.Drawing.Color.Red;
								DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceAssign_aspxMsgDeviceCurrentlyAssigned").Replace("%1", tbxPrinted_Serial_NumberData.Text).Replace("%2", oldName), System.Drawing.Color.Red, phErrorMsgBoxLocal);
								return;
							}
						}
						else
						{
							// An unassigned device in check mode ends with a success toast and no
							// update.
							if (isCheckOnly)
							{
								AddToastSuccessMessage(Page,
									  GetType(),
									  GetSystemMessage("frmTitleDeviceAssign_aspxMsgDeviceNotCurrentlyAssigned").Replace("%1", tbxPrinted_Serial_NumberData.Text));
								return;
							}
						}

						//get the session
						DataSet searchDataSet = (DataSet)System.Web.HttpContext.Current.Session[_searchListDataSetSessionName];
						// An empty user box unassigns the device.
						if (tbxAssignedUser.Text.IsNullOrEmpty())
						{
							dev.AssignedPartnerUserId = null;
						}
						else
						{
							int? sessionPartnerId = System.Web.HttpContext.Current.Session[_searchListPartnerIdSessionName] as int?;
							// The stored search results must exist and must come from a search for
							// this same partner. Results from a search for partner 5, for
							// instance, are rejected when the device belongs to partner 7.
							if (searchDataSet == null ||
								 sessionPartnerId == null ||
								 ((int)sessionPartnerId != _partnerId))
							{
								DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgInvalidAssignedUser"), System.Drawing.Color.Red, phErrorMsgBoxLocal);
								lblAssignedUser.ForeColor = System.Drawing.Color.Red;
								autoCompleteExtenderAssignedUser.ContextKey = _partnerId.ToString();
								return;
							}

							//find user in dataset
							string assignedUserFilter = tbxAssignedUser.Text.Replace("'", "''");
							// Matches on either the Name or the Login Name column. When several
							// rows match, the first one wins.
							DataRow[] rows = searchDataSet.Tables[0].Select("Name = '" + assignedUserFilter + "' OR [Login Name]='" + assignedUserFilter + "'");
							if (rows.Length == 0)
							{
								DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgInvalidAssignedUser"), System.Drawing.Color.Red, phErrorMsgBoxLocal);
								lblAssignedUser.ForeColor = System.Drawing.Color.Red;
								return;
							}

							dev.AssignedPartnerUserId = (int)rows[0]["Id"];
							// Rewrites the box with the matched row's Name, even when the match
							// was on the login name.
							tbxAssignedUser.Text = (string)rows[0]["Name"];
						}

						// Status is set to 0 only when the box is checked; unchecked, the device's
						// current status is kept.
						if (chkEnableDevice.Checked)
						{
							dev.Status = 0;
						}

						//check our partner max assignment counts
						int maximumDevicesCanAdd;
						int maximumDevicesCanImport_Discard;
						// The partner device limit is only checked when a previously unassigned
						// device gets a user. Reassigning or unassigning skips it. The out values
						// fill the %1 and %2 placeholders of the message.
						if (dev.AssignedPartnerUserId != null && wasAssigned == false && !WebUtil.IsWithinMaximumDeviceLimit(conn, _partnerId, out maximumDevicesCanAdd, out maximumDevicesCanImport_Discard))
						{
							lblPrinted_Serial_Number.ForeColor = System.Drawing.Color.Red;
							
							DisplayFormErrorMsg(GetSystemMessage("ASAPI_PARTNER_MAXIMUM_DEVICES_EXCEEDED").Replace("%1", maximumDevicesCanAdd.ToString()).Replace("%2", maximumDevicesCanImport_Discard.ToString()), System.Drawing.Color.Red, phErrorMsgBoxLocal);
							return;
						}

						// The device is saved before any email goes out, so a failed email leaves
						// the assignment in place.
						if (deviceInterface.UpdateDevice(conn, dev))
						{
							String msg = string.Empty;
							String origMsg = tbxPrinted_Serial_NumberData.Text;

							if (dev.AssignedPartnerUserId != null)
							{
								if (chkEmailTokenActivation.Checked)
								{
									string em;
									// false selects the email path. On failure, a yellow warning
									// with the reason is shown and audited, and the success toasts
									// are skipped.
									if (!SendPartnerUserSms(false, dev, out em))
									{
										msg = GetSystemMessage("frmTitleDeviceAssign_aspxMsgDeviceAssignedSuccessfullyNoEmail").Replace("%1", em);
										DisplayFormErrorMsg(msg, System.Drawing.Color.Yellow, phErrorMsgBoxLocal);
										WriteModifiedObjectAuditRecord(conn, _partnerId, AuditResultCode.Success, AuditSeverity.Informational, AuditObjectType.Token, AuditObjectAction.Update, origMsg, msg);
										return;
									}

									// When the email succeeds, two toasts are queued: this email
									// one, then the assignment one below.
									msg = GetSystemMessage("frmTitleDeviceAssign_aspxMsgDeviceAssignedSuccessfullyAndEmail");
									AddToastSuccessMessage(Page,
										  GetType(),
										  msg);
								}

								// oldName is reused here to hold the newly assigned user's name
								// for the message.
								oldName = GetPartnerUserName(conn, (int)dev.AssignedPartnerUserId);
								msg = GetSystemMessage("frmTitleDeviceAssign_aspxMsgDeviceAssignedSuccessfully").Replace("%1", tbxPrinted_Serial_NumberData.Text).Replace("%2", oldName);
								AddToastSuccessMessage(Page,
									  GetType(),
									  msg);
							}
							else
							{
								msg = GetSystemMessage("frmTitleDeviceAssign_aspxMsgDeviceUnassignedSuccessfully").Replace("%1", tbxPrinted_Serial_NumberData.Text);
								AddToastSuccessMessage(Page,
									  GetType(),
									  msg);
							}

							// Audits with the serial number as the original value and the last
							// message built as the detail.
							WriteModifiedObjectAuditRecord(conn, _partnerId, AuditResultCode.Success, AuditSeverity.Informational, AuditObjectType.Token, AuditObjectAction.Update, origMsg, msg);
						}
						else
						{
							DisplayFormErrorMsg(deviceInterface.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
						}
					}
				}
				else
				{
					DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
				}
			}
			catch (Exception ex)
			{
				DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
			}
			finally
			{
				// Also runs after the early returns inside the try, so the connection is closed on
				// every path that opened it.
				conn.CloseConnection();
			}
		}

		/// <summary>
		/// Loads the device only to adopt its partner, with an ownership check for non super
		/// admins; -1 skips the lookup.
		/// </summary>
		protected void SetDataFields(int deviceId)
		{
			Connection conn = new Connection();
			InterfaceDevice deviceInterface = new InterfaceDevice();

			try
			{
				//open database connection
				if (conn.Connect(false))
				{
					conn.OpenConnection();

					if (deviceId != -1)
					{
						TableDevice dev = deviceInterface.FindDeviceById(conn, deviceId);

						if (dev != null)
						{
							if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
							{
								// For a device with no partner, .Value throws here, and the catch
								// below shows that as an error message.
								if (dev.PartnerId.Value != m_ospSession.CurrentUser.PartnerId)
								{
									WriteRoleViolationAudit(GetType().Name, "invalid request");

									// invalid id
									Response.Redirect("home.aspx", false);
									return;
								}
							}

							if (dev.PartnerId != null)
							{
								_partnerId = (int)dev.PartnerId;
								Session["FilterPartnerId"] = _partnerId;
								autoCompleteExtenderAssignedUser.ContextKey = _partnerId.ToString();
							}
						}
						else
						{
							DisplayFormErrorMsg(deviceInterface.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
						}
					}
				}
				else
				{
					DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
				}
			}
			catch (Exception ex)
			{
				DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
			}
			finally
			{
				conn.CloseConnection();
			}
		}

		/// <summary>
		/// Method used to update the page title.
		/// </summary>
		protected void SetPageTitle()
		{
			// The browser title is the prefix message and the page message joined with " :: ".
			Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleDeviceAssign_aspx");
			lblPageHeader.Text = GetSystemMessage("frmTitleDeviceAssign_aspx");
			btnAction.Text = GetSystemMessage("frmTitleDeviceAssign_aspxButtonAssign");
			btnCheck.Text = GetSystemMessage("frmTitleDeviceAssign_aspxButtonCheckAssignment");
			btnActionClose.Text = GetSystemMessage("GEN_ButtonClose");
		}

		/// <summary>
		/// Email token activation checkbox changed
		/// </summary>
		/// <param name="sender">Sender object</param>
		/// <param name="e">Event args</param>
		protected void chkEmailTokenActivation_CheckedChanged(Object sender, EventArgs e)
		{
			UpdateEmailTemplateVisibility();
		}

		/// <summary>
		/// Update email template visibility based on email activation checkbox
		/// </summary>
		private void UpdateEmailTemplateVisibility()
		{
			// The template row is hidden while email is unchecked. Templates are loaded only while
			// the list is empty, so toggling the box later does not query again.
			trEmailTemplate.Visible = chkEmailTokenActivation.Checked;

			if (chkEmailTokenActivation.Checked && ddlEmailTemplate.Items.Count == 0)
			{
				LoadEmailTemplates();
			}
		}

		/// <summary>
		/// Load available email templates for partner
		/// </summary>
		private void LoadEmailTemplates()
		{
			Connection conn = new Connection();

			try
			{
				// If the connection fails, nothing is shown and the list stays empty, so the next
				// time the box is checked the load is tried again.
				if (conn.Connect(false))
				{
					conn.OpenConnection();

					NotificationTemplateService templateService = new NotificationTemplateService();
					// Asks for this partner's active email templates for user activation, leaving
					// out the system defaults.
					SyleLioClassLib.Services.Notification.Models.TemplateQueryFilter filter = new SyleLioClassLib.Services.Notification.Models.TemplateQueryFilter
					{
						PartnerId = _partnerId,
						TemplateCode = NotificationTemplateEnum.PARTNER_USER_ACTIVATION,
						NotificationType = NotificationTransportEnum.EMAIL,
						IsActive = true,
						IncludeSystemDefaults = false
					};

					var templates = templateService.QueryTemplates(conn, filter);

					ddlEmailTemplate.Items.Clear();

					// Add default template option
					string defaultTemplateText = GetSystemMessage("GEN_LabelDefaultTemplate");
					// Falls back to fixed text when the message lookup returns nothing or an
					// internal-error text.
					if (defaultTemplateText.IsNullOrEmpty() || defaultTemplateText.Contains("Internal Error"))
					{
						defaultTemplateText = "(Default Template)";
					}
					// The empty value stands for the default template; SendPartnerUserSms turns it
					// into null.
					ddlEmailTemplate.Items.Add(new System.Web.UI.WebControls.ListItem(defaultTemplateText, String.Empty));

					// Add custom templates
					foreach (var template in templates)
					{
						// The template name serves as both the display text and the selected
						// value.
						ddlEmailTemplate.Items.Add(new System.Web.UI.WebControls.ListItem(
							template.TemplateName,
							template.TemplateName));
					}
				}
			}
			catch (Exception ex)
			{
				DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
			}
			finally
			{
				conn.CloseConnection();
			}
		}

		/// <summary>
		/// Method used to send a SMS or an email to a partner user.
		/// </summary>
		/// <param name="sms">sms otr email flag</param>
		/// <param name="device">the device to send a SMS-email about</param>
		/// <param name="message">If error, a detailed error message.</param>
		/// <returns>True actoin was successful. false error oiccured.</returns>
		private Boolean SendPartnerUserSms(bool sms, TableDevice device, out string message)
		{
			// Opens its own connection, loads the assigned user and the partner settings, then
			// sends either an SMS or an activation email with the chosen template. The explicit
			// failure paths return false with a message. The final return true is also reached
			// when the device is null, when the connection fails, and at the end of the SMS
			// branch; message may hold text in those cases.
			InterfaceDevice deviceInterface = new InterfaceDevice();
			InterfacePartnerSettings piface = new InterfacePartnerSettings();

			InterfacePartnerUser partnerUserInterface = new InterfacePartnerUser();
			InterfacePartner partnerInterface = new InterfacePartner();
			TablePartnerUser user = new TablePartnerUser();

			Connection conn = new Connection();

			message = string.Empty;

			try
			{
				if (conn.Connect(false))
				{
					conn.OpenConnection();

					if (device != null)
					{
						// ProcessAction calls this only for a device that has an assigned user.
						if (device.AssignedPartnerUserId != null)
						{
							//get user deets
							user = partnerUserInterface.GetPartnerUser(conn, (int)device.AssignedPartnerUserId);

							if (user == null)
							{
								message = GetSystemMessage("frmTitleDeviceDetail_aspxMsgCannotSendEmailNoUser");
								return false;
							}
						}
						else
						{
							message = GetSystemMessage("frmTitleDeviceDetail_aspxMsgCannotSendEmailNoUser");
						}

						// Settings come from _partnerId, which ProcessAction has already set to
						// the device's partner.
						TablePartnerSettings setts = piface.FindPartnerSettingsByPartnerId(conn, _partnerId);

						if (setts != null)
						{
							// Get selected template from dropdown
							String emailTemplate = ddlEmailTemplate.SelectedValue;
							if (String.IsNullOrEmpty(emailTemplate))
							{
								emailTemplate = null; // Use default template
							}

							if (sms)
							{
								// SMS needs both a phone number and a non-empty verified value.
								if (user.CellPhone.IsNullOrEmpty() ||
									 user.CellPhoneVerified.IsNullOrEmpty())
								{
									message = GetSystemMessage("frmTitleDeviceDetail_aspxMsgCannotSendSMSNoPhone");
									return false;
								}

								TablePartner partner = partnerInterface.GetPartner(conn, _partnerId);
								if (partner != null)
								{
									string bypassToken;
									if (partnerUserInterface.SendActivationSms(conn,
																user,
																partner,
																setts,
																device,
																out bypassToken,
																emailTemplate) == false)
									{
										message = GetSystemMessage("frmTitleDeviceDetail_aspxMsgSendSMSKeyCodeFailed");
									}
									else
									{
										message = GetSystemMessage("frmTitleDeviceDetail_aspxMsgSendSMSKeyCodeOk");
									}
								}
							}
							else
							{
								//send the email for device activation 
								if (user.Email.IsNullOrEmpty())
								{
									message = GetSystemMessage("frmTitleDeviceDetail_aspxMsgCannotSendEmailNoEmail");
									return false;
								}

								string desc = string.Empty;
								string verificationCode = string.Empty;
								IpAddressData ipAddressData = GetIpAddressData();
								// desc is filled by reference and appended to the failure message;
								// verificationCode is not used afterwards.
								if (partnerUserInterface.SendActivationEmail(conn, user, setts, device, NotificationTemplateEnum.PARTNER_USER_ACTIVATION, false, ipAddressData, ref verificationCode, ref desc, emailTemplate))
								{
									//success
									return true;
								}
								else
								{
									message = GetSystemMessage("frmTitleDeviceDetail_aspxMsgSendEmailKeyCodeFailed") + desc;
									return false;
								}
							}
						}
						else
						{
							message = GetSystemMessage("frmTitleDeviceDetail_aspxMsgSendEmailKeyCodeFailedNoPartnerSettings");
							return false;
						}
					}
					else
					{
						message = deviceInterface.GetLastError();
					}
				}
				else
				{
					message = conn.GetLastError();
				}
			}
			catch (Exception ex)
			{
				message = ex.Message;
				return false;
			}
			finally
			{
				conn.CloseConnection();
			}

			return true;
		}

		/// <summary>
		/// Lists the matching user names by contextKey value. contextKey is the partner id.
		/// </summary>
		/// <param name="prefixText">text typed by the user so far</param>
		/// <param name="count">The maximum number of entries to return.</param>
		/// <param name="contextKey">the partnerId for the user</param>
		/// <returns></returns>
		[System.Web.Script.Services.ScriptMethodAttribute()]
		[System.Web.Services.WebMethod(EnableSession = true)]
		public static List<string> SearchUsers(string prefixText, int count, string contextKey)
		{
			Connection conn = new Connection();
			List<string> users = new List<string>();

			// A prefix that fails IsValidSqlString yields an empty list and leaves the stored
			// search untouched.
			if (!prefixText.IsValidSqlString())
			{
				return users;
			}

			int partnerId = contextKey.ConvertIdToInt32();

			spSession spSession = (spSession)System.Web.HttpContext.Current.Session[spSession.SESSION_CONST];
			// Without a portal session, or for anyone but a super admin, only the user's own
			// partner may be searched.
			Boolean onlyShowMyUsers = (spSession == null || !SyleLioClassLib.SyleLioUserRoleUtility.IsUserSuperAdmin(spSession.CurrentUser));

			//no names without a portal session, and only their own partner's for a non super admin
			if (spSession == null || (onlyShowMyUsers && partnerId != spSession.PartnerId))
			{
				return users;
			}

			try
			{
				//open database connection
				if (conn.Connect(false))
				{
					conn.OpenConnection();

					DataSet users_DataSet;
					// count limits the number of names returned; the matching rows also come back
					// as a DataSet.
					users = SyleLioControlUtility.PopulatePartnerUserAutoComplete(conn, partnerId, prefixText, count, String.Empty, out users_DataSet, onlyShowMyUsers);

					//stash dataset to fetch the partner_user_id later for the assigned user
					System.Web.HttpContext.Current.Session[_searchListDataSetSessionName] = users_DataSet;
					System.Web.HttpContext.Current.Session[_searchListPartnerIdSessionName] = partnerId;
				}
			}
			catch (Exception)
			{
				//ignore errors
			}
			finally
			{
				conn.CloseConnection();
			}

			return users;
		}
	}
}
