/*
 * Defines the JSON shape of a health probe report: status strings for the MFA database, the FIDO
 * MDS database, configuration and license, plus an optional details block and a version. The
 * setters are internal, so only code in the same assembly fills them.
 */
using Newtonsoft.Json;
using System;


namespace CymeDor.Models
{
    public class ProbeStatus
    {
        [JsonProperty("mfaDatabaseStatus")]
        public string MfaDatabaseStatus { get; internal set; }

        [JsonProperty("fidomdsDatabaseStatus")]
        public string FidoMdsDatabaseStatus { get; internal set; }

        [JsonProperty("configurationStatus")]
        public string ConfigurationStatus { get; internal set; }

        [JsonProperty("licenseStatus")]
        public string LicenseStatus { get; internal set; }

        /// <summary>
        /// Left out of the JSON when null, so a report without details has no "details" key.
        /// </summary>
        [JsonProperty("details", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DetailsData Details { get; internal set; }

        /// <summary>
        /// Set at construction from CommonUtility.GetBuildDate, so the reported version is whatever
        /// that call returns when the object is created.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; internal set; } = Utility.CommonUtility.GetBuildDate();

        /// <summary>
        /// Each field is dropped from the JSON when null, so only the entries that were set appear.
        /// </summary>
        public class DetailsData
        {
            /// <summary>
            /// "some details on the failure"
            /// </summary>
            [JsonProperty("mfa", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string MFA { get; internal set; }

            [JsonProperty("fidomds", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string FIDOMDS { get; internal set; }

            [JsonProperty("keyVaultAuthenticationMethod", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string KeyVaultAuthenticationMethod { get; internal set; }

            [JsonProperty("keyVaultName", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string KeyVaultName { get; internal set; }
        }
    }
}
