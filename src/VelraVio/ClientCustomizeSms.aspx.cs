/*
 * Serves an admin page for one partner's SMS gateway settings and its SMS and voice notification
 * templates. Page_Load checks the session and fixes the partner id: a client admin gets the
 * session's partner, and a super admin gets Session "FilterPartnerId". Any other caller is audited
 * and redirected. The id is kept in ViewState so every postback handler works on the same partner.
 * The first request fills the labels, the provider controls and two grids that merge the partner's
 * stored templates with system defaults. Grid links send edits to the edit page through Session
 * keys. Deletes take two steps: DeleteTemplateItems stores the pending ids and names in Session
 * and opens a dialog, and btnConfirm_Click consumes them, deletes, audits and reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Constants;

using ElsaRix.Types;

namespace VelraVio
{
    public partial class ClientCustomizeSms : spCommonPage
    {
        /// <summary>
        /// Created anew in each Page_Load, so the grid loaders, permission checks and confirm
        /// handler can use it on any request that reaches them.
        /// </summary>
        private NotificationTemplateService _templateService;
        /// <summary>
        /// Stays -1 until Page_Load sets it. On the first request it comes from the session. On
        /// postbacks it is read back from ViewState "PartnerId", so the value must already be in
        /// ViewState before any postback handler runs.
        /// </summary>
        private int _partnerId = -1;
        /// <summary>
        /// Copied into ViewState "DeleteType" each time a delete flow starts, so the channel of the
        /// pending deletion is on record when the confirm postback arrives.
        /// </summary>
        private string _currentDeleteType = "sms";

        // Template codes for SMS
        private static readonly NotificationTemplateEnum[] SmsTemplateCodes = new[]
        {
            NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeSmsOtpPasscode,
            NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeSmsPushSmsQuestion,
            NotificationTemplateEnum.MobileDeviceActivationUrlSms
        };

        // Template codes for Voice
        private static readonly NotificationTemplateEnum[] VoiceTemplateCodes = new[]
        {
            NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeVoiceOtpDeliveryMessageUserId,
            NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeVoiceAuthenticationSucceeded,
            NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeVoiceAuthenticationFailed
        };

        #region Event Handlers

        /// <summary>
        /// The order matters. The session check runs first, then the service is created, then the
        /// tab is set, and only then is any data loaded. SetPageTitle runs last on every request.
        /// </summary>
        protected void Page_Load( object sender, EventArgs e )
        {
            // Check session
            CheckSession( this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList() );

            // Initialize notification service
            _templateService = new NotificationTemplateService();

            // Super admins land on the client tab and other admins on the home tab. Both get the
            // SMS settings sub-tab.
            SetCurrentTab( !SyleLioUserRoleUtility.IsUserSuperAdmin( m_ospSession.CurrentUser )
                                ? NavigationTabs.m_HomeTab : NavigationTabs.m_ClientTab, NavigationTabs.m_ClientTabUpdateSettingsSMS, null );

            // Labels, grid headers and data load only on the first request. On postbacks the
            // controls keep their ViewState values, and only the partner id and the validator
            // color are restored.
            if( !IsPostBack )
            {
                // A lookup that returns empty, or text containing "Internal Error", is treated as
                // failed and replaced by fixed English text. The four labels set further below get
                // no such fallback.
                lblpdivSMSProviderSettings.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelDivSMSProviderSettings" );
                if( lblpdivSMSProviderSettings.Text.IsNullOrEmpty() || lblpdivSMSProviderSettings.Text.Contains( "Internal Error" ) )
                {
                    lblpdivSMSProviderSettings.Text = "SMS Provider Settings";
                }
                lblpdivSMSTemplates.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelDivSMSTemplates" );
                if( lblpdivSMSTemplates.Text.IsNullOrEmpty() || lblpdivSMSTemplates.Text.Contains( "Internal Error" ) )
                {
                    lblpdivSMSTemplates.Text = "SMS Notification Templates";
                }
                lblpdivVoiceTemplates.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelDivVoiceTemplates" );
                if( lblpdivVoiceTemplates.Text.IsNullOrEmpty() || lblpdivVoiceTemplates.Text.Contains( "Internal Error" ) )
                {
                    lblpdivVoiceTemplates.Text = "IVR/Voice Notification Templates";
                }
                lblSMSServerLoginName.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelSMSServerLoginName" );
                lblSMSServerLoginPassword.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelSMSServerLoginPassword" );
                lblSMSProvider.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelSMSServerProvider" );
                lblSMSServerSpecific1.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelSMSServerProviderSpecific1CellTrust" );
                tbxCellPhone.ToolTip = GetSystemMessage( "GEN_ToolTipCellPhone" );

                // Headers and button captions are set before the loaders below bind data to the
                // grids.
                SetupSmsGridHeaders();
                SetupVoiceGridHeaders();

                // Validate user before processing request
                if( !SyleLioUserRoleUtility.IsUserSuperAdmin( m_ospSession.CurrentUser ) )
                {
                    // Client Admin users - Filter data using session's partner Id
                    _partnerId = m_ospSession.PartnerId;
                }
                else if( Session[ "FilterPartnerId" ] != null ) // enforce only "Super" admin can access the following information for the rest of the method
                {
                    // The cast assumes the session value holds a boxed int.
                    _partnerId = ( int ) Session[ "FilterPartnerId" ];
                }
                else // Someone is trying to call the page without proper authorization.
                {
                    // This caller is neither a client admin nor a super admin with a partner
                    // filter. A redirect with true ends the response, so nothing below it runs for
                    // this caller.
                    WriteRoleViolationAudit( this.GetType().Name, "invalid request" );
                    Response.Redirect( "home.aspx", true );
                    return;
                }

                // Store _partnerId in ViewState (persists across postbacks)
                // This ensures partner context survives postback cycles
                ViewState[ "PartnerId" ] = _partnerId;

                // Each loader opens and closes its own connection and reports an exception only as
                // a toast. A failure in one loader therefore does not stop the others from
                // running.
                LoadProviderSettings();
                LoadSmsTemplatesGrid();
                LoadVoiceTemplatesGrid();
            }
            else
            {
                // Restore _partnerId from ViewState on postback
                _partnerId = ( int ) ViewState[ "PartnerId" ];

                // Reset server validator if previously displayed.
                lblSMSServerSpecific1.ForeColor = System.Drawing.Color.Black;
            }

            // Runs on first loads and on postbacks alike, so the header and button captions are
            // set on every request. It opens its own connection to read the partner name.
            SetPageTitle();
        }

        #endregion

        #region Grid Setup

        /// <summary>
        /// Column layout set here, and in the voice twin, is relied on elsewhere:
        /// DeleteTemplateItems reads cell 2 as the type and cell 3 as the name.
        /// </summary>
        private void SetupSmsGridHeaders()
        {
            // Button labels
            string newLabel = GetSystemMessage( "GEN_LabelNew" );
            // Treats an empty lookup or one containing "Internal Error" as failed and falls back
            // to "New".
            if( newLabel.IsNullOrEmpty() || newLabel.Contains( "Internal Error" ) )
            {
                newLabel = "New";
            }
            hplNewSmsTemplate.Text = newLabel;

            string deleteLabel = GetSystemMessage( "GEN_DeleteSelected" );
            if( deleteLabel.IsNullOrEmpty() || deleteLabel.Contains( "Internal Error" ) )
            {
                deleteLabel = "Delete Selected";
            }
            hplDeleteSmsSelected.Text = deleteLabel;

            // Grid column headers
            GridSmsTemplates.Columns[ 0 ].HeaderText = "<input type=\"checkbox\" onclick=\"check_all_sms();\" />";
            // The header of column 0 is a raw checkbox that calls the client function
            // check_all_sms. The "{0}" format writes the bound value out as is.
            GridSmsTemplates.Columns[ 0 ].DataFormat = "{0}";

            // Column 1 shows ActionHtml, the edit and delete links from BuildGridIconActionForSms.
            // System-default rows carry empty ActionHtml, so they show no links.
            GridSmsTemplates.Columns[ 1 ].DataField = "ActionHtml";
            GridSmsTemplates.Columns[ 1 ].DataFormat = "{0}";
            GridSmsTemplates.Columns[ 1 ].HeaderText = GetSystemMessage( "GEN_LabelGridAction" );

            // Columns 2 and 3 hold the type and the name. If their order changes, the cell indexes
            // in DeleteTemplateItems must change with it.
            GridSmsTemplates.Columns[ 2 ].HeaderText = GetSystemMessage( "GEN_LabelGridNotificationType" );
            GridSmsTemplates.Columns[ 3 ].HeaderText = GetSystemMessage( "GEN_LabelGridNotificationName" );
            GridSmsTemplates.Columns[ 4 ].HeaderText = GetSystemMessage( "GEN_LabelGridNotificationMaxLength" );
            GridSmsTemplates.Columns[ 5 ].HeaderText = GetSystemMessage( "GEN_LabelGridNotificationActiveStatus" );
            GridSmsTemplates.Columns[ 6 ].HeaderText = GetSystemMessage( "GEN_LabelGridNotificationDefaultTemplate" );
        }

        /// <summary>
        /// Returns two anchors that call raisesGridEventSms with a command name and the id. "Edit"
        /// and "Delete" are the CommandName values scriptEventSms_Command tests for. For id "42",
        /// the first href is javascript:raisesGridEventSms('Edit', '42');. Callers pass the numeric
        /// database id as text, and it is inserted into the script string unchanged.
        /// </summary>
        private string BuildGridIconActionForSms( string templateId )
        {
            string sEdit = SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage( "GEN_LabelGridActionEdit" );
            string sDelete = SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage( "GEN_LabelGridActionDelete" );

            return String.Concat( @"<a href=""javascript:raisesGridEventSms('Edit', '", templateId, @"');"">",
                                    @"<img title=""", sEdit, @""" src=""images/icons-mini/edit.png"" height=""20"" width=""20"" />",
                                    @"</a> ",
                                    @"<a href=""javascript:raisesGridEventSms('Delete', '", templateId, @"');"">",
                                    @"<img title=""", sDelete, @""" src=""images/icons-mini/trash_black_white.png"" height=""20"" width=""20"" />",
                                    @"</a>" );
        }

        /// <summary>
        /// Voice copy of SetupSmsGridHeaders for the voice grid and its buttons. Its checkbox
        /// header calls check_all_voice, and it keeps the same column order that
        /// DeleteTemplateItems reads.
        /// </summary>
        private void SetupVoiceGridHeaders()
        {
            // Button labels
            string newLabel = GetSystemMessage( "GEN_LabelNew" );
            if( newLabel.IsNullOrEmpty() || newLabel.Contains( "Internal Error" ) )
            {
                newLabel = "New";
            }
            hplNewVoiceTemplate.Text = newLabel;

            string deleteLabel = GetSystemMessage( "GEN_DeleteSelected" );
            if( deleteLabel.IsNullOrEmpty() || deleteLabel.Contains( "Internal Error" ) )
            {
                deleteLabel = "Delete Selected";
            }
            hplDeleteVoiceSelected.Text = deleteLabel;

            // Grid column headers
            GridVoiceTemplates.Columns[ 0 ].HeaderText = "<input type=\"checkbox\" onclick=\"check_all_voice();\" />";
            GridVoiceTemplates.Columns[ 0 ].DataFormat = "{0}";

            GridVoiceTemplates.Columns[ 1 ].DataField = "ActionHtml";
            GridVoiceTemplates.Columns[ 1 ].DataFormat = "{0}";
            GridVoiceTemplates.Columns[ 1 ].HeaderText = GetSystemMessage( "GEN_LabelGridAction" );

            GridVoiceTemplates.Columns[ 2 ].HeaderText = GetSystemMessage( "GEN_LabelGridNotificationType" );
            GridVoiceTemplates.Columns[ 3 ].HeaderText = GetSystemMessage( "GEN_LabelGridNotificationName" );
            GridVoiceTemplates.Columns[ 4 ].HeaderText = GetSystemMessage( "GEN_LabelGridNotificationMaxLength" );
            GridVoiceTemplates.Columns[ 5 ].HeaderText = GetSystemMessage( "GEN_LabelGridNotificationActiveStatus" );
            GridVoiceTemplates.Columns[ 6 ].HeaderText = GetSystemMessage( "GEN_LabelGridNotificationDefaultTemplate" );
        }

        /// <summary>
        /// Voice copy of BuildGridIconActionForSms. Its links call raisesGridEventVoice, whose
        /// command names match those checked in scriptEventVoice_Command.
        /// </summary>
        private string BuildGridIconActionForVoice( string templateId )
        {
            string sEdit = SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage( "GEN_LabelGridActionEdit" );
            string sDelete = SyleLioMessageUtility.GetHtmlEncodedJavaScriptSystemMessage( "GEN_LabelGridActionDelete" );

            return String.Concat( @"<a href=""javascript:raisesGridEventVoice('Edit', '", templateId, @"');"">",
                                    @"<img title=""", sEdit, @""" src=""images/icons-mini/edit.png"" height=""20"" width=""20"" />",
                                    @"</a> ",
                                    @"<a href=""javascript:raisesGridEventVoice('Delete', '", templateId, @"');"">",
                                    @"<img title=""", sDelete, @""" src=""images/icons-mini/trash_black_white.png"" height=""20"" width=""20"" />",
                                    @"</a>" );
        }

        /// <summary>
        /// Loads the partner record and copies its gateway fields into the controls. If the
        /// connection fails or no partner is found, the controls keep their markup defaults and no
        /// message is shown. Only an exception produces a toast.
        /// </summary>
        private void LoadProviderSettings()
        {
            Connection dbConnection = new Connection();
            InterfacePartner dbPartner = new InterfacePartner();
            try
            {
                if( dbConnection.Connect( false ) )
                {
                    dbConnection.OpenConnection();

                    TablePartner tablePartner = dbPartner.GetPartner( dbConnection, _partnerId );
                    if( tablePartner != null )
                    {
                        SetProviderControls( tablePartner );
                    }
                }
            }
            catch( Exception )
            {
                AddToastErrorMessage( this.Page, this.GetType(), GetSystemMessage( "ClientCustomizeSmsUpdateFailed" ) );
            }
            finally
            {
                // Runs whether or not Connect succeeded, so CloseConnection is called on every
                // path.
                dbConnection.CloseConnection();
            }
        }

        /// <summary>
        /// Builds the SMS grid's table in two passes. First come the partner's stored SMS
        /// templates, then one row for each code in SmsTemplateCodes that had no stored row.
        /// </summary>
        private void LoadSmsTemplatesGrid()
        {
            Connection dbConnection = new Connection();
            try
            {
                if( dbConnection.Connect( false ) )
                {
                    dbConnection.OpenConnection();

                    DataTable dtTemplates = new DataTable();
                    // The schema must include every field the grid columns bind to.
                    // LoadVoiceTemplatesGrid builds the same schema, and the two are kept
                    // identical.
                    dtTemplates.Columns.Add( "TemplateId", typeof( int ) );
                    dtTemplates.Columns.Add( "CheckboxHtml", typeof( string ) );
                    dtTemplates.Columns.Add( "ActionHtml", typeof( string ) );
                    dtTemplates.Columns.Add( "TemplateCode", typeof( string ) );
                    dtTemplates.Columns.Add( "TemplateName", typeof( string ) );
                    dtTemplates.Columns.Add( "NotificationTypeValue", typeof( int ) );
                    dtTemplates.Columns.Add( "MaxLength", typeof( string ) );
                    dtTemplates.Columns.Add( "ActiveDisplay", typeof( string ) );
                    dtTemplates.Columns.Add( "DefaultDisplay", typeof( string ) );
                    dtTemplates.Columns.Add( "IsActive", typeof( bool ) );

                    // Track which template codes have DB rows for this partner
                    var seenCodes = new HashSet<string>();

                    // Query the SMS templates stored for this partner
                    var filter = new TemplateQueryFilter
                    {
                        PartnerId = _partnerId,
                        NotificationType = NotificationTransportEnum.SMS,
                        IncludeSystemDefaults = false  // We'll add system defaults for missing codes below
                    };

                    // First pass: one selectable, editable row per stored template, keyed by
                    // database id. Each code seen is recorded for the second pass.
                    foreach( var template in _templateService.QueryTemplates( dbConnection, filter ) )
                    {
                        // Codes are later compared with the enum names as plain strings. The
                        // default HashSet comparer is case-sensitive, so a stored code differing
                        // only in case does not suppress a default row.
                        seenCodes.Add( template.TemplateCode );
                        // Calls the string overload, which returns 160 for any code that does not
                        // parse as an enum name.
                        int maxLength = GetMaxLengthForTemplate( template.TemplateCode );

                        DataRow row = dtTemplates.NewRow();
                        row[ "TemplateId" ] = template.Id;
                        // data-id carries the template id. DeleteTemplateItems later reads the
                        // selection from hdnCheckedSmsIds as a comma-separated list of such ids.
                        row[ "CheckboxHtml" ] = String.Format( "<input type='checkbox' class='template-check-sms' data-id='{0}' />", template.Id );
                        row[ "ActionHtml" ] = BuildGridIconActionForSms( template.Id.ToString() );
                        row[ "TemplateCode" ] = template.TemplateCode;
                        row[ "TemplateName" ] = template.TemplateName;
                        row[ "NotificationTypeValue" ] = ( int ) template.NotificationType;
                        row[ "MaxLength" ] = maxLength.ToString();
                        row[ "ActiveDisplay" ] = template.IsActive ? "Yes" : "No";
                        row[ "DefaultDisplay" ] = template.IsDefault ? "Yes" : "No";
                        row[ "IsActive" ] = template.IsActive;

                        dtTemplates.Rows.Add( row );
                    }

                    // Add system default templates for codes with no DB row
                    foreach( NotificationTemplateEnum tc in SmsTemplateCodes )
                    {
                        // Second pass. Suppose the partner has a stored row only for the OTP
                        // passcode code. Then rows are added for the push question and activation
                        // URL codes, and the grid shows 1 + 2 rows. Two stored rows with the same
                        // code both appear, and they suppress that code's default.
                        if( seenCodes.Contains( tc.ToString() ) )
                            continue;

                        // Fetches whatever template the service resolves for this partner, code
                        // and transport. A null result leads to the placeholder branch below.
                        var defaultTemplate = _templateService.GetEffectiveTemplate(
                            dbConnection, _partnerId, tc, NotificationTransportEnum.SMS );
                        int maxLength = GetMaxLengthForTemplate( tc );

                        // Always add the row — use real template if available, otherwise use placeholder
                        DataRow row = dtTemplates.NewRow();
                        // Both branches set TemplateId to -1 and leave the checkbox and action
                        // markup empty. Default rows therefore cannot be selected, edited or
                        // deleted, and -1 also fails the id > 0 tests in the command handlers.
                        if( defaultTemplate != null )
                        {
                            row[ "TemplateId" ] = -1;
                            row[ "CheckboxHtml" ] = "";
                            row[ "ActionHtml" ] = "";
                            row[ "TemplateCode" ] = defaultTemplate.TemplateCode;
                            row[ "TemplateName" ] = defaultTemplate.TemplateName;
                            row[ "NotificationTypeValue" ] = ( int ) defaultTemplate.NotificationType;
                            row[ "MaxLength" ] = maxLength.ToString();
                            // A template was found but the partner has no stored row for this
                            // code, so the row is shown as active with Default "System".
                            row[ "ActiveDisplay" ] = "Yes";
                            row[ "DefaultDisplay" ] = "System";
                            row[ "IsActive" ] = true;
                        }
                        else
                        {
                            // Fallback: show the hardcoded template type name
                            row[ "TemplateId" ] = -1;
                            row[ "CheckboxHtml" ] = "";
                            row[ "ActionHtml" ] = "";
                            // No template resolved at all. The row shows the enum name as its code
                            // and the label from GetTemplateDisplayName, with N/A flags and
                            // IsActive false.
                            row[ "TemplateCode" ] = tc.ToString();
                            row[ "TemplateName" ] = GetTemplateDisplayName( tc );
                            row[ "NotificationTypeValue" ] = ( int ) NotificationTransportEnum.SMS;
                            row[ "MaxLength" ] = maxLength.ToString();
                            row[ "ActiveDisplay" ] = "N/A";
                            row[ "DefaultDisplay" ] = "N/A";
                            row[ "IsActive" ] = false;
                        }

                        dtTemplates.Rows.Add( row );
                    }

                    // Binding replaces the grid's previous data, which is why btnConfirm_Click can
                    // call this method again to refresh the grid after deleting.
                    GridSmsTemplates.DataSource = dtTemplates;
                    GridSmsTemplates.DataBind();
                }
            }
            catch( Exception )
            {
                // Any exception skips the bind, so the grid keeps whatever it held before, and a
                // generic failure toast is shown.
                AddToastErrorMessage( this.Page, this.GetType(), GetSystemMessage( "ClientCustomizeSmsUpdateFailed" ) );
            }
            finally
            {
                dbConnection.CloseConnection();
            }
        }

        /// <summary>
        /// Mirrors LoadSmsTemplatesGrid with the Voice transport, VoiceTemplateCodes and the voice
        /// checkbox class and links. A change to one loader normally needs the same change in the
        /// other.
        /// </summary>
        private void LoadVoiceTemplatesGrid()
        {
            Connection dbConnection = new Connection();
            try
            {
                if( dbConnection.Connect( false ) )
                {
                    dbConnection.OpenConnection();

                    DataTable dtTemplates = new DataTable();
                    dtTemplates.Columns.Add( "TemplateId", typeof( int ) );
                    dtTemplates.Columns.Add( "CheckboxHtml", typeof( string ) );
                    dtTemplates.Columns.Add( "ActionHtml", typeof( string ) );
                    dtTemplates.Columns.Add( "TemplateCode", typeof( string ) );
                    dtTemplates.Columns.Add( "TemplateName", typeof( string ) );
                    dtTemplates.Columns.Add( "NotificationTypeValue", typeof( int ) );
                    dtTemplates.Columns.Add( "MaxLength", typeof( string ) );
                    dtTemplates.Columns.Add( "ActiveDisplay", typeof( string ) );
                    dtTemplates.Columns.Add( "DefaultDisplay", typeof( string ) );
                    dtTemplates.Columns.Add( "IsActive", typeof( bool ) );

                    // Track which template codes have DB rows for this partner
                    var seenCodes = new HashSet<string>();

                    // Query the Voice templates stored for this partner
                    var filter = new TemplateQueryFilter
                    {
                        PartnerId = _partnerId,
                        NotificationType = NotificationTransportEnum.Voice,
                        IncludeSystemDefaults = false  // We'll add system defaults for missing codes below
                    };

                    foreach( var template in _templateService.QueryTemplates( dbConnection, filter ) )
                    {
                        // Same case-sensitive string match against the enum names as in the SMS
                        // loader.
                        seenCodes.Add( template.TemplateCode );
                        int maxLength = GetMaxLengthForTemplate( template.TemplateCode );

                        DataRow row = dtTemplates.NewRow();
                        row[ "TemplateId" ] = template.Id;
                        // The checkbox class differs from the SMS grid's. The voice selection is
                        // read from hdnCheckedVoiceIds.
                        row[ "CheckboxHtml" ] = String.Format( "<input type='checkbox' class='template-check-voice' data-id='{0}' />", template.Id );
                        row[ "ActionHtml" ] = BuildGridIconActionForVoice( template.Id.ToString() );
                        row[ "TemplateCode" ] = template.TemplateCode;
                        row[ "TemplateName" ] = template.TemplateName;
                        row[ "NotificationTypeValue" ] = ( int ) template.NotificationType;
                        row[ "MaxLength" ] = maxLength.ToString();
                        row[ "ActiveDisplay" ] = template.IsActive ? "Yes" : "No";
                        row[ "DefaultDisplay" ] = template.IsDefault ? "Yes" : "No";
                        row[ "IsActive" ] = template.IsActive;

                        dtTemplates.Rows.Add( row );
                    }

                    // Add system default templates for codes with no DB row
                    foreach( NotificationTemplateEnum tc in VoiceTemplateCodes )
                    {
                        // Only the three voice codes can produce default rows here. For example,
                        // with no stored voice templates the grid shows exactly three rows.
                        if( seenCodes.Contains( tc.ToString() ) )
                            continue;

                        var defaultTemplate = _templateService.GetEffectiveTemplate(
                            dbConnection, _partnerId, tc, NotificationTransportEnum.Voice );
                        int maxLength = GetMaxLengthForTemplate( tc );

                        // Always add the row — use real template if available, otherwise use placeholder
                        DataRow row = dtTemplates.NewRow();
                        // As in the SMS loader, both branches use TemplateId -1 and empty links,
                        // which keeps default rows out of every edit and delete path.
                        if( defaultTemplate != null )
                        {
                            row[ "TemplateId" ] = -1;
                            row[ "CheckboxHtml" ] = "";
                            row[ "ActionHtml" ] = "";
                            row[ "TemplateCode" ] = defaultTemplate.TemplateCode;
                            row[ "TemplateName" ] = defaultTemplate.TemplateName;
                            row[ "NotificationTypeValue" ] = ( int ) defaultTemplate.NotificationType;
                            row[ "MaxLength" ] = maxLength.ToString();
                            row[ "ActiveDisplay" ] = "Yes";
                            row[ "DefaultDisplay" ] = "System";
                            row[ "IsActive" ] = true;
                        }
                        else
                        {
                            // Fallback: show the hardcoded template type name
                            row[ "TemplateId" ] = -1;
                            row[ "CheckboxHtml" ] = "";
                            row[ "ActionHtml" ] = "";
                            row[ "TemplateCode" ] = tc.ToString();
                            row[ "TemplateName" ] = GetTemplateDisplayName( tc );
                            row[ "NotificationTypeValue" ] = ( int ) NotificationTransportEnum.Voice;
                            row[ "MaxLength" ] = maxLength.ToString();
                            row[ "ActiveDisplay" ] = "N/A";
                            row[ "DefaultDisplay" ] = "N/A";
                            row[ "IsActive" ] = false;
                        }

                        dtTemplates.Rows.Add( row );
                    }

                    // Rebinding here also refreshes the voice grid after a confirmed delete.
                    GridVoiceTemplates.DataSource = dtTemplates;
                    GridVoiceTemplates.DataBind();
                }
            }
            catch( Exception )
            {
                AddToastErrorMessage( this.Page, this.GetType(), GetSystemMessage( "ClientCustomizeSmsUpdateFailed" ) );
            }
            finally
            {
                dbConnection.CloseConnection();
            }
        }

        /// <summary>
        /// Fixed table used only for the display-only MaxLength column. The OTP passcode and
        /// activation URL codes get 128, and the push question gets 200. The three voice codes and
        /// any other code get 160.
        /// </summary>
        private int GetMaxLengthForTemplate( NotificationTemplateEnum templateCode )
        {
            // SMS templates
            switch( templateCode )
            {
                case NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeSmsOtpPasscode:
                case NotificationTemplateEnum.MobileDeviceActivationUrlSms:
                    return 128;

                case NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeSmsPushSmsQuestion:
                    return 200;

                // Voice templates
                case NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeVoiceOtpDeliveryMessageUserId:
                case NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeVoiceAuthenticationSucceeded:
                case NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeVoiceAuthenticationFailed:
                    return 160;

                default:
                    return 160;
            }
        }

        /// <summary>
        /// Looks up the length by the stored code's enum name. For example,
        /// "MobileDeviceAuthenticationChannelTypeSmsPushSmsQuestion" gives 200 and "Custom" gives
        /// 160. This TryParse overload is case-sensitive, and it also accepts numeric text.
        /// </summary>
        private int GetMaxLengthForTemplate( string templateCodeString )
        {
            // Convert string template code to enum and get max length
            if( Enum.TryParse<NotificationTemplateEnum>( templateCodeString, out var templateCode ) )
            {
                return GetMaxLengthForTemplate( templateCode );
            }
            return 160;
        }

        /// <summary>
        /// Used only for placeholder rows whose code resolved no template. Any code not listed
        /// falls back to its enum name.
        /// </summary>
        private string GetTemplateDisplayName( NotificationTemplateEnum templateCode )
        {
            // Get human-readable template name
            switch( templateCode )
            {
                case NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeSmsOtpPasscode:
                    return "Send OTP via SMS";
                case NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeSmsPushSmsQuestion:
                    return "Push Yes/No Question SMS";
                case NotificationTemplateEnum.MobileDeviceActivationUrlSms:
                    return "Device Activation SMS";
                case NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeVoiceOtpDeliveryMessageUserId:
                    return "IVR OTP Delivery Message";
                case NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeVoiceAuthenticationSucceeded:
                    return "IVR Authentication Success";
                case NotificationTemplateEnum.MobileDeviceAuthenticationChannelTypeVoiceAuthenticationFailed:
                    return "IVR Authentication Failure";
                default:
                    return templateCode.ToString();
            }
        }

        /// <summary>
        /// Handles Edit and Delete raised by the SMS grid links. The ViewState restore repeats
        /// Page_Load's, so _partnerId is set even if the event runs when Page_Load did not restore
        /// it.
        /// </summary>
        protected void scriptEventSms_Command( object sender, CommandEventArgs e )
        {
            // Restore _partnerId from ViewState (persists across postbacks)
            if( ViewState[ "PartnerId" ] != null )
            {
                _partnerId = ( int ) ViewState[ "PartnerId" ];
            }

            // The argument is the id text placed in the link by BuildGridIconActionForSms.
            string rowId = e.CommandArgument.ToString();

            if( e.CommandName.Equals( "Edit", StringComparison.OrdinalIgnoreCase ) )
            {
                // The current path and query are URL-encoded and kept as the address the edit page
                // can return to.
                string sReturnUrl = Server.UrlEncode( Request.Url.PathAndQuery );

                // Check if this is a real template (id > 0) 
                if( int.TryParse( rowId, out int templateId ) && templateId > 0 )
                {
                    // Check permission using service
                    if( !CanEditTemplate( templateId ) )
                    {
                        // A positive id the user may not edit gets a denial toast. An Edit with a
                        // non-numeric or non-positive id does nothing: no toast and no redirect.
                        string errMsg = GetSystemMessage( "NotificationTemplateSystemTemplateEditDenied" );
                        if( errMsg.IsNullOrEmpty() || errMsg.Contains( "Internal Error" ) )
                        {
                            errMsg = "System templates can only be edited by Super Administrators.";
                        }
                        AddToastErrorMessage( this.Page, this.GetType(), errMsg );
                        return;
                    }

                    // These Session keys hand the id and return address to
                    // clienteditnotificationtemplate.aspx. They are written before the redirect
                    // because a redirect with true ends the response.
                    Session[ "NotificationTemplateId" ] = templateId;
                    Session[ "NotificationReturnUrl" ] = sReturnUrl;

                    // Redirect to edit page
                    Response.Redirect( "clienteditnotificationtemplate.aspx", true );
                    return;
                }
            }
            else if( e.CommandName.Equals( "Delete", StringComparison.OrdinalIgnoreCase ) )
            {
                // Check if this is a system template - prevent deletion
                if( int.TryParse( rowId, out int templateId ) && templateId > 0 )
                {
                    // Only positive ids are checked here, with the stricter CanDeleteTemplate. A
                    // refusal stops the flow before any dialog is built.
                    if( !CanDeleteTemplate( templateId ) )
                    {
                        string errMsg = GetSystemMessage( "NotificationTemplateSystemTemplateDeleteDenied" );
                        if( errMsg.IsNullOrEmpty() || errMsg.Contains( "Internal Error" ) )
                        {
                            errMsg = "System templates cannot be deleted.";
                        }
                        AddToastErrorMessage( this.Page, this.GetType(), errMsg );
                        return;
                    }
                }

                // Records the channel and then builds the confirmation dialog. Nothing is deleted
                // until btnConfirm_Click runs.
                _currentDeleteType = "sms";
                ViewState[ "DeleteType" ] = _currentDeleteType;
                // The row id is passed as the single id. Inside DeleteTemplateItems, any surviving
                // ids from the checkbox field take precedence over it.
                DeleteSmsItems( rowId );
            }
        }

        /// <summary>
        /// Voice copy of scriptEventSms_Command. It uses the same permission checks and Session
        /// keys and sends deletes through DeleteVoiceItems.
        /// </summary>
        protected void scriptEventVoice_Command( object sender, CommandEventArgs e )
        {
            // Restore _partnerId from ViewState (persists across postbacks)
            if( ViewState[ "PartnerId" ] != null )
            {
                _partnerId = ( int ) ViewState[ "PartnerId" ];
            }

            string rowId = e.CommandArgument.ToString();

            if( e.CommandName.Equals( "Edit", StringComparison.OrdinalIgnoreCase ) )
            {
                string sReturnUrl = Server.UrlEncode( Request.Url.PathAndQuery );

                // As in the SMS handler, only a positive numeric id leads to the permission check
                // and the redirect.
                if( int.TryParse( rowId, out int templateId ) && templateId > 0 )
                {
                    if( !CanEditTemplate( templateId ) )
                    {
                        string errMsg = GetSystemMessage( "NotificationTemplateSystemTemplateEditDenied" );
                        if( errMsg.IsNullOrEmpty() || errMsg.Contains( "Internal Error" ) )
                        {
                            errMsg = "System templates can only be edited by Super Administrators.";
                        }
                        AddToastErrorMessage( this.Page, this.GetType(), errMsg );
                        return;
                    }

                    // These are the same Session keys the SMS handler uses, so the edit page gets
                    // the id the same way for both channels.
                    Session[ "NotificationTemplateId" ] = templateId;
                    Session[ "NotificationReturnUrl" ] = sReturnUrl;

                    Response.Redirect( "clienteditnotificationtemplate.aspx", true );
                    return;
                }
            }
            else if( e.CommandName.Equals( "Delete", StringComparison.OrdinalIgnoreCase ) )
            {
                // Check if this is a system template - prevent deletion
                if( int.TryParse( rowId, out int templateId ) && templateId > 0 )
                {
                    // Only positive ids are checked with the stricter CanDeleteTemplate, just as
                    // in the SMS handler.
                    if( !CanDeleteTemplate( templateId ) )
                    {
                        string errMsg = GetSystemMessage( "NotificationTemplateSystemTemplateDeleteDenied" );
                        if( errMsg.IsNullOrEmpty() || errMsg.Contains( "Internal Error" ) )
                        {
                            errMsg = "System templates cannot be deleted.";
                        }
                        AddToastErrorMessage( this.Page, this.GetType(), errMsg );
                        return;
                    }
                }

                // Marks the pending deletion as voice before the confirmation dialog is built.
                _currentDeleteType = "voice";
                ViewState[ "DeleteType" ] = _currentDeleteType;
                DeleteVoiceItems( rowId );
            }
        }

        /// <summary>
        /// Clears NotificationTemplateId so an id left from an earlier edit is not passed on. The
        /// new template is described by id=-1 and the transport's numeric value in the query
        /// string.
        /// </summary>
        protected void hplNewSmsTemplate_Click( object sender, EventArgs e )
        {
            Session[ "NotificationTemplateId" ] = null;
            Session[ "NotificationReturnUrl" ] = Server.UrlEncode( Request.Url.PathAndQuery );
            Response.Redirect( $"clienteditnotificationtemplate.aspx?id=-1&type={( int ) NotificationTransportEnum.SMS}", true );
        }

        /// <summary>
        /// Same as the SMS version but with the Voice transport. Both Session values are written
        /// before the ending redirect.
        /// </summary>
        protected void hplNewVoiceTemplate_Click( object sender, EventArgs e )
        {
            Session[ "NotificationReturnUrl" ] = Server.UrlEncode( Request.Url.PathAndQuery );
            Session[ "NotificationTemplateId" ] = null;
            Response.Redirect( $"clienteditnotificationtemplate.aspx?id=-1&type={( int ) NotificationTransportEnum.Voice}", true );
        }

        /// <summary>
        /// No single id is passed, so only ids in the checkbox field count. If there are none,
        /// DeleteTemplateItems shows a "no items checked" toast instead of the dialog.
        /// </summary>
        protected void hplDeleteSmsSelected_Click( object sender, EventArgs e )
        {
            _currentDeleteType = "sms";
            ViewState[ "DeleteType" ] = _currentDeleteType;
            DeleteSmsItems();
        }

        /// <summary>
        /// Voice copy of the Delete Selected flow, reading hdnCheckedVoiceIds.
        /// </summary>
        protected void hplDeleteVoiceSelected_Click( object sender, EventArgs e )
        {
            _currentDeleteType = "voice";
            ViewState[ "DeleteType" ] = _currentDeleteType;
            DeleteVoiceItems();
        }

        /// <summary>
        /// Second step of a delete. It reads the lists stored by DeleteTemplateItems and removes
        /// them from Session at once, so a repeated confirm finds nothing pending.
        /// </summary>
        protected void btnConfirm_Click( object sender, EventArgs e )
        {
            ArrayList aDeletedIds = ( ArrayList ) Session[ "DeletedTemplateIds" ];
            ArrayList auditData = ( ArrayList ) Session[ "DeleteTemplateAudit" ];
            // Read from ViewState as recorded when the flow started.
            var deleteType = ViewState[ "DeleteType" ]?.ToString();
            Session.Remove( "DeletedTemplateIds" );
            Session.Remove( "DeleteTemplateAudit" );

            // Clear checkboxes
            hdnCheckedSmsIds.Value = string.Empty;
            // Both checkbox fields are cleared whichever channel was deleted.
            hdnCheckedVoiceIds.Value = string.Empty;

            // Nothing pending: both grids are reloaded and the method returns without a toast.
            if( aDeletedIds == null || aDeletedIds.Count == 0 )
            {
                LoadSmsTemplatesGrid();
                LoadVoiceTemplatesGrid();
                return;
            }

            // Fetch template codes for audit logging BEFORE deleting
            Connection dbConnection = new Connection();
            try
            {
                if( dbConnection.Connect( false ) )
                {
                    dbConnection.OpenConnection();

                    // Delete templates using the service with audit logging
                    bool allDeleted = true;
                    // Position in aDeletedIds. The display names stored by DeleteTemplateItems are
                    // looked up at the same position.
                    int itemIndex = 0;

                    foreach( object oId in aDeletedIds )
                    {
                        // Entries are strings. Non-numeric or non-positive entries are skipped,
                        // but itemIndex still advances so the name list stays aligned. With ids
                        // ["12","x","15"] and names [A,B,C], 12 is audited as A and 15 as C.
                        if( int.TryParse( oId.ToString(), out int templateId ) && templateId > 0 )
                        {
                            // Look up the template code; the display name comes from the audit list built for the dialog
                            string templateCode = _templateService.GetTemplate( dbConnection, templateId )?.TemplateCode ?? templateId.ToString();
                            // The name comes from the audit list at the same position. If that is
                            // missing, the code is used, and the code itself falls back to the
                            // numeric id when the template lookup returns null.
                            string templateName = ( auditData != null && itemIndex < auditData.Count )
                                                    ? auditData[ itemIndex ]?.ToString() ?? templateCode
                                                    : templateCode;

                            // Each template is deleted and audited on its own. A success is logged
                            // as informational and a failure as critical, with the service's last
                            // error. One failure does not stop the loop.
                            bool success = _templateService.DeleteTemplate( dbConnection, templateId );
                            WriteModifiedObjectAuditRecord( dbConnection, _partnerId,
                                success ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                success ? AuditSeverity.Informational : AuditSeverity.Critical,
                                AuditObjectType.NotificationTemplate,
                                AuditObjectAction.Delete,
                                templateCode,
                                success ? "Template deleted: " + templateName
                                    : "Failed to delete template: " + templateName + ". " + _templateService.GetLastError() );
                            // Any single failure turns the batch toast into an error. Deletes that
                            // already succeeded stay done.
                            if( !success )
                            {
                                allDeleted = false;
                            }
                        }
                        itemIndex++;
                    }

                    // One toast covers the whole batch. It reports success only when every
                    // attempted delete succeeded, which includes a batch where every entry was
                    // skipped.
                    if( allDeleted )
                    {
                        string successMsg = GetSystemMessage( "frmTitleClientSettingsCustomize_aspxMsgTemplateDeleteSucceeded" );
                        AddToastSuccessMessage( this.Page, this.GetType(), successMsg );
                    }
                    else
                    {
                        string errorMsg = GetSystemMessage( "frmTitleClientSettingsCustomize_aspxMsgTemplateDeleteFailed" );
                        AddToastErrorMessage( this.Page, this.GetType(), errorMsg );
                    }

                    // Reload grids
                    LoadSmsTemplatesGrid();
                    // Both grids are rebuilt so deleted rows disappear and their codes fall back
                    // to default rows.
                    LoadVoiceTemplatesGrid();
                }
            }
            catch( Exception )
            {
                // An exception mid-loop leaves the earlier deletes in place and skips the grid
                // reload.
                string errorMsg = GetSystemMessage( "frmTitleClientSettingsCustomize_aspxMsgTemplateDeleteFailed" );
                AddToastErrorMessage( this.Page, this.GetType(), errorMsg );
            }
            finally
            {
                dbConnection.CloseConnection();
            }
        }

        /// <summary>
        /// Binds the SMS grid and its checkbox field to the shared flow. Callers pass the grid
        /// row's id text as the optional argument.
        /// </summary>
        private void DeleteSmsItems( string singleTemplateCode = null )
        {
            DeleteTemplateItems( GridSmsTemplates, hdnCheckedSmsIds.Value, singleTemplateCode, "SMS templates" );
        }

        /// <summary>
        /// Binds the voice grid and its checkbox field to the shared flow.
        /// </summary>
        private void DeleteVoiceItems( string singleTemplateCode = null )
        {
            DeleteTemplateItems( GridVoiceTemplates, hdnCheckedVoiceIds.Value, singleTemplateCode, "voice templates" );
        }

        /// <summary>
        /// First step of a delete. It gathers ids from the checkbox field or the single row, keeps
        /// those CanDeleteTemplate allows, and builds HTML naming them. The ids and names go into
        /// Session and the dialog opens, and btnConfirm_Click performs the deletion.
        /// </summary>
        private void DeleteTemplateItems( EO.Web.Grid grid, string checkedIdsValue, string singleTemplateCode, string templateTypeName )
        {
            List<string> checkedIds = new List<string>();

            // The field is split on commas and blanks are dropped. For example, " 12, ,15" yields
            // ["12","15"].
            if( !checkedIdsValue.IsNullOrEmpty() )
            {
                string[] ids = checkedIdsValue.Split( ',' );
                foreach( string id in ids )
                {
                    string trimmedId = id.Trim();
                    if( trimmedId.Length > 0 )
                    {
                        checkedIds.Add( trimmedId );
                    }
                }
            }

            // Also handle single delete from grid link
            if( checkedIds.Count == 0 && singleTemplateCode.IsNullOrEmpty() )
            {
                // With neither checked ids nor a single id, the method toasts and returns without
                // opening the dialog. Any Session lists from an earlier attempt are left as they
                // were.
                AddToastErrorMessage( this.Page, this.GetType(), GetSystemMessage( "frmTitleAudit_aspxMsgNoItemsChecked" ) );
                return;
            }

            // Build list of database IDs and template names for confirmation
            ArrayList aDeleteIds = new ArrayList();
            ArrayList aDeleteCodes = new ArrayList();
            // %1 becomes the type name passed by the caller, for example "SMS templates".
            var confirmationText = GetSystemMessage( "DeleteConfirmationMessage" );
            if( !confirmationText.IsNullOrEmpty() && !confirmationText.Contains( "Internal Error" ) )
            {
                // Replace %1 with template type name
                confirmationText = confirmationText.Replace( "%1", templateTypeName );
            }
            else
            {
                confirmationText = "Are you sure you want to reset these " + templateTypeName + " to defaults?";
            }
            // The message is HTML with <br/> breaks, and it is put into lblMessage as markup.
            var sb = new System.Text.StringBuilder( confirmationText ).Append( "<br/><br/>" );
            int displayedCount = 0;
            // Counts every checked id, including ones rejected below, so the overflow count is
            // based on what was checked.
            int totalMatched = checkedIds.Count;

            // For multi-select, iterate through all grid items and match by key (database Id)
            foreach( string id in checkedIds )
            {
                // Ids that fail to parse, are not positive, or fail CanDeleteTemplate are dropped
                // without notice. Each check opens its own connection, so there is one database
                // round trip per id.
                if( int.TryParse( id, out int templateId ) && templateId > 0 && CanDeleteTemplate( templateId ) )
                {
                    displayedCount++;
                    // The id joins the delete list before the grid lookup. A name is added only
                    // when a grid item with a matching Key is found.
                    aDeleteIds.Add( id );

                    // Find the grid item that has this Id as its key
                    foreach( EO.Web.GridItem item in grid.Items )
                    {
                        // Keys are compared as strings with the id text from the checkbox field.
                        if( item.Key?.ToString() == id )
                        {
                            // Cells 3 and 2 are the name and type columns set up in the grid
                            // header methods.
                            string templateName = item.Cells[ 3 ].Value?.ToString() ?? "";
                            string templateType = item.Cells[ 2 ].Value?.ToString() ?? "";
                            string displayName = templateName + " (" + templateType + ")";
                            aDeleteCodes.Add( displayName );

                            // The first ten names are listed. The eleventh adds one overflow line,
                            // and later ones go only into the lists. With 14 checked and all
                            // deletable, 10 names appear and then "...and 4 more".
                            if( displayedCount <= 10 )
                            {
                                sb.Append( displayName ).Append( "<br/>" );
                            }
                            else if( displayedCount == 11 )
                            {
                                var overflowMsg = GetSystemMessage( "ConfirmationOverflowMessage" );
                                if( !overflowMsg.IsNullOrEmpty() && !overflowMsg.Contains( "Internal Error" ) )
                                {
                                    // %1 becomes the number beyond the first ten, counted from
                                    // totalMatched.
                                    overflowMsg = overflowMsg.Replace( "%1", ( totalMatched - 10 ).ToString() );
                                }
                                else
                                {
                                    overflowMsg = string.Format( "...and {0} more", totalMatched - 10 );
                                }
                                sb.Append( overflowMsg ).Append( "<br/>" );
                            }
                            // Stops at the first item with this key, so each id adds at most one
                            // name.
                            break;
                        }
                    }
                }
            }

            // Fallback for single delete from grid link (not checkbox selection)
            if( aDeleteIds.Count == 0 && !singleTemplateCode.IsNullOrEmpty() )
            {
                // Find the grid item with this code to get the display name
                foreach( EO.Web.GridItem item in grid.Items )
                {
                    // Used only when no checked id survived. The single id is added even if no
                    // grid item matches it, in which case no name is shown or stored.
                    if( item.Key?.ToString() == singleTemplateCode )
                    {
                        string templateName = item.Cells[ 3 ].Value?.ToString() ?? "";
                        string templateType = item.Cells[ 2 ].Value?.ToString() ?? "";
                        string displayName = templateName + " (" + templateType + ")";
                        sb.Append( displayName ).Append( "<br/>" );
                        aDeleteCodes.Add( displayName );
                        break;
                    }
                }
                aDeleteIds.Add( singleTemplateCode );
            }

            // An empty list hides the confirm button and replaces the whole message with a "none
            // selected" text. The dialog still opens, but without a confirm button.
            if( aDeleteIds.Count == 0 )
            {
                btnConfirm.Visible = false;
                var noItemsMsg = GetSystemMessage( "DeleteNoItemsSelected" );
                if( !noItemsMsg.IsNullOrEmpty() && !noItemsMsg.Contains( "Internal Error" ) )
                {
                    noItemsMsg = noItemsMsg.Replace( "%1", templateTypeName );
                }
                else
                {
                    noItemsMsg = "No " + templateTypeName + " selected.";
                }
                sb = new System.Text.StringBuilder( noItemsMsg );
            }
            else
            {
                btnConfirm.Visible = true;
            }

            // The lists are stored even when empty. btnConfirm_Click treats an empty or missing
            // list as nothing to delete.
            Session[ "DeletedTemplateIds" ] = aDeleteIds;
            Session[ "DeleteTemplateAudit" ] = aDeleteCodes;

            // Clear checkboxes after delete
            hdnCheckedSmsIds.Value = string.Empty;
            // Both fields are cleared regardless of channel, so the next request starts with no
            // selection.
            hdnCheckedVoiceIds.Value = string.Empty;

            lblMessage.Text = sb.ToString();
            // Only shows the dialog on this response. Deletion waits for btnConfirm_Click, which
            // reads the Session lists written above.
            Dialog1.InitialState = EO.Web.DialogState.Visible;
        }

        #endregion

        #region Provider Settings

        /// <summary>
        /// Reads the partner afresh, copies the form values onto it, and saves it. Both a
        /// successful and a failed save are audited. Early returns skip the trailing SetPageTitle,
        /// but Page_Load has already run it on this request.
        /// </summary>
        protected void btnAction_Click( object sender, EventArgs e )
        {
            Connection dbConnection = new Connection();
            InterfacePartner dbPartner = new InterfacePartner();
            try
            {
                if( dbConnection.Connect( false ) )
                {
                    dbConnection.OpenConnection();

                    TablePartner tablePartner = dbPartner.GetPartner( dbConnection, _partnerId );
                    // A missing partner gets a toast and no audit record.
                    if( tablePartner == null )
                    {
                        AddToastErrorMessage( this.Page, this.GetType(), GetSystemMessage( "ClientCustomizeSmsUpdateFailed" ) );
                        return;
                    }

                    // False means the Twilio phone number was rejected. GetProviderControls has
                    // already shown the error, so nothing is saved.
                    if( !GetProviderControls( tablePartner ) )
                    {
                        return;
                    }

                    // The audited object is named as the partner name plus " SMS Provider
                    // settings". On failure, the partner interface's last error goes into the
                    // record.
                    if( dbPartner.UpdatePartner( dbConnection, tablePartner ) )
                    {
                        AddToastSuccessMessage( this.Page, this.GetType(), GetSystemMessage( "ClientCustomizeSmsUpdateSucceeded" ) );
                        WriteModifiedObjectAuditRecord( dbConnection, _partnerId, AuditResultCode.Success, AuditSeverity.Informational,
                                                AuditObjectType.Partner, AuditObjectAction.Update, tablePartner.PartnerName + " SMS Provider settings", string.Empty );
                    }
                    else
                    {
                        AddToastErrorMessage( this.Page, this.GetType(), GetSystemMessage( "ClientCustomizeSmsUpdateFailed" ) );
                        WriteModifiedObjectAuditRecord( dbConnection, _partnerId, AuditResultCode.DatabaseError, AuditSeverity.Critical,
                                                AuditObjectType.Partner, AuditObjectAction.Update, tablePartner.PartnerName + " SMS Provider settings", dbPartner.GetLastError() );
                    }
                }
                else
                {
                    // Unlike the loaders, the save path reports a failed Connect to the user.
                    AddToastErrorMessage( this.Page, this.GetType(), GetSystemMessage( "ClientCustomizeSmsUpdateFailed" ) );
                }
            }
            catch( Exception )
            {
                AddToastErrorMessage( this.Page, this.GetType(), GetSystemMessage( "ClientCustomizeSmsUpdateFailed" ) );
            }
            finally
            {
                dbConnection.CloseConnection();
            }

            // Runs the title setup again after the save attempt.
            SetPageTitle();
        }

        protected void btnAction_Close( object sender, EventArgs e )
        {
            // Returns to the client detail page for the same partner. Passing false lets the rest
            // of the page lifecycle run instead of ending the response at once.
            Response.Redirect( $"clientdetail.aspx?Id={_partnerId}", false );
        }

        protected void ddlSMSProvider_SelectedIndexChanged( object sender, EventArgs e )
        {
            try
            {
                // Shows or hides the provider fields for the newly selected provider. Any
                // exception is discarded, leaving the controls as they were.
                SetPhoneProviderSettings( ddlSMSProvider.SelectedValue );
            }
            catch
            {
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Copies the form onto the partner record. It returns false only when Twilio is selected
        /// and the phone number does not parse.
        /// </summary>
        private bool GetProviderControls( TablePartner partner )
        {
            try
            {
                // A selection that cannot be converted stores -1.
                partner.SMSGatewayProvider = ddlSMSProvider.SelectedValue.ToInt16();
            }
            catch( Exception )
            {
                partner.SMSGatewayProvider = -1;
            }

            // Text beginning with "*" is taken as not re-entered and leaves the stored username
            // unchanged. The same rule applies to the password below.
            if( !tbxSMSServerLoginName.Text.StartsWith( "*" ) )
            {
                partner.SMSGatewayUsername = tbxSMSServerLoginName.Text;
            }

            if( !tbxSMSServerLoginPassword.Text.StartsWith( "*" ) )
            {
                partner.SMSGatewayPassword = tbxSMSServerLoginPassword.Text;
            }

            int? iSmsProvider = partner.SMSGatewayProvider;

            // Cellit stores the specific field. Providers other than Cellit and Twilio leave both
            // specific fields as they were.
            if( iSmsProvider == ( int ) SyleLioClassLib.Enums.SmsMessageProvider.Cellit )
            {
                partner.SMSGatewayProviderSpecific1 = tbxSMSServerSpecific1.Text;
            }
            else if( iSmsProvider == ( int ) SyleLioClassLib.Enums.SmsMessageProvider.Twilio )
            {
                // The number is parsed with the "US" region. A non-null errorMessage means
                // failure. On success the number is stored in Specific2 in E.164 form.
                var (phoneStd, errorMessage, errorParam) = PhoneNumber.TryCreate( tbxCellPhone.Text, "US" );
                if( errorMessage != null )
                {
                    // The red label color lasts only for this response, because Page_Load sets it
                    // back to black on the next postback.
                    lblSMSServerSpecific1.ForeColor = System.Drawing.Color.Red;
                    DisplayFormErrorMsg( GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxMsgInvalidCellPhone" ),
                                         System.Drawing.Color.Red, null, false );
                    return false;
                }
                partner.SMSGatewayProviderSpecific2 = phoneStd.E164;
            }

            return true;
        }

        /// <summary>
        /// Fills the provider controls from the partner record. This includes the dropdown, the
        /// field visibility for the chosen provider, masked credentials and one provider-specific
        /// field.
        /// </summary>
        private void SetProviderControls( TablePartner partner )
        {
            string startupValue;
            if( partner.SMSGatewayProvider == null )
            {
                // No provider stored: "-1" is selected, and SetPhoneProviderSettings treats it as
                // unknown and hides the credential fields.
                startupValue = "-1";
            }
            else
            {
                startupValue = partner.SMSGatewayProvider.ToString();
            }

            DropDownListExtensions.PopulateSmsServerProvider( ddlSMSProvider, startupValue );
            SetPhoneProviderSettings( startupValue );

            if( !partner.SMSGatewayUsername.IsNullOrEmpty() )
            {
                // Mask receives a third of the length, using integer division. A 12-character
                // value passes 4, and a 2-character value passes 0.
                tbxSMSServerLoginName.Text = partner.SMSGatewayUsername.Mask( partner.SMSGatewayUsername.Length / 3 );
            }

            if( !partner.SMSGatewayPassword.IsNullOrEmpty() )
            {
                tbxSMSServerLoginPassword.Text = partner.SMSGatewayPassword.Mask( partner.SMSGatewayPassword.Length / 3 );
            }

            // The specific field is shown only for Cellit. Otherwise a stored Specific2 goes into
            // the phone box, even for a Cellit partner whose Specific1 is empty, although that box
            // is hidden for Cellit.
            if( partner.SMSGatewayProvider == ( int ) SyleLioClassLib.Enums.SmsMessageProvider.Cellit
                && !partner.SMSGatewayProviderSpecific1.IsNullOrEmpty() )
            {
                tbxSMSServerSpecific1.Text = partner.SMSGatewayProviderSpecific1;
            }
            else if( !partner.SMSGatewayProviderSpecific2.IsNullOrEmpty() )
            {
                tbxCellPhone.Text = partner.SMSGatewayProviderSpecific2;
            }
        }

        /// <summary>
        /// Has no catch block. A database exception propagates after the finally block closes the
        /// connection.
        /// </summary>
        private void SetPageTitle()
        {
            Connection dbConnection = new Connection();
            InterfacePartner dbPartner = new InterfacePartner();
            try
            {
                if( dbConnection.Connect( false ) )
                {
                    dbConnection.OpenConnection();
                    TablePartner tablePartner = dbPartner.GetPartner( dbConnection, _partnerId );
                    if( tablePartner != null )
                    {
                        // The partner name replaces %1 only for super admins; client admins get it
                        // removed. If the connection or the partner lookup fails, the header keeps
                        // its earlier text.
                        lblPageHeader.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspx" )
                                                .Replace( "%1",
                                                          !SyleLioUserRoleUtility.IsUserSuperAdmin( m_ospSession.CurrentUser )
                                                              ? string.Empty : tablePartner.PartnerName );
                    }
                }
            }
            finally
            {
                dbConnection.CloseConnection();
            }

            // The browser title never includes the partner name.
            Title = GetSystemMessage( "frmTitlePrefix" )
                    + " :: "
                    + GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspx" )
                        .Replace( "%1", string.Empty );

            btnClose.Text = GetSystemMessage( "GEN_ButtonClose" );
            btnAction.Text = GetSystemMessage( "GEN_ButtonUpdate" );

            btlSave.Text = GetSystemMessage( "GEN_ButtonUpdate" );
            btlClose.Text = GetSystemMessage( "GEN_ButtonClose" );
        }

        /// <summary>
        /// Sets the labels and visibility of the credential fields for a provider id given as text.
        /// Text that cannot be converted leaves the type at -1, and all fields are hidden.
        /// </summary>
        private void SetPhoneProviderSettings( string providerId )
        {
            int type = -1;

            try
            {
                type = providerId.ToInt32();
            }
            catch
            {
            }

            // Cellit shows the login fields and the specific text box, and hides the phone box.
            if( type == ( int ) SyleLioClassLib.Enums.SmsMessageProvider.Cellit )
            {
                tbxCellPhone.Visible = false;
                tbxSMSServerSpecific1.Visible = true;
                lblSMSServerLoginName.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelSMSServerLoginName" );
                lblSMSServerLoginPassword.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelSMSServerLoginPassword" );
                lblSMSServerSpecific1.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelSMSServerProviderSpecific1CellTrust" );

                lblSMSServerLoginName.Visible = true;
                lblSMSServerLoginPassword.Visible = true;
                lblSMSServerSpecific1.Visible = true;
                tbxSMSServerLoginName.Visible = true;
                tbxSMSServerLoginPassword.Visible = true;
            }
            else if( type == ( int ) SyleLioClassLib.Enums.SmsMessageProvider.Twilio )
            {
                // Twilio reuses the login labels for the SID and auth token. It shows the phone
                // box in place of the specific box, and lblSMSServerSpecific1 labels the phone
                // box.
                tbxCellPhone.Visible = true;
                tbxSMSServerSpecific1.Visible = false;
                lblSMSServerLoginName.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelSMSTwilioSID" );
                lblSMSServerLoginPassword.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelSMSTwilioAuthToken" );
                lblSMSServerSpecific1.Text = GetSystemMessage( "frmTitleClientSettingsCustomizeSMS_aspxLabelSMSServerProviderSpecific1Twilio" );

                lblSMSServerLoginName.Visible = true;
                lblSMSServerLoginPassword.Visible = true;
                lblSMSServerSpecific1.Visible = true;
                tbxSMSServerLoginName.Visible = true;
                tbxSMSServerLoginPassword.Visible = true;
            }
            else
            {
                // Any other provider hides every credential field and label. The dropdown itself
                // stays visible.
                tbxCellPhone.Visible = false;
                tbxSMSServerLoginName.Visible = false;
                tbxSMSServerLoginPassword.Visible = false;
                lblSMSServerLoginName.Visible = false;
                lblSMSServerLoginPassword.Visible = false;
                tbxSMSServerSpecific1.Visible = false;
                lblSMSServerSpecific1.Visible = false;
            }
        }

        /// <summary>
        /// Returns true only for a template that exists and that this user may edit. A failed
        /// connection, a missing template or an exception all return false.
        /// </summary>
        private bool CanEditTemplate( int templateId )
        {
            Connection dbConnection = new Connection();
            try
            {
                if( dbConnection.Connect( false ) )
                {
                    dbConnection.OpenConnection();
                    var template = _templateService.GetTemplate( dbConnection, templateId );
                    if( template == null )
                    {
                        return false;
                    }
                    // Allow editing if: partner-specific (not system) OR user is super admin
                    if( !template.PartnerId.HasValue || template.IsSystemTemplate )
                    {
                        // A template with no partner, or one flagged as a system template, is
                        // editable only by super admins.
                        return SyleLioUserRoleUtility.IsUserSuperAdmin( m_ospSession.CurrentUser );
                    }
                    // Cannot edit: templates belonging to another partner
                    if( template.PartnerId.Value != _partnerId )
                    {
                        // A partner-specific template of another partner is refused even for super
                        // admins. For example, with _partnerId 7, a template of partner 9 gives
                        // false.
                        return false;
                    }
                    return true;
                }
            }
            catch( Exception )
            {
                return false;
            }
            finally
            {
                dbConnection.CloseConnection();
            }
            // Reached only when Connect returns false.
            return false;
        }

        /// <summary>
        /// Checks if the current user can DELETE a template (stricter than CanEditTemplate).
        /// Returns FALSE for system-wide templates (PartnerId == null) and for templates flagged as system templates.
        /// </summary>
        private bool CanDeleteTemplate( int templateId )
        {
            // Unlike CanEditTemplate, no role can get past the system-template rule. For example,
            // with _partnerId 7, a non-system template of partner 7 gives true, and one of partner
            // 9 gives false. It is called once per checked id in DeleteTemplateItems and once per
            // row link in the command handlers.
            Connection dbConnection = new Connection();
            try
            {
                if( dbConnection.Connect( false ) )
                {
                    dbConnection.OpenConnection();
                    var template = _templateService.GetTemplate( dbConnection, templateId );
                    if( template == null )
                    {
                        return false;
                    }
                    // Cannot delete: system templates (partner IS NULL) or is_system_template flag set
                    if( !template.PartnerId.HasValue || template.IsSystemTemplate )
                    {
                        return false;
                    }
                    // Cannot delete: templates belonging to another partner
                    if( template.PartnerId.Value != _partnerId )
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch( Exception )
            {
                // Any exception, including from the connection, counts as not deletable.
                return false;
            }
            finally
            {
                dbConnection.CloseConnection();
            }
            return false;
        }

        #endregion
    }
}
