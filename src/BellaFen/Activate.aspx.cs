/*
 * Code-behind for a page that activates an authenticator device in two stages: it looks up a
 * device by token ID, shows its QR code and activation options, and then checks a one-time
 * password typed by the user. It works in two modes. In the first, a signed-in portal user has a
 * device chosen by the index stored in Session["CurrentTokenArrayId"]. In the second, an anonymous
 * visitor (only if configuration allows it) supplies the token ID in the query string. On the
 * first request Page_Load calls SetControls; btnAction_Click then fetches the QR code and switches
 * the page to the verify stage, where btnVerify_Click validates the code. SetPageTitle re-applies
 * the page texts at the end of each of these handlers.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using System.Security.Principal;
using System.Collections;

using BellaFen.Extensions;
using QuariVo;
using System.Drawing;

namespace BellaFen
{
    public partial class Activate : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Without a valid session, and with anonymous activation turned off, the page name and
            // its raw query string are stored under the QuickStart session keys before the user is
            // sent to default.aspx.
            if( !CheckSession( false ) && !SyleLioConfiguration.AreAnonymousActivationsAllowed() )
            {
                Session[ "QuickStartPage" ] = "activate.aspx";
                Session[ "QuickStartParameters" ] = Request.QueryString.ToString();
                // Redirect with true ends the response, so the return is reached only if the
                // redirect does not stop the request.
                Response.Redirect( "default.aspx", true );
                return;
            }

            if (!IsPostBack)
            {
                lblOtp.Text = GetSystemMessage("frmTitleActivate_aspxLabelVerifyOtp");
                btnClose.Text = GetSystemMessage("GEN_ButtonClose");
                // The caption switch matches the one in btnResetPin_Click, so the button text and
                // the message on the next page agree.
                btnResetPin.Text = ( SyleLioConfiguration.IsVpnResetPinAllowed() ) ? 
                    GetSystemMessage( "GEN_ButtonChangePin" ) : 
                    GetSystemMessage( "GEN_ButtonChangePassword" );

                lblDeviceActivationId.Text = GetSystemMessage("frmTitleActivate_aspxLabelDeviceId");
                lblDeviceActivationId.ToolTip = GetSystemMessage("frmTitleActivate_aspxToolTipDeviceId");
                lblAccountName.Text = GetSystemMessage("frmTitleActivate_aspxLabelAccountName");
                lblAccountName.ToolTip = GetSystemMessage("frmTitleActivate_aspxToolTipAccountName");
                lblInstantActivation.Text = GetSystemMessage("frmTitleActivate_aspxLabelShowInstantActivation");
                lblLeftContent.Text = GetSystemMessage("frmTitleActivate_aspxLeftContentIntro", true);
                lblInstructionsAndroid.Text = GetSystemMessage("frmTitleActivate_aspxLabelInstallAndroid");
                lblInstructionsiOS.Text = GetSystemMessage("frmTitleActivate_aspxLabelInstalliOS");
                // Only the first request fills the token ID and account name, so values the user
                // edits survive postbacks through view state.
                SetControls();
            }
            else
            {
                // Error paths turn these labels red, and view state would carry that colour over,
                // so every postback resets them to black before the handlers run.
                lblDeviceActivationId.ForeColor = System.Drawing.Color.Black;
                lblAccountName.ForeColor = System.Drawing.Color.Black;
            }
            // Runs on both first loads and postbacks, after the branch above.
            SetPageTitle();
        }

        /// <summary>
        /// Activation stage: it checks the input, finds the device, confirms it belongs to the
        /// signed-in user, requests the QR code, and then switches the page to the verify stage.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            try
            {
                CheckControls();

                AuthServerRestApi api = spCommonPage.GetAuthServerApi(this.Context);
                // The lookup is by the token ID text with an empty first argument; null means no
                // device matched, and api.ErrorCode is added to the message.
                Device dev = api.FindDeviceByTokenId(String.Empty, tbxDeviceActivationId.Text);
                if (dev == null)
                {
                    spCommonPage.DisplayErrorMsg(phErrorMsgBox, String.Format("{0} is not valid. Please confirm this is correct. Error code={1}", HttpUtility.HtmlEncode(tbxDeviceActivationId.Text), api.ErrorCode), System.Drawing.Color.Red, false);
                    return;
                }

                // check to see if this is the right user.
                //
                if (CheckSession(false) && !dev.Username.Equals(m_ospSession.CurrentUser.LoginName, StringComparison.OrdinalIgnoreCase))
                {
                    // Reached only when a session exists and the device's user name differs from
                    // the login name, compared case-insensitively; anonymous requests skip this
                    // check.
                    spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgEnterYourTokenId"), Color.Yellow, false);
                    return;
                }

                // The QR request uses the device record's user name, not the session's, so
                // anonymous activations work too.
                String userName = dev.Username;

                // If we do not have an account name, use the serial number
                //
                if (StringExtensions.IsNullOrEmpty(tbxAccountName.Text))
                {
                    // The serial number written here is also the account name that GetDeviceQrCode
                    // receives below.
                    tbxAccountName.Text = dev.PrintedSerialNumber;
                }

                // Get the activation and QR code
                String customChartUrl = SyleLioConfiguration.CustomChartUrl;
                // Filled through the out parameter of GetDeviceQrCode; it is later appended to the
                // instant activation URL.
                String qrString;

                // The returned string is assigned as-is to ImgQRCode.ImageUrl, so it must already
                // be usable as an image source.
                String sBase64encodedQRImage = api.GetDeviceQrCode(userName, tbxDeviceActivationId.Text, tbxAccountName.Text, customChartUrl, out qrString, true);

                // ErrorCode 0, 9046 and 9045 are all accepted; any other code leaves the page on
                // the activation stage with the token ID label in red.
                if( api.ErrorCode != 0 && api.ErrorCode != 9046 && api.ErrorCode != 9045 )
                {
                    spCommonPage.DisplayErrorMsg( phErrorMsgBox, "There was an error activating token " + HttpUtility.HtmlEncode( tbxDeviceActivationId.Text ) + ". Please confirm this token is eligible for activation.", System.Drawing.Color.Red, false );
                    lblDeviceActivationId.ForeColor = System.Drawing.Color.Red;
                    return;
                }

                // A signed-in user with a chosen device takes the type from the session copy of
                // that device; otherwise the type comes from the device just looked up.
                short iDeviceType = ( CheckSession( false ) && ( Session[ "CurrentTokenArrayId" ] != null ) )
                    ? m_ospSession.CurrentUser.Devices[ ( int )Session[ "CurrentTokenArrayId" ] ].DeviceType : dev.DeviceType;

                // An empty result leaves ImageUrl as it was, but the image row can still be made
                // visible below.
                if( !StringExtensions.IsNullOrEmpty( sBase64encodedQRImage ) )
                {
                    ImgQRCode.ImageUrl = sBase64encodedQRImage;
                }

                // For type 9, configuration decides whether the instant activation rows, the SMS
                // button and the QR toggle appear; with instant links off, the QR code is shown
                // directly. Other types always show the QR code with a green hint message.
                if( iDeviceType == 9 )
                {
                    Boolean fDisplayInstantActivation = SyleLioConfiguration.AreInstantActivationLinksAllowed();

                    trShowInstantActivationLink.Visible = fDisplayInstantActivation;
                    trShowInstantActivationLabel.Visible = fDisplayInstantActivation;

                    if( fDisplayInstantActivation )
                    {
                        String sInstantActivationUrl = SyleLioConfiguration.ActivateSPMobileUrl;

                        if( !StringExtensions.IsNullOrEmpty( sInstantActivationUrl ) )
                        {
                            // The link is the configured URL with qrString appended directly, with
                            // no separator added; nothing is set when no URL is configured.
                            lblInstantActivationLink.Text = sInstantActivationUrl + qrString;
                        }

                        btnSendKeyCodeSMS.Visible = true;
                        btnImageShowQRCode.Visible = SyleLioConfiguration.AreSyleLioIdQrCodesAllowed();
                        // The QR row and image follow the toggle button's visibility, so hiding
                        // the button also hides the code.
                        trShowQRCode.Visible = btnImageShowQRCode.Visible;
                        ImgQRCode.Visible = btnImageShowQRCode.Visible;
                    }
                    else
                    {
                        trShowQRCode.Visible = true;
                        ImgQRCode.Visible = true;
                    }
                }
                else
                {
                    spCommonPage.DisplayErrorMsg( phErrorMsgBox, GetSystemMessage( "frmTitleActivate_aspxLabelQRCodeLink" ), System.Drawing.Color.Green, false );
                    ImgQRCode.Visible = true;
                    trShowQRCode.Visible = true;
                }

                // Switches to the verify stage. Locking the token ID keeps btnVerify_Click, which
                // re-reads that textbox, checking the same device whose QR code was just issued.
                btnAction.Visible = false;

                btnVerify.Visible = true;
                trVerifyOtp.Visible = true;

                tbxDeviceActivationId.ReadOnly = true;
                tbxAccountName.Enabled = false;

            }
            catch (Exception exp)
            {
                // Any exception is shown as its message in red; execution then continues to
                // SetPageTitle.
                spCommonPage.DisplayErrorMsg( phErrorMsgBox, exp.Message, System.Drawing.Color.Red, false);
            }
            SetPageTitle();
        }

        /// <summary>
        /// Both the image back button and the close button leave through ReturnToCaller.
        /// </summary>
        protected void btnBack_Click(Object sender, ImageClickEventArgs e)
        {
            ReturnToCaller();
        }

        protected void btnClose_Click(object sender, EventArgs e)
        {
            ReturnToCaller();
        }

        protected void btnResetPin_Click(object sender, EventArgs e)
        {
            // Marks the OTP as verified and sets the opening message for changepasswordo.aspx;
            // redirecting with true ends this response.
            Session[ "ChangePasswordo.aspx_OtpVerified" ] = true;
            Session[ "ChangePasswordo.aspx_IntialMessage" ] = ( SyleLioConfiguration.IsVpnResetPinAllowed() ) ?
                GetSystemMessage( "frmTitleActivate_aspxMsgChangePin" ) : 
                GetSystemMessage( "frmTitleActivate_aspxMsgChangePassword" );
            Response.Redirect("changepasswordo.aspx", true);
        }

        /// <summary>
        /// Sends the activation to the user by SMS. Without a session or a chosen device, the
        /// serial number and user name come from a lookup by token ID; otherwise they come from the
        /// session's chosen device and login name.
        /// </summary>
        protected void btnSendKeyCodeSMS_Click(object sender, ImageClickEventArgs e)
        {
            AuthServerRestApi api = spCommonPage.GetAuthServerApi(this.Context);

            String printedSerialNumber;
            String username;
            if (!CheckSession(false) || Session["CurrentTokenArrayId"] == null)
            {
                Device dev = api.FindDeviceByTokenId(String.Empty, tbxDeviceActivationId.Text);
                // Unlike the other lookups, this one tests api.ErrorCode instead of a null device.
                if (api.ErrorCode != 0)
                {
                    spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgInvalidDeviceId"), System.Drawing.Color.Red, false);
                    return;
                }

                printedSerialNumber = dev.PrintedSerialNumber;
                username = dev.Username;
            }
            else
            {
                printedSerialNumber = m_ospSession.CurrentUser.Devices[(int)Session["CurrentTokenArrayId"]].PrintedSerialNumber;
                username = m_ospSession.CurrentUser.LoginName;
            }

            if (!api.SendTokenActivation(username, printedSerialNumber, SyleLioConfiguration.ActivateSPMobileUrl, Constants.NotificationTransport.SMS))
            {
                // The API's own error text is appended to the localized failure message.
                spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgOTPBadSmsSentFailed") + api.ErrorMsg, System.Drawing.Color.Red, false);
                return;
            }
            spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgSmsSentOK"), System.Drawing.Color.Green, false);
        }

        protected void btnShowQRCode_Click(object sender, ImageClickEventArgs e)
        {
            // Flips the row and then copies its state to the image, so the two never disagree.
            trShowQRCode.Visible = ! trShowQRCode.Visible;
            ImgQRCode.Visible = trShowQRCode.Visible;
        }

        /// <summary>
        /// Verify stage: it finds the device again by the locked token ID and validates the typed
        /// OTP against the device's user name and printed serial number.
        /// </summary>
        protected void btnVerify_Click(object sender, EventArgs e)
        {
            try
            {
                AuthServerRestApi api = spCommonPage.GetAuthServerApi(this.Context);
                Device dev = api.FindDeviceByTokenId(String.Empty, tbxDeviceActivationId.Text);
                if (dev == null)
                {
                    spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgInvalidDeviceId"), System.Drawing.Color.Red, false);
                    return;
                }
                // A PartnerId of -1 stops verification with an error message; no OTP check is
                // made.
                if (dev.PartnerId == -1)
                {
                    spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgDeviceNotAssignedToClient"), System.Drawing.Color.Red, false);
                }
                else
                {
                    // Verify the device
                    //
                    if (api.ValidateOtp(dev.Username, tbxOtp.Text, dev.PrintedSerialNumber))
                    {
                        spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgOtpIsGood"), System.Drawing.Color.Green, false);

                        if (CheckSession(false) && Session["CurrentTokenArrayId"] != null)
                        {
                            // Updates only the cached device inside the session's user object.
                            m_ospSession.CurrentUser.Devices[(int)Session["CurrentTokenArrayId"]].ActivationStatus = 2;
                        }

                        // Only anonymous users get here, when PIN reset is allowed and the account
                        // has PasswordReset set. They are sent to changepasswordo.aspx with the
                        // verified flag, a message and the device's e-mail.
                        if (!CheckSession(false) && SyleLioConfiguration.IsVpnResetPinAllowed())
                        {
                            User actUser = api.FindUser(dev.Username, false);
                            if ((actUser != null) && actUser.PasswordReset)
                            {
                                Session["ChangePasswordo.aspx_OtpVerified"] = true;
                                Session["ChangePasswordo.aspx_IntialMessage"] = GetSystemMessage("frmTitleActivate_aspxMsgOtpIsGoodChangePin");
                                Session["ChangePasswordo.aspx_IntialUser"] = dev.Email;
                                // Redirect with false does not end the request, so the return
                                // stops any further output.
                                Response.Redirect("changepasswordo.aspx", false);
                                return;
                            }
                        }
                        spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgOtpIsGood"), System.Drawing.Color.Green, false);
                    }
                    else
                    {
                        // A failed check appends api.ErrorMsg to the localized message.
                        spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgOTPBad") + api.ErrorMsg, System.Drawing.Color.Red, false);
                    }
                }
            }
            catch (Exception exp)
            {
                spCommonPage.DisplayErrorMsg(phErrorMsgBox, exp.Message, System.Drawing.Color.Red, false);
            }

            SetPageTitle();
        }

        /// <summary>
        /// Gathers every input problem into one list so it can be shown as a single message; only
        /// an empty token ID is tested now, and further checks can add to the list in the same way.
        /// It returns nothing to its caller.
        /// </summary>
        private void CheckControls()
        {
            Boolean fError = false;

            ArrayList list = new ArrayList();

            if (StringExtensions.IsNullOrEmpty(tbxDeviceActivationId.Text))
            {
                list.Add(GetSystemMessage("frmTitleActivate_aspxMsgNoDeviceId"));
                lblDeviceActivationId.ForeColor = Color.Red;
                fError = true;
            }

            if (fError)
            {
                spCommonPage.DisplayErrorMsg(phErrorMsgBox, list, Color.Red, false);
            }
        }

        /// <summary>
        /// A session device index takes priority and locks the textbox. Otherwise the DeviceId
        /// query value is used, falling back to tokenId when DeviceId is missing or empty; for
        /// example, ?tokenId=ABC returns "ABC". The result is null when neither is present.
        /// </summary>
        private String GetActivationId()
        {
            // If this is directed from the portal use the session token ID, other wise, get it from the query string
            if (Session["CurrentTokenArrayId"] != null)
            {
                tbxDeviceActivationId.Enabled = false;
                return m_ospSession.CurrentUser.Devices[(int)Session["CurrentTokenArrayId"]].TokenID;
            }
            else
            {
                String sActivateID = Request.QueryString["DeviceId"];
                if( StringExtensions.IsNullOrEmpty(sActivateID ))
                {
                    sActivateID = Request.QueryString["tokenId"];
                }

                return sActivateID;
            }
        }

        /// <summary>
        /// Anonymous users, or users with no chosen device, have the session's spSession entry
        /// cleared and the session abandoned before going to default.aspx; portal users return to
        /// main.aspx. Both redirects end the response.
        /// </summary>
        private void ReturnToCaller()
        {
            if ( Session[ "CurrentTokenArrayId" ] == null || !CheckSession(false) )
            {
                Session[ spSession.SESSION_CONST ] = null;
                Session.Abandon();
                Response.Redirect("default.aspx", true);
            }
            else
            {
                Response.Redirect("main.aspx", true);
            }
        }

        /// <summary>
        /// Runs on the first load only and prepares the activation stage: it fills the token ID and
        /// account name and picks the install instructions that match the device type.
        /// </summary>
        private void SetControls()
        {
            tbxDeviceActivationId.Text = GetActivationId();

            if (StringExtensions.IsNullOrEmpty(tbxDeviceActivationId.Text))
            {
                // With no token ID the user is asked to type one, and the device type step below
                // is skipped.
                spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgEnterYourTokenId"), Color.White, false);
                return;
            }

            // The lookup branch never changes this value, so devices found by token ID are treated
            // as type 9.
            short deviceType = 9;

            // Get the device information from the portal if not, get it from the REST
            if (!CheckSession(false) || Session["CurrentTokenArrayId"] == null)
            {
                AuthServerRestApi api = spCommonPage.GetAuthServerApi(this.Context);
                Device dev = api.FindDeviceByTokenId(String.Empty, tbxDeviceActivationId.Text);

                if (api.ErrorCode != 0)
                {
                    spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgInvalidDeviceId"), System.Drawing.Color.Red, false);
                    lblDeviceActivationId.ForeColor = Color.Red;
                    return;
                }

                if( dev.IsDeviceValidSoftToken() )
                {
                    // An alias stored as the text "null", in any letter case, is shown as an empty
                    // account name.
                    if (dev.TokenAlias.ToLower().Equals("null"))
                    {
                        dev.TokenAlias = string.Empty;
                    }
                    tbxAccountName.Text = dev.TokenAlias;
                }
                else if (dev.IsDeviceValidHardToken())
                {
                    // Hard tokens are sent to register.aspx with the token ID URL-encoded;
                    // Redirect with false needs the return to stop this method.
                    Response.Redirect("register.aspx?tokenid=" + HttpUtility.UrlEncode(tbxDeviceActivationId.Text), false);
                    return;
                }
                else
                {
                    spCommonPage.DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleActivate_aspxMsgInvalidDeviceId"), System.Drawing.Color.Red, false);
                    lblDeviceActivationId.ForeColor = Color.Red;
                    return;
                }
            }
            else
            {
                deviceType = m_ospSession.CurrentUser.Devices[(int)Session["CurrentTokenArrayId"]].DeviceType;
                tbxAccountName.Text = m_ospSession.CurrentUser.Devices[(int)Session["CurrentTokenArrayId"]].PrintedSerialNumber;
            }


            // Type 9 gets the first set of instructions and store links. Every other type gets the
            // second set and loses the SMS button.
            if (deviceType == 9)
            {
                lblDownloadInstructions.Text = GetSystemMessage("frmTitleActivate_aspxLabelInstallSPAuthenticator");
                hplAndroid.HRef = "https://play.google.com/store/apps/details?id=com.sylelioid.otp.authenticator.push";
                hpliOS.HRef = "https://apps.apple.com/us/app/sylelioid-push-authenticator/id1180210351";
            }
            else
            {
                btnSendKeyCodeSMS.Visible = false;
                lblDownloadInstructions.Text = GetSystemMessage("frmTitleActivate_aspxLabelInstallGoogleAuthenticator");
                hplAndroid.HRef = "https://play.google.com/store/apps/details?id=com.sylelioid.otp.authenticator";
                hpliOS.HRef = "https://itunes.apple.com/us/app/sylelioid-authenticator/id1185992141";
            }
        }

        /// <summary>
        /// Re-applies button captions, tooltips, the title and header texts on every request that
        /// reaches it, including postbacks after errors.
        /// </summary>
        private void SetPageTitle()
        {
            btnAction.Text = GetSystemMessage("GEN_ButtonActivateDevice");
            btnVerify.Text = GetSystemMessage("GEN_ButtonVerifyOtp");

            btnImageShowQRCode.ToolTip = GetSystemMessage("frmTitleActivate_aspxToolTipShowQrCodeImage");
            btnSendKeyCodeSMS.ToolTip = GetSystemMessage("frmTitleActivate_aspxToolTipSendSms");
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleActivate_aspx");
            lblCopy.Text = GetSystemMessage("frmCopyright");
            PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon");
            lblPageHeader.Text = GetSystemMessage("frmTitleActivate_aspx");
        }
    }
}
