using System;
using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Services.Notification.Models
{
    /// <summary>
    /// A row of [NotificationTemplate]: the subject and body of an e-mail, SMS or voice message.
    /// PartnerId null is a system template (the default of all tenants).
    /// </summary>
    public class NotificationTemplate
    {
        public int Id { get; set; }

        public int? PartnerId { get; set; }

        /// <summary>The NotificationTemplateEnum name of the message.</summary>
        public string TemplateCode { get; set; }

        public string TemplateName { get; set; }

        public NotificationTransportEnum NotificationType { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public string FromName { get; set; }

        public string FromAddress { get; set; }

        public NotificationContentFormatEnum ContentFormat { get; set; }

        public NotificationPriorityEnum Priority { get; set; }

        public bool IsActive { get; set; }

        /// <summary>The template of its code a tenant's messages are sent with.</summary>
        public bool IsDefault { get; set; }

        /// <summary>A template the product ships; it is never deleted.</summary>
        public bool IsSystemTemplate { get; set; }

        /// <summary>Counts the saves; an update must name the version it read.</summary>
        public int Version { get; set; }

        public int? CreatedByUserId { get; set; }

        public DateTime? CreatedDate { get; set; }

        public int? ModifiedByUserId { get; set; }

        public DateTime? ModifiedDate { get; set; }
    }
}
