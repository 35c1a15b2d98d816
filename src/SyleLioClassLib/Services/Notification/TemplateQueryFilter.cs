using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Services.Notification.Models
{
    /// <summary>Which templates NotificationTemplateService.QueryTemplates lists.</summary>
    public class TemplateQueryFilter
    {
        /// <summary>The tenant whose templates are listed.</summary>
        public int PartnerId { get; set; }

        /// <summary>Only templates of this code (any of its names); null: every code.</summary>
        public NotificationTemplateEnum? TemplateCode { get; set; }

        /// <summary>Only templates of this transport; null: every transport.</summary>
        public NotificationTransportEnum? NotificationType { get; set; }

        /// <summary>Only active (true) or inactive (false) templates; null: both.</summary>
        public bool? IsActive { get; set; }

        /// <summary>The system templates (PartnerId NULL) too.</summary>
        public bool IncludeSystemDefaults { get; set; }
    }
}
