using System;
using System.Collections.Generic;
using System.Linq;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;

namespace BeldeMex.Eam
{
    /// <summary>
    /// Resolves EAM configuration for a specific SyleLio tenant domain.
    ///
    /// The tenant's [EamConfig] row, saved on the portal's EAM page, wins; then the tenant-scoped
    /// setting; the unscoped setting is the fallback.
    ///
    /// EAM is disabled by default and must be explicitly enabled per tenant.
    /// </summary>
    public static class EamConfig
    {
        // A tenant-scoped setting is "Eam.<domain>.<slot>".
        private const string KeyPrefix = "Eam";

        private const string EnabledSuffix = "Enabled";
        private const string ClientIdSuffix = "ClientId";
        private const string RedirectUrisSuffix = "RedirectUris";
        private const string AcrSuffix = "Acr";
        private const string EntraOpenIdConfigurationUrlSuffix = "EntraOpenIdConfigurationUrl";
        private const string ClientSecretSuffix = "ClientSecret";

        private const string EamRouteSegment = "eam";

        /// <summary>The redirect URI allowed when none is configured.</summary>
        public const string DefaultEntraRedirectUri = "https://login.microsoftonline.com/common/federation/externalauthprovider";

        /// <summary>Whether EAM is enabled for the specified tenant domain.</summary>
        public static bool IsEnabled(string domain)
        {
            return IsValueTrue(GetScopedSetting(domain, EnabledSuffix));
        }

        /// <summary>
        /// The OIDC <c>client_id</c> configured for the specified tenant domain.
        /// </summary>
        public static string ClientId(string domain)
        {
            return GetScopedSetting(domain, ClientIdSuffix);
        }

        /// <summary>
        /// The <c>acr</c> SyleLio reports in EAM tokens for the specified tenant domain.
        ///
        /// Returning <see langword="null"/> falls back to deriving it from the captured
        /// authentication method - see <see cref="EamCallback"/>.
        /// </summary>
        public static string Acr(string domain)
        {
            return GetScopedSetting(domain, AcrSuffix);
        }

        /// <summary>
        /// The Entra OpenID Connect configuration URL configured for the specified tenant domain.
        /// </summary>
        public static string EntraOpenIdConfigurationUrl(string domain)
        {
            return GetScopedSetting(domain, EntraOpenIdConfigurationUrlSuffix);
        }

        /// <summary>
        /// The client secret configured for the specified tenant domain, or
        /// <see langword="null"/> when none is configured.
        /// </summary>
        public static string ClientSecret(string domain)
        {
            return GetScopedSetting(domain, ClientSecretSuffix);
        }

        /// <summary>Whether a non-empty client secret has been configured for this tenant.</summary>
        public static bool IsClientSecretRequired(string domain)
        {
            return !ClientSecret(domain).IsNullOrEmpty();
        }

        /// <summary>
        /// Whether the supplied secret matches the configured one, using an exact ordinal
        /// comparison. Always true when no secret is configured.
        /// </summary>
        public static bool IsClientSecretValid(string domain, string suppliedSecret)
        {
            string configured = ClientSecret(domain);
            if (configured.IsNullOrEmpty())
            {
                return true;
            }

            return !suppliedSecret.IsNullOrEmpty() && string.Equals(configured, suppliedSecret, StringComparison.Ordinal);
        }

        /// <summary>
        /// The allowed OIDC <c>redirect_uri</c> values, separated by commas, semicolons or whitespace.
        ///
        /// When none are configured, only <see cref="DefaultEntraRedirectUri"/> is allowed.
        /// </summary>
        public static IReadOnlyList<string> RedirectUris(string domain)
        {
            string configured = GetScopedSetting(domain, RedirectUrisSuffix);
            if (configured.IsNullOrEmpty())
            {
                return new List<string> { DefaultEntraRedirectUri };
            }

            return configured
                .Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(uri => uri.Trim())
                .Where(uri => !uri.IsNullOrEmpty())
                .ToList();
        }

        /// <summary>Whether the supplied redirect_uri is one this SyleLio deployment will return a token to.</summary>
        public static bool IsRedirectUriAllowed(string domain, string redirectUri)
        {
            if (redirectUri.IsNullOrEmpty())
            {
                return false;
            }

            return RedirectUris(domain).Any(uri => string.Equals(uri, redirectUri, StringComparison.Ordinal));
        }

        /// <summary>
        /// The issuer advertised for this tenant domain: <c>&lt;site root&gt;/eam/&lt;domain&gt;</c>.
        /// The per-tenant endpoints live beneath this path.
        /// </summary>
        public static string GetIssuer(string siteRootUrl, string domain)
        {
            if (siteRootUrl.IsNullOrEmpty())
            {
                throw new ArgumentException("Site root URL must be provided.", nameof(siteRootUrl));
            }
            if (domain.IsNullOrEmpty())
            {
                throw new ArgumentException("Domain must be provided.", nameof(domain));
            }

            return siteRootUrl.TrimEnd('/') + "/" + EamRouteSegment + "/" + domain;
        }

        /// <summary>The authorization endpoint advertised for this tenant domain.</summary>
        public static string GetAuthorizationEndpoint(string siteRootUrl, string domain)
        {
            return GetIssuer(siteRootUrl, domain) + "/authorize";
        }

        /// <summary>The public-key endpoint advertised for this tenant domain.</summary>
        public static string GetJwksUri(string siteRootUrl, string domain)
        {
            return GetIssuer(siteRootUrl, domain) + "/jwks";
        }

        private static bool IsValueTrue(string value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && (value.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("YES", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("1"));
        }

        private static string GetScopedSetting(string domain, string suffix)
        {
            if (!domain.IsNullOrEmpty())
            {
                string saved = GetSavedSetting(domain, suffix);
                if (!saved.IsNullOrEmpty())
                {
                    return saved;
                }
                string scoped = SettingResolver("Eam." + domain + "." + suffix);
                if (!scoped.IsNullOrEmpty())
                {
                    return scoped;
                }
            }

            return SettingResolver("Eam." + suffix);
        }

        /// <summary>
        /// The slot's value in the [EamConfig] row of the domain's partner (the column named like the
        /// slot; ClientSecret has none), or null.
        /// </summary>
        private static string GetSavedSetting(string domain, string suffix)
        {
            using (Connection cn = new Connection())
            {
                // the domain's partner, then its row
                cn.OpenConnection();
                TablePartner partner = new InterfacePartner().GetDomain(cn, domain);
                TableEamConfig row = partner == null ? null : new InterfaceEamConfig().GetEamConfigByPartnerId(cn, partner.Id);
                // the row's column named like the slot
                object value = row == null ? null : typeof(TableEamConfig).GetProperty(suffix)?.GetValue(row);
                return value?.ToString();
            }
        }

        /// <summary>
        /// Resolves a configuration key to its value.
        /// </summary>
        internal static Func<string, string> SettingResolver { get; set; } = SyleLioConfiguration.GetAppSetting;
    }
}
