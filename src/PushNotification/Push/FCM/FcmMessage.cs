/*
 * Types for the JSON of the FCM HTTP v1 API, read and written by Newtonsoft. An FcmMessage goes
 * out with a token and Android or APNs settings, and comes back from a successful send with name
 * filled in. FcmErrorResponse holds the error of a refused send. Both implement IFcmResponse,
 * which FcmSend.Send returns.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using PushNotification.FIDO;

namespace PushNotification.Push.FCM
{
    /// <summary>An FCM HTTP v1 message; FCM answers a sent message with its name.</summary>
    public class FcmMessage : IFcmResponse
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
        public string Token { get; set; }

        [JsonProperty("android", NullValueHandling = NullValueHandling.Ignore)]
        public AndroidConfig Android { get; set; }

        [JsonProperty("apns", NullValueHandling = NullValueHandling.Ignore)]
        public ApnsConfig Apns { get; set; }
    }

    public enum AndroidMessagePriority
    {
        NORMAL,
        HIGH
    }

    public enum NotificationPriority
    {
        PRIORITY_UNSPECIFIED,
        PRIORITY_MIN,
        PRIORITY_LOW,
        PRIORITY_DEFAULT,
        PRIORITY_HIGH,
        PRIORITY_MAX
    }

    public class AndroidConfig
    {
        /// <summary>
        /// StringEnumConverter writes the member name, for example HIGH as "HIGH" rather than 1, so
        /// renaming a member changes the JSON. Priority can't be null and has no null handling, so
        /// it is always sent, as NORMAL when unset.
        /// </summary>
        [JsonProperty("priority"), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public AndroidMessagePriority Priority { get; set; }

        /// <summary>
        /// A string, because FCM takes a duration text such as "30s".
        /// </summary>
        [JsonProperty("ttl", NullValueHandling = NullValueHandling.Ignore)]
        public string TTL { get; set; }

        [JsonProperty("notification", NullValueHandling = NullValueHandling.Ignore)]
        public AndroidNotification Notification { get; set; }

        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Data { get; set; }
    }

    public class AndroidNotification
    {
        /// <summary>
        /// Also written by name. Left unset, it goes out as "PRIORITY_UNSPECIFIED", the member
        /// worth 0.
        /// </summary>
        [JsonProperty("notification_priority"), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public NotificationPriority NotificationPriority { get; set; }
    }

    public class ApnsConfig
    {
        [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)]
        public APNs.Payload Payload { get; set; }
    }

    /// <summary>The error body FCM answers a refused send with.</summary>
    public class FcmErrorResponse : IFcmResponse
    {
        [JsonProperty("error")]
        public FcmError Error { get; set; }
    }

    public class FcmError
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
