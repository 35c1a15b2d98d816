/*
 * Holds one audit row as plain settable properties, with no checks of their values.
 */
namespace SyleLioClassLib.Models
{
    /// <summary>One audit row as the event-log sync hands it out.</summary>
    public class EventLogRecord
    {
        public int RecordId { get; set; }
        public int EventId { get; set; }
        /// <summary>
        /// The time is kept as text, not as a DateTime.
        /// </summary>
        public string DateTime { get; set; }
        public int Severity { get; set; }
        public int ResultCode { get; set; }
        public int Type { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Null when the row names no user.
        /// </summary>
        public int? PartnerUserId { get; set; }
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }
    }
}
