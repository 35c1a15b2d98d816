using System;
using System.Configuration;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.Configuration
{
    /// <summary>
    /// The server's settings: appSettings of web.config (keys "Section.Name") and, per tenant,
    /// the [PartnerSettings] row.
    /// </summary>
    public static partial class SyleLioConfiguration
    {
        /// <summary>The appSetting of the key (null when unset).</summary>
        public static string GetAppSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>The appSetting of the key, or defaultValue when it is empty.</summary>
        public static string GetConfigParameter(string key, string defaultValue)
        {
            string value = GetAppSetting(key);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>The appSetting as a yes/no ("true", "yes" or "1" is yes), or defaultValue when it is empty.</summary>
        public static bool GetConfigParameterBool(string key, bool defaultValue)
        {
            string value = GetAppSetting(key);
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            value = value.Trim();
            return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value == "1";
        }

        /// <summary>The appSetting as a number, or defaultValue when it is none.</summary>
        public static int GetConfigParameterInt(string key, int defaultValue)
        {
            int value;
            if (int.TryParse(GetAppSetting(key), out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>Public URL of this AuthServer, put into provisioning links and QR codes.</summary>
        public static string AuthorizationServerUrl
        {
            get
            {
                return GetAppSetting("Authorization.ServerURL");
            }
        }

        /// <summary>Base URL of the 003 API that server/apiproxy forwards to.</summary>
        public static string ApiServerInternalBaseURL
        {
            get
            {
                return GetConfigParameter("ApiServer.InternalBaseURL", GetAppSetting("ApiServer.BaseURL"));
            }
        }

        /// <summary>Paths matching this pattern are forwarded to the 003 API by server/apiproxy.</summary>
        public static string ApiServerProxyRegex
        {
            get
            {
                return GetConfigParameter("ApiServer.ProxyRegex", "^api/");
            }
        }

        public static string AllowHttp
        {
            get
            {
                return GetAppSetting("System.AllowHttp");
            }
        }

        /// <summary>U2F application id (facet) the keys are registered for.</summary>
        public static string AppId
        {
            get
            {
                return GetAppSetting("U2F.AppId");
            }
        }

        public static string CustomChartUrl
        {
            get
            {
                return GetAppSetting("QRCode.CustomChartUrl");
            }
        }

        public static bool EnableAutoLicenseExpiration
        {
            get
            {
                return GetConfigParameterBool("License.EnableAutoExpiration", false);
            }
        }

        public static string SupportContactPhoneNumber
        {
            get
            {
                return GetAppSetting("Support.ContactPhoneNumber");
            }
        }

        public static string SupportToEmailAddress
        {
            get
            {
                return GetAppSetting("Support.ToEmailAddress");
            }
        }

        public static string AllowAnonymousOtpCall
        {
            get
            {
                return GetAppSetting("Server.AllowAnonymousOtpCall");
            }
        }

        public static string MfaServerLicenseFilePath
        {
            get
            {
                return GetAppSetting("IGNORE.MfaServerLicence.FilePath");
            }
        }

        public static string MfaServerLicenseFileName
        {
            get
            {
                return GetAppSetting("IGNORE.MfaServerLicence.Filename");
            }
        }

        /// <summary>Base URL of the SMS/voice gateway's REST API (Twilio's own when empty).</summary>
        public static string TwilioApiUrl
        {
            get
            {
                return GetAppSetting("Twilio.ApiUrl");
            }
        }

        /// <summary>Base URL of the push relay that forwards push requests to the phones.</summary>
        public static string PushServerEndPoint
        {
            get
            {
                return GetAppSetting("Push.ServerEndPoint");
            }
        }

        public static int SessionTokenLifetimeMinutes
        {
            get
            {
                return GetConfigParameterInt("Server.SessionTokenLifetimeMinutes", 60);
            }
        }

        public static string MobileProvisioningIssuer()
        {
            return GetConfigParameter("Mobile.ProvisioningIssuer", "SyleLio");
        }

        public static bool FidoIsEnabled(TablePartnerSettings settings)
        {
            return GetConfigParameterBool("FIDO.SecondFactorEnabled", false) || GetConfigParameterBool("FIDO.PasswordlessEnabled", false);
        }

        /// <summary>The tenant's settings row, read on a connection of its own (null when the database can't be reached).</summary>
        public static TablePartnerSettings GetPartnerSettings(int partnerId)
        {
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    return null;
                }
                return GetPartnerSettings(conn, partnerId);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>The tenant's settings row.</summary>
        public static TablePartnerSettings GetPartnerSettings(Connection conn, int partnerId)
        {
            return new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partnerId);
        }

        /// <summary>A secret of the server's configuration (connection, keys, salt): an appSetting.</summary>
        public static string GetAppSecrets(string key)
        {
            return GetAppSetting(key);
        }

        /// <summary>Whether users set a PIN instead of a password (appSetting System.AllowVpnPinReset).</summary>
        public static bool AllowVpnPinReset()
        {
            return GetConfigParameterBool("System.AllowVpnPinReset", false);
        }

        /// <summary>Whether such a PIN may hold letters (appSetting System.AllowVpnPinAllowAlpha).</summary>
        public static bool AllowVpnPinAllowAlpha()
        {
            return GetConfigParameterBool("System.AllowVpnPinAllowAlpha", false);
        }

        /// <summary>The least length of such a PIN (appSetting System.AllowVpnPinResetPinLength; 0 when unset).</summary>
        public static int AllowVpnPinResetPinLength()
        {
            return GetConfigParameterInt("System.AllowVpnPinResetPinLength", 0);
        }

        /// <summary>Whether tenants of a hosted install may sign their users in against their own directory (appSetting Server.AllowAdImportForMultiTenant).</summary>
        public static bool AllowAllowAdImportForMultiTenant
        {
            get
            {
                return GetConfigParameterBool("Server.AllowAdImportForMultiTenant", false);
            }
        }

        // A tenant's policies: its settings row, else the server's appSetting default.

        public static bool FidoPasswordlessEnabled(TablePartnerSettings settings)
        {
            return settings != null ? settings.FidoPasswordlessEnabled : GetConfigParameterBool("FIDO.PasswordlessEnabled", false);
        }

        public static bool FidoSecondFactorEnabled(TablePartnerSettings settings)
        {
            return settings != null ? settings.FidoSecondFactorEnabled : GetConfigParameterBool("FIDO.SecondFactorEnabled", false);
        }

        public static bool AllowAdminsToActivateFido2Tokens(TablePartnerSettings settings)
        {
            return settings != null && settings.AllowAdminsToActivateFido2Tokens;
        }

        public static bool Fido2AllowTemporaryOTP(TablePartnerSettings settings)
        {
            return settings != null && settings.Fido2AllowTemporaryOTP;
        }

        public static int Fido2DefaultSendOtpLength(TablePartnerSettings settings)
        {
            return settings != null ? settings.Fido2DefaultSendOtpLength : 6;
        }

        public static bool AlwaysAllowMobileTokenResets(TablePartnerSettings settings)
        {
            return settings != null && settings.AlwaysAllowMobileTokenResets;
        }

        public static int DefaultTokenExpirationIncrementDays(TablePartnerSettings settings)
        {
            return settings != null ? settings.DefaultTokenExpirationIncrementDays : 365;
        }

        public static int DefaultTotpTokenDriftUnits(TablePartnerSettings settings)
        {
            return settings != null ? settings.DefaultTotpTokenDriftUnits : 2;
        }

        /// <summary>The issuer name of the tenant's mobile tokens; without one the server's (appSetting Mobile.ProvisioningIssuer).</summary>
        public static string MobileProvisioningIssuer(TablePartnerSettings settings)
        {
            return settings != null && !string.IsNullOrEmpty(settings.MobileProvisioningIssuer) ? settings.MobileProvisioningIssuer : MobileProvisioningIssuer();
        }

        public static bool ExceedTokenUsesWarningOnly(TablePartnerSettings settings)
        {
            return settings != null && settings.ExceedTokenUsesWarningOnly;
        }

        public static bool AllowLoginEmailName(TablePartnerSettings settings)
        {
            return settings != null && settings.AllowLoginEmailName;
        }

        public static bool AllowLoginSsoName(TablePartnerSettings settings)
        {
            return settings != null && settings.AllowLoginSsoName;
        }

        public static bool AllowVpnPinReset(TablePartnerSettings settings)
        {
            return settings != null ? settings.AllowVpnPinReset : AllowVpnPinReset();
        }

        public static bool AllowVpnPinAllowAlpha(TablePartnerSettings settings)
        {
            return settings != null ? settings.AllowVpnPinAllowAlpha : AllowVpnPinAllowAlpha();
        }

        public static int AllowVpnPinResetPinLength(TablePartnerSettings settings)
        {
            return settings != null ? settings.AllowVpnPinResetPinLength : AllowVpnPinResetPinLength();
        }

        public static bool CountPushTimeoutsAsRejected(TablePartnerSettings settings)
        {
            return settings != null && settings.CountPushTimeoutsAsRejected;
        }

        /// <summary>Seconds a call waits for the key press (appSetting Server.IvrTimeout without settings).</summary>
        public static int IvrTimeOut(TablePartnerSettings settings)
        {
            return settings != null ? settings.IvrTimeOut : GetConfigParameterInt("Server.IvrTimeout", 30);
        }

        /// <summary>The key that cancels a call (appSetting Server.IvrCancelKey when the tenant names none).</summary>
        public static string IvrCancelKey(TablePartnerSettings settings)
        {
            return settings != null && !string.IsNullOrEmpty(settings.IvrCancelKey) ? settings.IvrCancelKey : GetConfigParameter("Server.IvrCancelKey", "*");
        }

        public static int MaxAuditRecordCount(TablePartnerSettings settings)
        {
            return settings != null ? settings.MaxAuditRecordCount : 1000;
        }

        public static int MaxAuthenticationHistoryRecordCount(TablePartnerSettings settings)
        {
            return settings != null ? settings.MaxAuthenticationHistoryRecordCount : 1000;
        }

        public static bool LogEventOtpUsageInOtpTable(TablePartnerSettings settings)
        {
            return settings != null && settings.LogEventOtpUsageInOtpTable;
        }

        public static bool LogSuccessfulApiCheck(TablePartnerSettings settings)
        {
            return settings != null && settings.LogSuccessfulApiCheck;
        }

        /// <summary>The sender name of the portal's mails when a template names none (appSetting System.DefaultFromEmailName).</summary>
        public static string DefaultFromEmailName
        {
            get
            {
                return GetConfigParameter("System.DefaultFromEmailName", "SyleLio ID");
            }
        }

        // The portal's sign-in, help and support settings (appSettings).

        /// <summary>Login.IgnoreLogin2FA: TRUE lets admins sign in with a password only (wins over AllowPortalSingleFactorLogin).</summary>
        public static string IgnoreLogin2FA
        {
            get
            {
                return GetAppSetting("Login.IgnoreLogin2FA");
            }
        }

        /// <summary>Login.AllowPortalSingleFactorLogin: TRUE lets admins sign in with a password only.</summary>
        public static string AllowPortalSingleFactorLogin
        {
            get
            {
                return GetAppSetting("Login.AllowPortalSingleFactorLogin");
            }
        }

        /// <summary>Login.Type: EMAIL makes the login page take e-mail addresses instead of login names.</summary>
        public static string LoginType
        {
            get
            {
                return GetAppSetting("Login.Type");
            }
        }

        /// <summary>Login.2FAMethods: the second-factor delivery methods the login page offers when the tenant names none (comma-separated).</summary>
        public static string Login2FAMethods
        {
            get
            {
                return GetAppSetting("Login.2FAMethods");
            }
        }

        /// <summary>Login.WaitOnPush: the login page waits for the answer to a push (default true).</summary>
        public static bool WaitOnPush
        {
            get
            {
                return GetConfigParameterBool("Login.WaitOnPush", true);
            }
        }

        /// <summary>Push.AccountName: the account name a push of the portal login shows on the phone.</summary>
        public static string PushAccountName
        {
            get
            {
                return GetAppSetting("Push.AccountName");
            }
        }

        /// <summary>Push.RelyingPartyAppAuthorizationUrl: the address a push of the portal login names as its origin.</summary>
        public static string PushRelyingPartyAppAuthorizationUrl
        {
            get
            {
                return GetAppSetting("Push.RelyingPartyAppAuthorizationUrl");
            }
        }

        /// <summary>The server's FIDO passwordless default (FIDO.PasswordlessEnabled).</summary>
        public static bool FidoPasswordlessEnabled()
        {
            return FidoPasswordlessEnabled(null);
        }

        /// <summary>The server's FIDO second factor default (FIDO.SecondFactorEnabled).</summary>
        public static bool FidoSecondFactorEnabled()
        {
            return FidoSecondFactorEnabled(null);
        }

        /// <summary>FIDO.AllowAdminsToActivateFido2Tokens: administrators may activate FIDO2 tokens on the activation page.</summary>
        public static bool AllowAdminsToActivateFido2Tokens()
        {
            return GetConfigParameterBool("FIDO.AllowAdminsToActivateFido2Tokens", false);
        }

        /// <summary>Recaptcha.ShowCaptcha: the activation page asks for Google reCAPTCHA (default off).</summary>
        public static bool ShowCapcha
        {
            get
            {
                return GetConfigParameterBool("Recaptcha.ShowCaptcha", false);
            }
        }

        public static string RecaptchaPublicKey
        {
            get
            {
                return GetAppSetting("Recaptcha.PublicKey");
            }
        }

        public static string RecaptchaPrivateKey
        {
            get
            {
                return GetAppSecrets("Recaptcha.PrivateKey");
            }
        }

        public static string HelpCompanyName
        {
            get
            {
                return GetConfigParameter("Help.CompanyName", "SyleLio");
            }
        }

        public static string HelpProductName
        {
            get
            {
                return GetConfigParameter("Help.ProductName", "SyleLio ID");
            }
        }

        public static string HelpWebsiteName
        {
            get
            {
                return GetConfigParameter("Help.WebsiteName", string.Empty);
            }
        }

        public static string HelpWebsiteUrl
        {
            get
            {
                return GetConfigParameter("Help.WebsiteUrl", string.Empty);
            }
        }

        /// <summary>Support.FromEmailAddress: the sender of support requests (default System.DefaultFromEmailAddress).</summary>
        public static string SupportFromEmailAddress
        {
            get
            {
                return GetConfigParameter("Support.FromEmailAddress", DefaultFromEmailAddress);
            }
        }

        public static string SupportFromEmailName
        {
            get
            {
                return GetConfigParameter("Support.FromEmailName", "SyleLio ID Portal");
            }
        }

        public static string SupportToEmailName
        {
            get
            {
                return GetConfigParameter("Support.ToEmailName", "Support");
            }
        }

        /// <summary>License.DisplayAcknowledgmentAgreement: TRUE makes admins acknowledge the terms of use every 90 days.</summary>
        public static string DisplayLicenseAcknowledgmentAgreement
        {
            get
            {
                return GetAppSetting("License.DisplayAcknowledgmentAgreement");
            }
        }

        /// <summary>The server's encryption key (System.Key) is still the one this build ships, which every install shares.</summary>
        public static bool IsAppEncryptionOvaDefault
        {
            get
            {
                return GetAppSetting("System.Key") == "F44rqvg3JZKaA8xZnpjv6nvVaYcSSjL6uN1fF1Rw/x4=";
            }
        }
    }
}
