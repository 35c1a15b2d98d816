/*
 * Handles device activation by activation id. First load reads the id from the DeviceId or tokenid
 * query string and pre-checks it. btnAction_Click checks the optional reCAPTCHA and the device,
 * then either provisions a QR code and shows the OTP step for authenticator tokens, or prepares
 * FIDO enrolment and stores ActivateTokenSessionState in Session for Fido2 keys. btnVerify_Click
 * looks the device up again from the id field and validates the entered OTP. Failure counters
 * survive postbacks in ViewState, and CreateFidoServerSessionToken only yields a token after
 * SetTokenTypeLinks has stored the session state.
 */
using System;
using Newtonsoft.Json;
using System.Net;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Web.Services;

namespace VelraVio
{
    public partial class Activate : spCommonPage
    {
        /// <summary>
        /// Passes the configured reCAPTCHA site key through to the page, read from configuration on
        /// every access.
        /// </summary>
        public string RecaptchaPublicKey
        {
            get { return SyleLioConfiguration.RecaptchaPublicKey; }
        }

        /// <summary>
        /// Set by SetTokenTypeLinks: true for Fido2 security keys, false for authenticator tokens.
        /// It is not kept in ViewState, so on each new request it starts as false until set again.
        /// </summary>
        public Boolean ShowFidoApps;
        /// <summary>
        /// Holds the device's OTPType for Fido2 devices, copied in SetTokenTypeLinks. It stays 0 on
        /// requests where that branch does not run.
        /// </summary>
        public int FidoTokenType;

        /// <summary>
        /// Both counters start at 1 and are restored from ViewState on postback. A failure
        /// increments the counter and writes it back. The handlers refuse when a value is above 5,
        /// so five failures take it from 1 to 6 and the sixth attempt is blocked.
        /// </summary>
        private int _numberOfOtpValidations = 1;
        private int _numberOfActivationAttempts = 1;

        /// <summary>
        /// Re-evaluated from configuration on each access; nothing in this class caches the result.
        /// </summary>
        public bool FidoPasswordlessEnabled
        {
            get { return SyleLioConfiguration.FidoPasswordlessEnabled(); }
        }

        public bool FidoSecondFactorEnabled
        {
            get { return SyleLioConfiguration.FidoSecondFactorEnabled(); }
        }

        /// <summary>
        /// Setup differs between the first GET and postbacks: labels, placeholders and query-string
        /// handling run once, and ViewState keeps them afterwards.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                lblOtp.Text = GetSystemMessage("frmTitleActivate_aspxLabelVerifyOtp");
                lblDeviceActivationId.Text = GetSystemMessage("frmTitleActivate_aspxLabelDeviceId");
                lblDeviceActivationId.ToolTip = GetSystemMessage("frmTitleActivate_aspxToolTipDeviceId");
                lblAccountName.Text = GetSystemMessage("frmTitleActivate_aspxLabelAccountName");
                lblAccountName.ToolTip = GetSystemMessage("frmTitleActivate_aspxToolTipAccountName");
                lblDeviceType.Text = GetSystemMessage("frmTitleActivate_aspxTokenActivateType");

                // Optional rows stay hidden until a device type is known. SetTokenTypeLinks
                // reveals the ones that apply.
                trShowMobileLinks.Visible = false;
                trShowDeviceType.Visible = false;
                trShowAccountName.Visible = false;

                tbxDeviceActivationId.Attributes.Add("placeholder", "Enter code xxxxx-yyyyy-zzzzz");
                tbxAccountName.Attributes.Add("placeholder", "Token name");
                tbxOtp.Attributes.Add("placeholder", "Enter OTP");

                // May hit the database when the URL carries a device id, in order to validate it
                // before the user clicks anything.
                SetControls();
            }
            else
            {
                // CheckControls turns these labels red on error, and label colour persists across
                // postbacks, so it is reset before the click handlers run again.
                lblDeviceActivationId.ForeColor = System.Drawing.Color.Black;
                lblAccountName.ForeColor = System.Drawing.Color.Black;
                // The key is absent until the first failure has been recorded, so the field keeps
                // its default of 1.
                if (ViewState["CountofOtpValidations"] != null)
                {
                    _numberOfOtpValidations = (int)ViewState["CountofOtpValidations"];
                }

                if (ViewState["CountofActivationAttempts"] != null)
                {
                    _numberOfActivationAttempts = (int)ViewState["CountofActivationAttempts"];
                }
            }
            // Runs on every request, before any click handler. Handlers that return early
            // therefore still leave the titles and button texts set.
            SetPageTitle();
        }

        /// <summary>
        /// Checks the attempt limit first. CheckControls then validates the captcha and device, the
        /// partner is loaded, and the handler branches on device type to provision a QR code or
        /// prepare FIDO enrolment.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            // The limit is checked before any database connection is opened.
            if (_numberOfActivationAttempts > 5)
            {
                DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleActivate_aspxMsgTooManyActivations"), System.Drawing.Color.Red);
                return;
            }
            else
            {
                Connection conn = new Connection();
                try
                {
                    // When Connect reports failure, the connection's last error is shown instead
                    // of running any checks.
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();

                        // Returns null after CheckControls has already displayed its own messages,
                        // and that case counts as a failed activation attempt.
                        TableDevice device = CheckControls(conn);

                        if (device != null)
                        {
                            tbxDeviceActivationId.Enabled = false;
                            // The API object carries the caller's IP data and the admin request
                            // flag into the provisioning call below.
                            AuthServerApi authApi = new AuthServerApi { AdminAuthRequest = true, IpAddressData = GetIpAddressData() };
                            InterfacePartner interfacePartner = new InterfacePartner();
                            // If PartnerId has no value, the int cast throws, and the catch block
                            // below shows the exception message.
                            TablePartner partner = interfacePartner.GetPartner(conn, (int)device.PartnerId);
                            if (partner != null)
                            {
                                tbxAccountName.Enabled = false;
                                trShowCapcha.Visible = false;

                                switch (device.DeviceType)
                                {
                                    case (short)DeviceTypesEnum.AuthenticatorMobileToken:
                                    case (short)DeviceTypesEnum.AuthenticatorSoftToken:
                                        // see if custom QR code is being used
                                        string url = (WebUtil.UseCustomChartBarCode()) ? SyleLioConfiguration.CustomChartUrl : string.Empty;
                                        bool useGoogleBarCode = WebUtil.UseGoogleBarCode();
                                        // The returned string is used directly as an image URL
                                        // when useGoogleBarCode is set; otherwise it is passed to
                                        // WebUtil.RenderQrCode to render into the image control.
                                        string barCode = authApi.ProvisionGoogleDeviceQR(conn, partner, null, tbxDeviceActivationId.Text, string.Empty, tbxAccountName.Text, useGoogleBarCode, url, false, true);
                                        // Success, Reprovisioned and Provisioned all count as
                                        // success. Any other code shows the API's message and
                                        // stops before the verify row is revealed.
                                        if ((authApi.ErrorCode != AuditResultCode.Success) &&
                                            (authApi.ErrorCode != AuditResultCode.Reprovisioned) &&
                                            (authApi.ErrorCode != AuditResultCode.Provisioned))
                                        {
                                            DisplayLocalFormErrorMsg(authApi.ErrorMsg, System.Drawing.Color.Red);
                                            return;
                                        }
                                        else
                                        {
                                            // An empty barcode only skips the image and its hint.
                                            // The OTP step is still revealed below.
                                            if (!barCode.IsNullOrEmpty())
                                            {
                                                ImgQRCode.Visible = true;
                                                if (useGoogleBarCode)
                                                {
                                                    ImgQRCode.ImageUrl = barCode;
                                                }
                                                else
                                                {
                                                    WebUtil.RenderQrCode(ImgQRCode, barCode);
                                                }
                                                DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleActivate_aspxLabelQRCodeLink"), System.Drawing.Color.Green);
                                            }
                                            // SetTokenTypeLinks makes btnAction visible for
                                            // authenticator tokens, so it must run before the next
                                            // line hides the button again.
                                            SetTokenTypeLinks(device);
                                            btnAction.Visible = false;
                                            btnVerify.Visible = true;

                                            trVerifyOtp.Visible = true;
                                        }
                                        tbxDeviceActivationId.Enabled = false; //don't allow them to change it so that we can continue with their setup
                                        trShowMobileLinks.Visible = true;
                                        break;

                                    // Fido2 keys are not provisioned here. SetTokenTypeLinks sets
                                    // the enrol button text and stores the session state used by
                                    // CreateFidoServerSessionToken.
                                    case (short)DeviceTypesEnum.Fido2SecurityKey:
                                        SetTokenTypeLinks(device);
                                        break;

                                    // Returning early skips the trailing SetPageTitle. Page_Load
                                    // has already set the titles in this request.
                                    default:
                                        // not supported
                                        return;
                                }
                            }
                            else
                            {
                                // could not retrieve the partner record
                                DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleActivate_aspxMsgInvalidDeviceId"), System.Drawing.Color.Red);
                                return;
                            }
                        }
                        else
                        {
                            // Only failures reported by CheckControls are counted. A missing
                            // partner or a provisioning error does not raise the counter.
                            _numberOfActivationAttempts++;
                            ViewState["CountofActivationAttempts"] = _numberOfActivationAttempts;
                            return;
                        }
                    }
                    else
                    {
                        DisplayLocalFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red);
                    }
                }
                catch (Exception ex)
                {
                    DisplayLocalFormErrorMsg(ex.Message, System.Drawing.Color.Red);
                }
                finally
                {
                    // The finally block also runs on each early return inside the try, so the
                    // connection is closed on every path past Connect.
                    conn.CloseConnection();
                }
            }
            // Reached only on paths that did not return early.
            SetPageTitle();
        }

        /// <summary>
        /// No device is kept between postbacks, so it is looked up again from the id field. The OTP
        /// is then validated against the device's partner and printed serial number.
        /// </summary>
        protected void btnVerify_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();
            if (_numberOfOtpValidations > 5)
            {
                DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleActivate_aspxMsgTooManyVerifications"), System.Drawing.Color.Red);
                return;
            }
            else
            {
                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                        // Uses the same lookup as GetDeviceInfo, with -1 as the second argument.
                        TableDevice device = new InterfaceDevice().FindDeviceByUniqueIdentifier(conn, -1, tbxDeviceActivationId.Text);
                        if (device == null)
                        {
                            DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleActivate_aspxMsgInvalidDeviceId"), System.Drawing.Color.Red);
                            return;
                        }

                        // A device without a partner cannot be validated, so the message is shown
                        // without counting an attempt.
                        if (!device.PartnerId.HasValue)
                        {
                            DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgDeviceNotAssignedToClient"), System.Drawing.Color.Red);
                        }
                        else
                        {
                            InterfacePartner interfacePartner = new InterfacePartner();
                            TablePartner partner = interfacePartner.GetPartner(conn, (int)device.PartnerId);

                            if (partner != null)
                            {
                                AuthServerApi authApi = new AuthServerApi { AdminAuthRequest = true, IpAddressData = GetIpAddressData() };
                                // On success the whole field table is hidden, leaving only the
                                // green completion message.
                                if (authApi.ValidateOtp(conn, partner, string.Empty, tbxOtp.Text, device.PrintedSerialNumber))
                                {
                                    tblActivateFields.Visible = false;

                                    string message = GetSystemMessage("frmTitleActivate_aspxMsgGoodIsGood") + " You can now close this window";

                                    DisplayLocalFormErrorMsg(message, System.Drawing.Color.Green);
                                }
                                else
                                {
                                    DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgOTPInvalid"), System.Drawing.Color.Red);
                                    // Only a wrong OTP counts toward the limit. Missing devices,
                                    // missing partners and connection errors do not.
                                    _numberOfOtpValidations++;
                                    ViewState["CountofOtpValidations"] = _numberOfOtpValidations;
                                }
                            }
                            else
                            {
                                // The partner interface's last error is appended to the message
                                // text.
                                DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgOTPBad") + interfacePartner.GetLastError(), System.Drawing.Color.Red);
                            }
                        }
                    }
                    else
                    {
                        DisplayLocalFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red);
                    }
                }
                catch (Exception ex)
                {
                    DisplayLocalFormErrorMsg(ex.Message, System.Drawing.Color.Red);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }

            SetPageTitle();
        }


        /// <summary>
        /// Collects every problem into one list and shows them together. It returns the device only
        /// when the list stays empty, and returns null otherwise.
        /// </summary>
        private TableDevice CheckControls(Connection conn)
        {
            ArrayList a = new ArrayList();

            TableDevice device = null;

            // When the captcha is configured, the token posted by the reCAPTCHA widget is sent to
            // the siteverify endpoint together with the private key.
            if (ShowCapcha())
            {
                string key = SyleLioConfiguration.RecaptchaPrivateKey;
                string response = Request.Form["g-recaptcha-response"];

                string Val = "https://www.google.com/recaptcha/api/siteverify?secret=" + key + "&response=" + response;
                var client = new WebClient();
                var reply = client.DownloadString(Val);

                // The reply is read as dynamic JSON. A null result or success=false adds an error;
                // a reply without a success field adds none.
                dynamic dyData = JsonConvert.DeserializeObject<dynamic>(reply);

                if (dyData == null)
                {
                    a.Add(GetSystemMessage("GEN_MsgInvalidCapcha"));
                    // The private key goes into the audit text only in masked form.
                    WriteAuditRecordNoTenant(AuditAction.AdminLogin, AuditResultCode.DatabaseError, AuditSeverity.AS_ERROR, "Invalid CAPCHA - No response from Google. token=" + key.Mask());
                }

                else if (dyData["success"] != null && !(bool)dyData["success"])
                {
                    a.Add(GetSystemMessage("GEN_MsgInvalidCapcha"));
                    WriteAuditRecordNoTenant(AuditAction.ActivateDevice, AuditResultCode.DatabaseError, AuditSeverity.AS_ERROR, "Invalid CAPCHA - Response from Google=" + reply + " token=" + key.Mask());
                }
                client.Dispose();
            }

            // Device checks run only when the captcha produced no error.
            if (a.Count == 0)
            {
                // An empty id adds a message, but the lookup still runs with the empty text, so a
                // second message can follow.
                if (tbxDeviceActivationId.Text.IsNullOrEmpty())
                {
                    a.Add(GetSystemMessage("frmTitleActivate_aspxMsgNoDeviceId"));
                    lblDeviceActivationId.ForeColor = System.Drawing.Color.Red;
                }

                device = GetDeviceInfo(conn);
                if (device == null)
                {
                    a.Add(GetSystemMessage("frmTitleActivate_aspxMsgInvalidDeviceId"));
                    lblDeviceActivationId.ForeColor = System.Drawing.Color.Red;
                }

                else if (device.DeviceType == 12)
                {
                    if (device.AssignedPartnerUserId == null || device.IsDisabled())
                    {
                        string msg = GetSystemMessage("frmTitleActivate_aspxMsgIneligableDeviceId");
                        a.Add(msg);
                        lblDeviceActivationId.ForeColor = System.Drawing.Color.Red;
                    }
                    else
                    {
                        InterfacePartnerUser interfacePartnerUser = new InterfacePartnerUser();
                        TablePartnerUser partnerUser = interfacePartnerUser.GetPartnerUser(conn, (int)device.AssignedPartnerUserId);
                        if (partnerUser == null)
                        {
                            a.Add(GetSystemMessage("frmTitleActivate_aspxMsgIneligableDeviceId"));
                            lblDeviceActivationId.ForeColor = System.Drawing.Color.Red;
                        }
                        else if (!SyleLioConfiguration.AllowAdminsToActivateFido2Tokens() && SyleLioUserRoleUtility.GetAdminRole(partnerUser) != AdminRoleEnum.EndUser)
                        {
                            a.Add(GetSystemMessage("frmTitleActivate_aspxMsgIneligableDeviceId"));
                            lblDeviceActivationId.ForeColor = System.Drawing.Color.Red;
                        }
                    }
                }
		    }

            // Success path: a blank account name defaults to TokenAlias, or to PrintedSerialNumber
            // when there is no alias. For example, no alias with serial "123" fills in "123".
            if (a.Count == 0)
            {
                if (tbxAccountName.Text.IsNullOrEmpty())
                {
                    tbxAccountName.Text = !device.TokenAlias.IsNullOrEmpty() ? device.TokenAlias : device.PrintedSerialNumber;
                }

                return device;
            }
            else
            {
                // Display any messages
                DisplayFormErrorMsg(a, System.Drawing.Color.Red, phErrorMsgBox, false);
            }
            return null;
        }

        /// <summary>
        /// Looks the device up by the text in the activation id box. Shared by CheckControls and
        /// CheckTokenId.
        /// </summary>
        private TableDevice GetDeviceInfo(Connection conn)
        {
            InterfaceDevice interfaceDevice = new InterfaceDevice();
            TableDevice device = interfaceDevice.FindDeviceByUniqueIdentifier(conn, -1, tbxDeviceActivationId.Text);
            return device;
        }

        /// <summary>
        /// Returns the numeric OTPType as text, or "0" when SetTokenTypeLinks did not run on this
        /// request.
        /// </summary>
        public String GetFidoTokenType()
        {
            return FidoTokenType.ToString();
        }

        /// <summary>
        /// Configures the form for the device type. Fido2 keys get passkey or security-key labels,
        /// the enrol button and the session state. Every other type gets the account-name row, the
        /// mobile links and a visible btnAction.
        /// </summary>
        private void SetTokenTypeLinks(TableDevice device)
        {
            trShowDeviceType.Visible = true;

            if (device.DeviceType == (short)DeviceTypesEnum.Fido2SecurityKey)
            {
                // OTPType equal to Passkey selects the passkey wording; any other value gets the
                // security-key wording.
                tbxDeviceType.Text = (device.OTPType == (short)Fido2DeviceTypeEnum.Passkey) ? GetSystemMessage("frmTitleActivate_aspxTokenActivateTypeFidoPasskey") : GetSystemMessage("frmTitleActivate_aspxTokenActivateTypeFidoSecurityKey");
                ShowFidoApps = true;
                trShowMobileLinks.Visible = false;
                btnAction.Visible = false;
                FidoTokenType = device.OTPType;

                string buttonText = (device.OTPType == (short)Fido2DeviceTypeEnum.Passkey) ? GetSystemMessage("frmTitleActivate_aspxMsgActivatePasskey") : GetSystemMessage("frmTitleActivate_aspxMsgActivateSecurityKey");

                btnEnroll.Text = buttonText;

                // Session state is saved only when both partner and assigned user are known.
                // Without it, CreateSessionTokenLocal returns an empty string.
                if ((device.PartnerId != null) && (device.AssignedPartnerUserId != null))
                {
                    // The caller's IP data is stored as a string so the token request can be tied
                    // to it later.
                    var s = new ActivateTokenSessionState(device.PartnerId, device.AssignedPartnerUserId, GetIpAddressData().ToString());

                    Session[ActivateTokenSessionState.SessionStateIdentifier] = s;
                }

                DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleActivate_aspxLabelInstallFido2Instructions"), System.Drawing.Color.White);
            }
            else
            {
                tbxDeviceType.Text = GetSystemMessage("frmTitleActivate_aspxTokenActivateTypeMobileAuthenticatorToken");
                trShowAccountName.Visible = true;
                trShowMobileLinks.Visible = true;
                ShowFidoApps = false;
                btnAction.Visible = true;
                DisplayLocalFormErrorMsg(GetSystemMessage("frmTitleActivate_aspxLabelInstallGoogleLink"), System.Drawing.Color.White);
            }
        }

        /// <summary>
        /// Routes a single message into phErrorMsgBox. Colour marks the kind: white for
        /// instructions, green for success, red for errors.
        /// </summary>
        private void DisplayLocalFormErrorMsg(string errorMsg, System.Drawing.Color color)
        {
            DisplayFormErrorMsg(errorMsg, color, phErrorMsgBox, false);
        }

        /// <summary>
        /// DeviceId takes precedence over tokenid. Any id from the URL is filled in, locked and
        /// pre-checked; otherwise the initial instructions are shown, in a captcha or non-captcha
        /// variant.
        /// </summary>
        private void SetControls()
        {
            trShowCapcha.Visible = ShowCapcha();
            string deviceId = Request.QueryString["DeviceId"];
            if (deviceId.IsNullOrEmpty())
            {
                deviceId = Request.QueryString["tokenid"];
            }

            if (!deviceId.IsNullOrEmpty())
            {
                tbxDeviceActivationId.Text = deviceId;
                // The id came from the link, so the user cannot edit it.
                tbxDeviceActivationId.Enabled = false;
                CheckTokenId(trShowCapcha.Visible);
            }
            else
            {
                string s = (trShowCapcha.Visible) ? GetSystemMessage("frmTitleActivate_aspxLabelInstallInitialInstructionsCapcha") : GetSystemMessage("frmTitleActivate_aspxLabelInstallInitialInstructions");

                DisplayLocalFormErrorMsg(s, System.Drawing.Color.White);
            }
        }

        /// <summary>
        /// Pre-checks a device id that came from the URL. An unknown or disabled device is audited
        /// and reported; otherwise the ready-to-activate instructions are shown.
        /// </summary>
        private void CheckTokenId(Boolean showCapcha)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    TableDevice device = GetDeviceInfo(conn);
                    if (device == null)
                    {
                        string msg = GetSystemMessage("frmTitleActivate_aspxMsgInvalidDeviceIdUrl");
                        // The id is HTML-encoded for display but audited as received. For example,
                        // "a<b" is shown as "a&lt;b" and logged as "a<b".
                        string displayMsg = msg.Replace("%1", HttpUtility.HtmlEncode(tbxDeviceActivationId.Text));
                        msg = msg.Replace("%1", tbxDeviceActivationId.Text);
                        WriteAuditRecord(AuditAction.ActivateDevice, AuditResultCode.DeviceInvalid, AuditSeverity.AS_WARNING, msg);
                        DisplayLocalFormErrorMsg(displayMsg, System.Drawing.Color.Red);
                    }
                    else if (device.IsDisabled())
                    {
                        string msg = GetSystemMessage("frmTitleActivate_aspxMsgIneligableDeviceId");
                        string displayMsg = msg.Replace("%1", HttpUtility.HtmlEncode(tbxDeviceActivationId.Text));
                        msg = msg.Replace("%1", tbxDeviceActivationId.Text);
                        WriteAuditRecord(AuditAction.ActivateDevice, AuditResultCode.DeviceDisabled, AuditSeverity.AS_WARNING, msg);
                        DisplayLocalFormErrorMsg(displayMsg, System.Drawing.Color.Red);
                    }
                    else
                    {
                        SetInitialFields(device, showCapcha);
                    }
                }  
            }
            catch (Exception ex)
            {
                DisplayLocalFormErrorMsg(ex.Message, System.Drawing.Color.Red);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Picks the instruction text by captcha visibility; the device argument does not affect
        /// it.
        /// </summary>
        private void SetInitialFields(TableDevice device, Boolean showCapcha)
        {
            string s = (showCapcha) ? GetSystemMessage("frmTitleActivate_aspxLabelInstallInitialInstructionsGoodTokenIdCapcha") : GetSystemMessage("frmTitleActivate_aspxLabelInstallInitialInstructionsGoodTokenId");

            DisplayLocalFormErrorMsg(s, System.Drawing.Color.White);
        }


        /// <summary>
        /// The title is built as the prefix message, " :: ", then the page title message.
        /// </summary>
        private void SetPageTitle()
        {
            btnAction.Text = GetSystemMessage("GEN_ButtonActivateDevice");
            btnVerify.Text = GetSystemMessage("GEN_ButtonVerifyOtp");
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleActivate_aspx");
            lblCopy.Text = GetSystemMessage("frmCopyright");
            lblpdivGeneralInfo.Text = GetSystemMessage("frmTitleActivate_aspx");
        }

        /// <summary>
        /// Static so the static web method path and instance code can share it. It reads
        /// configuration on each call.
        /// </summary>
        private static Boolean ShowCapcha()
        {
            return SyleLioConfiguration.ShowCapcha;
        }
	
		/// <summary>
		/// A page method called from client script with session access. It reads the state stored
		/// by SetTokenTypeLinks and asks for a five-minute token.
		/// </summary>
		[WebMethod(EnableSession = true)]
        public static string CreateFidoServerSessionToken()
        {
            return CreateSessionTokenLocal(
                (ActivateTokenSessionState)System.Web.HttpContext.Current.Session[ActivateTokenSessionState.SessionStateIdentifier],
                SecureSSOSessionTokenTypeEnum.ActivateMobileToken,
                5);
        }

        /// <summary>
        /// Returns an empty string when the session state is missing any field, the connection
        /// fails, or any exception occurs. Otherwise it returns the mobile session token from the
        /// created SSO session.
        /// </summary>
        protected static string CreateSessionTokenLocal(ActivateTokenSessionState session, SecureSSOSessionTokenTypeEnum tokenType, short durationMinutes)
        {
            if (session == null || !session.PartnerId.HasValue || !session.PartnerUserId.HasValue || session.IpData == null)
            {
                return string.Empty;
            }

            string mobileSsoSessionToken = string.Empty;
            Connection mfaDbConn = new Connection();
            try
            {
                if (mfaDbConn.Connect(false))
                {
                    mfaDbConn.OpenConnection();

                    InterfacePartnerUserSsoActivation interfaceSsoActivation = new InterfacePartnerUserSsoActivation();
                    TablePartnerUserSSOActivation partnerUserSsoActivation = interfaceSsoActivation.CreateSecureSsoSession(
                                                                                                                        mfaDbConn,
                                                                                                                        session.PartnerId.Value,
                                                                                                                        session.PartnerUserId.Value,
                                                                                                                        durationMinutes,
                                                                                                                        tokenType,
                                                                                                                        session.IpData
                                                                                                                    );
                    // The token comes from the SSO activation record just created for this partner
                    // user.
                    mobileSsoSessionToken = partnerUserSsoActivation.SSOMobileSessionToken;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                mfaDbConn.CloseConnection();
            }
            return mobileSsoSessionToken;
        }
    }
}
