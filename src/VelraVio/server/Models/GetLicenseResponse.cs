/*
 * Describes the installed license for a JSON reply: version, status, expiry, user limits, install
 * flags and usage days, plus nested product, company and licensing sections. Unlike the other
 * replies, its properties are settable and the constructor takes only the type, so callers fill it
 * in after construction. The three nested sections are left out of the JSON when null. All other
 * keys follow the serializer's default handling.
 */
using Newtonsoft.Json;
using VelraVio.Fido;

namespace VelraVio.server.Models
{
    public class GetLicenseResponse : server_response
    {
        [JsonProperty("licenseVersion")]
        public int LicenseVersion { get; set; }

        [JsonProperty("licenseStatus")]
        public string LicenseStatus { get; set; }

        /// <summary>
        /// The expiry is held as a string, not a date, so its format is whatever the caller writes
        /// into it.
        /// </summary>
        [JsonProperty("expirationDate")]
        public string ExpirationDate { get; set; }

        [JsonProperty("hasExpirationDate")]
        public bool HasExpirationDate { get; set; }

        [JsonProperty("maxUsers")]
        public int MaxUsers { get; set; }

        [JsonProperty("hostedInstall")]
        public bool HostedInstall { get; set; }

        [JsonProperty("communityEdition")]
        public bool CommunityEdition { get; set; }

        [JsonProperty("evaluation")]
        public bool Evaluation { get; set; }

        [JsonProperty("evaluationExpired")]
        public bool EvaluationExpired { get; set; }

        //if is an expiring license, the number of days used.
        [JsonProperty("daysUsed")]
        public short DaysUsed { get; set; }

        //if is an expiring license, the max days before it expires.
        [JsonProperty("maxDays")]
        public short MaxDays { get; set; }

        /// <summary>
        /// These three sections are optional; a null section leaves its key out of the reply
        /// entirely.
        /// </summary>
        [JsonProperty("product", NullValueHandling = NullValueHandling.Ignore)]
        public LicenseProductInfo Product { get; set; }

        [JsonProperty("company", NullValueHandling = NullValueHandling.Ignore)]
        public LicenseCompanyInfo Company { get; set; }

        [JsonProperty("licensing", NullValueHandling = NullValueHandling.Ignore)]
        public LicenseLicensingInfo Licensing { get; set; }

        public GetLicenseResponse(string type) : base(type) { }
    }

    #region //types

    /// <summary>
    /// The product section of the license, with name, edition, version, token and user limits, and
    /// the lists of licensed components and platforms.
    /// </summary>
    public class LicenseProductInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("edition")]
        public string Edition { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("maxTokens")]
        public int MaxTokens { get; set; }

        [JsonProperty("maxUsers")]
        public int MaxUsers { get; set; }

        [JsonProperty("multiTenantInstall")]
        public bool MultiTenantInstall { get; set; }

        [JsonProperty("componentList")]
        public string[] ComponentList { get; set; }

        [JsonProperty("platformList")]
        public string[] PlatformList { get; set; }
    }

    /// <summary>
    /// The company section, holding the company name, contact and email as plain strings.
    /// </summary>
    public class LicenseCompanyInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("contact")]
        public string Contact { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }
    }

    /// <summary>
    /// The licensing section, with issue date, license key and the host-name validation flag. Like
    /// the expiry date, the issue date is plain text.
    /// </summary>
    public class LicenseLicensingInfo
    {
        [JsonProperty("issueDate")]
        public string IssueDate { get; set; }

        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("bypassHostNameValidation")]
        public bool BypassHostNameValidation { get; set; }
    }

    #endregion
}
