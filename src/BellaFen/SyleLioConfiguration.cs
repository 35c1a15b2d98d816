/*
 * Reads the application's appSettings through ConfigurationManager and hands them out as typed
 * values: strings with a fallback when the key is missing, booleans through a shared yes/no
 * parser, and integers parsed with defaults. No values are stored; every property or method call
 * reads the configuration again. A few settings are read through GetWebConfigSetting, which also
 * writes an audit record of the name and value on each read. Callers such as the registration page
 * combine these, for example choosing between the event and time sync windows from a token's OTP
 * type.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using QuariVo.Constants;
using BellaFen.Extensions;

namespace BellaFen
{
    /// <summary>
    /// Holds no fields, so a change to appSettings is seen on the next access.
    /// </summary>
    public static class SyleLioConfiguration
    {
        public static bool IsFidoEnabled()
        {
            // True when either FIDO mode is switched on; for example a passwordless value of "no"
            // and a second-factor value of "Y" give true.
            return IsFidoPasswordlessEnabled() || IsFidoSecondFactorEnabled();
        }

        public static bool IsFidoPasswordlessEnabled()
        {
            var fidoPasswordlessEnabled = ConfigurationManager.AppSettings["FIDO.PasswordlessEnabled"];
            return IsValueTrue(fidoPasswordlessEnabled);
        }

        public static bool IsFidoSecondFactorEnabled()
        {
            var fidoSecondFactorEnabled = ConfigurationManager.AppSettings["FIDO.SecondFactorEnabled"];
            return IsValueTrue(fidoSecondFactorEnabled);
        }

        /// <summary>
        /// The accepted true values are "TRUE", "YES" and "Y" in any case, and exactly "1". Null,
        /// blank, "0", "false" and "on" give false. There is no trimming, so " yes" with a leading
        /// space is false.
        /// </summary>
        private static bool IsValueTrue(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && (value.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                                                         || value.Equals("YES", StringComparison.OrdinalIgnoreCase)
                                                         || value.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                                                         value.Equals("1"));
        }

        /// <summary>
        /// Properties written with ?? string.Empty give "" rather than null when the key is absent.
        /// A key that is present with an empty value also gives "", so callers cannot tell the two
        /// cases apart.
        /// </summary>
        public static string ActivateSPMobileUrl
        {
            get { return ConfigurationManager.AppSettings["Server.ActivateSPMobileURL"] ?? string.Empty; }

        }

        public static string Fido2EndPoint
        {
            get { return ConfigurationManager.AppSettings["FIDO2.ServerEndPoint"] ?? string.Empty; }
        }

        public static string Fido2ServerEndPointTimeoutSeconds
        {
            get
            {
                return ConfigurationManager.AppSettings["FIDO2.ServerEndPointTimeoutSeconds"] ?? string.Empty;
            }
        }

        public static string AllowVpnPinResetPinLength
        {
            get { return ConfigurationManager.AppSettings["System.AllowVpnPinResetPinLength"] ?? string.Empty; }
        }

        public static string PushAccountName
        {
            // Unlike most string settings, this one falls back to a fixed display name instead of
            // "" when the key is missing.
            get { return ConfigurationManager.AppSettings["Server.PushAccountName"] ?? "ServicePass Portal"; }
        }

        public static string PushRelyingPartyAppAuthURL
        {
            get { return ConfigurationManager.AppSettings["Server.PushRelyingPartyAppAuthURL"] ?? string.Empty; }
        }

        public static string AppId
        {
            get { return ConfigurationManager.AppSettings["Server.AppId"] ?? string.Empty; }
        }

        public static string CustomChartUrl
        {
            get
            {
                // Here both a missing key and an empty value fall back to the built-in address.
                // The ?? properties fall back only when the key is missing.
                if (!ConfigurationManager.AppSettings["System.CustomChartUrl"].IsNullOrEmpty())
                    return ConfigurationManager.AppSettings["System.CustomChartUrl"];
                return "https://sandbox.chartservice.example/chartqr.aspx?";
            }
        }

        public static string DefaultEmailFormat
        {
            get { return ConfigurationManager.AppSettings["Server.DefaultEmailFormat"] ?? string.Empty; }
        }

        public static string DefaultFromEmailAddress
        {
            get { return ConfigurationManager.AppSettings["Server.DefaultFromEmailAddress"] ?? string.Empty; }
        }

        public static string DefaultFromEmailName
        {
            get { return ConfigurationManager.AppSettings["Server.DefaultFromEmailName"] ?? string.Empty; }
        }

        public static List<string> DefaultNewSoftTokens
        {
            get
            {
                // Splits on commas without trimming, so "a, b" yields "a" and " b". A missing key
                // yields null rather than an empty list, and an empty value yields a list holding
                // one empty string. The other list settings below behave the same way.
                return ConfigurationManager.AppSettings["Server.DefaultNewSoftToken"]?.Split(',').ToList();
            }
        }

        public static string DefaultNewSoftTokenOtpDriftUnit
        {
            // The default is the string "30", not a number; callers must parse it themselves.
            get { return ConfigurationManager.AppSettings["Server.DefaultNewSoftTokenOtpDriftUnit"] ?? "30"; }
        }

        public static List<string> DefaultNewSoftTokenOtpType
        {
            get
            {
                return ConfigurationManager.AppSettings["Server.DefaultNewSoftTokenOtpType"]?.Split(',').ToList();
            }
        }

        public static string DefaultNewSoftTokenOtpWindow
        {
            // Also defaults to the string "30" when the key is missing.
            get { return ConfigurationManager.AppSettings["Server.DefaultNewSoftTokenOtpWindow"] ?? "30"; }
        }

        public static List<string> DefaultNewSoftTokenUsages
        {
            get
            {
                return ConfigurationManager.AppSettings["Server.DefaultNewSoftTokenUsage"]?.Split(',').ToList();
            }
        }

        public static List<string> DefaultNewFidoTokens
        {
            get { 
                return ConfigurationManager.AppSettings["Server.DefaultNewFidoTokens"]?.Split(',').ToList();
            }
        }

        public static List<string> DefaultNewFidoTokenType
        {
            get { 
                return ConfigurationManager.AppSettings["Server.DefaultNewFidoTokenType"]?.Split(',').ToList();
            }
        }

        public static string HelpProductName
        {
            get { return ConfigurationManager.AppSettings["Support.HelpProductName"] ?? string.Empty; }
        }

        public static string HideCopyright
        {
            get { return ConfigurationManager.AppSettings["Support.HideCopyright"] ?? string.Empty; }
        }

        public static string PageTitleIcon
        {
            get { return ConfigurationManager.AppSettings["Support.PageTitleIcon"] ?? string.Empty; }
        }

        public static string ShowIpMismatch
        {
            get { return ConfigurationManager.AppSettings["System.ShowIPMismatch"] ?? string.Empty; }
        }

        public static string TimeSyncWindow
        {
            // This goes through GetWebConfigSetting, so a missing key returns null instead of ""
            // and each read is audited. The registration page parses the value with a default of
            // 5, and EventSyncWindow with a default of 30.
            get { return GetWebConfigSetting("System.TimeSyncWindow"); }
        }

        public static string EventSyncWindow
        {
            // Returns "" when missing, unlike TimeSyncWindow, which returns null.
            get { return ConfigurationManager.AppSettings["System.EventSyncWindow"] ?? string.Empty; }
        }

        public static string TraceFilePath
        {
            get { return ConfigurationManager.AppSettings["Server.TraceFilePath"] ?? string.Empty; }
        }

        public static bool AllowSubdomains()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Server.AllowSubDomains"]);
        }

        public static bool AreAnonymousActivationsAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.AnonymousSoftTokenActivations"]);
        }
        public static bool AreAnonymousPinResetsAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.AnonymousPinResets"]);
        }
        

        public static bool AreAnonymousRegistrationsAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.AnonymousRegistrationsAllowed"]);
        }

        public static bool AreInstantActivationLinksAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.InstantActivationLinks"]);
        }

        public static bool AreSyleLioIdQrCodesAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.QrCodeSyleLioIDAuthenticator"]);
        }

        public static string GetAccountKeyIdentifier()
        {

            // Prefers Server.CompanyAccount and uses Server.AccountKeyIdentifier only when the
            // first is null or empty. If both are missing, the result is null.
            var accountKeyIdentier = ConfigurationManager.AppSettings["Server.CompanyAccount"];
            if (accountKeyIdentier.IsNullOrEmpty())
            {
                accountKeyIdentier = ConfigurationManager.AppSettings["Server.AccountKeyIdentifier"];
            }

            return accountKeyIdentier;
        }

        public static string GetAccountKey()
        {
            // Uses the same two-key lookup as the identifier: Server.CompanyAccountKey first, then
            // Server.AccountKey, with null if neither is set.
            var accountKey = ConfigurationManager.AppSettings["Server.CompanyAccountKey"];
            if (accountKey.IsNullOrEmpty())
            {
                accountKey = ConfigurationManager.AppSettings["Server.AccountKey"];
            }

            return accountKey;
        }

        public static string GetWebConfigSetting(string parameter)
        {
            // Returns the raw value, which is null for a missing key, with no default applied.
            var result = ConfigurationManager.AppSettings[parameter];
            // Runs on every call, so frequently read settings such as TimeSyncWindow,
            // Server.DirectoryEndpointType, System.AllowVpnPinReset and
            // Server.UseHttpHeaderBasicAuth add an audit record each time. The record includes the
            // setting's value.
            Logging.WriteAuditRecord(string.Empty, 8888, 1,
                $"GetWebConfigSetting: Reading ConfigurationManager.AppSetting[{parameter}]:{result}");
            return result;
        }

        /// <summary>
        /// Matching is case-insensitive on AD, ADAZURE and ADLDAP. Missing or unrecognised values
        /// fall through to SyleLioLDAP.
        /// </summary>
        public static AuthenticationDirectory GetDirectoryEndpointType()
        {
            // Because the value is read through GetWebConfigSetting, every directory lookup is
            // audited.
            var directoryEndpointType = GetWebConfigSetting("Server.DirectoryEndpointType");
            if (!directoryEndpointType.IsNullOrEmpty())
            {
                if (directoryEndpointType.Equals("AD", StringComparison.OrdinalIgnoreCase))
                {
                    return AuthenticationDirectory.ActiveDirectory;
                }

                if (directoryEndpointType.Equals("ADAZURE", StringComparison.OrdinalIgnoreCase))
                {
                    return AuthenticationDirectory.ActiveDirectoryAzure;
                }

                if (directoryEndpointType.Equals("ADLDAP", StringComparison.OrdinalIgnoreCase))
                {
                    return AuthenticationDirectory.ActiveDirectoryLDAP;
                }
            }

            return AuthenticationDirectory.SyleLioLDAP;
        }

        public static bool GetEnforceSessionToken()
        {
            var value = ConfigurationManager.AppSettings["Server.EnforceSessionTokens"];

            return IsValueTrue(value);
        }

        /// <summary>
        /// A missing or empty setting returns defaultTimeout, which is 10 unless the caller passes
        /// another value. "25" returns 25. Any value that converts to -1, including a configured
        /// "-1", also falls back to the default. "0" is returned as 0.
        /// </summary>
        public static int GetServerEndPointTimeoutSeconds(int defaultTimeout = 10)
        {
            var result = Fido2ServerEndPointTimeoutSeconds;
            if (result.IsNullOrEmpty())
            {
                return defaultTimeout;
            }

            // A result of -1 is treated as "no usable number".
            var timeoutSeconds = result.ConvertIdToInt32();

            if (timeoutSeconds != -1)
            {
                return timeoutSeconds;
            }

            return defaultTimeout;
        }

        public static int GetVpnResetPinLength()
        {
            // Follows the same pattern as the timeout, with a fixed default of 6. For example, "8"
            // returns 8, while missing, empty, or a value converted to -1 returns 6.
            var plen = AllowVpnPinResetPinLength;
            if (plen.IsNullOrEmpty())
            {
                return 6;
            }

            var vpnLength = plen.ConvertIdToInt32();

            if (vpnLength != -1)
            {
                return vpnLength;
            }
            else
            {
                return 6;
            }
        }

        public static bool IsChangePasswordAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.ChangePassword"]);
        }

        public static bool IsHtml()
        {
            // Only the value "html", in any case, selects HTML. "HTML" gives true, while "text",
            // an empty value or a missing key gives false.
            var emailFormat = DefaultEmailFormat;
            if (emailFormat.IsNullOrEmpty())
            {
                return false;
            }

            return emailFormat.Equals("html", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsOfflineTokenAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.OfflineToken"]);
        }

        public static bool IsSoftTokenCreationAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.SoftTokenCreation"]);
        }

        public static bool IsTokenDeleteAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.TokenDelete"]);
        }

        public static bool IsTokenStatusDisableChangeAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.TokenDisable"]);
        }

        public static bool IsTokenStatusEnableChangeAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.TokenEnable"]);
        }

        public static bool IsTracingApiOn()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Server.TraceApi"]);
        }

        public static bool IsTracingOn()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Server.Trace"]);
        }

        public static bool IsU2FTokenCreationAllowed()
        {
            return IsValueTrue(ConfigurationManager.AppSettings["Allow.U2FTokenCreation"]);
        }

        public static bool IsVpnResetPinAllowed()
        {
            // Read through GetWebConfigSetting, so every check is audited. The registration page
            // calls this after a successful anonymous activation to decide whether a user flagged
            // for password reset is sent to the password change page.
            return IsValueTrue(GetWebConfigSetting("System.AllowVpnPinReset"));
        }

        public static bool ShouldUseHttpHeaderBasicAuth()
        {
            // Also read through GetWebConfigSetting, so each check writes an audit record.
            return IsValueTrue(GetWebConfigSetting("Server.UseHttpHeaderBasicAuth"));
        }
    }
}
