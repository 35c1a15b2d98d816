/*
 * Describes one security-key sign request: challenge, app id, session, key handle and key name,
 * with optional registration details and a transport list. Omitted optional values become fixed
 * defaults, so every JSON field is always written.
 */
namespace VelraVio.server.Models
{
    using Newtonsoft.Json;
    using SyleLioClassLib.Extensions;
    using System;

    public class SignDataResponse
    {
        #region Properties

        [JsonProperty("appId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string AppId { get; }
        [JsonProperty("challenge", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Challenge { get; }
        [JsonProperty("id", DefaultValueHandling = DefaultValueHandling.Include)]
        public int Id { get; }
        [JsonProperty("keyHandle", DefaultValueHandling = DefaultValueHandling.Include)]
        public string KeyHandle { get; }
        [JsonProperty("lastUpdateDate", DefaultValueHandling = DefaultValueHandling.Include)]
        public DateTime LastUpdateDate { get; }
        [JsonProperty("securityKeyName", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SecurityKeyName { get; }
        [JsonProperty("sessionId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SessionId { get; }
        [JsonProperty("state", DefaultValueHandling = DefaultValueHandling.Include)]
        public int State { get; }
        [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Version { get; }
        /// <summary>
        /// The default of "usb" stays in place whenever the constructor gets a null or empty
        /// transports string.
        /// </summary>
        [JsonProperty("transports", DefaultValueHandling = DefaultValueHandling.Include)]
        public string[] Transports { get; } = new string[] { "usb" };

        #endregion

        #region Public Constructors

        public SignDataResponse(string challenge,
                                string appid,
                                string sessionid,
                                string keyHandle,
                                string securityKeyName,
                                string transports,
                                string version,
                                int? id = null,
                                DateTime? lastUpdateDate = null,
                                int? state = null)
        {
            Version = version;
            KeyHandle = keyHandle;
            Challenge = challenge;
            AppId = appid;
            SessionId = sessionid;
            SecurityKeyName = securityKeyName;
            // A missing id or state serializes as 0, so a zero cannot be told apart from an absent
            // value.
            Id = id.GetValueOrDefault();
            // A missing date is written as DateTime.MinValue rather than null.
            LastUpdateDate = lastUpdateDate ?? DateTime.MinValue;
            State = state.GetValueOrDefault();

            // The transports string is split on commas with no trimming, so "usb, nfc" yields
            // "usb" and " nfc".
            if (!transports.IsNullOrEmpty())
            {
                Transports = transports.Split(',');
            }
        }

        #endregion
    }
}
