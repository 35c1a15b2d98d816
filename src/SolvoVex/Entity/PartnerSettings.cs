/*
 * Holds one partner's limits, OTP lifetimes, time zone, event spooler and directory or encryption
 * settings. It also supplies built-in defaults when a partner has no settings row.
 * GetByPartnerIdOrDefault queries the context by partner id and falls back to GetDefault, which
 * reads nothing from the app settings passed to it. The stored encryption type number becomes a
 * key-management provider, which KeyMangement combines with app settings.
 */
using System;
using System.Linq;
using SolvoVex.Context;

using Newtonsoft.Json;
using DalsaRo.Configuration;
using DalsaRo.Crypto;

namespace SolvoVex.Entity
{
    public class PartnerSettings
    {
        /// <summary>
        /// Id and PartnerId are left out of JSON, so serialized settings carry only the
        /// configurable values.
        /// </summary>
        [JsonIgnore]
        public int Id { get; set; }

        [JsonIgnore]
        public int PartnerId { get; set; }

        public short? MaxUserFailedLogins { get; set; }

        public int? MaxUsers { get; set; }

        public int? MaxDevices { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public string ActivationCode { get; set; }


        /// <summary>
        /// A null ExpirationDate makes the lifted comparison false, so settings without a date
        /// never count as expired. The check uses local time.
        /// </summary>
        public bool IsExpired()
        {
            return ExpirationDate < DateTime.Now;
        }

        public string TimeZone { get; set; }
        public short? TimeZoneOffset { get; set; }

        public int? SmsotplifeTimeSeconds { get; set; }
        public int? EmailOtplifeTimeSeconds { get; set; }
        public int? TempOtplifeTimeSeconds { get; set; }

        public short? EncyptionType { get; set; }

        public short? EventSpoolerOption { get; set; }
        public string EventSpoolerEndPoint { get; set; }
        public string EventSpoolerError { get; set; }
        public string EventSpoolerActionRequired { get; set; }
        public string EventSpoolerInfo { get; set; }
        public string EventSpoolerWarning { get; set; }
        public string EventSpoolerSuccess { get; set; }

        public string EncyptionEndPoint { get; set; }
        public string DirectoryAuthEndPoint { get; set; }
        public string Iv { get; set; }
        public string Salt { get; set; }

        public short? DirectoryAuthType { get; set; }

        public int? LastEventLogSyncId { get; set; }

        public DateTime? LastEventLogSyncDate { get; set; }

        public short? PasswordExpirationDays { get; set; }

        #region Custom Parameters
        /// <summary>
        /// Excluded from JSON output, like the ids.
        /// </summary>
        [JsonIgnore]
        public string ApiSecurity { get; set; }
        #endregion
     

        public static PartnerSettings GetByPartnerIdOrDefault(SolvoVexContext db, int partnerId, IAppSettings appSettings)
        {
            var partnerSettings = GetByPartnerId(db, partnerId);


            if (partnerSettings == null)
            {
                // The default object is only returned, not added to the context, so nothing is
                // stored for this partner here.
                partnerSettings = PartnerSettings.GetDefault(appSettings);
            }

            return partnerSettings;
        }

        public static PartnerSettings GetByPartnerId(SolvoVexContext db, int partnerId)
        {
            return db.PartnerSettings.FirstOrDefault(settings => settings.PartnerId == partnerId);
        }

        public static PartnerSettings GetDefault(IAppSettings appSettings)
        {
            // ExpirationDate is three months after the moment of the call in local time, so each
            // call gives a different date. Spooler levels are the string "0" and the type numbers
            // are 0.
            var partnerSettings = new PartnerSettings
            {
                MaxDevices = 20,
                MaxUserFailedLogins = 10,
                MaxUsers = 20,
                ExpirationDate = DateTime.Now.AddMonths(3),
                TempOtplifeTimeSeconds = 300,
                SmsotplifeTimeSeconds = 300,
                EmailOtplifeTimeSeconds = 300,
                EncyptionType = (Int16)0,
                DirectoryAuthType = (Int16)0,
                EventSpoolerOption = (Int16)0,
                EventSpoolerError = "0",
                EventSpoolerInfo = "0",
                EventSpoolerWarning = "0",
                EventSpoolerSuccess = "0",
                EventSpoolerActionRequired = "0"
            };

            partnerSettings.TimeZone = "Eastern Standard Time";

            return partnerSettings;
        }

        public KeyManagement.KeyManagementProvider KeyManagementProvider
        {
            get
            {
                // A missing type maps to None. Otherwise the number's text is parsed, so a value
                // of 2 becomes the enum member numbered 2, and a parse failure also falls back to
                // None.
                if (!EncyptionType.HasValue)
                {
                    return KeyManagement.KeyManagementProvider.None;
                }
                try
                {
                    //Get the enum from the integer
                    return (KeyManagement.KeyManagementProvider)Enum.Parse(typeof(KeyManagement.KeyManagementProvider), EncyptionType.ToString());
                }
                catch (Exception)
                {
                    return KeyManagement.KeyManagementProvider.None;
                }

            }
        }

        /// <summary>
        /// Builds a new KeyManagement on each call from the provider above and the given app
        /// settings.
        /// </summary>
        public KeyManagement KeyMangement(IAppSettings settings)
        {
            return new KeyManagement(this.KeyManagementProvider, settings);
        }
    }
}
