using Newtonsoft.Json;
using VelraVio.Fido;
using SyleLioClassLib.Models;
using System.Collections.Generic;

namespace VelraVio.server.Models
{
    /// <summary>Owns serializable <see cref="EventLogSyncResponse"/>.</summary>
    public class EventLogSyncResponse : server_response
    {
        /// <summary>Gets the message attribute of the server response.</summary>
        [JsonProperty("message", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Message { get; }

        /// <summary>Gets the result code attribute of the server response.</summary>
        [JsonProperty("resultCode", DefaultValueHandling = DefaultValueHandling.Include)]
        public int ResultCode { get; }

        /// <summary>Gets the severity attribute of the server response.</summary>
        [JsonProperty("severity", DefaultValueHandling = DefaultValueHandling.Include)]
        public int Severity { get; }

        /// <summary>Gets the format attribute of the server response, e.g., "piped".</summary>
        [JsonProperty("format", NullValueHandling = NullValueHandling.Ignore)]
        public string Format { get; }

        /// <summary>Gets the count attribute of the server response.</summary>
        [JsonProperty("count", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Count { get; }

        /// <summary>Gets the records attribute of the server response.</summary>
        [JsonProperty("records", NullValueHandling = NullValueHandling.Ignore)]
        public List<EventLogRecord> Records { get; }

        /// <summary>Initializes an instance of <see cref="EventLogSyncResponse"/>.</summary>
        /// <param name="message">The message attribute of the server response.</param>
        /// <param name="severity">The severity attribute of the server response.</param>
        /// <param name="resultCode">The result code attribute of the server response.</param>
        /// <param name="type">The JSON object "type" attribute of the server response.</param>
        public EventLogSyncResponse(string message, int severity, int resultCode, string type) : base(type)
        {
            Message = message;
            Severity = severity;
            ResultCode = resultCode;

            // This overload always reports the "piped" format with no record list, so "records" is
            // left out of the JSON.
            Format = "piped";
            // A single piped message counts as one record; a null or empty message gives 0, and a
            // zero count is omitted from the JSON because of DefaultValueHandling.Ignore.
            Count = string.IsNullOrEmpty(message) ? 0 : 1;
            // Null records are omitted from the JSON because of NullValueHandling.Ignore, so
            // callers see only the message.
            Records = null;
        }

        /// <summary>Initializes an instance of <see cref="EventLogSyncResponse"/>.</summary>
        /// <param name="message">The message attribute of the server response, e.g., "" or "eventId|recordId|dateTime|severity|resultCode|jsonData" or "rfc7464|0x1E{jsonrecord}\n|\n|0x1E{jsonrecord}\n" or ... .</param>
        /// <param name="severity">The severity attribute of the server response.</param>
        /// <param name="resultCode">The result code attribute of the server response.</param>
        /// <param name="type">The JSON object "type" attribute of the server response.</param>
        /// <param name="format">The JSON object "format" attribute of the server response.</param>
        /// <param name="count">The JSON object "count" attribute of the server response.</param>
        /// <param name="records">The JSON object "records" attribute of the server response.</param>
        public EventLogSyncResponse(string message, int severity, int resultCode, string type, string format, int count, List<EventLogRecord> records) : base(type)
        {
            // This overload takes format, count and records as given; a null format or records, or
            // a count of 0, drops that key from the JSON.
            Message = message;
            Severity = severity;
            ResultCode = resultCode;
            Format = format;
            Count = count;
            Records = records;
        }
    }
}
